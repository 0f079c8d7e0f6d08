using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Allfather
{
    // =====================================================================
    // Gungnir. The spear that returns.
    //
    // It is not an item. It is a thrown object: a player or a staff throws
    // it, it travels toward what was aimed at, hits it, and, when returning
    // is enabled, flies back to the thrower's hand.
    //
    // It is given the look of a spear the game already has. On first throw
    // it looks through every item in the game, picks the spears, copies the
    // one set in the config (or a fallback), strips out everything that is
    // not the shape (scripts, joints, rigidbodies, colliders, sound, particle
    // systems, lights), and uses what is left as the model.
    // =====================================================================
    public class Gungnir : MonoBehaviour
    {
        private static GameObject _spearPrefab;
        private static GameObject _template;
        private static bool _searched;

        private Player _owner;
        private Character _target;                      // may be null: then it flies to the aim point
        private Vector3 _aimPoint;
        private Vector3 _vel;
        private Vector3 _last;
        private float _travel;
        private float _life;
        private bool _returning;
        private bool _struck;
        private bool _noReturn;

        private readonly HashSet<Character> _hit = new HashSet<Character>();
        private readonly HashSet<IDestructible> _smashed = new HashSet<IDestructible>();

        // ------------------------------------------------------------------
        public static GameObject FindSpearPrefab()
        {
            // The search runs at most once: after a finished search with no spear, null is
            // returned on every later call instead of searching again.
            if (_spearPrefab != null || _searched) return _spearPrefab;
            // Returning before _searched is set lets a call made before the item database exists
            // try again on a later throw.
            if (ObjectDB.instance == null) { return null; }                 // not ready yet; try again later
            _searched = true;

            var spears = new List<GameObject>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                var item = go.GetComponent<ItemDrop>();
                if (item == null) continue;
                if (item.m_itemData.m_shared.m_skillType == Skills.SkillType.Spears) spears.Add(go);
            }
            Plugin.Log.LogInfo("Gungnir: spears in the game: " +
                string.Join(", ", spears.Select(s => s.name).ToArray()));

            string wanted = Plugin.GungnirPrefab.Value;
            if (!string.IsNullOrEmpty(wanted))
            {
                // A configured name is first matched among the spears, then looked up among all
                // items, so a non-spear prefab can also be used as the model.
                _spearPrefab = spears.FirstOrDefault(s => s.name == wanted) ?? ObjectDB.instance.GetItemPrefab(wanted);
            }
            if (_spearPrefab == null)
            {
                Func<GameObject, string> L = g => g.name.ToLower();
                _spearPrefab = spears.FirstOrDefault(s => s.name == "SpearGold");
                if (_spearPrefab == null)
                {
                    // Prefer a plain "nord" spear over the frost, lightning and fire ones,
                    // then any "nord" spear, then a carapace one, then any spear at all.
                    var nord = spears.Where(s => L(s).Contains("nord")).ToList();
                    _spearPrefab = nord.FirstOrDefault(s => !L(s).Contains("frost") && !L(s).Contains("thunder")
                                                         && !L(s).Contains("lightning") && !L(s).Contains("fire"))
                                   ?? nord.FirstOrDefault()
                                   ?? spears.FirstOrDefault(s => L(s).Contains("carapace"))
                                   ?? spears.FirstOrDefault();
                }
            }
            Plugin.Log.LogInfo("Gungnir: model copied from " +
                (_spearPrefab != null ? _spearPrefab.name : "nothing (using a plain shape)"));
            return _spearPrefab;
        }

        private static GameObject Template()
        {
            if (_template != null) return _template;
            GameObject model = FindSpearPrefab();
            GameObject t;

            if (model != null)
            {
                bool wasActive = model.activeSelf;
                // Deactivating the source before Instantiate makes the copy start inactive, so
                // none of its scripts run Awake or OnEnable before they are stripped; the source's
                // previous active state is then put back.
                model.SetActive(false);
                t = Instantiate(model);
                model.SetActive(wasActive);
                t.name = "Gungnir_template";

                // Scripts are destroyed in reverse order so a child or a later component goes
                // before the one it may depend on; a failure on one is swallowed so the rest are
                // still removed.
                foreach (var mb in t.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                {
                    try { if (mb != null) DestroyImmediate(mb); } catch { }
                }
                foreach (var j in t.GetComponentsInChildren<Joint>(true)) DestroyImmediate(j);
                foreach (var rb in t.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(rb);
                foreach (var c in t.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
                foreach (var a in t.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(a);
                foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(true))
                    if (ps != null) DestroyImmediate(ps);
                foreach (var psr in t.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (psr != null) DestroyImmediate(psr);
                foreach (var l in t.GetComponentsInChildren<Light>(true)) DestroyImmediate(l);
            }
            else
            {
                // Nothing to copy: a thin cylinder as a stave.
                t = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                DestroyImmediate(t.GetComponent<Collider>());
                // The primitive's scale is applied to a child under a unit-scale holder, so the
                // reset to Vector3.one below leaves its 0.08 by 1.3 shape intact.
                t.transform.localScale = new Vector3(0.08f, 1.3f, 0.08f);
                var holder = new GameObject("Gungnir_template");
                t.transform.SetParent(holder.transform);
                t = holder;
                t.SetActive(false);
            }

            // Spectral material, no shadow.
            Material m = Fx.Mat(Fx.SpectralColor);
            var renderers = t.GetComponentsInChildren<Renderer>(true)
                             .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToList();
            foreach (var r in renderers)
            {
                // Every material slot gets the same spectral material; Math.Max keeps at least one
                // slot for a renderer that had none.
                r.sharedMaterials = Enumerable.Repeat(m, Math.Max(1, r.sharedMaterials.Length)).ToArray();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // The point. Take the bounds of all meshes from their corners; the
            // along axis is the longest one and the tip is taken to lie on the
            // side the bounds' centre is offset to.
            t.transform.position = Vector3.zero;
            t.transform.rotation = Quaternion.identity;
            t.transform.localScale = Vector3.one;
            Bounds amount = new Bounds(Vector3.zero, Vector3.zero);
            bool seen = false;
            foreach (var mf in t.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                foreach (Vector3 c in Corners(mb))
                {
                    Vector3 p = mf.transform.TransformPoint(c);
                    // The first corner seeds the bounds; starting from a zero box at the origin
                    // would pull the box toward the origin and shift the centre and the tip side.
                    if (!seen) { amount = new Bounds(p, Vector3.zero); seen = true; }
                    else amount.Encapsulate(p);
                }
            }
            Vector3 along = Vector3.forward;
            if (seen)
            {
                var s = amount.size;
                // The tip side follows the sign of the bounds centre on the longest axis; with a
                // centre of exactly zero it defaults to the positive side. For example, size (0.1,
                // 2.4, 0.1) with centre y = 0.3 gives Vector3.up.
                if (s.x >= s.y && s.x >= s.z) along = Vector3.right * Mathf.Sign(amount.center.x == 0f ? 1f : amount.center.x);
                else if (s.y >= s.x && s.y >= s.z) along = Vector3.up * Mathf.Sign(amount.center.y == 0f ? 1f : amount.center.y);
                else along = Vector3.forward * Mathf.Sign(amount.center.z == 0f ? 1f : amount.center.z);
                Plugin.Log.LogInfo("Gungnir: model size " + s + ", tip axis " + along);
            }
            // The config flip exists for models whose centre lies on the butt side rather than the
            // tip side.
            if (Plugin.GungnirFlipModel.Value) along = -along;
            // _modelFix turns the found tip axis onto +Z, the axis LookRotation aligns with the
            // velocity.
            _modelFix = Quaternion.FromToRotation(along, Vector3.forward);
            // Centre the bounds on the wrapper.
            if (seen) foreach (Transform ch in t.transform) ch.localPosition -= amount.center;

            // The template stays inactive and survives scene loads; each throw instantiates it and
            // activates only the copy.
            t.SetActive(false);
            DontDestroyOnLoad(t);
            _template = t;
            return t;
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bit 0, 1 and 2 of i pick the minus or plus side on x, y and z, giving all eight
            // corners.
            for (int i = 0; i < 8; i++)
                yield return b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        }

        // ------------------------------------------------------------------
        // Throwing
        // ------------------------------------------------------------------

        // A Player throws it at whatever they are aiming at or near.
        public static void Throw(Player p)
        {
            Fx.Init();
            // The spear starts 0.3 m above the hand.
            Vector3 from = Combat.Hand(p) + Vector3.up * 0.3f;

            // What is in front of the player.
            Vector3 aim; Collider hitCol;
            Combat.Aim(p, Plugin.GungnirRange.Value, out aim, out hitCol);
            Character target = null;
            if (hitCol != null)
            {
                Character c = hitCol.GetComponentInParent<Character>();
                if (Combat.IsFoe(c, p)) target = c;
            }
            // Otherwise whatever foe is in a cone in front of the player.
            if (target == null)
                target = Combat.TargetInCone(p, Plugin.GungnirRange.Value, 9f);

            ThrowFrom(p, from, target, aim, true);
        }

        // Throws it from an arbitrary point, such as the tip of a staff.
        //
        // `target` is the foe it homes in on, or null; `aim` is the point it
        // flies to when there is no living target. With `returns` false the
        // spear does not come back after this throw.
        public static void ThrowFrom(Player p, Vector3 from, Character target, Vector3 aim, bool returns)
        {
            Fx.Init();

            GameObject template = Template();
            var go = new GameObject("Gungnir");
            go.transform.position = from;
            GameObject model = Instantiate(template, go.transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = _modelFix;
            model.transform.localScale = Vector3.one * Plugin.GungnirScale.Value;
            model.SetActive(true);

            var light = go.AddComponent<Light>();
            light.color = Fx.SpectralColor;
            light.intensity = 4f;
            light.range = 8f;
            light.shadows = LightShadows.None;

            // A trail behind, in the spectral colour.
            var trailGo = new GameObject("trail");
            trailGo.transform.SetParent(go.transform, false);
            // The trail sits 0.6 m behind the object's origin along its back.
            trailGo.transform.localPosition = new Vector3(0f, 0f, -0.6f);
            var trail = trailGo.AddComponent<TrailRenderer>();
            trail.material = Fx.Mat(Color.white);
            trail.time = 0.35f;
            trail.startWidth = 0.35f;
            trail.endWidth = 0f;
            trail.startColor = Fx.SpectralColor;
            trail.endColor = new Color(0.2f, 0.4f, 1f, 0f);

            var g = go.AddComponent<Gungnir>();
            g._owner = p;
            g._target = target;
            g._aimPoint = aim;
            g._noReturn = !returns;
            // The first velocity points straight at the target's centre, or at the aim point with
            // no target.
            Vector3 goal = target != null ? target.GetCenterPoint() : aim;
            g._vel = (goal - from).normalized * Plugin.GungnirSpeed.Value;
            go.transform.rotation = Quaternion.LookRotation(g._vel);

            Fx.Flash(from, Fx.SpectralColor, 5f, 10f, 0.3f);
        }

        // Turns the copied spear so its tip points along the flight direction.
        private static Quaternion _modelFix = Quaternion.identity;

        void Start()
        {
            _last = transform.position;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _life += dt;
            // A lost owner or a flight longer than 8 seconds removes the spear, so it cannot fly
            // forever when it never reaches its goal.
            if (_owner == null || _life > 8f) { End(); return; }

            // The way back is 1.3 times the outward speed.
            float speed = Plugin.GungnirSpeed.Value * (_returning ? 1.3f : 1f);
            Vector3 to;
            if (_returning)
            {
                to = Combat.Hand(_owner);
            }
            else if (_target != null && !_target.IsDead())
            {
                to = _target.GetCenterPoint();
            }
            else
            {
                to = _aimPoint;
            }

            Vector3 dir = (to - transform.position);
            Vector3 goal = dir.normalized * speed;
            // Turn toward the target rather than snapping: a homing spear, not a bullet.
            float turn = (_returning || _target != null) ? 12f : 3f;
            _vel = Vector3.Lerp(_vel, goal, Mathf.Clamp01(turn * dt));
            // If the blend nearly cancels the velocity (squared speed below 1), it is set straight
            // to the goal so LookRotation gets a non-zero vector and the spear keeps moving.
            if (_vel.sqrMagnitude < 1f) _vel = goal;   // never let it stall
            Vector3 step = _vel * dt;
            transform.position += step;
            transform.rotation = Quaternion.LookRotation(_vel);
            _travel += step.magnitude;

            // Hits anything in the path this frame.
            HitAlong(_last, transform.position);

            // Smashes structures in the path.
            Combat.SmashObjects(_owner, transform.position, 1.6f,
                                Plugin.GungnirObjectDamage.Value, _smashed);

            // _last is the start of the next frame's sweep, so the swept segments join with no
            // gaps.
            _last = transform.position;

            if (_returning)
            {
                // dir was measured before this frame's step, so arrival means within 1.2 m of the
                // hand at the frame start.
                if (dir.magnitude < 1.2f) { Fx.Flash(transform.position, Fx.SpectralColor, 3f, 6f, 0.25f); End(); }
                return;
            }

            // The arrival radius grows with the step length so a fast frame cannot jump past the
            // goal; for example a 2 m step gives a 3 m radius.
            bool reached = dir.magnitude < Mathf.Max(1.5f, step.magnitude * 1.5f);
            if (reached || _travel > Plugin.GungnirRange.Value)
            {
                // _struck stops a second burst when the target was already hit on contact in
                // HitAlong.
                if (!_struck) Impact(transform.position);
                if (Plugin.GungnirReturns.Value && !_noReturn)
                {
                    _returning = true;
                    // Clearing the sets lets foes and structures hit on the way out be hit again
                    // on the way back.
                    _hit.Clear();
                    _smashed.Clear();
                }
                else End();
            }
        }

        void HitAlong(Vector3 a, Vector3 b)
        {
            Vector3 seg = b - a;
            float len = seg.magnitude;
            // A segment under 1 mm is skipped; it would give an unusable direction after division
            // by len.
            if (len < 0.001f) return;
            foreach (var h in Physics.SphereCastAll(a, 0.9f, seg / len, len, Combat.CharMask,
                                                    QueryTriggerInteraction.Collide))
            {
                Character c = h.collider.GetComponentInParent<Character>();
                // _hit keeps each foe to one hit per leg of the flight, even though the sphere
                // overlaps it over several frames.
                if (!Combat.IsFoe(c, _owner) || _hit.Contains(c)) continue;
                _hit.Add(c);
                var hd = Combat.Hit(_owner, c.GetCenterPoint(), _vel);
                // Hits on the way back deal 60% of the pierce and lightning damage.
                hd.m_damage.m_pierce = Plugin.GungnirPierce.Value * (_returning ? 0.6f : 1f);
                hd.m_damage.m_lightning = Plugin.GungnirLightning.Value * (_returning ? 0.6f : 1f);
                hd.m_skill = Skills.SkillType.Spears;
                hd.m_pushForce = 60f;
                hd.m_staggerMultiplier = 3f;
                hd.m_blockable = false;
                Combat.Damage(c, hd);
                Fx.Flash(c.GetCenterPoint(), Fx.SpectralColor, 6f, 10f, 0.25f);
                Fx.SpawnNamed(Fx.LightningHitFx, c.GetCenterPoint());
                // Touching the chosen target ends the outward leg early with a burst; the reach
                // check in Update then starts the return.
                if (c == _target && !_returning) Impact(c.GetCenterPoint());
            }
        }

        private void Impact(Vector3 pos)
        {
            _struck = true;
            Fx.Flash(pos, Fx.SpectralColor, 10f, 18f, 0.4f);
            Fx.SpawnNamed(Fx.ThunderSfx, pos);
            Fx.Shake(pos, 1.5f);
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = pos + UnityEngine.Random.onUnitSphere * 4f;
                Fx.Bolt(pos, p, 0.2f, Fx.BoltColor, 0.2f);
            }
            Combat.Blast(_owner, pos, 4f, Plugin.GungnirObjectDamage.Value, _smashed);
            var near = new List<Character>();
            Character.GetCharactersInRange(pos, 4f, near);
            foreach (Character c in near)
            {
                // Foes already struck by the spear itself are left out of the burst damage.
                if (!Combat.IsFoe(c, _owner) || _hit.Contains(c)) continue;
                // The burst pushes each foe away from the impact point.
                var hd = Combat.Hit(_owner, c.GetCenterPoint(), c.transform.position - pos);
                hd.m_damage.m_lightning = Plugin.GungnirLightning.Value * 0.5f;
                hd.m_pushForce = 40f;
                Combat.Damage(c, hd);
            }
        }

        private void End()
        {
            Destroy(gameObject);
        }
    }
}
