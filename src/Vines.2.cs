/*
 * Creates a short-lived root field at an aimed point. Vines.Cast grounds the target, adds a
 * VineGrove object there, plays effects and calls SummonRoots for tamed root creatures tagged with
 * an expiry time. Each half second, VineGrove damages the owner's foes inside its flat radius, and
 * the first time it catches a character it also coils, freezes and strikes it. VineWrap draws
 * LineRenderer strands whose points are recomputed every frame, either as a spiral around a caught
 * character or as a swaying tendril, and all strands share the material from Vines.Mat.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Allfather
{
    /// <summary>Plant abilities: roots and vine growth.</summary>
    public static class Vines
    {
        public static readonly Color Dark = new Color(0.16f, 0.32f, 0.07f, 1f);
        public static readonly Color Light = new Color(0.42f, 0.75f, 0.18f, 1f);
        public static readonly Color Bark = new Color(0.30f, 0.22f, 0.12f, 1f);

        /// <summary>
        /// Created on the first call and shared by every strand afterwards.
        /// </summary>
        private static Material _mat;
        /// <summary>A shared material for the vine strands.</summary>
        public static Material Mat()
        {
            if (_mat != null) return _mat;
            // Falls back to Fx.AddShader when Sprites/Default cannot be found.
            var sh = Shader.Find("Sprites/Default") ?? Fx.AddShader;
            _mat = new Material(sh);
            return _mat;
        }

        /// <summary>A grove of animated roots where they're aimed, pinning the foe's feet for a few seconds.</summary>
        public static void Cast(Player p)
        {
            Combat.Aim(p, 60f, out Vector3 at, out _);
            // Aim points closer than 5 m are replaced by a spot 7 m ahead, so the grove does not
            // sit on the caster.
            if (Vector3.Distance(at, p.transform.position) < 5f) at = p.transform.position + p.transform.forward * 7f;
            at = Combat.Ground(at);

            var snagGo = new GameObject("Allfather_vines");
            snagGo.transform.position = at;
            var snag = snagGo.AddComponent<VineGrove>();
            // Radius and Life are set before the grove's Start runs, so the leaf emitter uses
            // these values.
            snag.Owner = p;
            snag.Radius = 9f;
            snag.Life = 7f;

            Fx.SpawnNamed(Fx.DustFx, at);
            Fx.Flash(at + Vector3.up, Light, 5f, 18f, 0.8f);
            Fx.Ring(at, 9f, Light, 0.7f, 0.5f);
            Fx.Shake(at, 1.5f);
            // Tries the cultivator sound first, then the mud hit, and gives null when the scene is
            // missing.
            var rumble = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_build_cultivator") ?? ZNetScene.instance.GetPrefab("sfx_MudHit") : null;
            Fx.SpawnNamed(rumble, at);
            Fx.SpawnNamed(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_tree_fall") : null, at);

            SummonRoots(p, at, 3);
            p.Message(MessageHud.MessageType.Center, "Yggdrasil answers");
        }

        /// <summary>Drops a few tame living roots near the cast point.</summary>
        private static void SummonRoots(Player p, Vector3 at, int count)
        {
            if (ZNetScene.instance == null || ZNet.instance == null) return;
            GameObject prefab = null;
            // Uses the first prefab name that exists; with neither, no roots are summoned.
            foreach (var name in new[] { "TentaRoot", "staff_greenroots_tentaroot" })
            {
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) break;
            }
            if (prefab == null) return;

            // Expiry is 20 s ahead in network time, stored as a float on each root's ZDO.
            double until = ZNet.instance.GetTimeSeconds() + 20.0;
            for (int i = 0; i < count; i++)
            {
                // Roots are spaced evenly around the point with up to 1 rad of random offset, 2 to
                // 5 m out.
                float a = i / (float)count * Mathf.PI * 2f + Random.Range(0f, 1f);
                Vector3 spot = Combat.Ground(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(2f, 5f));
                var go = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                var c = go.GetComponent<Character>();
                // Roots without a Character still spawn, but are not levelled or tamed.
                if (c != null) { c.SetLevel(3); c.SetTamed(true); }
                var z = go.GetComponent<ZNetView>();
                if (z != null && z.IsValid()) z.GetZDO().Set("allfather_until", (float)until);
            }
        }
    }

    /// <summary>
    /// A patch of roots at the cast point: it sheds leaves, lashes vines out of the ground around it, and
    /// every half second snags and damages foes inside its radius.
    /// </summary>
    public class VineGrove : MonoBehaviour
    {
        public Player Owner;
        public float Radius = 9f;
        public float Life = 7f;

        /// <summary>
        /// _t is the grove's age in seconds; _tick is the Time.time when the next damage pass is
        /// allowed, and 0 makes the first Update tick at once.
        /// </summary>
        private float _t;
        private float _tick;
        /// <summary>
        /// HashSet.Add returns false for characters already present, so each foe is snagged only
        /// once per grove.
        /// </summary>
        private readonly HashSet<Character> _caught = new HashSet<Character>();
        private ParticleSystem _ps;

        private void Start()
        {
            _ps = Ascension.Particles(Vector3.up * 0.3f, transform, 120f, Radius, 0.4f, 2.5f, 1.2f, 0.35f,
                Vines.Light, Vines.Bark, 0.4f);
            var sh = _ps.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = Radius;
            // Rotating by -90° on X lays the circle emitter flat on the ground.
            _ps.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            // lashes of vine rising out of the ground around the grove
            for (int i = 0; i < 7; i++)
            {
                // Random points are flattened and kept within 90% of the radius, then snapped to
                // the ground.
                var start = Combat.Ground(transform.position + Random.insideUnitSphere.Flat() * Radius * 0.9f);
                VineWrap.Lash(start, Random.Range(2.5f, 5f), 2.5f);
            }
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // The grove ends when its life runs out or its owner is gone.
            if (_t > Life || Owner == null) { Retire(); return; }
            if (Time.time < _tick) return;
            _tick = Time.time + 0.5f;

            float dmg = Plugin.VineDamage.Value;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!Combat.IsFoe(c, Owner)) continue;
                Vector3 d = c.transform.position - transform.position; d.y = 0f;
                // Only horizontal distance counts, so height differences are ignored.
                if (d.magnitude > Radius) continue;

                if (_caught.Add(c))
                {
                    // snag them: coil around them, pin them fast and strike once
                    VineWrap.Coil(c, Life - _t);
                    Frozen.Freeze(c, Mathf.Min(4f, Life - _t), Vines.Light);
                    var h = Combat.Hit(Owner, c.GetCenterPoint(), Vector3.down);
                    // The snag hit deals full configured damage as pierce with heavy stagger.
                    h.m_damage.m_pierce = dmg;
                    h.m_pushForce = 0f; h.m_staggerMultiplier = 4f;
                    Combat.Damage(c, h);
                }

                // Every pass, including the snag pass, adds 25% as blunt and 15% as poison: a
                // damage of 20 gives 5 blunt and 3 poison each half second.
                var w = Combat.Hit(Owner, c.GetCenterPoint(), Vector3.down);
                w.m_damage.m_blunt = dmg * 0.25f;
                w.m_damage.m_poison = dmg * 0.15f;
                w.m_pushForce = 0f; w.m_staggerMultiplier = 0.2f;
                Combat.Damage(c, w);
            }
        }

        private void Retire()
        {
            if (_ps != null)
            {
                // The emitter is unparented so its particles can fade for 2 s after the grove is
                // destroyed.
                _ps.transform.SetParent(null);
                _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(_ps.gameObject, 2f);
            }
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Animated vine strands: either coiling up around a caught character, or a standalone lash
    /// whipping up out of the ground. They grow in, then shrink away at the end of their life.
    /// </summary>
    public class VineWrap : MonoBehaviour
    {
        private Transform _target;     // the character it wraps (or null for a standalone lash)
        private Character _c;
        private Vector3 _base;         // where a standalone lash is anchored
        private float _height;
        private float _radius;
        private float _life;
        private float _t;
        /// <summary>
        /// Phase offset for all strands; only lashes set it, so coils start at 0.
        /// </summary>
        private float _spin;
        private bool _lash;

        private readonly List<LineRenderer> _strands = new List<LineRenderer>();
        /// <summary>
        /// Vertex count per strand.
        /// </summary>
        private const int Points = 36;

        public static void Coil(Character c, float life)
        {
            var go = new GameObject("Allfather_vinewrap");
            var w = go.AddComponent<VineWrap>();
            w._c = c;
            w._target = c.transform;
            // The lifetime has a floor of 1.5 s.
            w._life = Mathf.Max(1.5f, life);
            // Wraps slightly outside the character's radius, kept between 0.4 and 4 m.
            w._radius = Mathf.Clamp(c.GetRadius() * 1.15f, 0.4f, 4f);
            // Height is 2.1 times the centre point's height above the feet, clamped to 1..9 m: a
            // centre 1 m up gives 2.1 m.
            w._height = Mathf.Clamp((c.GetCenterPoint().y - c.transform.position.y) * 2.1f, 1f, 9f);
            // Three strands, with width at 22% of the radius, clamped to 0.08..0.5.
            w.Build(3, Mathf.Clamp(w._radius * 0.22f, 0.08f, 0.5f));
        }

        /// <summary>A standalone rooted tendril whipping up out of the ground.</summary>
        public static void Lash(Vector3 at, float height, float life)
        {
            var go = new GameObject("Allfather_vinelash");
            var w = go.AddComponent<VineWrap>();
            w._lash = true;
            w._base = at;
            w._life = life;
            w._height = height;
            w._radius = 0.35f;
            w._spin = UnityEngine.Random.Range(0f, 6.28f);
            w.Build(2, 0.14f);
        }

        private void Build(int strands, float width)
        {
            for (int s = 0; s < strands; s++)
            {
                var go = new GameObject("strand");
                // Parented so destroying the wrap also removes its strands.
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.material = Vines.Mat();
                // Positions are written in world space, so the parent object's own transform does
                // not matter.
                lr.useWorldSpace = true;
                lr.positionCount = Points;
                lr.numCapVertices = 2;
                // Tapers from 1.6 times the width at the root to 0.25 times at the tip.
                lr.widthCurve = new AnimationCurve(
                    new Keyframe(0f, width * 1.6f),
                    new Keyframe(1f, width * 0.25f));
                // Strands alternate between a dark or bark root colour, and each fades to light
                // green at the tip.
                lr.colorGradient = Grad(s % 2 == 0 ? Vines.Dark : Vines.Bark, Vines.Light);
                lr.shadowCastingMode = ShadowCastingMode.Off;
                _strands.Add(lr);
            }
            // Drawn at once so the strands have valid positions before the first Update.
            Draw();
        }

        private static Gradient Grad(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Lashes end only on time; coils also end when their character dies or is destroyed.
            if (_t > _life || !_lash && (_c == null || _c.IsDead())) { Destroy(gameObject); return; }
            Draw();
        }

        private void Draw()
        {
            // grow in over half a second, shrink away over the last 0.6 seconds
            float grow = Mathf.Clamp01(_t / 0.5f) * Mathf.Clamp01((_life - _t) / 0.6f);
            // A coil re-grounds under its target every frame, so it follows a moving character.
            Vector3 root = _lash ? _base : Combat.Ground(_target.position);
            for (int s = 0; s < _strands.Count; s++)
            {
                var lr = _strands[s];
                // Strands are spaced evenly in phase around the circle.
                float phase = s * Mathf.PI * 2f / _strands.Count + _spin;
                for (int p = 0; p < Points; p++)
                {
                    float u = p / (float)(Points - 1);
                    float h = u * _height * grow;
                    Vector3 pos;
                    if (_lash)
                    {
                        // Sway scales with u, so the base stays put while the tip whips.
                        float sway = Mathf.Sin(Time.time * 6f + phase + u * 3f) * u * 1.2f;
                        // Each lash twists through 7 radians from base to tip.
                        pos = root + new Vector3(Mathf.Cos(phase + u * 7f) * _radius + sway, h, Mathf.Sin(phase + u * 7f) * _radius + sway * 0.5f);
                    }
                    else
                    {
                        // The coil makes 2.5 turns up its height and slowly rotates over time.
                        float ang = phase + u * Mathf.PI * 2f * 2.5f + Time.time * 0.6f;
                        // The radius narrows from 1.15 times to 0.8 times _radius at the top.
                        float r = _radius * (1.15f - 0.35f * u);
                        pos = root + new Vector3(Mathf.Cos(ang) * r, h, Mathf.Sin(ang) * r);
                    }
                    lr.SetPosition(p, pos);
                }
            }
        }
    }

    internal static class VecExt
    {
        public static Vector3 Flat(this Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
