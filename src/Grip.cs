/*
 * Lets the player seize a nearby foe, tamed creature, loose physics body or a rock torn from the
 * ground, hold it floating along the view, then fling it so it crashes with area damage. The
 * static Tick is the per-frame entry: Seize picks a target, Begin attaches a Grip and runs Init,
 * then Steer updates the hold point each held frame and Throw starts the flight. FixedUpdate moves
 * the object toward the hold point, or along a gravity arc, until a sphere sweep hits something
 * and Impact (or Land, for a rock let fall) resolves it. Finish and Cleanup end every grip. Static
 * state holds the single grip in hand, a live-grip count, a prefab cache for sounds and
 * short-lived safe marks.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Allfather
{
    // Seize and fling. Holding the button grabs a foe or tamed creature at the
    // aim -- or, failing that, a free log or a rock torn out of the ground -- and
    // releasing it flings it along your view. While held it floats at your aim
    // and glows. On impact it strikes foes nearby, shakes the ground and may
    // leave a crater; a thrown rock shatters into stones.
    public class Grip : MonoBehaviour
    {
        /// <summary>
        /// Number of live grips. Init raises it; Finish or OnDestroy lowers it once, guarded by
        /// _done and clamped at zero. IsGripped uses it to skip the component lookup when there are
        /// none.
        /// </summary>
        public static int Count;
        /// <summary>
        /// The one grip in hand. Seize only runs while this is null, so at most one object is held
        /// at a time; it is cleared on throw, let-fall and finish.
        /// </summary>
        private static Grip _held;
        /// <summary>
        /// Reflection handle to Character's private m_body field, read in Init to reach a
        /// creature's rigidbody.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_Body = HarmonyLib.AccessTools.Field(typeof(Character), "m_body");
        /// <summary>
        /// Prefab lookups by name. A null result is cached too, so a name that resolves to nothing
        /// is not looked up again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _sfx = new Dictionary<string, GameObject>();
        /// <summary>
        /// Instance id mapped to the Time.time until which IsSafe reports the object; LetFall
        /// grants six seconds. Entries are only overwritten, and expiry is a plain time comparison.
        /// </summary>
        private static readonly Dictionary<int, float> _safe = new Dictionary<int, float>();

        /// <summary>
        /// Creature moves through its character body, Body is a free rigidbody such as a log or
        /// cart, and Boulder is a torn visual copy moved purely by its transform.
        /// </summary>
        private enum Kind { Creature, Body, Boulder }
        private Kind _kind;

        /// <summary>
        /// Carries the torn rock's destroyed effect over to its carried copy, so Init can pick it
        /// up for Shatter.
        /// </summary>
        private class TornFx : MonoBehaviour
        {
            public EffectList Fx;
        }

        private Character _creature;
        private Rigidbody _body;
        private Player _owner;
        private ZNetView _nv;
        /// <summary>
        /// Centre of the object's bounds in its own local frame. Center transforms it back on every
        /// use, so it follows the object as it rotates.
        /// </summary>
        private Vector3 _localCenter;
        /// <summary>
        /// Local axis of the longest extent, used to lay elongated bodies crosswise to the view
        /// while held.
        /// </summary>
        private Vector3 _long = Vector3.forward;
        /// <summary>
        /// _size is the largest half-extent (at least 0.5) and _cross the middle one. For extents
        /// 3, 0.4, 0.4 this gives size 3, cross 0.4, and elongated because 3 &gt; 0.4 × 1.8.
        /// </summary>
        private float _size = 1f;
        private float _cross = 1f;
        private bool _elongated;
        private bool _hadGravity;
        private EffectList _breakFx;

        /// <summary>
        /// Hold distance from the eye. Steer changes it with the wheel and HoldPoint uses it.
        /// </summary>
        private float _dist;
        /// <summary>
        /// Seconds held so far, accumulated in Steer and checked against the hold-time limit.
        /// </summary>
        private float _since;
        private float _nextWisp;
        private float _nextSound;
        private float _thrownAt;
        /// <summary>
        /// Time of the last Steer. FixedUpdate uses it as a watchdog that drops the object if
        /// steering stops.
        /// </summary>
        private float _lastSteer;
        private float _weight = 1f;
        private string _name = "it";
        private bool _thrown;
        private bool _done;

        /// <summary>
        /// Velocity, set by Throw and integrated in FixedUpdate once thrown.
        /// </summary>
        private Vector3 _vel;
        /// <summary>
        /// Spin. Boulders use it as degrees per second through transform.Rotate; bodies get it as
        /// angularVelocity in radians per second.
        /// </summary>
        private Vector3 _spin;
        private Vector3 _target;
        /// <summary>
        /// Horizontal right-hand direction of the view, used to lay long bodies crosswise and as
        /// the tumble axis of a thrown body.
        /// </summary>
        private Vector3 _right = Vector3.right;

        private Light _glow;
        private ParticleSystem _aura;
        private ParticleSystem _tether;

        private readonly HashSet<IDestructible> _smashed = new HashSet<IDestructible>();

        /// <summary>
        /// True only while a character carries a Grip that has not finished.
        /// </summary>
        public static bool IsGripped(Character c)
        {
            if (Count <= 0 || c == null) return false;
            var g = c.GetComponent<Grip>();
            return g != null && !g._done;
        }
        public static bool Holding { get { return _held != null; } }

        // Each sound asset carries 3D attenuation that makes it all but inaudible
        // past a few metres. These play a pooled clip the same way but
        // distance-tolerant, scaled by a volume setting.
        private static void Sound(Vector3 at, params string[] names)
        {
            if (ZNetScene.instance == null) return;
            foreach (var n in names)
            {
                GameObject prefab;
                if (!_sfx.TryGetValue(n, out prefab)) { prefab = ZNetScene.instance.GetPrefab(n); _sfx[n] = prefab; }
                if (prefab != null) { Loud(prefab, at); return; }
            }
        }

        private static void Loud(GameObject prefab, Vector3 at)
        {
            // The clip is instantiated under an inactive holder, so it stays inactive and its
            // components do not start until its audio settings are tuned. The init flag is reset
            // in finally, so an exception cannot leave it set.
            var holder = new GameObject("Allfather_loud");
            holder.SetActive(false);
            ZNetView.m_forceDisableInit = true;
            GameObject inst;
            try { inst = Object.Instantiate(prefab, at, Quaternion.identity, holder.transform); }
            catch { Object.Destroy(holder); return; }
            finally { ZNetView.m_forceDisableInit = false; }
            // Volumes are scaled by the setting and capped at 1. With a setting of 2 and a max
            // volume of 0.8, the result is 1.
            float vol = Plugin.GripVolume.Value;
            foreach (var zs in inst.GetComponentsInChildren<ZSFX>(true))
            {
                zs.m_minVol = Mathf.Min(1f, zs.m_minVol * vol);
                zs.m_maxVol = Mathf.Min(1f, zs.m_maxVol * vol);
            }
            foreach (var src in inst.GetComponentsInChildren<AudioSource>(true))
            {
                // Hearing distances are raised to at least 30 and 220 m with linear rolloff.
                // Spatial blend is capped at 0.7 so part of the sound stays non-positional, and a
                // priority of 16 ranks high in Unity's voice selection.
                src.minDistance = Mathf.Max(src.minDistance, 30f);
                src.maxDistance = Mathf.Max(src.maxDistance, 220f);
                src.rolloffMode = AudioRolloffMode.Linear;
                src.spatialBlend = Mathf.Min(src.spatialBlend, 0.7f);
                src.volume = Mathf.Min(1f, src.volume * vol);
                src.priority = 16;
            }
            ZNetView.m_forceDisableInit = true;
            // Detaching to the root keeps the world position and makes the instance active, so it
            // plays with the tuned values. It also survives the holder's destruction on the next
            // line.
            try { inst.transform.SetParent(null, true); }
            finally { ZNetView.m_forceDisableInit = false; }
            Object.Destroy(holder);
            // The clip instance is removed after eight seconds.
            Object.Destroy(inst, 8f);
        }

        // Called every frame.
        public static void Tick(Player p, bool down, bool held)
        {
            // Order matters. A finished grip, or one whose creature died, is cleared first so a
            // new press can seize; then the press seizes; then holding steers and releasing
            // throws.
            if (_held != null && (_held._done || !_held.Alive))
            { _held.Finish(); _held = null; }

            if (down && _held == null) Seize(p);

            if (_held == null) return;

            if (held) { Combat.HoldPoint(p, 60f); _held.Steer(p); }
            else { _held.Throw(p); _held = null; }
        }

        // With RMB, a held grip that has not been thrown is let fall.
        public static void Frame(Player p, bool rmb)
        {
            // Clears _held before LetFall, so nothing steers or throws this grip again.
            if (_held != null && !_held._done && !_held._thrown && rmb) { var g = _held; _held = null; g.LetFall(); }
        }

        /// <summary>
        /// True only while the expiry stored by LetFall for this object's instance id lies in the
        /// future.
        /// </summary>
        public static bool IsSafe(GameObject go)
        {
            float u;
            return go != null && _safe.TryGetValue(go.GetInstanceID(), out u) && Time.time < u;
        }

        /// <summary>
        /// A boulder is not finished here. It is marked thrown and gentle with zero velocity, so
        /// FixedUpdate lets it fall under gravity and its first contact (or the six-second limit)
        /// reaches Impact, which diverts to Land. Other kinds are stopped, marked safe for six
        /// seconds and finished, and Cleanup restores their gravity.
        /// </summary>
        private void LetFall()
        {
            FlightLook.MistBurst(Center, 1.2f + _size * 0.4f, 20, 1f);
            Sound(Center, "sfx_wraith_idle", "sfx_ghost_idle");
            if (_tether != null) { var e = _tether.emission; e.enabled = false; Destroy(_tether.gameObject, 0.6f); _tether = null; }
            if (_kind == Kind.Boulder)
            {
                _thrown = true; _gentle = true; _thrownAt = Time.time;
                _vel = Vector3.zero; _spin = Vector3.zero;
                return;
            }
            if (_body != null)
            {
                if (!_body.isKinematic) { _body.linearVelocity = Vector3.zero; _body.angularVelocity = Vector3.zero; }
                // Both the rigidbody's object and the grip's own object are marked, since these
                // may differ.
                _safe[_body.gameObject.GetInstanceID()] = Time.time + 6f;
            }
            _safe[gameObject.GetInstanceID()] = Time.time + 6f;
            Finish();
        }

        // The ground beneath a point: the terrain height, or the first solid
        // surface struck below it if that is higher.
        private float GroundBelow(Vector3 c)
        {
            // Falls back to 100 m below the point when no terrain height is available.
            float ground = c.y - 100f;
            float g;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(c, out g)) ground = g;
            // Casts down from 0.5 m above, nearest hit first. It skips this object, its rigidbody
            // and characters, and takes the first remaining surface only if it is higher than the
            // terrain.
            foreach (var h in Physics.RaycastAll(c + Vector3.up * 0.5f, Vector3.down, 200f, Combat.SolidMask,
                QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
                if (_body != null && h.collider.attachedRigidbody == _body) continue;
                if (h.collider.GetComponentInParent<Character>() != null) continue;
                ground = Mathf.Max(ground, h.point.y);
                break;
            }
            return ground;
        }

        // A rock let fall rather than thrown is set down upright on the ground
        // below it and planted there again.
        private void Land()
        {
            var at = Center;
            float top = GroundBelow(at);
            // Gentle: no blast here -- the stone just comes to ground.
            transform.position = new Vector3(transform.position.x, top, transform.position.z);
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            Sound(at, "sfx_rock_destroyed", "sfx_stonegolem_attack_hit");
            Fx.Shake(at, 0.6f);
            // Replant sets _replanted before Finish runs, so Finish does not shatter the rock.
            Replant();
            Finish();
        }

        // Set back down where it landed: a fresh copy of the prefab it was torn
        // from, at this scale; the carried copy is removed.
        private void Replant()
        {
            // The prefab name is recovered from the prefix Tear gave the copy; any other name
            // plants nothing.
            string prefab = gameObject.name.StartsWith("Allfather_torn_") ? gameObject.name.Substring("Allfather_torn_".Length) : null;
            GameObject pf = (prefab != null && ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf != null)
            {
                try
                {
                    var back = Object.Instantiate(pf, transform.position, transform.rotation);
                    var bnv = back.GetComponent<ZNetView>();
                    // Scale goes through the networked view only when it differs from one.
                    // Instantiation errors are swallowed and the carried copy is removed
                    // regardless.
                    if (bnv != null && transform.lossyScale != Vector3.one) bnv.SetLocalScale(transform.lossyScale);
                }
                catch { }
            }
            _replanted = true;
            Object.Destroy(gameObject, 0.02f);
        }

        // Let go in hand without throwing.
        public static void Drop()
        {
            // _held is cleared before LetFall, as in Frame.
            if (_held == null) return;
            var g = _held;
            _held = null;
            if (!g._done && !g._thrown) g.LetFall();
        }

        // Only living creatures that are foes or tamed; never a player.
        private static bool Seizable(Character c, Player p)
        {
            return c != null && c != p && !c.IsPlayer() && !c.IsDead() && (Combat.IsFoe(c, p) || c.IsTamed());
        }

        /// <summary>
        /// this != null uses Unity's destroyed-object check. Non-creatures count as alive for as
        /// long as the component exists.
        /// </summary>
        private bool Alive { get { return this != null && (_kind != Kind.Creature || (_creature != null && !_creature.IsDead())); } }

        private bool _gentle;
        private bool _replanted;
        /// <summary>
        /// A creature uses its own centre point; everything else uses the stored local centre.
        /// </summary>
        private Vector3 Center { get { return _kind == Kind.Creature && _creature != null ? _creature.GetCenterPoint() : transform.TransformPoint(_localCenter); } }

        private static void Seize(Player p)
        {
            Vector3 hit; Collider col;
            // Seize priority runs as follows: a seizable creature hit directly, then a thing hit
            // directly, then the closest candidate within 2.5 m of the aim point, then a creature
            // in the aim cone; otherwise a message is shown.
            Combat.Aim(p, Plugin.GripRange.Value, out hit, out col);

            // A creature right at the aim.
            Character c = null;
            if (col != null)
            {
                var cc = col.GetComponentInParent<Character>();
                if (Seizable(cc, p)) c = cc;
            }
            if (c != null && !IsGripped(c)) { Begin(p, c.gameObject, Kind.Creature); return; }

            // A loose body or a rock at the aim.
            GameObject go; Kind kind;
            if (col != null && Thing(p, col, out go, out kind)) { Begin(p, go, kind); return; }

            // Near, but not straight on: the nearest foe or thing within arm's reach.
            if (col != null)
            {
                // Candidates are ordered by the distance from the aim point to their nearest
                // surface point, not to their pivot.
                foreach (var h in Physics.OverlapSphere(hit, 2.5f, Combat.AimMask, QueryTriggerInteraction.Ignore)
                    .OrderBy(x => (Combat.Closest(x, hit) - hit).sqrMagnitude))
                {
                    var cc = h.GetComponentInParent<Character>();
                    // A character that cannot be seized is skipped outright, never tried as a
                    // thing.
                    if (cc != null) { if (Seizable(cc, p) && !IsGripped(cc)) { Begin(p, cc.gameObject, Kind.Creature); return; } continue; }
                    if (Thing(p, h, out go, out kind)) { Begin(p, go, kind); return; }
                }
            }

            c = Combat.TargetInCone(p, Plugin.GripRange.Value, 10f);
            if (c != null && !IsGripped(c)) { Begin(p, c.gameObject, Kind.Creature); return; }
            p.Message(MessageHud.MessageType.Center, "Nothing within your grasp");
        }

        // Something you could take up: a free physics body (not a creature, ship
        // or building piece, though a cart will do), or a rock or destructible
        // that is not part of a build. Either must be small enough to carry.
        private static bool Thing(Player p, Collider col, out GameObject go, out Kind kind)
        {
            // The body branch needs a non-kinematic rigidbody with a valid network view, no
            // character or ship above it, and either no building component or a cart. It returns
            // false if already gripped; a body that does not fit falls through to the rock check.
            go = null; kind = Kind.Body;
            if (col == null) return false;
            var rb = col.attachedRigidbody;
            if (rb != null && !rb.isKinematic)
            {
                var nv = rb.GetComponentInParent<ZNetView>();
                if (nv != null && nv.IsValid() && rb.GetComponentInParent<Character>() == null
                    && rb.GetComponentInParent<Ship>() == null
                    && (rb.GetComponentInParent<WearNTear>() == null || rb.GetComponentInParent<Vagon>() != null))
                {
                    if (Fits(nv.gameObject)) { go = nv.gameObject; kind = Kind.Body; return go.GetComponent<Grip>() == null; }
                }
            }
            // The rock branch prefers a Destructible and falls back to a MineRock, excluding
            // anything under a building component or piece.
            Component r = col.GetComponentInParent<Destructible>() ?? (Component)col.GetComponentInParent<MineRock>();
            if (r != null && r.GetComponentInParent<WearNTear>() == null && r.GetComponentInParent<Piece>() == null)
            {
                var nv = r.GetComponentInParent<ZNetView>();
                if (nv != null && nv.IsValid() && Fits(nv.gameObject)) { go = nv.gameObject; kind = Kind.Boulder; return true; }
            }
            return false;
        }

        private static Bounds WorldBounds(GameObject go)
        {
            // Combines enabled, non-particle renderer bounds. It falls back to colliders, and with
            // neither it returns a zero-size box at the pivot.
            var b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (var mr in go.GetComponentsInChildren<Renderer>())
            {
                if (mr is ParticleSystemRenderer || !mr.enabled) continue;
                if (!any) { b = mr.bounds; any = true; } else b.Encapsulate(mr.bounds);
            }
            if (!any) foreach (var c in go.GetComponentsInChildren<Collider>()) { if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds); }
            return b;
        }

        // The pieces' own shape, taken in this object's frame -- not the scaled,
        // rotated world box, which reports a thin log as a fat board.
        private static Bounds LocalBox(GameObject go)
        {
            // Each mesh's eight bound corners are carried into this object's frame, and the result
            // holds only when at least one enabled mesh exists.
            var b = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null || mf.GetComponent<ParticleSystemRenderer>() != null) continue;
                var rend = mf.GetComponent<Renderer>();
                if (rend == null || !rend.enabled) continue;
                var lb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits of i choose the corner's sign per axis; i = 5 (binary 101) gives (+x,
                    // −y, +z).
                    var corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var local = go.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(local, Vector3.zero); any = true; }
                    else b.Encapsulate(local);
                }
            }
            // With no usable mesh, the world box size is reused as-is, centred on the local
            // position of its centre.
            if (!any) { var w = WorldBounds(go); b = new Bounds(go.transform.InverseTransformPoint(w.center), w.size); }
            return b;
        }

        private static bool Fits(GameObject go)
        {
            // A limit of 100 or more disables the check.
            if (Plugin.GripMaxSize.Value >= 100f) return true;
            var s = LocalBox(go).size;
            // The full length of the longest side is compared, not the half-extent. A 6 m log
            // fails a limit of 5.
            return Mathf.Max(s.x, Mathf.Max(s.y, s.z)) <= Plugin.GripMaxSize.Value;
        }

        private static void Begin(Player p, GameObject go, Kind kind)
        {
            // Facing is aligned before the grip starts.
            Combat.FaceAim(p); // throw through what you are aiming at, not what you were facing
            // Tearing can fail and return null, in which case nothing is grabbed.
            if (kind == Kind.Boulder) go = Tear(go);
            if (go == null) return;
            var g = go.AddComponent<Grip>();
            g.Init(go, kind, p);
            _held = g;
        }

        // Tears a rock out of the ground: a visual copy of its prefab takes its
        // place, the networked rock itself is destroyed, and the copy is what
        // is carried.
        private static GameObject Tear(GameObject rock)
        {
            var nv = rock.GetComponent<ZNetView>();
            var zdo = nv != null ? nv.GetZDO() : null;
            var pf = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (pf == null) return null;
            var copy = Fx.VisualCopy(pf, false);
            copy.name = "Allfather_torn_" + pf.name;
            copy.transform.position = rock.transform.position;
            copy.transform.rotation = rock.transform.rotation;
            // The copy has no parent, so the rock's world scale becomes its local scale.
            copy.transform.localScale = rock.transform.lossyScale;
            copy.SetActive(true);

            // The rock's own break effect rides along with the copy for when it shatters.
            var fx = copy.AddComponent<TornFx>();
            var dest = rock.GetComponent<Destructible>();
            var mined = rock.GetComponent<MineRock>();
            fx.Fx = dest != null ? dest.m_destroyedEffect : mined != null ? mined.m_destroyedEffect : null;
            var at = WorldBounds(rock).center;
            try
            {
                // Ownership is claimed before the networked destroy. If that throws, the copy is
                // discarded and null aborts Begin.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(rock);
            }
            catch { Object.Destroy(copy); return null; }

            FlightLook.MistBurst(at - Vector3.up * 0.5f, 4f, 70, 3f);
            var tear = Ascension.Particles(at, null, 0f, 1.5f, 2f, 5f, 1.2f, 0.7f,
                new Color(0.45f, 0.4f, 0.35f), new Color(0.6f, 0.55f, 0.5f), 0.3f);
            tear.Emit(90);
            Object.Destroy(tear.gameObject, 3f);
            Sound(at, "sfx_rock_destroyed", "sfx_stonegolem_wakeup", "sfx_gameltroll_stoneturn_death");
            return copy;
        }

        private void Init(GameObject go, Kind kind, Player p)
        {
            // Count is raised first; Finish and OnDestroy lower it exactly once.
            Count++;
            _kind = kind; _owner = p; _nv = go.GetComponent<ZNetView>();
            // Claiming ownership is best-effort; a failure leaves the grip running without it.
            try { if (_nv != null && _nv.IsValid() && !_nv.IsOwner()) _nv.ClaimOwnership(); } catch { }

            if (kind == Kind.Creature)
            {
                // Creature size comes from world-axis bounds, and its cross size equals its full
                // size.
                var ab = WorldBounds(go); _localCenter = go.transform.InverseTransformPoint(ab.center);
                _size = Mathf.Max(0.5f, Mathf.Max(ab.extents.x, Mathf.Max(ab.extents.y, ab.extents.z)));
                _cross = _size;
            }
            else
            {
                var ab = LocalBox(go);
                _localCenter = ab.center;
                var ex = ab.extents;
                _size = Mathf.Max(0.5f, Mathf.Max(ex.x, Mathf.Max(ex.y, ex.z)));
                // Ties favour x, then y, for the long axis.
                _long = ex.x >= ex.y && ex.x >= ex.z ? Vector3.right : ex.y >= ex.z ? Vector3.up : Vector3.forward;
                var dims = new[] { ex.x, ex.y, ex.z }.OrderBy(v => v).ToArray();
                // Cross size never drops below 0.4, which keeps the hold distance and ground
                // clearance above a minimum for very thin things.
                _cross = Mathf.Max(0.4f, dims[1]);
                _elongated = _size > dims[1] * 1.8f;
            }

            if (kind == Kind.Creature)
            {
                _creature = go.GetComponent<Character>();
                // Reads the character's own rigidbody; Move and Impact then drive and damp it.
                _body = F_Body.GetValue(_creature) as Rigidbody;
                _name = Localization.instance.Localize(_creature.m_name);
                _weight = 1f;
                try { _creature.Stagger(Vector3.up); } catch { }
            }
            else if (kind == Kind.Body)
            {
                _body = go.GetComponent<Rigidbody>() ?? go.GetComponentInChildren<Rigidbody>();
                // The original gravity flag is saved so Cleanup can restore it.
                if (_body != null) { _hadGravity = _body.useGravity; _body.useGravity = false; }
                // A dropped item weighs 0.35; anything else weighs 1 + 0.08 × size, clamped 1–3.
                // Size 5 gives 1.4.
                _weight = go.GetComponent<ItemDrop>() != null ? 0.35f : Mathf.Clamp(1f + _size * 0.08f, 1f, 3f);
                _spin = Vector3.zero;
            }
            else
            {
                var tf = go.GetComponent<TornFx>();
                if (tf != null) _breakFx = tf.Fx;
                // Weight is 0.8 + 0.25 × size, clamped 1–2: size 2 gives 1.3 and size 0.5 gives 1.
                // Spin is 12 in a random direction.
                _weight = Mathf.Clamp(0.8f + _size * 0.25f, 1f, 2f);
                _spin = Random.onUnitSphere * 12f;
            }

            // Current distance is clamped to a size-dependent band. For cross 1 and size 1 (not
            // elongated) the band is 8–17 m.
            _dist = Mathf.Clamp(Vector3.Distance(p.GetEyePoint(), Center), 6f + _cross * 2f, 14f + _cross * 2f + (_elongated ? 0f : _size));
            _lastSteer = Time.time;

            // A first target 1.5 m above the pivot is used until the first Steer replaces it.
            _target = go.transform.position + Vector3.up * 1.5f;

            // The aura is parented to the object so it follows it; the tether is unparented and
            // emitted in world space by Wisps.
            _aura = FlightLook.Mist(_localCenter, go.transform, 30f + 10f * _size, Mathf.Clamp(_size * 0.6f, 0.4f, 3f), 0.25f, 1.4f, 0.6f + _size * 0.35f, -0.05f);
            _tether = FlightLook.Mist(Vector3.zero, null, 0f, 0.1f, 0f, 0.5f, 0.45f, 0f);
            _glow = new GameObject("Allfather_gripglow").AddComponent<Light>();
            _glow.transform.SetParent(go.transform, false);
            _glow.transform.localPosition = _localCenter;
            _glow.color = new Color(0.4f, 0.15f, 0.65f);
            _glow.intensity = 1.2f; _glow.range = 5f + _size;
            _glow.shadows = LightShadows.None;

            FlightLook.MistBurst(Center, 2f + _size, 50, 2.5f);
            Sound(Center, "sfx_wraith_alerted", "sfx_ghost_alert", "sfx_staffspiritcaller_cast");

            FlightPose.PointAt(p, Center, 0.3f);
        }

        // Where you are looking, not merely which way you are walking.
        private static Vector3 AimDir(Player p)
        {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            return cam != null ? cam.forward : p.GetLookDir();
        }

        private Vector3 HoldPoint(Player p)
        {
            // Targets a point _dist along the view and lifts it so it clears terrain by the cross
            // size (elongated) or full size, plus 1 m.
            var want = p.GetEyePoint() + AimDir(p) * _dist;
            float ground = want.y - 50f; float g;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(want, out g)) ground = g;
            float clear = (_elongated ? _cross : _size) + 1f;
            if (want.y < ground + clear) want.y = ground + clear;
            // Subtracts the centre's offset from the pivot, so the object's centre lands on the
            // aim point rather than its pivot.
            return want - (Center - transform.position);
        }

        private void Steer(Player p)
        {
            _since += Time.deltaTime;
            _lastSteer = Time.time;
            _target = HoldPoint(p);
            // A horizontal right vector. When looking almost straight up or down, the cross
            // product is tiny and the previous value is kept.
            var fwd = Vector3.Cross(Vector3.up, AimDir(p)); fwd.y = 0f;
            if (fwd.sqrMagnitude > 0.01f) _right = fwd.normalized;

            float wheel = ZInput.GetMouseScrollWheel();
            // Each wheel notch moves the object 1.5 m, between 4 + 2 × cross and 40 + size. That
            // floor sits below Init's floor, so scrolling can bring it nearer than where it was
            // first held.
            if (Mathf.Abs(wheel) > 0.01f) _dist = Mathf.Clamp(_dist + Mathf.Sign(wheel) * 1.5f, 4f + _cross * 2f, 40f + _size);

            Wisps(Combat.Hand(p));

            if (Time.time > _nextSound) { _nextSound = Time.time + 1.8f; Sound(Center, "sfx_wraith_idle", "sfx_ghost_idle"); }
            if (_glow != null) _glow.intensity = 0.9f + Mathf.PerlinNoise(Time.time * 5f, 0f) * 0.8f;

            // Held past the time limit, it is thrown whether or not it is wanted.
            if (_since > Plugin.GripHoldTime.Value) { Throw(p); if (_held == this) _held = null; }
        }

        private void Wisps(Vector3 hand)
        {
            if (_tether == null || Time.time < _nextWisp) return;
            // Bursts come at most every 0.03 s. Light effects use 3 particles per burst instead of
            // 8.
            _nextWisp = Time.time + 0.03f;
            // Drawn from the hand to the held thing, coiling around that line.
            var line = Center - hand;
            int n = Plugin.LightEffects.Value ? 3 : 8;
            for (int i = 0; i < n; i++)
            {
                var e = new ParticleSystem.EmitParams();
                float u = Random.value;
                // The sine over u spans one and a half waves along the line, with a 0.25 m
                // amplitude sideways to it, and it drifts over time.
                var coil = Vector3.Cross(line.normalized, Vector3.up).normalized * Mathf.Sin(u * Mathf.PI * 3f + Time.time * 6f) * 0.25f;
                e.position = hand + line * u + coil + Random.insideUnitSphere * 0.15f;
                e.velocity = Random.insideUnitSphere * 0.25f;
                e.startSize = Random.Range(0.25f, 0.55f);
                e.startLifetime = Random.Range(0.3f, 0.55f);
                e.startColor = new Color(0.02f, 0.01f, 0.04f, 0.9f);
                _tether.Emit(e, 1);
            }
        }

        private void Throw(Player p)
        {
            // Guarded so a second throw, such as watchdog then release, does nothing.
            if (_thrown) return;
            _thrown = true;
            _thrownAt = Time.time;
            if (p != null)
            {
                // Slung along the way you are looking, toward what the aim strikes.
                var fwd = AimDir(p);
                Vector3 aimp; Collider hitc;
                // Aims from the centre to whatever a 200 m aim ray hits, unless that is part of
                // this object; otherwise the object goes straight along the view.
                if (Combat.Aim(p, 200f, out aimp, out hitc) && hitc != null && !hitc.transform.IsChildOf(transform))
                    fwd = (aimp - Center).normalized;
                // Starts slightly downward, 4 m/s on top of the set throw speed.
                _vel = fwd * Plugin.GripThrowSpeed.Value + Vector3.down * 4f;
                FlightLook.MistBurst(Center, 2f + _size, 40, 4f);
                Sound(Center, "sfx_wraith_attack", "sfx_ghost_attack", "sfx_fader_claw_swipe");
            }
            else _vel = Vector3.down * 6f;
            if (_kind == Kind.Body)
                _spin = _right * Random.Range(1.5f, 3f) * (Random.value < 0.5f ? -1f : 1f) + Random.insideUnitSphere * 0.5f;
            else if (_kind == Kind.Boulder)
                _spin *= 3f;
            if (_tether != null) { var e = _tether.emission; e.enabled = false; Destroy(_tether.gameObject, 1f); _tether = null; }
        }

        // Move by position, not by force, so the engine cannot impose drag or gravity.
        private void FixedUpdate()
        {
            if (_done) return;
            if (!Alive || _owner == null) { Finish(); return; }
            float dt = Time.fixedDeltaTime;

            // If Steer has not run for 0.4 s, the object is dropped rather than left floating.
            if (!_thrown && Time.time - _lastSteer > 0.4f)
            {
                Throw(null);
                if (_held == this) _held = null;
            }

            if (!_thrown)
            {
                var to = _target - transform.position;
                // Chases the target at ten times the offset, capped at 40 m/s; 2 m away gives 20
                // m/s.
                Move(Vector3.ClampMagnitude(to * 10f, 40f), dt);
                return;
            }

            // Flight uses its own gravity of 30 m/s², independent of the physics settings.
            _vel += Vector3.down * (30f * dt);
            var seg = _vel * dt;

            // Sweep a sphere of about the thing's size along this step, so a
            // glancing blow is caught where it is made rather than only a hit
            // on the centre line.
            var me = Center;
            // Sweep radius is 0.6 × size, clamped 0.3–2.5 m, cast 0.2 m beyond this step.
            float r = Mathf.Clamp(_size * 0.6f, 0.3f, 2.5f);
            bool struck = false; Vector3 at = me + seg; Collider what = null; Character other = null;
            foreach (var h in Physics.SphereCastAll(me, r, seg.normalized, seg.magnitude + 0.2f,
                Combat.SolidMask | Combat.CharMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
                if (_body != null && h.collider.attachedRigidbody == _body) continue;
                var oc = h.collider.GetComponentInParent<Character>();
                // Passes through the carried creature, the thrower and dead characters.
                if (oc != null && (oc == _creature || oc == _owner || oc.IsDead())) continue;
                struck = true; what = h.collider; other = oc;
                // A zero-distance hit overlapped at the start of the sweep and reports no usable
                // point, so the centre is used.
                at = h.distance > 0f ? h.point : me;
                break;
            }

            if (struck) Impact(at, what, other);
            else
            {
                Move(_vel, dt);
                // A flight lasting over six seconds without contact ends in an impact where it is.
                if (Time.time - _thrownAt > 6f) Impact(Center, null, null);
            }
        }

        private void Move(Vector3 v, float dt)
        {
            // Boulders and bodyless objects move by transform, with spin in degrees. Kinematic
            // bodies use MovePosition; others get the velocity set directly.
            if (_kind == Kind.Boulder || _body == null) { transform.position += v * dt; transform.Rotate(_spin * dt, Space.World); return; }
            if (_body.isKinematic) _body.MovePosition(_body.position + v * dt);
            else _body.linearVelocity = v;
            if (_kind == Kind.Creature) { _body.angularVelocity = Vector3.zero; return; }
            if (!_thrown && _elongated)
            {
                var axis = _body.rotation * _long;
                var aim = _right;
                // The sign of the right vector is flipped toward the current long axis, so the log
                // never swings more than 90 degrees to lie crosswise.
                if (Vector3.Dot(axis, aim) < 0f) aim = -aim;
                var q = Quaternion.FromToRotation(axis, aim) * _body.rotation;
                _body.angularVelocity = Vector3.zero;
                // Eases toward crosswise at a rate of 5 × dt per step rather than snapping.
                _body.MoveRotation(Quaternion.Slerp(_body.rotation, q, Mathf.Clamp01(5f * dt)));
            }
            else _body.angularVelocity = _spin;
        }

        private void Impact(Vector3 at, Collider what, Character other)
        {
            // A rock let fall is set down instead of blasting.
            if (_gentle) { Land(); return; } // a rock let fall comes down at once, not with a blast
            float speed = _vel.magnitude;
            // Power is speed relative to the throw speed, clamped 0.5–1.6. At throw speed 40 and
            // speed 48, power is 1.2 and damage is 1.2 × setting × weight.
            float power = Mathf.Clamp(speed / Mathf.Max(1f, Plugin.GripThrowSpeed.Value), 0.5f, 1.6f);
            float dmg = Plugin.GripDamage.Value * power * _weight;
            // The blast is wider for a bigger mass.
            float radius = Plugin.GripImpactRadius.Value * Mathf.Lerp(0.8f, 1.3f, Mathf.Clamp01((_size - 0.5f) / 3f));
            // A non-kinematic creature or body keeps 5% of its flight velocity after the blast.
            if (_body != null && _kind != Kind.Boulder && !_body.isKinematic) _body.linearVelocity = _vel * 0.05f;

            FlightLook.MistBurst(at + Vector3.up * 0.2f, radius * 1.4f, 180, 7f * power);
            var puff = FlightLook.Mist(at + Vector3.up, null, 0f, radius * 0.4f, 2.5f, 2.5f, 2.5f, -0.2f);
            puff.Emit(Plugin.LightEffects.Value ? 25 : 70);
            Destroy(puff.gameObject, 4f);
            var shatter = Ascension.Particles(at + Vector3.up * 0.5f, null, 0f, 1.2f, 4f, 12f, 1.2f, 0.6f,
                new Color(0.4f, 0.36f, 0.32f), new Color(0.62f, 0.58f, 0.52f), 0.4f);
            shatter.Emit(Plugin.LightEffects.Value ? 70 : 200);
            Destroy(shatter.gameObject, 3f);

            Fx.Shake(at, 2.5f * power * Mathf.Min(1.5f, _weight));
            Sound(at, "sfx_fader_fissure_footimpact", "sfx_fader_fissure", "sfx_staff_trollstav_troll_impact");
            Sound(at, "sfx_staff_trollstav_troll_impact", "sfx_morgen_roll_land", "sfx_stonegolem_attack_hit");
            // Only terrain contact makes a crater, so the six-second timeout never does. Crater
            // size scales 0.7× at power 0.5 to 1.2× at power 1.6, times weight capped at 1.4.
            bool ground = what != null && what.GetComponentInParent<Heightmap>() != null;
            if (ground && Plugin.GripCrater.Value > 0f)
                Meteor.Crater(at, Plugin.GripCrater.Value * Mathf.Lerp(0.7f, 1.2f, (power - 0.5f) / 1.1f) * Mathf.Min(1.4f, _weight), Plugin.GripCrater.Value * 0.4f);

            // A thrown creature is hurt by its own impact unless tamed; a tamed one is only
            // released.
            if (_kind == Kind.Creature && !_creature.IsTamed())
            {
                var h = Combat.Hit(_owner, _creature.GetCenterPoint(), _vel);
                h.m_damage.m_blunt = dmg;
                h.m_damage.m_spirit = dmg * 0.3f;
                h.m_pushForce = 30f;
                h.m_staggerMultiplier = 4f;
                h.m_blockable = false;
                h.m_dodgeable = false;
                Combat.Damage(_creature, h);
            }
            else if (_kind == Kind.Body)
            {
                // A thrown log takes chop damage itself on impact.
                var log = GetComponent<TreeLog>();
                if (log != null)
                {
                    var h = Combat.Hit(_owner, Center, _vel);
                    // A log takes 35% of the impact damage as chop damage at a high tool tier.
                    h.m_damage.m_chop = dmg * 0.35f;
                    h.m_toolTier = 10;
                    try { log.Damage(h); } catch { }
                }
            }

            var near = new List<Character>();
            Character.GetCharactersInRange(at, radius, near);
            // The character struck directly is included even if it lies outside the radius.
            if (other != null && !near.Contains(other)) near.Add(other);
            foreach (var o in near)
            {
                if (o == _creature || !Combat.IsFoe(o, _owner)) continue;
                // The direct hit takes full damage; others fall from 1 at the centre to 0.5 at the
                // edge, so at half the radius the factor is 0.75.
                float full = o == other ? 1f : 1f - Mathf.Clamp01(Vector3.Distance(o.transform.position, at) / radius) * 0.5f;
                var h = Combat.Hit(_owner, o.GetCenterPoint(), o.transform.position - at);
                h.m_damage.m_blunt = dmg * 0.75f * full;
                h.m_damage.m_spirit = dmg * 0.2f * full;
                h.m_pushForce = 60f;
                h.m_staggerMultiplier = 3f;
                h.m_blockable = false;
                Combat.Damage(o, h);
            }

            Combat.SmashObjects(_owner, at, radius, dmg, _smashed, Plugin.Destruction);
            // A boulder shatters before Finish; being marked thrown, it is not shattered a second
            // time there.
            if (_kind == Kind.Boulder) Shatter(at);
            Finish();
        }

        // A boulder breaks up: plays the rock's own break effect, scatters stones
        // and is removed.
        private void Shatter(Vector3 at)
        {
            // The torn rock's break effect is best-effort.
            try { if (_breakFx != null) _breakFx.Create(Center, transform.rotation); } catch { }
            var stone = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Stone") : null;
            if (stone != null)
            {
                // round(size × 3) stones, from 2 to 12; size 1.2 gives 4.
                int n = Mathf.Clamp(Mathf.RoundToInt(_size * 3f), 2, 12);
                for (int i = 0; i < n; i++)
                {
                    var piece = Object.Instantiate(stone, at + Vector3.up * 0.8f + Random.insideUnitSphere * Mathf.Min(1.5f, _size), Random.rotation);
                    var prb = piece.GetComponent<Rigidbody>();
                    if (prb != null) prb.linearVelocity = Random.insideUnitSphere * 5f + Vector3.up * 4f;
                }
            }
            Object.Destroy(gameObject, 0.05f);
        }

        private void Finish()
        {
            // Finish runs once. Destroy(this) then triggers OnDestroy, which finds _done set and
            // does nothing.
            if (_done) return; _done = true;
            Count = Mathf.Max(0, Count - 1);
            Cleanup();
            if (_held == this) _held = null;
            // A boulder finishing while still held and not set down, for example when its holder
            // is gone, shatters where it is.
            if (_kind == Kind.Boulder && !_thrown && !_replanted) Shatter(transform.position);
            Destroy(this);
        }

        private void Cleanup()
        {
            if (_glow != null) Destroy(_glow.gameObject);
            if (_aura != null)
            {
                var e = _aura.emission; e.enabled = false;
                // The aura is detached so its remaining particles fade over two seconds instead of
                // vanishing with the object.
                _aura.transform.SetParent(null, true); Destroy(_aura.gameObject, 2f); _aura = null;
            }
            if (_tether != null) { Destroy(_tether.gameObject, 0.6f); _tether = null; }
            // Gravity goes back to its saved state, and is forced on for dropped items and logs.
            if (_body != null && _kind == Kind.Body) _body.useGravity = _hadGravity || _body.GetComponent<ItemDrop>() != null || _body.GetComponent<TreeLog>() != null;
        }

        /// <summary>
        /// Covers destruction without Finish, such as the object being removed, keeping Count and
        /// _held consistent.
        /// </summary>
        private void OnDestroy() { if (!_done) { _done = true; Count = Mathf.Max(0, Count - 1); Cleanup(); if (_held == this) _held = null; } }
    }
}
