/*
 * Runs a toggled radiant form on top of the player's usual powers, along with the powers that
 * belong to it. Toggle either starts the Ascend coroutine or calls Descend. Ascend sets Active,
 * plays its effects, waits 0.35 s, then dresses the player in attachments and swaps Plugin.Current
 * and Plugin.CurrentRight to the form's two powers, saving the old ones for Descend to restore.
 * Tick animates the attachments while the form lasts, runs the timed corona and blades, and ends
 * the form when its conditions fail. All state is static, so only one form, beam and blade halo
 * exist at a time, and each power gates itself with its own next-use time compared against
 * Time.time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// Supreme: a radiant form raised on top of the Allfather's powers. While it is
    /// active the player wears a halo, a crown, two turning rings, a warm light and
    /// a haze of sunlight, burns foes close by, and has Let There Be Light and
    /// Final Judgement as his powers.
    /// </summary>
    public static class Supreme
    {
        public const string Form = "supreme";
        /// <summary>
        /// Set at the very start of Ascend, before its wait. A second Toggle during that wait
        /// therefore calls Descend, and Ascend's check after the wait sees Active false and stops
        /// before dressing.
        /// </summary>
        public static bool Active;
        public const float Scale = 1.35f;

        /// <summary>
        /// The powers held before ascending, restored by Descend. If Descend runs during Ascend's
        /// 0.35 s wait, before these are refreshed, the restored values are those saved by the
        /// previous ascent, or Lightning and Bifrost if there was none.
        /// </summary>
        static Power _wasLeft = Power.Lightning;
        static Power _wasRight = Power.Bifrost;

        /// <summary>
        /// Active alone decides the direction. Ascend runs as a coroutine on Plugin.Instance
        /// because it waits part way through, while Descend runs at once and shows its effects.
        /// </summary>
        public static void Toggle(Player p)
        {
            if (p == null) return;
            if (Active) { Descend(p, true); return; }
            Plugin.Instance.StartCoroutine(Ascend(p));
        }

        static System.Collections.IEnumerator Ascend(Player p)
        {
            // Returns if a second Ascend has already started, since Active is set before the first
            // yield.
            if (Active) yield break;
            Active = true;
            var at = p.transform.position;

            FlightPose.ReachUp(1f);

            // bolts straight down from the heavens
            Fx.Flash(at + Vector3.up * 4f, White, 20f, 80f, 2f);
            // Four bolts from 200 m above, jittered by up to 3 m, with widths 3.5, 2.9, 2.3 and
            // 1.7, alternating white and gold.
            for (int i = 0; i < 4; i++)
                Fx.Bolt(at + Vector3.up * 200f + Random.insideUnitSphere * 3f, at,
                    3.5f - i * 0.6f, i % 2 == 0 ? White : Gold, 1.2f);

            // a column rising up to the sky
            var rise = Ascension.Particles(at, null, 0, 2f, 4f, 0.5f, 2.5f, 0.35f, Sun, Color.white, -1.2f);
            // The particle system is burst once rather than left emitting, then destroyed after 4
            // s so the column does not linger.
            rise.Emit(1200);
            Object.Destroy(rise.gameObject, 4f);

            Fx.Ring(at, 30f, Gold, 1.6f, 3f);
            Fx.Ring(at, 18f, White, 1.1f, 2f);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            Fx.SpawnNamed(Fx.OdinFx, at);
            Fx.Shake(at, 6f);
            // The attachments and the power swap wait for the strike to land visually.
            yield return new WaitForSeconds(0.35f);

            // During the wait the player may have been destroyed (Unity's null), or Descend may
            // have cleared Active. In either case nothing is dressed and the powers are not
            // swapped.
            if (p == null || !Active) yield break;
            Dress(p);

            // Saved before being overwritten so that Descend can put them back.
            _wasLeft = Plugin.Current;
            _wasRight = Plugin.CurrentRight;
            Plugin.Current = Power.LetThereBeLight;
            Plugin.CurrentRight = Power.FinalJudgement;

            Fx.Valknut(at + Vector3.up * 14f, 6f, Gold, 2.5f);
            Fx.Ring(at, 45f, White, 2f, 4f);
            Fx.Flash(at + Vector3.up * 3f, Sun, 30f, 100f, 1.5f);
            // Errors from the HUD call are swallowed so the rest of the ascent still runs.
            try { if (MessageHud.instance != null) MessageHud.instance.ShowBiomeFoundMsg("The One Above All", true); } catch { }
            p.Message(MessageHud.MessageType.TopLeft,
                "Your wheels are Radiance (hold G) and Dominion (hold B). " +
                "Choose Odin on the shapes wheel to return.");
        }

        public static void Descend(Player p, bool show)
        {
            // A second call, or a call while not in the form, does nothing.
            if (!Active) return;
            Active = false;
            // Undress runs first, which strips the glow material from the body and destroys the
            // halo, crown and root.
            Undress();

            // bring him down to the ground
            Levitate.Land(p);

            // The beam and the blade halo are torn down with the form, so neither outlives it.
            EndBeam();
            EndBlades();
            Plugin.Current = _wasLeft;
            Plugin.CurrentRight = _wasRight;

            // Tick passes show as false when the form ends because of death or a change of form,
            // so no message or effect plays then.
            if (show && p != null)
            {
                var c = p.GetCenterPoint();
                // a downward rush rather than a glow, so turning back to the
                // Allfather's shape does not read as going up again
                var fall = Ascension.Particles(c, null, 0f, 1.5f, 2f, 2f, 1.5f, 0.25f, Sun, Color.white, 0.3f);
                fall.Emit(400);
                Object.Destroy(fall.gameObject, 2.5f);
                Fx.Flash(c, Sun, 8f, 20f, 0.8f);
                p.Message(MessageHud.MessageType.Center, "You return to the Allfather's shape");
            }
        }

        /// <summary>
        /// The three tints shared by every effect in this class.
        /// </summary>
        static readonly Color Sun = new Color(1f, 0.92f, 0.7f);
        static readonly Color White = new Color(0.95f, 0.97f, 1f);
        static readonly Color Gold = new Color(1f, 0.78f, 0.35f);

        /// <summary>
        /// Reflection handle to Character's m_head field, resolved once when the class loads. Dress
        /// reads the head transform through it and falls back to the root when the value is null.
        /// </summary>
        static readonly FieldInfo F_Head = AccessTools.Field(typeof(Character), "m_head");

        /// <summary>
        /// Parent of the light, rings and aura, attached to the player. Destroying it takes them
        /// along. The halo and crown may hang from the head instead, so Undress destroys those two
        /// separately.
        /// </summary>
        static GameObject _root;
        static Transform _halo;
        static Transform _ringA;
        static Transform _ringB;
        static Transform _crown;
        static Light _light;
        static ParticleSystem _aura;
        /// <summary>
        /// Every renderer that has had _glow appended, kept so Undress can remove it again.
        /// </summary>
        static readonly List<Renderer> _lit = new List<Renderer>();

        /// <summary>
        /// Undress runs first so that repeated calls, such as Tick rebuilding after _root is lost,
        /// never stack a second set of attachments or materials.
        /// </summary>
        static void Dress(Player p)
        {
            Undress();
            _root = new GameObject("Allfather_supreme");
            _root.transform.SetParent(p.transform, false);
            _root.transform.localPosition = Vector3.zero;

            // a warm light over and around him
            var l = new GameObject("light").AddComponent<Light>();
            l.transform.SetParent(_root.transform, false);
            l.transform.localPosition = Vector3.up * 1.6f;
            l.type = LightType.Point;
            l.color = Sun;
            l.intensity = 2.2f;
            l.range = 16f;
            l.shadows = LightShadows.None;
            _light = l;

            // the halo sits on his head, so it keeps level with how he is held
            var head = F_Head.GetValue(p) as Transform;
            _halo = Circle("halo", 0.55f, 0.07f, Gold, 64).transform;
            _halo.SetParent(head != null ? head : _root.transform, false);
            _halo.localPosition = head != null ? Vector3.zero : Vector3.up * 2.1f;

            _crown = Circle("crown", 0.32f, 0.05f, White, 48).transform;
            _crown.SetParent(head != null ? head : _root.transform, false);

            // The two rings share a height of 1.1 m but differ in radius, width and colour. Tick
            // gives them opposite tumbling motions.
            _ringA = Circle("ringA", 1.7f, 0.06f, Gold, 96).transform;
            _ringA.SetParent(_root.transform, false);
            _ringA.localPosition = Vector3.up * 1.1f;
            _ringB = Circle("ringB", 2.1f, 0.04f, White, 96).transform;
            _ringB.SetParent(_root.transform, false);
            _ringB.localPosition = Vector3.up * 1.1f;

            // a fine haze of light rising around him, Ascension's particles
            // but pale and slow
            _aura = Ascension.Particles(Vector3.up * 1.1f, _root.transform, 60f, 1.4f, 1.2f, 0.2f,
                1.8f, 0.14f, Sun, Color.white, -0.25f);

            // the sun shines through him
            _glow = new Material(Fx.AddShader);
            Light(p);
        }

        static Material _glow;

        /// <summary>
        /// Appends _glow as an extra material slot to each mesh and skinned mesh renderer under the
        /// player's visual. For example, a renderer with two materials gets an array of three with
        /// _glow at index 2. Renderers that already hold _glow are skipped, which lets Tick call
        /// this every 2 s to catch renderers that appeared after Dress without adding duplicates.
        /// </summary>
        static void Light(Player p)
        {
            if (_glow == null || p == null) return;
            var body = p.GetVisual();
            if (body == null) return;
            foreach (var r in body.GetComponentsInChildren<Renderer>())
            {
                // && binds tighter than ||, so a renderer is skipped when it is null or is neither
                // type. Line and particle renderers, including the halo and crown when they hang
                // under the head, never receive the glow.
                if (r == null || !(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                var mats = r.sharedMaterials;
                if (mats.Contains(_glow)) continue;
                var next = new Material[mats.Length + 1];
                mats.CopyTo(next, 0);
                next[mats.Length] = _glow;
                // The new array is written back through sharedMaterials, and the renderer is
                // recorded once in _lit so Undress can find it.
                r.sharedMaterials = next;
                if (!_lit.Contains(r)) _lit.Add(r);
            }
        }

        /// <summary>
        /// Filters _glow out of each recorded renderer. Renderers already destroyed compare equal
        /// to null and are passed over.
        /// </summary>
        static void Undress()
        {
            foreach (var r in _lit)
                if (r != null) r.sharedMaterials = r.sharedMaterials.Where(m => m != _glow).ToArray();
            _lit.Clear();
            if (_halo != null) Object.Destroy(_halo.gameObject);
            if (_crown != null) Object.Destroy(_crown.gameObject);
            if (_root != null) Object.Destroy(_root);
            // Clearing the references makes Tick's _root check fail so Dress runs again, and lets
            // the null checks in Tick skip the missing parts.
            _root = null; _ringB = null; _ringA = null; _crown = null; _halo = null; _light = null; _aura = null;
        }

        /// <summary>
        /// Builds a closed ring of n evenly spaced points in the local XY plane, so the ring faces
        /// local Z and follows its transform's rotation. With n = 64 the points are 2π/64 ≈ 0.098
        /// rad apart, and loop joins the last point back to the first.
        /// </summary>
        static LineRenderer Circle(string name, float radius, float width, Color c, int n)
        {
            var go = new GameObject("Allfather_supreme_" + name);
            var lr = go.AddComponent<LineRenderer>();
            lr.material = Fx.Mat(Color.white);
            lr.startColor = c; lr.endColor = c;
            lr.startWidth = width; lr.endWidth = width;
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = n;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0));
            }
            return lr;
        }

        /// <summary>
        /// Does nothing unless the form is active, and returns false on every path shown. Death,
        /// losing the mantle, or taking another form ends the form quietly through Descend before
        /// anything else runs.
        /// </summary>
        public static bool Tick(Player p, bool ui)
        {
            if (!Active) return false;
            // dead, without the mantle or in another form, Supreme ends
            if (p == null || p.IsDead() || !Plugin.Mantle || Plugin.InForm) { Descend(p, false); return false; }
            // Rebuilds the attachments whenever the root is null or has been destroyed with its
            // parent.
            if (_root == null) Dress(p);

            float t = Time.time;
            // Each ring is tilted (70° and −60°), yaws over time, then spins about its own axis.
            // RingA turns at 40°/s and 25°/s, and ringB at −30°/s and −35°/s, so the two never
            // line up for long.
            if (_ringA != null) _ringA.localRotation = Quaternion.Euler(70f, t * 40f, 0) * Quaternion.Euler(0, 0, t * 25f);
            if (_ringB != null) _ringB.localRotation = Quaternion.Euler(-60f, -t * 30f, 0) * Quaternion.Euler(0, 0, -t * 35f);

            // the halo keeps its face to the camera, while the crown lies flat
            // and spins above the head
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (_halo != null && cam != null)
            {
                // The direction from the camera to the head, flattened to horizontal. The halo
                // sits 0.35 m beyond the head along it and 0.15 m up, so from the camera it always
                // appears behind the head.
                var facing = -(cam.position - _halo.parent.position);
                facing.y = 0;
                // A camera almost straight overhead leaves less than 0.1 m of horizontal offset.
                // The player's backward direction is used instead, so Normalize has something to
                // work on.
                if (facing.sqrMagnitude < 0.01f) facing = -p.transform.forward;
                facing.Normalize();
                _halo.position = _halo.parent.position + facing * 0.35f + Vector3.up * 0.15f;
                // LookRotation points the ring's local Z away from the camera, so its XY circle
                // faces the viewer, then spins it at 20°/s.
                _halo.rotation = Quaternion.LookRotation(facing) * Quaternion.Euler(0, 0, t * 20f);
            }
            if (_crown != null && _crown.parent != null)
            {
                _crown.position = _crown.parent.position + Vector3.up * 0.55f;
                // A 90° turn about X lays the XY circle flat, then it spins at 60°/s about the
                // vertical, 0.55 m above its parent.
                _crown.rotation = Quaternion.Euler(90f, 0, 0) * Quaternion.Euler(0, 0, t * 60f);
            }
            // Pulse moves between 0 and 1 with a period of 2π/2.2 ≈ 2.9 s. The light's intensity
            // therefore swings between 1.8 and 3.0.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.2f);
            if (_light != null) _light.intensity = 1.8f + pulse * 1.2f;

            if (_glow != null)
            {
                // The glow moves between a dim and a brighter warm colour with the same pulse.
                // _TintColor is also set only on shaders that have that property.
                var c = Color.Lerp(new Color(0.35f, 0.3f, 0.2f), new Color(0.6f, 0.52f, 0.34f), pulse);
                _glow.color = c;
                if (_glow.HasProperty("_TintColor")) _glow.SetColor("_TintColor", c);
            }
            // the sunlight is put back on his renderers from time to time;
            // Light skips what is already there
            if (t > _nextRelight)
            {
                // Relighting and the corona each run from their own next-time field rather than
                // every frame.
                _nextRelight = t + 2f;
                Light(p);
            }

            // foes close by are burned by the corona
            if (t > _nextCorona)
            {
                _nextCorona = t + 0.5f;
                // Burns nearby foes twice a second.
                Corona(p);
            }

            // flying or in the water, the levitation is ended
            if (Plugin.Flying || p.InWater()) Levitate.Land(p);

            // the Sunbeam ends once the key has not been held for a moment
            if (_beam != null && t - _beamLast > 0.15f) EndBeam();

            // the blades keep revolving around him once raised
            TickBlades(p);

            return false;
        }

        /// <summary>
        /// Every foe within 7 m takes 150 each of fire, lightning and spirit, with a push of 10
        /// directed away from the player. A thin bolt marks each one hit.
        /// </summary>
        static void Corona(Player p)
        {
            var near = new List<Character>();
            Character.GetCharactersInRange(p.transform.position, 7f, near);
            foreach (var c in near)
            {
                if (!Combat.IsFoe(c, p)) continue;
                var hd = Combat.Hit(p, c.GetCenterPoint(), c.transform.position - p.transform.position);
                hd.m_damage.m_fire = 150f; hd.m_damage.m_lightning = 150f; hd.m_damage.m_spirit = 150f;
                hd.m_pushForce = 10f;
                Combat.Damage(c, hd);
                Fx.Bolt(p.GetCenterPoint(), c.GetCenterPoint(), 0.15f, Sun, 0.15f);
            }
        }

        /// <summary>
        /// Let There Be Light: light gathers at the aimed point, then a pillar of
        /// the sun strikes it, burning, shocking and throwing back every foe
        /// around it and leaving a crater.
        /// </summary>
        public static void LetThereBeLight(Player p)
        {
            // Usable once every 2.5 s. When the aim hits nothing, the target is 60 m ahead of the
            // player, then snapped to the ground.
            if (Time.time < _nextLight) return;
            _nextLight = Time.time + 2.5f;
            Vector3 at;
            Collider aimed;
            if (!Combat.Aim(p, 400f, out at, out aimed))
                at = p.transform.position + p.transform.forward * 60f;
            at = Combat.Ground(at);
            FlightPose.ReachUp(0.5f);
            Plugin.Instance.StartCoroutine(Pillar(p, at));
        }

        /// <summary>
        /// Plays a 0.55 s build-up at the target, then the strike, the damage and the crater. The
        /// player is only checked after the strike visuals, so those play even if the player is
        /// gone.
        /// </summary>
        static System.Collections.IEnumerator Pillar(Player p, Vector3 at)
        {
            float R = 32f;
            Fx.Flash(at + Vector3.up * 120f, White, 25f, 200f, 1.2f);
            Fx.Ring(at, R, Gold, 0.9f, 1.5f);
            var gather = Ascension.Particles(at + Vector3.up * 2f, null, 0f, R * 0.8f, 2f, -4f, 1f, 0.4f,
                Sun, Color.white, -1.5f);
            gather.Emit(900);
            Object.Destroy(gather.gameObject, 2f);
            yield return new WaitForSeconds(0.55f);

            for (int i = 0; i < 6; i++)
                Fx.Bolt(at + Vector3.up * 400f + Random.insideUnitSphere * 4f, at + Random.insideUnitSphere * 2f,
                    9f - i * 1.3f, i % 2 == 0 ? White : Sun, 1.6f);
            Fx.Flash(at + Vector3.up * 5f, White, 40f, R * 6f, 2f);
            // Four rings of radius 19.2, 33.6, 48 and 62.4 m, widening as they go while their
            // durations drop from 5 to 2.
            for (int i = 0; i < 4; i++)
                Fx.Ring(at, R * (0.6f + i * 0.45f), i % 2 == 0 ? White : Gold, 1.2f + i * 0.4f, 5f - i);
            Fx.SpawnNamed(Fx.MeteorHitFx, at);
            Fx.SpawnNamed(Fx.MeteorHitFx2, at);
            Fx.SpawnNamed(Fx.ExplosionSfx, at);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            Fx.Shake(at, 12f);
            var burst = Ascension.Particles(at + Vector3.up, null, 0f, 3f, 0f, R * 0.9f, 2.2f, 0.9f,
                Sun, Color.white, -0.8f);
            burst.Emit(1500);
            Object.Destroy(burst.gameObject, 3.5f);
            var column = Ascension.Particles(at, null, 0f, 6f, 1f, 1f, 3f, 1.2f, White, Sun, -4f);
            column.Emit(1200);
            Object.Destroy(column.gameObject, 4f);
            // Damage needs the player as its source, so it stops here when the player is gone.
            if (p == null) yield break;

            var near = new List<Character>();
            Character.GetCharactersInRange(at, R, near);
            foreach (var c in near)
            {
                if (!Combat.IsFoe(c, p)) continue;
                // The push points away from the centre and 2 m upward, throwing foes up and out.
                var hd = Combat.Hit(p, c.GetCenterPoint(), c.transform.position - at + Vector3.up * 2f);
                // Scales damage from 1 at the centre down to 0.5 at the 32 m edge. A foe 16 m away
                // gets s = 1 − 0.5 × 0.5 = 0.75, which is 15000 of each type.
                float s = 1f - Mathf.Clamp01(Vector3.Distance(c.transform.position, at) / R) * 0.5f;
                hd.m_damage.m_spirit = 20000f * s;
                hd.m_damage.m_lightning = 20000f * s;
                hd.m_damage.m_fire = 20000f * s;
                hd.m_pushForce = 300f;
                hd.m_staggerMultiplier = 20f;
                hd.m_blockable = false;
                Combat.Damage(c, hd);
            }
            // After the per-foe hits, Blast is applied over the same radius and the crater is
            // made.
            Combat.Blast(p, at, R, 20000f);
            Meteor.Crater(at, 18f, 6f);
        }

        /// <summary>
        /// Beam state. The three renderables and the sparks exist only while held. _beamLast is the
        /// last held time read by Tick, _beamTick the next time damage may apply, and _beamCount
        /// the number of damage ticks.
        /// </summary>
        static LineRenderer _beam;
        static ParticleSystem _beamSparks;
        static LineRenderer _beamCore;
        static Light _beamLight;
        static float _beamLast;
        static float _beamTick;
        static int _beamCount;

        /// <summary>
        /// The Sunbeam: while the key is held, a beam of sunlight from the hand
        /// along the line of sight, burning, shocking and pushing every foe it
        /// passes through.
        /// </summary>
        public static void Sunbeam(Player p, bool held)
        {
            // Releasing the key ends the beam at once.
            if (!held) { EndBeam(); return; }
            _beamLast = Time.time;
            // Aim falls back to a point 150 m along the camera's view from the hand.
            Combat.HoldPoint(p, 60f);
            var from = Combat.Hand(p);
            Vector3 to;
            Collider hit;
            if (!Combat.Aim(p, 150f, out to, out hit))
                to = from + AimDir(p) * 150f;
            // The first held call creates the beam objects, and later calls only move them.
            if (_beam == null)
            {
                _beam = Line("beam", 1.4f, Sun);
                _beamCore = Line("beam_core", 0.45f, Color.white);
                var l = new GameObject("Allfather_beam_light").AddComponent<Light>();
                l.color = Sun; l.range = 14f; l.intensity = 4f;
                l.shadows = LightShadows.None;
                _beamLight = l;
                _beamSparks = Ascension.Particles(to, null, 0f, 0.8f, 0f, 6f, 0.5f, 0.3f, Sun, Color.white, 0.4f);
                Fx.SpawnNamed(Fx.ThunderSfx, from);
            }
            // Wob swings between 0.85 and 1.15 at 40 rad/s, so the outer beam flickers between
            // roughly 1.2 and 2.2 m wide.
            var wob = 1f + Mathf.Sin(Time.time * 40f) * 0.15f;
            _beam.startWidth = 1.4f * wob; _beam.endWidth = 1.9f * wob;
            _beam.SetPosition(0, from); _beam.SetPosition(1, to);
            _beamCore.SetPosition(0, from); _beamCore.SetPosition(1, to);
            // The light sits 1 m back from the endpoint toward the hand, which keeps it in front
            // of the surface that was hit.
            _beamLight.transform.position = to + (from - to).normalized * 1f;
            _beamSparks.transform.position = to;
            // With LightEffects on, 3 sparks per call are emitted rather than 8.
            _beamSparks.Emit(Plugin.LightEffects.Value ? 3 : 8);

            // damage along the whole line, not just where the ray lands,
            // and only every 0.12 seconds rather than every frame
            if (Time.time < _beamTick) return;
            _beamTick = Time.time + 0.12f;
            var dir = to - from;
            float len = dir.magnitude;
            // The guard keeps a zero-length beam from dividing by zero.
            dir /= Mathf.Max(0.01f, len);
            // One character can have several colliders in the sweep. The set rejects repeats, so
            // each foe is hit at most once per tick.
            var seen = new HashSet<Character>();
            // A 1.6 m sphere is swept along the whole beam, so every foe it passes through is hit,
            // not just the one at the end.
            foreach (var h in Physics.SphereCastAll(from, 1.6f, dir, len, Combat.CharMask, QueryTriggerInteraction.Ignore))
            {
                var c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
                if (c == null || !seen.Add(c) || !Combat.IsFoe(c, p)) continue;
                var hd = Combat.Hit(p, c.GetCenterPoint(), dir);
                hd.m_damage.m_fire = 300f; hd.m_damage.m_lightning = 300f; hd.m_damage.m_spirit = 300f;
                hd.m_pushForce = 15f;
                Combat.Damage(c, hd);
            }
            // and every third tick a blast where it lands
            if (++_beamCount % 3 == 0) Combat.Blast(p, to, 3f, 1500f);
        }

        /// <summary>
        /// A two-point world-space line with rounded caps and no shadows. Callers set its ends each
        /// frame.
        /// </summary>
        static LineRenderer Line(string name, float width, Color c)
        {
            var lr = new GameObject("Allfather_supreme_" + name).AddComponent<LineRenderer>();
            lr.material = Fx.Mat(Color.white);
            lr.startColor = c; lr.endColor = c;
            lr.startWidth = width; lr.endWidth = width;
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.numCapVertices = 4;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>
        /// The sparks are destroyed after a 0.6 s delay so the particles already emitted can fade.
        /// Nulling the fields makes the next held Sunbeam build a fresh beam.
        /// </summary>
        static void EndBeam()
        {
            if (_beam != null) Object.Destroy(_beam.gameObject);
            if (_beamCore != null) Object.Destroy(_beamCore.gameObject);
            if (_beamLight != null) Object.Destroy(_beamLight.gameObject);
            if (_beamSparks != null) Object.Destroy(_beamSparks.gameObject, 0.6f);
            _beamCore = null; _beam = null; _beamLight = null; _beamSparks = null;
        }

        /// <summary>
        /// Uses the camera's forward direction, or the player's when there is no camera.
        /// </summary>
        static Vector3 AimDir(Player p)
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            return cam.forward;
        }

        /// <summary>
        /// Starfall: while the key is held, sun-bolts fall from high above onto
        /// random spots within a wide area around the aim point.
        /// </summary>
        public static void Starfall(Player p, bool held)
        {
            // Fires at most every 0.14 s, about seven bolts a second, for as long as the key is
            // held.
            if (!held || Time.time < _nextStar) return;
            _nextStar = Time.time + 0.14f;
            Combat.HoldPoint(p, 60f);
            Vector3 at;
            Collider aimed;
            if (!Combat.Aim(p, 200f, out at, out aimed)) at = p.transform.position + AimDir(p) * 60f;
            // Each landing spot is random within 11 m of the aim point and snapped to the ground.
            // The bolt starts 90 m above it, offset up to 15 m sideways, so bolts arrive at a
            // slant.
            var off = Random.insideUnitCircle * 11f;
            var land = Combat.Ground(at + new Vector3(off.x, 0, off.y));
            var high = land + Vector3.up * 90f + new Vector3(Random.Range(-15f, 15f), 0, Random.Range(-15f, 15f));
            // The direction is normalised from start to landing. The remaining numbers are passed
            // to StarBolt.Fire as given.
            StarBolt.Fire(p, high, (land - high).normalized, 140f, 6f, 1500f,
                Random.value < 0.5f ? Sun : White, true);
        }

        static float _nextStar;

        /// <summary>
        /// An event horizon: for a few seconds a dark point near where the player
        /// aims pulls in and slowly crushes every foe around it, then bursts
        /// outward and leaves a crater.
        /// </summary>
        public static void EventHorizon(Player p)
        {
            // Usable once every 5 s. The point sits 3 m above the ground at the aim point, or 40 m
            // ahead when the aim misses.
            if (Time.time < _nextHorizon) return;
            _nextHorizon = Time.time + 5f;
            Vector3 at;
            Collider aimed;
            if (!Combat.Aim(p, 150f, out at, out aimed))
                at = p.transform.position + AimDir(p) * 40f;
            at = Combat.Ground(at) + Vector3.up * 3f;
            Plugin.Instance.StartCoroutine(Horizon(p, at));
        }

        /// <summary>
        /// Runs one iteration per frame for about 3.5 s, or until the player is gone, then bursts.
        /// t and tick are both advanced by frame time.
        /// </summary>
        static System.Collections.IEnumerator Horizon(Player p, Vector3 at)
        {
            var dark = new Color(0.35f, 0.1f, 0.6f);
            var deep = new Color(0.08f, 0.02f, 0.15f);
            float R = 30f;
            float life = 3.5f;
            float t = 0f;
            float tick = 0f;
            var swirl = Ascension.Particles(at, null, 0f, R * 0.8f, 6f, -8f, 1.2f, 0.5f,
                dark, deep, 0f);
            var core = Ascension.Particles(at, null, 0f, 1.5f, 10f, -1f, 0.6f, 0.9f,
                deep, dark, 0f);
            var l = new GameObject("Allfather_horizon").AddComponent<Light>();
            l.transform.position = at;
            l.color = dark;
            l.range = 25f;
            l.intensity = 3f;
            l.shadows = LightShadows.None;
            Fx.SpawnNamed(Fx.ThunderSfx, at);

            while (t < life && p != null)
            {
                t += Time.deltaTime;

                // dark motes spin in on themselves, and a shrinking ring now and then
                swirl.Emit(Plugin.LightEffects.Value ? 6 : 18);
                core.Emit(6);
                // About 8% of frames add a ring whose radius shrinks with time. At t = 1.75 s it
                // is 30 × 0.5 = 15 m.
                if (Random.value < 0.08f)
                    Fx.Ring(at - Vector3.up * 2.5f, R * (1f - t / life), dark, 0.5f, 1f);

                // foes are pulled towards it at a speed that builds as they near
                // the centre, capped so none overshoots it in a frame
                foreach (var c in Character.GetAllCharacters())
                {
                    if (!Combat.IsFoe(c, p)) continue;
                    var to = at - c.GetCenterPoint();
                    float d = to.magnitude;
                    // Foes beyond R are ignored. Those within 0.6 m are left still, which avoids
                    // dividing by a tiny distance at the centre.
                    if (d > R || d < 0.6f) continue;
                    // Speed rises from 8 m/s at the edge toward 30 m/s at the centre. At d = 3,
                    // speed is 8 + 22 × 0.9 = 27.8 m/s. Mathf.Min caps the step at the remaining
                    // distance, so no foe passes the centre.
                    var step = to / d * Mathf.Min(d, (8f + 22f * (1f - d / R)) * Time.deltaTime);
                    c.transform.position += step;
                    // the physics body is moved too, or it would put the
                    // character back where it was
                    var b = c.GetComponent<Rigidbody>();
                    if (b != null)
                    {
                        b.position = c.transform.position;
                        // Zeroing the velocity stops the body carrying momentum against the pull.
                        b.linearVelocity = Vector3.zero;
                    }
                }

                // and those close to its heart are crushed twice a second
                tick -= Time.deltaTime;
                // Tick starts at 0, so the first frame crushes at once, then every 0.5 s within 6
                // m.
                if (tick <= 0f)
                {
                    tick = 0.5f;
                    var near = new List<Character>();
                    Character.GetCharactersInRange(at, 6f, near);
                    foreach (var c in near)
                    {
                        if (!Combat.IsFoe(c, p)) continue;
                        var hd = Combat.Hit(p, c.GetCenterPoint(),
                            at - c.GetCenterPoint());
                        hd.m_damage.m_spirit = 600f;
                        Combat.Damage(c, hd);
                    }
                }

                yield return null;
            }

            // The particle systems get delayed destruction so their motes can fade. The light goes
            // at once, whether or not the player remains.
            Object.Destroy(swirl.gameObject, 1.5f);
            Object.Destroy(core.gameObject, 1f);
            Object.Destroy(l.gameObject);
            // The burst and its damage need the player, so they are skipped if the player is gone.
            if (p == null) yield break;

            // and then it bursts outward like a star gone supernova
            Fx.Flash(at, White, 30f, R * 4f, 1f);
            Fx.Ring(at - Vector3.up * 2.5f, R * 0.7f, White, 0.8f, 3f);
            Fx.Ring(at - Vector3.up * 2.5f, R * 0.4f, dark, 0.6f, 2f);
            Fx.SpawnNamed(Fx.ExplosionSfx, at);
            Fx.SpawnNamed(Fx.MeteorHitFx2, at);
            Fx.Shake(at, 8f);
            var boom = Ascension.Particles(at, null, 0f, 1f, 0f, 20f, 1.2f, 0.6f,
                White, dark, 0f);
            boom.Emit(Plugin.LightEffects.Value ? 300 : 900);
            Object.Destroy(boom.gameObject, 2.5f);
            var hitNear = new List<Character>();
            Character.GetCharactersInRange(at, 14f, hitNear);
            // Within 14 m, foes take 8000 spirit and 7000 blunt, unblockable, pushed outward from
            // the centre. Blast and a crater follow.
            foreach (var c in hitNear)
            {
                if (!Combat.IsFoe(c, p)) continue;
                var hd = Combat.Hit(p, c.GetCenterPoint(),
                    c.GetCenterPoint() - at);
                hd.m_damage.m_spirit = 8000f;
                hd.m_damage.m_blunt = 7000f;
                hd.m_pushForce = 200f;
                hd.m_blockable = false;
                Combat.Damage(c, hd);
            }
            Combat.Blast(p, at, 14f, 12000f);
            // The crater is made 3 m lower because the point was raised 3 m above the ground.
            Meteor.Crater(at - Vector3.up * 3f, 9f, 4f);
        }

        static float _nextHorizon;

        /// <summary>
        /// Unmake: the creature he looks at (or the nearest in a narrow cone) is
        /// frozen, dissolved into light and killed. Players and his own steed are
        /// passed over. With destruction turned on, a building or object he looks
        /// at is destroyed instead; the ground itself is never touched.
        /// </summary>
        public static void Unmake(Player p)
        {
            // Usable every 0.4 s. The aim result is not checked. On a miss, aimed stays null and
            // only the cone search can find a target.
            if (Time.time < _nextUnmake) return;
            _nextUnmake = Time.time + 0.4f;
            Vector3 at;
            Collider aimed;
            Combat.Aim(p, 200f, out at, out aimed);
            Character target = null;
            if (aimed != null) target = aimed.GetComponentInParent<Character>();
            // a player or his own steed in the way is looked past
            if (target == null || target.IsPlayer() || target == Steed.Current)
                target = Combat.TargetInCone(p, 200f, 5f);
            var hand = Combat.Hand(p);
            // Re-checked because the cone search may return nothing, a player or the steed.
            if (target != null && !target.IsPlayer() && target != Steed.Current)
            {
                Fx.Bolt(hand, target.GetCenterPoint(), 0.18f, White, 0.4f);
                Plugin.Instance.StartCoroutine(Dissolve(p, target));
                return;
            }
            // Heightmap marks terrain, which is never unmade.
            if (aimed == null || aimed.GetComponentInParent<Heightmap>() != null)
            {
                p.Message(MessageHud.MessageType.Center, "Nothing there to unmake");
                return;
            }
            if (!Plugin.Destruction)
            {
                p.Message(MessageHud.MessageType.Center, "Turn destruction on to unmake the world itself");
                return;
            }
            Fx.Bolt(hand, at, 0.18f, White, 0.4f);
            // Something destructible that is not a character is broken through Hit1 with a very
            // large damage value. Anything else is shattered.
            var idest = aimed.GetComponentInParent<IDestructible>();
            if (idest != null && !(idest is Character))
            {
                // a building piece or object is broken by its own rules
                var piece = idest as Component;
                if (piece != null && piece.GetComponentInParent<WearNTear>() != null
                    && !Plugin.Destruction)
                { p.Message(MessageHud.MessageType.Center, "Turn destruction on to unmake buildings"); return; }
                Combat.Hit1(p, idest, aimed, at, 1000000f, 8f);
            }
            else if (Plugin.Destruction)
                // anything else is shattered
                Flight.Shatter(aimed, at);
            // The light-mote effect plays at the aim point after a world object is hit.
            var d = Ascension.Particles(at, null, 0, 1.5f, 1f, 1f, 1.5f, 0.25f, Sun, Color.white, -0.8f);
            d.Emit(300);
            Object.Destroy(d.gameObject, 2f);
            Fx.Flash(at, White, 8f, 15f, 0.5f);
        }

        /// <summary>
        /// Freezes the target for 0.8 s and wraps it in motes parented to it, so they follow it.
        /// After 0.7 s it is killed.
        /// </summary>
        static System.Collections.IEnumerator Dissolve(Player p, Character c)
        {
            Frozen.Freeze(c, 0.8f, White);
            var motes = Ascension.Particles(Vector3.up * c.GetHeight() * 0.5f, c.transform,
                160, c.GetRadius() + 0.3f, 1f, 0.5f, 1.4f, 0.2f, White, Sun, -1.2f);
            Fx.SpawnNamed(Fx.OdinFx, c.GetCenterPoint());
            yield return new WaitForSeconds(0.7f);
            if (motes != null)
            {
                // The motes are moved to world space with their position kept and emission
                // switched off, so killing the target does not delete them mid-fade.
                motes.transform.SetParent(null, true);
                var em = motes.emission;
                em.enabled = false;
                Object.Destroy(motes.gameObject, 2f);
            }
            // No kill if the target already died or either side is gone.
            if (c == null || c.IsDead() || p == null) yield break;
            var burst = Ascension.Particles(c.GetCenterPoint(), null, 0,
                c.GetRadius() + 0.5f, 0f, 3f, 1.6f, 0.3f, White, Sun, -1f);
            burst.Emit(400);
            Object.Destroy(burst.gameObject, 2.5f);
            var hit = Combat.Hit(p, c.GetCenterPoint(), Vector3.up);
            // Fifty times maximum health plus 100000. A 500 hp creature takes 125000. The hit
            // cannot be blocked or dodged.
            hit.m_damage.m_damage = c.GetMaxHealth() * 50 + 100000;
            hit.m_blockable = false; hit.m_dodgeable = false; hit.m_pushForce = 0f;
            // An exception from Damage is swallowed, so the coroutine ends normally.
            try { c.Damage(hit); } catch { }
        }

        static float _nextUnmake;
        /// <summary>
        /// Status effect names that Benediction removes, each looked up by its stable hash.
        /// </summary>
        static readonly string[] Ills =
            { "Burning", "Poison", "Frost", "Wet", "Smoked", "Tared", "Lightning", "Spirit", "Slimed", "Staggering" };
        /// <summary>
        /// Prefab names that Rewrite chooses from, looked up in ZNetScene.
        /// </summary>
        static readonly string[] Harmless = { "Hen", "Hare", "Deer" };

        /// <summary>
        /// Supernova: a great burst of the sun out from him in all directions -
        /// rings, sixteen strikes across the ground and a blast, with fire,
        /// lightning, a heavy stagger and a push for every foe within its reach.
        /// </summary>
        public static void Supernova(Player p)
        {
            // Usable once every 5 s. The rings here have radii of 14, 22.8, 31.6 and 40.4 m.
            if (Time.time < _nextNova) return;
            _nextNova = Time.time + 5f;
            var c = p.GetCenterPoint();
            float R = 40f;
            FlightPose.ReachUp(0.6f);
            Fx.Flash(c, White, 40f, R * 5, 1.5f);
            for (int i = 0; i < 4; i++)
                Fx.Ring(p.transform.position, R * (0.35f + i * 0.22f),
                    i % 2 == 0 ? Sun : White, 0.9f + i * 0.3f, 5f - i);
            // With LightEffects on, 500 particles are emitted rather than 1600.
            var boom = Ascension.Particles(c, null, 0, 1f, 2f, R * 0.9f, 1.5f, 1f, Sun, White, 0f);
            boom.Emit(Plugin.LightEffects.Value ? 500 : 1600);
            Object.Destroy(boom.gameObject, 2.5f);
            // Sixteen bolts at 22.5° steps cover a full circle. Each lands 20 to 40 m out and is
            // snapped to the ground.
            for (int i = 0; i < 16; i++)
                Fx.Bolt(c, Combat.Ground(c + Quaternion.Euler(0, i * 22.5f, 0)
                    * Vector3.forward * R * Random.Range(0.5f, 1f)), 0.6f, Sun, 0.5f);
            Fx.SpawnNamed(Fx.ExplosionSfx, c);
            Fx.SpawnNamed(Fx.ThunderSfx, c);
            Fx.SpawnNamed(Fx.MeteorHitFx, p.transform.position);
            Fx.Shake(c, 10f);
            var near = new List<Character>();
            Character.GetCharactersInRange(c, R, near);
            foreach (var h in near)
            {
                if (!Combat.IsFoe(h, p)) continue;
                // Scales damage from 1 at the centre to 0.4 at the 40 m edge. At 20 m, s = 0.7,
                // giving 5600 fire and 5600 lightning.
                float s = 1f - Mathf.Clamp01(Vector3.Distance(h.transform.position, c) / R) * 0.6f;
                var hd = Combat.Hit(p, h.GetCenterPoint(), h.transform.position - c + Vector3.up * 2f);
                hd.m_damage.m_fire = 8000f * s;
                hd.m_damage.m_lightning = 8000f * s;
                hd.m_pushForce = 300f;
                hd.m_staggerMultiplier = 20f;
                hd.m_blockable = false;
                Combat.Damage(h, hd);
            }
            // Blast over the same 40 m after the per-foe hits.
            Combat.Blast(p, c, R, 15000f);
        }

        static float _nextNova;

        /// <summary>
        /// Benediction: the sun made into healing rather than harm. He himself
        /// is made whole - health, stamina and eitr restored and the ailments
        /// taken from him - and so are the players and tamed creatures near him.
        /// </summary>
        public static void Benediction(Player p)
        {
            // Usable once every 6 s.
            if (Time.time < _nextBless) return;
            _nextBless = Time.time + 6f;
            var at = p.transform.position;
            Fx.Bolt(at + Vector3.up * 120f, at, 3f, Sun, 1.2f);
            Fx.Flash(at + Vector3.up * 3f, Sun, 15f, 40f, 1.5f);
            Fx.Ring(at, 30f, Sun, 1.5f, 2f);
            var burst = Ascension.Particles(at, null, 0, 2.5f, 5f, 0.3f, 2.2f, 0.25f,
                Sun, Color.white, -1.5f);
            burst.Emit(700);
            Object.Destroy(burst.gameObject, 3f);

            // himself first - health, stamina, eitr and the ailments,
            // by the game's own names
            p.Heal(p.GetMaxHealth(), true);
            p.AddStamina(9999f);
            p.AddEitr(9999f);
            var se = p.GetSEMan();
            if (se != null)
            {
                // Each removal sits in its own try, so one failure does not stop the rest.
                foreach (var ill in Ills)
                {
                    try { se.RemoveStatusEffect(ill.GetStableHashCode(), true); } catch { }
                }
                // and rested, as after a night in bed
                try { se.AddStatusEffect("Rested".GetStableHashCode(), true, 0, 0f, -1); } catch { }
            }

            // then the players and tamed creatures about him
            int n = 0;
            // Heals every other living player or tamed creature within 30 m and counts them. With
            // two healed, the message reads "you and 2 beside you are made whole".
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, at) > 30f) continue;
                if (!c.IsPlayer() && !c.IsTamed()) continue;
                c.Heal(c.GetMaxHealth(), true);
                Fx.Bolt(at + Vector3.up * 2f, c.GetCenterPoint(), 0.2f, Sun, 0.4f);
                n++;
            }
            p.Message(MessageHud.MessageType.Center,
                "Benediction" + (n > 0 ? ": you and " + n + " beside you are made whole"
                                       : ": you are made whole"));
        }

        static float _nextBless;

        /// <summary>
        /// Omnipresence: he vanishes in a flash and appears just short of the
        /// point he looks at, kept above the ground there.
        /// </summary>
        public static void Omnipresence(Player p)
        {
            // The cooldown is set only after a successful aim, so looking at nothing costs
            // nothing.
            if (Time.time < _nextOmni) return;
            Vector3 to;
            Collider aimed;
            if (!Combat.Aim(p, 600f, out to, out aimed))
            {
                p.Message(MessageHud.MessageType.Center, "Look at a place to be there");
                return;
            }
            _nextOmni = Time.time + 0.8f;
            var from = p.transform.position;
            var dir = (to - from).normalized;
            // Lands 1.2 m short of the aimed point along the line from the player, so he does not
            // end up inside the surface.
            var land = to - dir * 1.2f;
            float ground;
            // If ground height is known and the landing point is less than 0.3 m above it, the
            // point is lifted. With ground at 10 and land.y at 9.8, land.y becomes 10.3.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(land, out ground) && land.y < ground + 0.3f)
                land.y = ground + 0.3f;

            var puff = Ascension.Particles(p.GetCenterPoint(), null, 0, 0.8f, 3, 2f, 0.8f, 0.25f, Sun, White, -0.5f);
            puff.Emit(300);
            Object.Destroy(puff.gameObject, 1.5f);
            Fx.Flash(from + Vector3.up, Sun, 8f, 15f, 0.4f);
            Fx.Bolt(from + Vector3.up, land + Vector3.up, 0.5f, White, 0.35f);
            // The departure effects play before the warp and the arrival effects after it.
            Flight.Warp(p, land);
            var pop = Ascension.Particles(land + Vector3.up, null, 0, 0.5f, 3, 4f, 0.8f, 0.3f, White, Sun, 0f);
            pop.Emit(400);
            Object.Destroy(pop.gameObject, 1.5f);
            Fx.Flash(land + Vector3.up, White, 10f, 20f, 0.5f);
            Fx.Ring(land, 6f, Sun, 0.6f, 0.8f);
            Fx.SpawnNamed(Fx.ThunderSfx, land);
        }

        static float _nextOmni;

        /// <summary>
        /// Rewrite: each foe within 30 m, bosses and his own steed aside, is
        /// replaced where it stood by something harmless - a hen, hare or deer.
        /// </summary>
        public static void Rewrite(Player p)
        {
            // Usable every 4 s, and only when ZNetScene exists, since prefabs come from it.
            if (Time.time < _nextRewrite || ZNetScene.instance == null) return;
            _nextRewrite = Time.time + 4f;
            var at = p.transform.position;
            Fx.Ring(at, 30f, White, 1.2f, 2f);
            Fx.Flash(at + Vector3.up * 5f, White, 12f, 60f, 0.8f);
            Fx.SpawnNamed(Fx.OdinFx, at);
            int n = 0;
            // A copy of the list is iterated because characters are destroyed inside the loop.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                if (!Combat.IsFoe(c, p) || c.IsBoss() || c == Steed.Current
                    || Vector3.Distance(c.transform.position, at) > 30f) continue;
                // Random.Range with ints excludes the upper bound, so each of the three names can
                // be chosen.
                var prefab = ZNetScene.instance.GetPrefab(Harmless[Random.Range(0, Harmless.Length)]);
                if (prefab == null) continue;
                var pos = c.transform.position;
                var rot = c.transform.rotation;
                var puff = Ascension.Particles(c.GetCenterPoint(), null, 0, c.GetRadius() + 0.4f, 6, -1f,
                    0.9f, 0.3f, White, Sun, 0f);
                puff.Emit(200);
                Object.Destroy(puff.gameObject, 2f);
                try
                {
                    var nv = c.GetComponent<ZNetView>();
                    // Ownership is claimed before ZNetScene.Destroy so this client can remove the
                    // networked object.
                    if (nv != null && !nv.IsOwner()) nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                    // The replacement appears 0.2 m above the old position with the old rotation,
                    // and only successes are counted.
                    Object.Instantiate(prefab, pos + Vector3.up * 0.2f, rot);
                    n++;
                }
                catch (System.Exception e) { Plugin.Log.LogDebug("Rewrite: " + e.Message); }
            }
            p.Message(MessageHud.MessageType.Center,
                n == 0 ? "Nothing here needs rewriting"
                       : "Reality is rewritten: " + n + (n == 1 ? " foe is" : " foes are")
                         + " made harmless");
        }

        static float _nextRewrite;

        /// <summary>
        /// Eternal Dawn: the sky set to midday, the weather cleared, and every
        /// foe within 80 m scorched by the sun.
        /// </summary>
        public static void EternalDawn(Player p)
        {
            // Usable once every 12 s. Time and weather changes are each wrapped so a failure in
            // one does not stop the other or the damage.
            if (Time.time < _nextDawn) return;
            _nextDawn = Time.time + 12f;
            var at = p.transform.position;
            // Time 0.5 is passed as the midday slot named in the summary.
            try { Sky.SetTime(p, new Slot { Time = 0.5f, Name = "Eternal Dawn" }); } catch { }
            try { Weather.Set(p, new Slot { Weather = "Clear", Name = "Clear Skies" }); } catch { }
            p.Message(MessageHud.MessageType.Center, "Eternal Dawn");
            Fx.Flash(at + Vector3.up * 60f, Sun, 30f, 300f, 2.5f);
            Fx.Ring(at, 80f, Sun, 2f, 4f);
            foreach (var c in Character.GetAllCharacters())
            {
                // Every foe within 80 m takes 3000 fire and 2000 spirit, unblockable, from above.
                if (!Combat.IsFoe(c, p) || Vector3.Distance(c.transform.position, at) > 80f) continue;
                Fx.Bolt(c.GetCenterPoint() + Vector3.up * 80f, c.GetCenterPoint(), 0.6f, Sun, 0.5f);
                var hd = Combat.Hit(p, c.GetCenterPoint(), Vector3.down);
                hd.m_damage.m_fire = 3000f; hd.m_damage.m_spirit = 2000f;
                hd.m_blockable = false;
                Combat.Damage(c, hd);
            }
        }

        static float _nextDawn;

        /// <summary>
        /// _blades is the root of the blade visuals, _bladesUntil the expiry time, _bladeTick the
        /// next close-cut time, and _blade the blades, whose index also chooses each one's slot.
        /// </summary>
        static GameObject _blades;
        static float _bladesUntil;
        static float _bladeTick;
        const float HaloRadius = 6f;
        const float HaloReach = 22f;
        static readonly List<Blade> _blade = new List<Blade>();

        /// <summary>
        /// One blade's state. State 0 is circling, 1 is flying at Target, and 2 is returning to its
        /// slot. Pos is the position moved each frame and copied to T. Ready is the time a circling
        /// blade may launch again.
        /// </summary>
        class Blade
        {
            public Transform T;
            public Character Target;
            public int State;
            public Vector3 Pos;
            public Vector3 Vel;
            public float Ready;
        }

        /// <summary>
        /// Halo of blades: eight blades of light circle him for thirty seconds.
        /// Each in turn flies at a foe nearby, strikes it once and returns to
        /// its place; anything close to him is cut as well. Pressing the key
        /// again puts them away.
        /// </summary>
        public static void HaloOfBlades(Player p)
        {
            // A second press while blades exist ends them.
            if (_blades != null)
            {
                EndBlades();
                p.Message(MessageHud.MessageType.Center, "The blades return to the light");
                return;
            }
            _blades = new GameObject("Allfather_blades");
            for (int i = 0; i < 8; i++)
            {
                var lr = Line("blade" + i, 0.3f, i % 2 == 0 ? Sun : White);
                // Local space, so the 2 m line runs along the blade's own Z and turns with the
                // rotation Face sets.
                lr.useWorldSpace = false;
                lr.startWidth = 0.35f; lr.endWidth = 0.03f;
                lr.transform.SetParent(_blades.transform, false);
                lr.SetPosition(0, Vector3.zero);
                lr.SetPosition(1, Vector3.forward * 2f);
                var tr = lr.gameObject.AddComponent<TrailRenderer>();
                tr.material = Fx.Mat(Color.white);
                tr.time = 0.25f; tr.startWidth = 0.25f; tr.endWidth = 0f;
                tr.startColor = i % 2 == 0 ? Sun : White; tr.endColor = new Color(1, 1, 1, 0);
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Each blade starts at its slot, so none flies in from the origin.
                _blade.Add(new Blade { T = lr.transform, Pos = Slot(p, i) });
            }
            var l = new GameObject("light").AddComponent<Light>();
            l.transform.SetParent(_blades.transform, false);
            l.color = Sun; l.range = 12f; l.intensity = 1.5f;
            l.shadows = LightShadows.None;
            // The halo lasts 30 s unless dismissed.
            _bladesUntil = Time.time + 30f;
            Fx.Flash(p.GetCenterPoint(), Sun, 8f, 15f, 0.5f);
            Fx.Ring(p.transform.position, 6f, Sun, 0.6f, 0.6f);
            Fx.SpawnNamed(Fx.ThunderSfx, p.transform.position);
            p.Message(MessageHud.MessageType.Center, "A halo of blades surrounds you");
        }

        /// <summary>
        /// Slots are spaced 45° apart and orbit at 2.6 rad/s, 6 m from the player, bobbing between
        /// 1.0 and 1.6 m high. At time 0, blade 2 has a = π/2 and sits 6 m along +Z.
        /// </summary>
        static Vector3 Slot(Player p, int i)
        {
            // each has its own place around him, a slow halo of movement
            float a = Time.time * 2.6f + i * (Mathf.PI * 2 / 8);
            return p.transform.position + Vector3.up * (1.3f + Mathf.Sin(Time.time * 3f + i) * 0.3f)
                + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * HaloRadius;
        }

        /// <summary>
        /// Moves each blade through its three states, then, every 0.3 s, cuts foes within 7 m. Once
        /// the 30 s are up, the blades end here.
        /// </summary>
        static void TickBlades(Player p)
        {
            if (_blades == null) return;
            if (Time.time > _bladesUntil) { EndBlades(); return; }
            float dt = Time.deltaTime;
            // The root follows the player's centre, which moves the light with him. The blades are
            // placed by Pos in world space.
            _blades.transform.position = p.GetCenterPoint();
            // The foe list is built at most once per frame, and only when some blade is ready to
            // launch.
            List<Character> foes = null;
            for (int i = 0; i < _blade.Count; i++)
            {
                var b = _blade[i];
                if (b.T == null) continue;
                var slot = Slot(p, i);
                if (b.State == 0)
                {
                    // home around him
                    b.Pos = Vector3.Lerp(b.Pos, slot, Mathf.Clamp01(dt * 12f));
                    Face(b, slot - p.transform.position, true);
                    if (Time.time >= b.Ready)
                    {
                        if (foes == null)
                        {
                            // the foes in reach, nearest first
                            var wide = new List<Character>();
                            foreach (var c in Character.GetAllCharacters())
                                if (Combat.IsFoe(c, p) && c != Steed.Current
                                    && Vector3.Distance(c.transform.position,
                                        p.transform.position) <= HaloReach) wide.Add(c);
                            foes = wide.OrderBy(f => Vector3.Distance(f.transform.position,
                                p.transform.position)).ToList();
                        }
                        // one no other blade is already striking, if there is one
                        var pick = foes.FirstOrDefault(c => !_blade.Any(
                            o => o != b && o.State == 1 && o.Target == c));
                        pick = pick ?? foes.FirstOrDefault();
                        if (pick != null) { b.Target = pick; b.State = 1; }
                    }
                }
                else if (b.State == 1)
                {
                    // If the target died or vanished, the blade turns back without striking.
                    if (b.Target == null || b.Target.IsDead()) { b.State = 2; continue; }
                    // straight at the foe
                    var to = b.Target.GetCenterPoint() - b.Pos;
                    // Moves at 45 m/s, with the step capped at the remaining distance, and strikes
                    // once within 0.8 m.
                    b.Pos += to.normalized * Mathf.Min(to.magnitude, 45f * dt);
                    Face(b, to, false);
                    if (to.magnitude < 0.8f)
                    {
                        var hit = Combat.Hit(p, b.Target.GetCenterPoint(), to);
                        hit.m_damage.m_slash = 900f;
                        hit.m_damage.m_spirit = 400f; hit.m_pushForce = 25f;
                        hit.m_staggerMultiplier = 3f;
                        hit.m_blockable = false;
                        Combat.Damage(b.Target, hit);
                        Fx.Flash(b.Pos, i % 2 == 0 ? Sun : White, 3f, 6f, 0.2f);
                        var pop = Ascension.Particles(b.Pos, null, 0, 0.3f, 0, 4f, 0.4f, 0.15f,
                            Sun, White, 0f);
                        pop.Emit(40);
                        Object.Destroy(pop.gameObject, 1f);
                        b.State = 2;
                    }
                }
                else
                {
                    // Returns at 40 m/s. Within 0.6 m of its slot, it goes home and waits 0.35 s
                    // before it can launch again.
                    var to = slot - b.Pos;
                    b.Pos += to.normalized * Mathf.Min(to.magnitude, 40f * dt);
                    Face(b, to, false);
                    if (to.magnitude < 0.6f)
                    {
                        b.State = 0;
                        b.Target = null;
                        b.Ready = Time.time + 0.35f;
                    }
                }
                b.T.position = b.Pos;
            }

            // Close-range cuts within 7 m happen every 0.3 s, separate from the blade strikes.
            if (Time.time < _bladeTick) return;
            _bladeTick = Time.time + 0.3f;
            var near = new List<Character>();
            Character.GetCharactersInRange(p.transform.position, 7f, near);
            foreach (var c in near)
            {
                if (!Combat.IsFoe(c, p)) continue;
                var hit = Combat.Hit(p, c.GetCenterPoint(), c.transform.position - p.transform.position);
                hit.m_damage.m_slash = 400f; hit.m_damage.m_spirit = 200f; hit.m_pushForce = 15f;
                hit.m_blockable = false;
                Combat.Damage(c, hit);
            }
        }

        /// <summary>
        /// A near-zero direction is ignored because LookRotation cannot use it. Crossing up with
        /// the outward direction gives a horizontal tangent to the circle.
        /// </summary>
        static void Face(Blade b, Vector3 dir, bool circling)
        {
            if (dir.sqrMagnitude < 0.0001f) return;
            // while circling the blade points sideways along its path around
            // him; otherwise it points where it is going
            var axis = circling ? Vector3.Cross(Vector3.up, dir.normalized) : dir.normalized;
            b.T.rotation = Quaternion.LookRotation(axis, Vector3.up);
        }

        /// <summary>
        /// Destroying the root removes every blade and the light. Clearing the list lets the next
        /// HaloOfBlades start fresh.
        /// </summary>
        static void EndBlades()
        {
            if (_blades != null) Object.Destroy(_blades);
            _blades = null;
            _blade.Clear();
        }

        static float _nextJudge;
        static float _nextCorona;
        static float _nextRelight;
        static float _nextLight;

        public static void Judgement(Player p)
        {
            // Usable once every 8 s. The foes are gathered once here, and the coroutine works only
            // on that list.
            if (Time.time < _nextJudge) return;
            _nextJudge = Time.time + 8f;
            Combat.Gesture(p, "challenge");
            var home = p.transform.position;
            float range = 100f;
            // every foe within range, his own steed aside
            var foes = Character.GetAllCharacters()
                .Where(c => Combat.IsFoe(c, p) && c != Steed.Current
                            && Vector3.Distance(c.transform.position, home) <= range).ToList();
            Fx.Valknut(home + Vector3.up * 45f, 16f, Gold, 4f);
            Fx.Flash(home + Vector3.up * 30f, White, 25f, 220f, 3f);
            Fx.Ring(home, range, White, 2.5f, 6f);
            Fx.Ring(home, range * 0.6f, Gold, 2f, 4f);
            Fx.SpawnNamed(Fx.ThunderSfx, home);
            Fx.Shake(home, 4f);
            // The sign and rings play even when nobody is in range.
            if (foes.Count == 0)
            {
                p.Message(MessageHud.MessageType.Center, "Judgement falls, and finds no one wanting");
                return;
            }
            p.Message(MessageHud.MessageType.Center,
                "The Final Judgement: " + foes.Count + (foes.Count == 1 ? " soul is" : " souls are") + " weighed");
            Plugin.Instance.StartCoroutine(Judge(p, foes, home));
        }

        /// <summary>
        /// Freezes and marks each living foe, lifts it over 1.8 s, waits 0.4 s, then strikes it
        /// down. Foes dead at the start are left out of the dictionary.
        /// </summary>
        static System.Collections.IEnumerator Judge(Player p, List<Character> foes, Vector3 home)
        {
            // each foe is frozen and marked, then lifted into the air
            var start = new Dictionary<Character, Vector3>();
            foreach (var c in foes)
            {
                if (c == null || c.IsDead()) continue;
                Frozen.Freeze(c, 3.5f, Sun);
                start[c] = c.transform.position;
                Fx.Bolt(home + Vector3.up * 45f, c.GetCenterPoint(), 0.35f, Gold, 0.5f);
                var sigil = Ascension.Particles(Vector3.up * c.GetHeight() * 0.5f, c.transform, 40, c.GetRadius() + 0.5f, 3f, 0f,
                    1f, 0.18f, Sun, Color.white, -0.5f);
                Object.Destroy(sigil.gameObject, 3.2f);
            }
            float t = 0f;
            float lift = 1.8f;
            while (t < lift)
            {
                t += Time.deltaTime;
                // SmoothStep eases the lift in and out. A foe 2 m tall rises 10 m in all, and is 5
                // m up at t = 0.9 s.
                float e = Mathf.SmoothStep(0f, 1f, t / lift);
                foreach (var kv in start)
                {
                    var c = kv.Key;
                    if (c == null || c.IsDead()) continue;
                    var pos = kv.Value + Vector3.up * (8f + c.GetHeight()) * e;
                    c.transform.position = pos;
                    // the physics body is moved too, as the horizon's pull
                    // does, or it would hold the character where it was
                    var b = c.GetComponent<Rigidbody>();
                    if (b != null) b.position = pos;
                }
                yield return null;
            }
            yield return new WaitForSeconds(0.4f);
            foreach (var kv in start)
            {
                var c = kv.Key;
                // Foes that died during the lift, and all foes if the player is gone, are skipped.
                if (c == null || c.IsDead() || p == null) continue;
                // each struck over their own centre wherever they have risen to
                var at = c.GetCenterPoint();
                Fx.Bolt(at + Vector3.up * 200f, at, 2.5f, White, 0.8f);
                // A second bolt runs to the ground spot each foe was lifted from.
                Fx.Bolt(at + Vector3.up * 200f, kv.Value, 1.2f, Sun, 0.8f);
                var flame = Ascension.Particles(at, null, 0, c.GetRadius() + 0.5f,
                    0f, 9f, 1.4f, 0.4f, Sun, Color.white, -0.4f);
                flame.Emit(Plugin.LightEffects.Value ? 80 : 220);
                Object.Destroy(flame.gameObject, 2.5f);
                var hit = Combat.Hit(p, c.GetCenterPoint(), Vector3.up);
                // The same overwhelming, unblockable damage as Unmake, with exceptions swallowed.
                hit.m_damage.m_damage = c.GetMaxHealth() * 50 + 100000;
                hit.m_blockable = false; hit.m_dodgeable = false; hit.m_pushForce = 0f;
                try { c.Damage(hit); } catch { }
            }
            Fx.SpawnNamed(Fx.ExplosionSfx, home);
            Fx.SpawnNamed(Fx.ThunderSfx, home);
            Fx.Shake(home, 6f);
        }
    }

    /// <summary>
    /// The One Above All's levitation. Land brings him down to the ground beneath him; in flight
    /// or in water there is nothing to bring down.
    /// </summary>
    public static class Levitate
    {
        public static void Land(Player p)
        {
            // Does nothing for a missing player, or while flying or in water.
            if (p == null || Plugin.Flying || p.InWater()) return;
            Vector3 at = p.transform.position, ground = Combat.Ground(at);
            // Only ever down, and only when he stands clear of the ground.
            if (at.y - ground.y < 0.05f) return;
            // Warp resets the fall reference, so the way down is not a fall.
            Flight.Warp(p, ground);
        }
    }
}
