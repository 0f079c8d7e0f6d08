/*
 * A timed area effect that damages its owner's foes with fire and poison every half second, shown
 * as a particle sphere or a flat ring with a fading light. Start builds the visuals sized from
 * Radius. Update ages the field and dims the light. At the end of Life, Update detaches the
 * particles so they can finish, then destroys the field.
 */
using UnityEngine;

namespace Allfather
{
    public class Field : MonoBehaviour
    {
        public Player Owner;
        public float Fire;
        public float Poison;
        public float Radius = 8f;
        public float Life = 6f;
        public Color Color1;
        public Color Color2;
        public bool Ring;

        private float _t;
        private float _tick;
        private ParticleSystem _ps;
        private Light _l;

        private void Start()
        {
            // The third argument grows with the covered area: Radius 8 gives 8 × 8 × 3 = 192.
            _ps = Ascension.Particles(Vector3.up * 0.4f, transform, Radius * Radius * 3f, Radius,
                Ring ? 0.3f : 0.6f, 0f, Ring ? 0.9f : 2.5f, Ring ? 0.9f : 2f, Color1, Color2, Ring ? -0.8f : -0.05f);
            var sh = _ps.shape;
            sh.shapeType = Ring ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
            sh.radius = Radius;
            if (Ring)
            {
                // Turns the emitter 90 degrees about X so the circle shape is tilted to lie flat.
                _ps.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                sh.radiusThickness = 0.15f;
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
                // Unparenting keeps the emitted particles alive for up to 3 more seconds after
                // this object is gone.
                _ps.transform.SetParent(null);
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(_ps.gameObject, 3f);
                Destroy(gameObject);
                return;
            }
            // Fades linearly to zero: at _t 3 of Life 6, intensity is 1.5.
            _l.intensity = 3f * (1f - _t / Life);
            // _tick starts at 0, so damage lands on the first frame. Without an Owner the field
            // still expires but does no damage.
            if (!Owner || Time.time < _tick) return;
            _tick = Time.time + 0.5f;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!Combat.IsFoe(c, Owner)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                // A ring hits only the outer band: Radius 8 damages foes between 4.8 and 8 away.
                if (d > Radius || (Ring && d < Radius * 0.6f)) continue;
                var hit = Combat.Hit(Owner, c.GetCenterPoint(), Vector3.up);
                hit.m_damage.m_fire = Fire;
                hit.m_damage.m_poison = Poison;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0.2f;
                Combat.Damage(c, hit);
            }
        }
    }
}
