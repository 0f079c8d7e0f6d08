/*
 * Moves a wind effect along a fixed direction and lifts and spins nearby foes. Each frame Update
 * advances elapsed time, moves the object along Dir at 11 units per second snapped to the ground,
 * and sets the velocity of every foe within 6 horizontal units. Each foe is damaged only once,
 * tracked in _flung. After 4.5 seconds the effect ends.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

public class Tornado : MonoBehaviour
{
    public Player Owner;
    public Vector3 Dir;
    /// <summary>
    /// Reads the character's private m_body field by reflection to reach its Rigidbody.
    /// </summary>
    private static readonly FieldInfo F_Body = AccessTools.Field(typeof(Character), "m_body");
    private float _t;
    private ParticleSystem _ps;
    private readonly HashSet<Character> _flung = new();

    private void Start()
    {
        _ps = Ascension.Particles(Vector3.up * 3f, transform, 500f, 1.2f, 9f, .4f, 1.4f, .9f, Elements.Wind, new Color(.6f, .65f, .7f), -2.5f);
        ParticleSystem.ShapeModule sh = _ps.shape;
        sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 25f; sh.radius = 1f;
        _ps.transform.localRotation = Quaternion.Euler(-90, 0, 0);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        if (_t > 4.5f)
        {
            // Detaching before destroying lets particles already emitted fade out over the 2
            // seconds.
            _ps.transform.SetParent(null); _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(_ps.gameObject, 2f); Destroy(gameObject);
            return;
        }
        Vector3 want = transform.position + Dir * 11f * Time.deltaTime;
        transform.position = Combat.Ground(want);
        if (Owner == null) return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!Combat.IsFoe(c, Owner)) continue;
            // Zeroing height makes the reach a vertical cylinder, not a sphere.
            Vector3 d = c.transform.position - transform.position; d.y = 0;
            if (d.magnitude > 6f) continue;
            Rigidbody rb = F_Body.GetValue(c) as Rigidbody;
            if (rb != null && !rb.isKinematic)
            {
                // Crossing up with the direction to the foe gives a horizontal perpendicular,
                // producing the spin.
                Vector3 tangent = Vector3.Cross(Vector3.up, d.normalized) * 10f;
                rb.linearVelocity = tangent + Vector3.up * 14f + Dir * 6f;
            }
            // Add returns false for foes already hit, so velocity is set every frame but damage
            // lands once.
            if (_flung.Add(c))
            {
                HitData h = Combat.Hit(Owner, c.GetCenterPoint(), Vector3.up + Dir);
                h.m_damage.m_blunt = Plugin.WindDamage.Value; h.m_pushForce = 120f; h.m_staggerMultiplier = 6;
                Combat.Damage(c, h);
            }
        }
    }
}
