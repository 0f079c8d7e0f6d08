/*
 * Turns attacks with marked weapons into area powers for the local player. A Harmony postfix on
 * Attack.OnAttackTrigger reads the attacker, the weapon and the secondary-attack flag by
 * reflection, then calls Ragnarok.Strike, which picks an effect from the weapon's custom-data
 * kind. Most kinds spawn a Wave. A Wave gathers scenery and destructibles along a line or arc
 * once, then moves its front forward each frame, striking the sorted targets and any foe
 * characters it reaches. The beam and star kinds launch a StarBolt, which sphere-casts forward
 * until it meets a foe or a solid thing or runs out of range, then bursts. Character damage from
 * both goes through Ragnarok.HitCharacter.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    public static class Ragnarok
    {
        /// <summary>
        /// Key in an item's m_customData whose value names the power kind, such as "cleave" or
        /// "star", that Strike switches on.
        /// </summary>
        public const string Mark = "allfather_ragnarok";

        public static string KindOf(ItemDrop.ItemData item)
        {
            // Returns the kind string stored under Mark, or null when the item, its custom data or
            // the key is missing, so callers can treat null as an unmarked weapon.
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(Mark, out var k) ? k : null;
        }

        public static bool Holding(Player p)
        {
            if (p == null) return false;
            // True only when the weapon currently in hand carries a Mark entry.
            return KindOf(p.GetCurrentWeapon()) != null;
        }

        /// <summary>
        /// Both read the config entry on every access, so a changed setting applies from the next
        /// strike onward.
        /// </summary>
        private static float Dmg { get { return Plugin.RagnarokDamage.Value; } }
        private static float Reach { get { return Plugin.RagnarokReach.Value; } }

        /// <summary>
        /// One static cooldown timestamp shared by every caller, compared against Time.time.
        /// </summary>
        private static float _nextStrike;

        /// <summary>Called when an attack triggers: the weapon's powers, tied to the swing
        /// itself rather than a second keypress. Power swings (secondary attack) hit harder
        /// and wider; the short cooldown stops repeated triggers from striking twice over.</summary>
        public static void Strike(Player p, string kind, bool power)
        {
            // A trigger within 0.25 s of the last accepted one is dropped whole, including its
            // effects.
            if (p == null || Time.time < _nextStrike) return;
            _nextStrike = Time.time + 0.25f;
            // Horizontal aim keeps waves level even when the camera looks up or down; only the
            // beam and star kinds use the full 3D AimDir.
            Vector3 aim = AimFlat(p);
            Vector3 origin = p.transform.position + Vector3.up * 0.2f;
            // Power swings scale range, width and damage by 1.5. For example, a power quake ring
            // reaches 25 × 1.5 = 37.5 × Reach.
            float k = power ? 1.5f : 1f;
            Fx.Shake(origin, power ? 3f : 1.5f);
            switch (kind)
            {
                case "cleave":
                    Wave.Line(p, origin, aim, 55f * Reach * k, 6f * k, 60f, Dmg * k, Blood, Storm, false);
                    break;
                case "fire":
                    Wave.Line(p, origin, aim, 50f * Reach * k, 5f * k, 50f, Dmg * k, Flame, new Color(1f, 0.9f, 0.4f), true);
                    break;
                case "quake":
                    // The quake centres on the ground 2.5 m ahead rather than on the player, and
                    // the crater and hit effect share that point.
                    Wave.Ring(p, Combat.Ground(origin + aim * 2.5f), 25f * Reach * k, 360f, aim, 35f, Dmg * k, Gold, new Color(0.55f, 0.45f, 0.3f), false);
                    Meteor.Crater(Combat.Ground(origin + aim * 2.5f), 5f * k, 2f * k);
                    Fx.SpawnNamed(Fx.MeteorHitFx2, origin + aim * 2.5f);
                    break;
                case "ring":
                    Wave.Ring(p, origin, 20f * Reach * k, 360f, aim, 40f, Dmg * k, Storm, Color.white, false);
                    break;
                case "arc":
                    // Degrees is the full arc, so a normal swing covers 100° to each side and a
                    // power swing becomes a full circle.
                    Wave.Ring(p, origin, 35f * Reach * k, power ? 360f : 200f, aim, 45f, Dmg * k, Gold, Storm, false);
                    break;
                case "maw":
                    Wave.Ring(p, origin, 25f * Reach * k, 70f, aim, 50f, Dmg * k, Void, Blood, false);
                    break;
                case "beam":
                {
                    if (power)
                    {
                        // A power beam becomes a star bolt with 1.5× damage, and its range is not
                        // further scaled by k.
                        StarBolt.Fire(p, Combat.Hand(p), AimDir(p), 250f * Reach, 12f, Dmg * 1.5f, Void);
                    }
                    else
                    {
                        Vector3 dir = AimDir(p);
                        Vector3 hand = Combat.Hand(p);
                        // Two overlapping bolts, a wide coloured one under a thin white core, draw
                        // the beam out to the same 100 × Reach the damage line covers.
                        Fx.Bolt(hand, hand + dir * 100f * Reach, 1.2f, Void, 0.6f);
                        Fx.Bolt(hand, hand + dir * 100f * Reach, 0.5f, Color.white, 0.4f);
                        // A fast wave (speed 400) only 3 m wide carries the damage, so foes are
                        // struck along the beam almost at once.
                        Wave.Line(p, hand, dir, 100f * Reach, 3f, 400f, Dmg, Void, Color.white, false);
                    }
                    break;
                }
                case "star":
                    StarBolt.Fire(p, Combat.Hand(p), AimDir(p), 200f * Reach, 9f * k, Dmg * k, Frost);
                    break;
            }
        }

        private static Vector3 AimDir(Player p)
        {
            Vector3 at;
            Collider col;
            // Aims at whatever Combat.Aim reports within 400 m, measured from the hand so the bolt
            // leaves toward that point.
            if (Combat.Aim(p, 400f, out at, out col))
            {
                return (at - Combat.Hand(p)).normalized;
            }
            // With no hit, it falls back to the camera's forward, or the player's own forward when
            // no camera exists; this direction can tilt up or down.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            return cam.forward;
        }

        private static Vector3 AimFlat(Player p)
        {
            Vector3 f = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
            f.y = 0f;
            // If the camera looks almost straight up or down, the flattened vector is shorter than
            // 0.1 and too unstable to use, so the player's facing is used instead.
            if (f.sqrMagnitude < 0.01f) f = p.transform.forward;
            return f.normalized;
        }

        public static void HitCharacter(Player p, Character c, Vector3 from, float dmg, bool fire)
        {
            // Pushes away from the source point with an added upward lift of one unit.
            Vector3 dir = (c.transform.position - from + Vector3.up);
            HitData h = Combat.Hit(p, c.GetCenterPoint(), dir);
            // The shares add up to 1.3 × dmg, or 1.9 × dmg when fire is set. For example, dmg 100
            // gives 50 slash, 30 blunt, 50 lightning, plus 60 fire.
            h.m_damage.m_slash = dmg * 0.5f;
            h.m_damage.m_blunt = dmg * 0.3f;
            h.m_damage.m_lightning = dmg * 0.5f;
            if (fire) h.m_damage.m_fire = dmg * 0.6f;
            h.m_pushForce = 120f;
            h.m_staggerMultiplier = 8f;
            // Unblockable, with heavy push and stagger, so shields do not stop the hit.
            h.m_blockable = false;
            Combat.Damage(c, h);
        }

        private static readonly Color Storm = new Color(0.55f, 0.75f, 1f);
        private static readonly Color Blood = new Color(1f, 0.25f, 0.2f);
        private static readonly Color Flame = new Color(1f, 0.55f, 0.15f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.4f);
        private static readonly Color Frost = new Color(0.6f, 0.9f, 1f);
        private static readonly Color Void = new Color(0.6f, 0.3f, 1f);
    }

    /// <summary>A travelling line of force: gathers the objects in its path up front, then
    /// moves and strikes them as it passes; foes are struck once each as the wavefront
    /// reaches them. Particles and a line give it colour.</summary>
    public class Wave : MonoBehaviour
    {
        /// <summary>
        /// Line waves get angle 0 and a width; the direction is normalised here so Key and the
        /// lateral checks measure in metres.
        /// </summary>
        public static void Line(Player p, Vector3 from, Vector3 dir, float range, float width, float speed, float dmg, Color a, Color b, bool fire)
        {
            GameObject g = new GameObject("Allfather_wave");
            Wave w = g.AddComponent<Wave>();
            w.Setup(p, from, dir.normalized, range, width, 0f, speed, dmg, a, b, fire, false);
        }

        public static void Ring(Player p, Vector3 center, float radius, float degrees, Vector3 facing, float speed, float dmg, Color a, Color b, bool fire)
        {
            GameObject g = new GameObject("Allfather_wave");
            Wave w = g.AddComponent<Wave>();
            // Ring waves sweep in the horizontal plane. A facing with almost no horizontal part
            // falls back to world forward so InArc and Draw still have a direction.
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            // Ring waves get width 0 and a half-angle, which InArc compares against.
            w.Setup(p, center, facing.normalized, radius, 0f, degrees * 0.5f, speed, dmg, a, b, fire, true);
        }

        private Player _p;
        private Vector3 _o, _dir;
        /// <summary>
        /// _d is the distance the front has travelled so far; it grows in Update until it reaches
        /// _range.
        /// </summary>
        private float _range, _width, _angle, _speed, _dmg, _d;
        private bool _ring, _fire;
        private Color _a, _b;
        /// <summary>
        /// Non-character targets sorted by Key; _next indexes the first one not yet struck.
        /// </summary>
        private List<Target> _targets;
        private int _next;
        /// <summary>
        /// Each character is struck at most once per wave; _shattered does the same for scenery
        /// colliders.
        /// </summary>
        private readonly HashSet<Character> _hit = new HashSet<Character>();
        private readonly HashSet<Collider> _shattered = new HashSet<Collider>();
        private ParticleSystem _ps;
        private LineRenderer _lr;
        private Light _light;

        private struct Target
        {
            /// <summary>
            /// Distance along the wave at which the target is struck: radial for rings, projected
            /// along the direction for lines.
            /// </summary>
            public float Key;
            /// <summary>
            /// Null for static scenery that has no IDestructible, which is shattered instead of
            /// damaged.
            /// </summary>
            public IDestructible D;
            public Collider Col;
        }

        private void Setup(Player p, Vector3 o, Vector3 dir, float range, float width, float angle, float speed, float dmg, Color a, Color b, bool fire, bool ring)
        {
            _p = p;
            _o = o;
            _dir = dir;
            _range = range;
            _width = width;
            _angle = angle;
            _speed = speed;
            _dmg = dmg;
            _a = a;
            _b = b;
            _fire = fire;
            _ring = ring;
            // Setup must run before the first Update, because Update reads _targets and _p, which
            // Gather and this method fill in.
            transform.position = o;

            Fx.Flash(o + dir * 6f + Vector3.up * 2f, a, 5f, 30f, 0.35f);
            Fx.SpawnNamed(Fx.ThunderSfx, o);

            _ps = Ascension.Particles(o + dir * 6f, null, 0f,
                ring ? 1.2f : Mathf.Max(0.8f, width * 0.2f), 0f, 1.5f, 0.8f, ring ? 0.7f : 0.8f, a, b, -0.6f);

            _lr = gameObject.AddComponent<LineRenderer>();
            _lr.material = Fx.Mat(Color.white);
            _lr.startColor = a;
            _lr.endColor = b;
            _lr.startWidth = _lr.endWidth = ring ? 1.2f : 1.5f;
            _lr.useWorldSpace = true;
            // Nothing is drawn until Update decides the front has moved far enough.
            _lr.positionCount = 0;
            _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lr.receiveShadows = false;

            _light = new GameObject("light").AddComponent<Light>();
            _light.transform.SetParent(transform, false);
            _light.color = a;
            _light.range = 30f;
            _light.intensity = 3f;
            _light.shadows = LightShadows.None;

            // Gather runs last because it reads _ring, _o, _dir, _range, _width and _angle, all
            // set above.
            Gather();
        }

        private void Gather()
        {
            _targets = new List<Target>();
            bool destroy = Plugin.Destruction;
            // Rings query a sphere of the full radius and leave the arc test for later. Lines use
            // a capsule from origin to end whose radius is half the width plus 2 m, a little wider
            // than the damage band.
            Collider[] cols = _ring
                ? Physics.OverlapSphere(_o, _range, Combat.SolidMask, QueryTriggerInteraction.Ignore)
                : Physics.OverlapCapsule(_o, _o + _dir * _range, _width * 0.5f + 2f, Combat.SolidMask, QueryTriggerInteraction.Ignore);
            var detected = new HashSet<IDestructible>();
            // With Plugin.Destruction off it returns here with an empty list, so the wave strikes
            // characters only.
            if (!destroy) return;
            foreach (Collider c in cols)
            {
                // Any collider belonging to a player, including the caster, is never a target.
                if (c == null || c.GetComponentInParent<Player>() != null) continue;
                IDestructible d = c.GetComponentInParent<IDestructible>();
                if (d is Character) continue; // living things are handled in the live pass
                Vector3 pt = c.bounds.center;
                if (_ring && !InArc(pt)) continue;
                float key = Key(pt);
                // A negative key means the point lies behind a line's origin.
                if (key < 0f) continue;
                if (d == null)
                {
                    // static scenery (not terrain): shattered as the wave passes
                    if (destroy && c.GetComponentInParent<Heightmap>() == null)
                        _targets.Add(new Target { Key = key, D = null, Col = c });
                }
                else
                {
                    Component comp = d as Component;
                    if (comp == null) continue;
                    if (!destroy && comp.GetComponentInParent<WearNTear>() != null) continue;
                    // A destructible is queued once even if several of its colliders were found,
                    // except MineRock5, where every collider stays a separate target.
                    if (!(d is MineRock5) && !detected.Add(d)) continue;
                    _targets.Add(new Target { Key = key, D = d, Col = c });
                }
            }
            // Sorting by Key lets Update walk the list with one advancing index as the front
            // passes each distance.
            _targets.Sort(delegate (Target x, Target y) { return x.Key.CompareTo(y.Key); });
            int rocks = 0;
            // Where runs lazily in sorted order, so all destructibles stay but only the nearest
            // four static-scenery colliders are kept. Take then caps the list at 80 targets with
            // light effects on, or 140 with them off.
            _targets = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.Where(_targets, delegate (Target t) { return t.D != null || rocks++ < 4; }),
                    Plugin.LightEffects.Value ? 80 : 140));
        }

        private float Key(Vector3 pt)
        {
            if (_ring)
            {
                Vector3 f = pt - _o;
                f.y = 0f;
                // Ring keys ignore height, so a target above or below the ring is still struck
                // when the radius reaches it.
                return f.magnitude;
            }
            return Vector3.Dot(pt - _o, _dir);
        }

        private bool InArc(Vector3 pt)
        {
            // A half-angle of 179° or more means a full circle.
            if (_angle >= 179f) return true;
            Vector3 f = pt - _o;
            f.y = 0f;
            // Points within 2 m of the centre horizontally always count, since their direction
            // from the centre is unreliable.
            return f.sqrMagnitude < 4f || Vector3.Angle(_dir, f) <= _angle;
        }

        private void Update()
        {
            if (_p == null)
            {
                // A wave whose caster no longer exists removes itself without striking anything
                // more.
                Destroy(gameObject);
                return;
            }
            _d = Mathf.Min(_range, _d + _speed * Time.deltaTime);
            // Fades from 1 to 0 over the last 15% of the range. For example, at _d = 0.925 ×
            // range, (0.925 − 0.85) / 0.15 = 0.5, so fade is 0.5.
            float fade = 1f - Mathf.Clamp01((_d / _range - 0.85f) / 0.15f);
            // The line and light stay hidden until the front is 6 m out, unless the whole wave is
            // 8 m or shorter.
            if (_d >= 6f || _range <= 8f) Draw(fade);
            else { _lr.positionCount = 0; if (_light != null) _light.intensity = 0f; }

            int struck = 0;
            // At most six destructibles are damaged per frame and the rest wait for later frames,
            // while shattered scenery does not count toward that limit.
            while (_next < _targets.Count && _targets[_next].Key <= _d && struck < 6)
            {
                Target t = _targets[_next++];
                if (t.Col == null) continue;
                if (t.D == null)
                {
                    if (_shattered.Add(t.Col)) Flight.Shatter(t.Col, t.Col.bounds.center);
                }
                else if (t.D as Component != null)
                {
                    // Destructibles take double the wave's damage.
                    Combat.Hit1(_p, t.D, t.Col, t.Col.bounds.center, _dmg * 2f, 6f);
                    struck++;
                }
            }

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || _hit.Contains(c) || !Combat.IsFoe(c, _p)) continue;
                Vector3 pt = c.transform.position;
                float key = Key(pt);
                // Allows one extra metre past the front, so a foe just ahead of it is struck on
                // this frame.
                if (key < 0f || key > _d + 1f) continue;
                if (_ring)
                {
                    if (!InArc(pt)) continue;
                }
                else
                {
                    Vector3 lat = pt - (_o + _dir * key);
                    lat.y = 0f;
                    // For lines, the horizontal distance from the wave's axis at that key must be
                    // within half the width plus the character's radius.
                    if (lat.magnitude > _width * 0.5f + c.GetRadius()) continue;
                }
                _hit.Add(c);
                Ragnarok.HitCharacter(_p, c, _o, _dmg, _fire);
            }

            // The wave ends only when the front has reached full range and every queued target has
            // been processed, so a backlog from the per-frame limit is still drained.
            if (_d >= _range && _next >= _targets.Count)
            {
                // The particle system is destroyed two seconds later rather than together with the
                // wave.
                if (_ps != null) Destroy(_ps.gameObject, 2f);
                Destroy(gameObject);
            }
        }

        private static Vector3 Ground(Vector3 pt)
        {
            float g;
            // Keeps the point unchanged when no ground height is available.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pt, out g))
                pt.y = g;
            return pt;
        }

        private void Draw(float fade)
        {
            Color a = _a; a.a = fade;
            Color b = _b; b.a = fade;
            _lr.startColor = a;
            _lr.endColor = b;
            int count = Plugin.LightEffects.Value ? 2 : 5;

            if (_ring)
            {
                float half = _angle >= 179f ? 180f : _angle;
                // About one segment per 40 degree-metres of arc, clamped to 8 to 40. For example,
                // _d = 20 with half = 180 gives 90, so 40 segments; _d = 10 with half = 35 gives
                // 9.
                int seg = Mathf.Clamp(Mathf.RoundToInt(_d * half / 40f), 8, 40);
                _lr.positionCount = seg + 1;
                for (int i = 0; i <= seg; i++)
                {
                    float a0 = Mathf.Lerp(-half, half, i / (float)seg);
                    Vector3 pt = _o + Quaternion.Euler(0f, a0, 0f) * _dir * _d;
                    pt = Ground(pt) + Vector3.up * 0.8f;
                    _lr.SetPosition(i, pt);
                    // Particles are emitted at every fourth point, two each with light effects on,
                    // otherwise five.
                    if (_ps != null && i % 4 == 0)
                    {
                        _ps.transform.position = pt;
                        _ps.Emit(count);
                    }
                }
                // The middle point of the arc carries the wave's transform, and with it the child
                // light.
                transform.position = _lr.GetPosition(seg / 2);
            }
            else
            {
                Vector3 center = _o + _dir * _d;
                // Horizontal vector perpendicular to the direction, half the width long, so pa and
                // pb mark the wave's two edges.
                Vector3 side = Vector3.Cross(Vector3.up, _dir).normalized * _width * 0.5f;
                Vector3 pa = Ground(center - side) + Vector3.up * 1.0f;
                Vector3 pb = Ground(center + side) + Vector3.up * 1.0f;
                // The raised middle point makes the line a shallow chevron whose ends sit 1 m
                // above the ground and whose centre sits 2.5 m above it.
                Vector3 mid = Ground(center) + Vector3.up * 2.5f;
                if (Mathf.Abs(_dir.y) > 0.3f)
                {
                    // pointing up or down: the Ground pass would flatten the far end,
                    // so keep the wedge's true height.
                    pa = center - side;
                    pb = center + side;
                    mid = center;
                }
                _lr.positionCount = 3;
                _lr.SetPosition(0, pa);
                _lr.SetPosition(1, mid);
                _lr.SetPosition(2, pb);
                transform.position = mid;
                if (_ps != null)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        // Four puffs spread evenly from edge to edge, each lifted a random 0 to 2
                        // m.
                        _ps.transform.position = Vector3.Lerp(pa, pb, i / 3f) + Vector3.up * Random.Range(0f, 2f);
                        _ps.Emit(count);
                    }
                }
            }
            // The light dims together with the line.
            if (_light != null) _light.intensity = 3f * fade;
        }
    }

    /// <summary>A fast destructive bolt: flies until it meets something that is neither
    /// the caster nor a friend, or runs out of range, then bursts.</summary>
    public class StarBolt : MonoBehaviour
    {
        private Player _p;
        private Vector3 _dir;
        /// <summary>
        /// Remaining range; Update subtracts each frame's step from it.
        /// </summary>
        private float _left;
        private float _radius;
        private float _dmg;
        private Color _c;
        private LineRenderer _lr;
        private ParticleSystem _trail;
        /// <summary>
        /// Small bolts use fewer trail particles and a lighter burst, and they skip the sound at
        /// launch.
        /// </summary>
        private bool _small;

        public static void Fire(Player p, Vector3 from, Vector3 dir, float range, float radius, float dmg, Color c)
        {
            // Default overload: a full-size bolt.
            Fire(p, from, dir, range, radius, dmg, c, false);
        }

        public static void Fire(Player p, Vector3 from, Vector3 dir, float range, float radius, float dmg, Color c, bool small)
        {
            GameObject g = new GameObject("Allfather_star");
            g.transform.position = from;
            StarBolt s = g.AddComponent<StarBolt>();
            s._p = p;
            s._dir = dir.normalized;
            s._left = range;
            s._radius = radius;
            s._dmg = dmg;
            s._c = c;
            s._small = small;

            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.material = Fx.Mat(Color.white);
            lr.startColor = Color.white;
            // The trail line fades from white at the head to transparent in the bolt's colour at
            // the tail.
            lr.endColor = new Color(c.r, c.g, c.b, 0f);
            lr.startWidth = 0.9f;
            lr.endWidth = 0.1f;
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s._lr = lr;

            Light li = g.AddComponent<Light>();
            li.color = c;
            li.range = 18f;
            li.intensity = 4f;
            li.shadows = LightShadows.None;

            // The trail is parented to the bolt so it follows it; Burst detaches it.
            s._trail = Ascension.Particles(Vector3.zero, g.transform, small ? 40f : 120f, 0.3f, 0f, 0.5f, 0.6f, 0.4f, c, Color.white, 0f);
            if (!small) Fx.SpawnNamed(Fx.ThunderSfx, from);
        }

        /// <summary>
        /// Metres per second; at 60 frames per second each step is 4 m.
        /// </summary>
        private const float Speed = 240f;

        private void Update()
        {
            float step = Speed * Time.deltaTime;
            Vector3 pos = transform.position;
            // Swept through both the solid and the character layers; strikes whatever
            // stands in its path, creature or thing. Nearest first, the caster and
            // friendly characters never struck.
            RaycastHit hit = new RaycastHit();
            bool any = false;
            foreach (RaycastHit h in System.Linq.Enumerable.OrderBy(
                Physics.SphereCastAll(pos, 0.4f, _dir, step, Combat.SolidMask | Combat.CharMask, QueryTriggerInteraction.Ignore),
                x => x.distance))
            {
                // Colliders under the caster's transform are skipped, so a bolt leaving the hand
                // does not hit its own caster.
                if (h.collider == null || (_p != null && h.collider.transform.IsChildOf(_p.transform))) continue;
                Character c = h.collider.GetComponentInParent<Character>();
                if (c != null && (c == _p || !Combat.IsFoe(c, _p))) continue;
                hit = h;
                any = true;
                break;
            }
            // Bursts on a hit or when the remaining range is no more than one step. For example,
            // with 3 m left and a 4 m step, it bursts 3 m ahead rather than overshooting.
            if (any || _left <= step)
            {
                Burst(any ? hit.point : pos + _dir * Mathf.Min(step, _left));
                return;
            }
            _left -= step;
            transform.position = pos + _dir * step;
            _lr.SetPosition(0, transform.position);
            // The trail line runs from the head 12 m back along the flight path.
            _lr.SetPosition(1, transform.position - _dir * 12f);
        }

        private void Burst(Vector3 at)
        {
            // Visual and sound effects play even when the caster is gone; only the damage and
            // terrain changes below need _p.
            Fx.Flash(at + Vector3.up * 2f, _c, _small ? 10f : 25f, _radius * 4f, _small ? 0.5f : 1.2f);
            Fx.Ring(at, _radius, _c, _small ? 0.6f : 1f, _small ? 1.5f : 3f);
            Fx.SpawnNamed(Fx.MeteorHitFx, at);
            Fx.SpawnNamed(Fx.ExplosionSfx, at);
            Fx.Shake(at, _small ? 1.5f : 6f);
            if (!_small)
            {
                Fx.Ring(at, _radius * 0.6f, Color.white, 0.7f, 2f);
                Fx.SpawnNamed(Fx.MeteorHitFx2, at);
                Fx.SpawnNamed(Fx.ThunderSfx, at);
                for (int i = 0; i < 8; i++)
                    Fx.Bolt(at + Vector3.up * 0.5f, Combat.Ground(at + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * _radius * Random.Range(0.6f, 1f)), 0.4f, _c, 0.4f);
            }

            ParticleSystem ps = Ascension.Particles(at, null, 0f, 2f, 0f, _radius * 0.8f, 1.6f, 0.9f, _c, Color.white, 0.6f);
            ps.Emit(_small ? 60 : Plugin.LightEffects.Value ? 200 : 600);
            Destroy(ps.gameObject, 3f);

            if (_p != null)
            {
                var hit = new List<Character>();
                Character.GetCharactersInRange(at, _radius, hit);
                foreach (Character c in hit)
                {
                    if (Combat.IsFoe(c, _p))
                        Ragnarok.HitCharacter(_p, c, at, _dmg * (1f - Mathf.Clamp01(Vector3.Distance(c.transform.position, at) / _radius) * 0.5f), false);
                }
                // Destructibles inside the radius go through Combat.Blast at double damage.
                Combat.Blast(_p, at, _radius, _dmg * 2f);
                if (Plugin.Destruction)
                {
                    // shatter non-destructible scenery (not terrain) in the inner radius too
                    foreach (Collider c in Physics.OverlapSphere(at, _radius * 0.6f, Combat.SolidMask, QueryTriggerInteraction.Ignore))
                    {
                        if (c != null && c.GetComponentInParent<IDestructible>() == null
                            && c.GetComponentInParent<Heightmap>() == null)
                            Flight.Shatter(c, at);
                    }
                }
                Meteor.Crater(at, _radius * 0.4f, _radius * 0.15f);
            }
            if (_trail != null)
            {
                // Detaching the trail and stopping its emission lets it outlive the bolt's
                // GameObject for one second instead of vanishing with it.
                _trail.transform.SetParent(null, true);
                var em = _trail.emission;
                em.enabled = false;
                Destroy(_trail.gameObject, 1f);
            }
            Destroy(gameObject);
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class Patch_RagnarokStrike
    {
        /// <summary>
        /// The attack's private fields are read by reflection, since the postfix only receives the
        /// Attack instance.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_Char = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly System.Reflection.FieldInfo F_Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly System.Reflection.FieldInfo F_Second = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

        private static void Postfix(Attack __instance)
        {
            try
            {
                // Nothing happens unless Plugin.Mantle is set, and only for the local player's own
                // attacks.
                if (!Plugin.Mantle) return;
                var who = F_Char.GetValue(__instance) as Player;
                if (who == null || who != Player.m_localPlayer) return;
                string kind = Ragnarok.KindOf(F_Weapon.GetValue(__instance) as ItemDrop.ItemData);
                if (kind == null) return;
                // If the secondary-attack field cannot be found, every swing counts as a normal
                // swing.
                bool power = F_Second != null && (bool)F_Second.GetValue(who);
                Ragnarok.Strike(who, kind, power);
            }
            catch (System.Exception ex)
            {
                // Any exception is caught and logged at debug level, so it does not escape into
                // the game's attack handling.
                Plugin.Log.LogDebug("Ragnarok: " + ex.Message);
            }
        }
    }
}
