/*
 * A timed ground zone that hurts foes standing in it. Start builds a particle effect and a light
 * sized by Radius. Update then fades the light over Life seconds, applies fire and poison damage
 * every half second while an Owner is set, and destroys the zone when Life runs out.
 */
using UnityEngine;

namespace Allfather;

/* force field on the ground that hurts foes standing in it */
public class Field : MonoBehaviour
{
    public Player Owner;
    public float Fire;
    public float Poison;
    public Color Color1;
    public Color Color2;
    public bool Ring;
    public float Radius = 8f;
    public float Life = 6f;

    private float _t;
    private float _tick;
    private ParticleSystem _ps;
    private Light _l;

    private void Start()
    {
        _ps = Ascension.Particles(Vector3.up * 0.4f, transform, Radius * Radius * 3f, Radius, Ring ? 0.3f : 0.6f, 0f,
            Ring ? 0.9f : 2.5f, Ring ? 0.9f : 2f, Color1, Color2, Ring ? -0.8f : -0.05f);
        ParticleSystem.ShapeModule shape = _ps.shape;
        shape.shapeType = Ring ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
        shape.radius = Radius;
        if (Ring)
        {
            // Tilts the particle object 90 degrees so the circle shape lies flat, and a thickness
            // of 0.15 keeps emission to the outer edge of the circle.
            _ps.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            shape.radiusThickness = 0.15f;
        }
        _l = gameObject.AddComponent<Light>();
        _l.color = Color1;
        _l.intensity = 3f;
        _l.range = Radius * 2f;
    }

    private void Update()
    {
        _t += Time.deltaTime;
        if (_t > Life)
        {
            // The particles are unparented and stopped instead of destroyed with the field, so
            // particles already emitted can fade out over 3 more seconds.
            _ps.transform.SetParent(null);
            _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(_ps.gameObject, 3f);
            Object.Destroy(gameObject);
            return;
        }
        // The light fades linearly: with Life 6, at t = 3 the intensity is 1.5.
        _l.intensity = 3f * (1f - _t / Life);
        // _tick holds the next allowed damage time, so hits come at most every 0.5 seconds; with
        // no Owner nothing is hurt.
        if (Owner == null || Time.time < _tick) return;
        _tick = Time.time + 0.5f;

        /* hurts every foe inside, a ring only along its outer band */
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!Combat.IsFoe(c, Owner)) continue;
            float dist = Vector3.Distance(c.transform.position, transform.position);
            // With Radius 8 a ring hits only between 4.8 and 8 units from the center, while a
            // solid field hits anywhere up to 8.
            if (dist > Radius || Ring && dist < Radius * 0.6f) continue;
            HitData hit = Combat.Hit(Owner, c.GetCenterPoint(), Vector3.up);
            hit.m_damage.m_fire = Fire;
            hit.m_damage.m_poison = Poison;
            // No push, so the field's own hits never shove foes out of it.
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0.2f;
            Combat.Damage(c, hit);
        }
    }
}
