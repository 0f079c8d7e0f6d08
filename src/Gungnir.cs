/*
 * Harmony prefixes freeze any character that Grip reports as held, by skipping its motion update
 * and its monster or animal AI update. A fourth prefix skips impact-effect collisions for objects
 * that Grip calls safe. Gungnir builds one visual spear template from the game's spear items and
 * caches it. Each throw spawns its own flying object carrying a model, a light, a trail and a
 * Gungnir component. That component steers to a target or an aim point, stops at walls, damages
 * foes along its path, bursts on arrival and then either returns to the owner's hand or is
 * destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    // ---------- holding the gripped ----------
    // A gripped character does not move.
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class Patch_GripMotion
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so UpdateMotion runs only
        /// for characters that are not gripped.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return !Grip.IsGripped(__instance);
        }
    }

    // A gripped monster does not think.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class Patch_GripMonsterAI
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // The cheap Count test comes first, so no GetComponent lookup happens while nothing is
            // gripped; when skipping, __result false becomes what UpdateAI's callers receive.
            if (Grip.Count <= 0 || !Grip.IsGripped(__instance.GetComponent<Character>())) return true;
            __result = false;
            return false;
        }
    }

    // The same for animals.
    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class Patch_GripAnimalAI
    {
        private static bool Prefix(AnimalAI __instance, ref bool __result)
        {
            if (Grip.Count <= 0 || !Grip.IsGripped(__instance.GetComponent<Character>())) return true;
            __result = false;
            return false;
        }
    }

    // ---------- landing safely ----------
    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    internal static class Patch_GripSafeLanding
    {
        private static bool Prefix(ImpactEffect __instance)
        {
            // A null instance lets the original run; for objects Grip marks safe the original
            // collision handling is skipped entirely.
            return __instance == null || !Grip.IsSafe(__instance.gameObject);
        }
    }

    /// <summary>
    /// Each instance is one shaft in flight, owned by the player who threw it; the static members
    /// are shared by all throws and built lazily on the first one.
    /// </summary>
    public class Gungnir : MonoBehaviour
    {
        // ---------- look: the item's own spear model ----------
        // The spear asset is grabbed from the game and rebuilt into a pure
        // visible model: the physics inside it is removed, the model is drawn
        // in spectral steel, and it is then set to point ITS TIP at the flight
        // path. Without any spear a plain cylinder stands in.
        private static GameObject _spearPrefab;
        /// <summary>
        /// The stripped, inactive spear copy that every throw instantiates; it is built once and
        /// kept for the rest of the session.
        /// </summary>
        private static GameObject _template;
        /// <summary>
        /// Set once a search has run with ObjectDB present, so a failed search is not repeated;
        /// while ObjectDB is missing the search stays pending and is retried on the next call.
        /// </summary>
        private static bool _searched;

        /// <summary>
        /// The preference runs: the configured name among spear-skill items or as any item prefab,
        /// then "SpearGold", then a "nord" spear without frost, thunder, lightning or fire in its
        /// name, then any "nord", then "carapace", then the first spear, else null.
        /// </summary>
        public static GameObject FindSpearPrefab()
        {
            if (_spearPrefab != null || _searched) return _spearPrefab;
            if (ObjectDB.instance == null) return null;
            _searched = true;
            List<GameObject> spears = new List<GameObject>();
            foreach (GameObject pr in ObjectDB.instance.m_items)
            {
                if (pr == null) continue;
                ItemDrop id = pr.GetComponent<ItemDrop>();
                if (id == null) continue;
                if (id.m_itemData.m_shared.m_skillType == Skills.SkillType.Spears) spears.Add(pr);
            }
            Plugin.Log.LogInfo("Gungnir: spears in the game: " + string.Join(", ", spears.Select(s => s.name).ToArray()));
            string wanted = Plugin.GungnirPrefab.Value;
            if (!string.IsNullOrEmpty(wanted))
                _spearPrefab = (spears.FirstOrDefault(s => s.name == wanted)) ?? ObjectDB.instance.GetItemPrefab(wanted);
            if (_spearPrefab == null)
            {
                // Names are lowered so every substring match below ignores case.
                Func<GameObject, string> L = g => g.name.ToLower();
                _spearPrefab = spears.FirstOrDefault(s => s.name == "SpearGold");
                if (_spearPrefab == null)
                {
                    List<GameObject> nord = spears.Where(s => L(s).Contains("nord")).ToList();
                    _spearPrefab = nord.FirstOrDefault(s => !L(s).Contains("frost") && !L(s).Contains("thunder")
                            && !L(s).Contains("lightning") && !L(s).Contains("fire"))
                        ?? nord.FirstOrDefault()
                        ?? spears.FirstOrDefault(s => L(s).Contains("carapace"))
                        ?? spears.FirstOrDefault();
                }
            }
            Plugin.Log.LogInfo("Gungnir: model copied from " + (_spearPrefab != null ? _spearPrefab.name : "nothing (using a plain shape)"));
            return _spearPrefab;
        }

        static GameObject Template()
        {
            if (_template != null) return _template;
            GameObject src = FindSpearPrefab();
            GameObject tpl;
            if (src != null)
            {
                // Deactivating the source first makes the clone start inactive, so none of its
                // copied behaviours wake up before they are stripped; the source's own state is
                // then restored.
                bool was = src.activeSelf;
                src.SetActive(false);
                tpl = UnityEngine.Object.Instantiate(src);
                src.SetActive(was);
                tpl.name = "Gungnir_template";
                // strip the logic everywhere: behaviours, joints, rigidbodies, colliders
                foreach (MonoBehaviour mb in tpl.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                {
                    // Each destroy is guarded so that one behaviour refusing removal does not stop
                    // the rest from being stripped.
                    try { if (mb != null) UnityEngine.Object.DestroyImmediate(mb); } catch { }
                }
                // Joints go before rigidbodies because a joint requires a rigidbody and would
                // otherwise block its removal.
                foreach (Joint j in tpl.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
                foreach (Rigidbody rb in tpl.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                foreach (Collider c in tpl.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (AudioSource a in tpl.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
                // Particle systems go before their renderers, which they require; the null checks
                // skip anything already removed.
                foreach (ParticleSystem ps in tpl.GetComponentsInChildren<ParticleSystem>(true))
                    if (ps != null) UnityEngine.Object.DestroyImmediate(ps);
                foreach (ParticleSystemRenderer pr in tpl.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (pr != null) UnityEngine.Object.DestroyImmediate(pr);
                foreach (Light l in tpl.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
            }
            else
            {
                // Without any spear a cylinder is used; Unity's cylinder is two units tall along
                // Y, so a Y scale of 1.3 gives a shaft about 2.6 long.
                tpl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.DestroyImmediate(tpl.GetComponent<Collider>());
                tpl.transform.localScale = new Vector3(0.08f, 1.3f, 0.08f);
                // Parenting the shape under an empty root lets the centring step below move it as
                // a child while the root keeps a unit scale.
                GameObject root = new GameObject("Gungnir_template");
                tpl.transform.SetParent(root.transform);
                tpl = root;
                tpl.SetActive(false);
            }
            // the whole model in spectral steel
            Material mat = Fx.Mat(Fx.SpectralColor);
            // Only mesh renderers are recoloured; any trail or line renderers in the copy keep
            // their own materials.
            List<Renderer> rends = tpl.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToList();
            foreach (Renderer r in rends)
            {
                // At least one material slot is written, even for a renderer that had none.
                r.sharedMaterials = Enumerable.Repeat(mat, Math.Max(1, r.sharedMaterials.Length)).ToArray();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Reset the spear at the origin, find its long axis from the mesh
            // bounds and centre its parts on that box.
            tpl.transform.position = Vector3.zero;
            tpl.transform.rotation = Quaternion.identity;
            tpl.transform.localScale = Vector3.one;
            // With the root at the origin, unrotated and at unit scale, world space equals the
            // root's local space, so the box is taken in that space.
            Bounds box = new Bounds(Vector3.zero, Vector3.zero);
            bool anyCorner = false;
            foreach (MeshFilter mf in tpl.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                foreach (Vector3 c in Corners(mb))
                {
                    Vector3 wc = mf.transform.TransformPoint(c);
                    // The first corner seeds the box; growing from the zero-sized default instead
                    // would always pull the origin into it.
                    if (!anyCorner) { box = new Bounds(wc, Vector3.zero); anyCorner = true; }
                    else box.Encapsulate(wc);
                }
            }
            // Kept when no mesh is found, for example when every MeshFilter has no mesh.
            Vector3 axis = Vector3.forward; // the spear's own long axis
            if (anyCorner)
            {
                Vector3 sz = box.size;
                // The longest side is taken as the shaft, and the tip is the end on the same side
                // of the pivot as the box centre: a size of (0.1, 2.4, 0.1) with centre y = 0.7
                // gives up, and y = -0.7 gives down. Ties prefer x, then y.
                if (sz.x >= sz.y && sz.x >= sz.z) axis = Vector3.right * Mathf.Sign(box.center.x == 0 ? 1 : box.center.x);
                else if (sz.y >= sz.x && sz.y >= sz.z) axis = Vector3.up * Mathf.Sign(box.center.y == 0 ? 1 : box.center.y);
                else axis = Vector3.forward * Mathf.Sign(box.center.z == 0 ? 1 : box.center.z);
                Plugin.Log.LogInfo("Gungnir: model size " + sz + ", tip axis " + axis);
            }
            if (Plugin.GungnirFlipModel.Value) axis = -axis;
            // This turns the tip axis onto +Z, the direction that LookRotation of the velocity
            // points along; for an up axis that is a quarter turn about X.
            _modelFix = Quaternion.FromToRotation(axis, Vector3.forward);
            // Only direct children are shifted, and grandchildren move with them, so the middle of
            // the mesh box lands on the root's pivot.
            if (anyCorner) foreach (Transform ch in tpl.transform)
                    ch.localPosition -= box.center;
            tpl.SetActive(false);
            // Kept across scene loads because the static cache outlives any one scene.
            UnityEngine.Object.DontDestroyOnLoad(tpl);
            _template = tpl;
            return tpl;
        }

        // The spear's own long axis, as the rotation that lines it up with
        // flying forward, worked out once from the model when it is built.
        private static Quaternion _modelFix = Quaternion.identity;

        /// <summary>
        /// Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 gives the corner (+x, -y,
        /// +z).
        /// </summary>
        static IEnumerable<Vector3> Corners(Bounds b)
        {
            for (int i = 0; i < 8; i++)
                yield return b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        }

        // ---------- throwing ----------
        // Thrown from the hand at the foe under the aim, or else at one in a
        // narrow cone ahead; it comes back afterwards.
        public static void Throw(Player p)
        {
            Fx.Init();
            // The shaft starts 0.3 above the hand point.
            Vector3 from = Combat.Hand(p) + Vector3.up * 0.3f;
            Combat.Aim(p, Plugin.GungnirRange.Value, out Vector3 aim, out Collider hit);
            Character target = null;
            if (hit != null)
            {
                Character c = hit.GetComponentInParent<Character>();
                if (Combat.IsFoe(c, p)) target = c;
            }
            // When the aimed collider is not a foe, the nearest choice comes from a cone search
            // using the same range and 9 as its cone argument.
            if (target == null) target = Combat.TargetInCone(p, Plugin.GungnirRange.Value, 9f);
            // Player throws always ask to return; whether a shaft actually comes back still
            // depends on the GungnirReturns setting.
            ThrowFrom(p, from, target, aim, true);
        }

        // Fired from a given point at a given character, or at the aim point
        // when there is none; a shaft fired without returning never comes back.
        public static void ThrowFrom(Player p, Vector3 from, Character target, Vector3 aim, bool returns)
        {
            Fx.Init();
            // Template must run before _modelFix is read on the next lines, because it is what
            // sets that rotation.
            GameObject tpl = Template();
            GameObject g = new GameObject("Gungnir");
            g.transform.position = from;
            GameObject model = UnityEngine.Object.Instantiate(tpl, g.transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = _modelFix;
            model.transform.localScale = Vector3.one * Plugin.GungnirScale.Value;
            model.SetActive(true);
            Light li = g.AddComponent<Light>();
            li.color = Fx.SpectralColor;
            li.intensity = 4f;
            li.range = 8f;
            li.shadows = LightShadows.None;
            GameObject trailGo = new GameObject("trail");
            trailGo.transform.SetParent(g.transform, false);
            // The trail sits 0.6 behind the pivot along local -Z, which is behind the direction of
            // travel.
            trailGo.transform.localPosition = new Vector3(0, 0, -0.6f);
            TrailRenderer tr = trailGo.AddComponent<TrailRenderer>();
            tr.material = Fx.Mat(Color.white);
            tr.time = 0.35f;
            tr.startWidth = 0.35f;
            tr.endWidth = 0f;
            tr.startColor = Fx.SpectralColor;
            // The trail fades to a fully transparent blue at its tail.
            tr.endColor = new Color(0.2f, 0.4f, 1f, 0f);
            Gungnir gg = g.AddComponent<Gungnir>();
            gg._owner = p;
            gg._target = target;
            gg._aimPoint = aim;
            gg._noReturn = !returns;
            Vector3 goal = target != null ? target.GetCenterPoint() : aim;
            // The starting velocity points straight at the goal at full configured speed; Update
            // then bends it frame by frame.
            gg._vel = (goal - from).normalized * Plugin.GungnirSpeed.Value;
            g.transform.rotation = Quaternion.LookRotation(gg._vel);
            Fx.Flash(from, Fx.SpectralColor, 5f, 10f, 0.3f);
        }

        private Player _owner;
        private Character _target;
        private Vector3 _aimPoint;
        private Vector3 _vel;
        /// <summary>
        /// The previous position, which marks the start of each swept segment for HitAlong.
        /// </summary>
        private Vector3 _last;
        /// <summary>
        /// Distance flown since launch, compared with GungnirRange; it is not reset when the shaft
        /// turns back.
        /// </summary>
        private float _travel;
        private float _life;
        /// <summary>
        /// Set when the shaft turns back; from then on it flies 30% faster, steers to the hand and
        /// deals 60% damage.
        /// </summary>
        private bool _returning;
        /// <summary>
        /// Marks that Impact has run; it is never cleared, so a throw bursts at most once through
        /// the wall and arrival paths.
        /// </summary>
        private bool _struck;
        private bool _noReturn;
        /// <summary>
        /// Foes already struck on the current leg, cleared when the shaft turns back so the return
        /// leg can hit them again.
        /// </summary>
        private readonly HashSet<Character> _hit = new HashSet<Character>();
        /// <summary>
        /// Objects handed to Combat's smash and blast calls, cleared together with _hit when the
        /// shaft turns back.
        /// </summary>
        private readonly HashSet<IDestructible> _smashed = new HashSet<IDestructible>();

        void Start()
        {
            // Start runs before the first Update, so the first swept segment begins at the launch
            // point.
            _last = transform.position;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _life += dt;
            // A lost owner or eight seconds of flight ends the shaft, whatever state it is in.
            if (_owner == null || _life > 8f)
            {
                End();
                return;
            }

            float spd = Plugin.GungnirSpeed.Value * (_returning ? 1.3f : 1f);
            Vector3 goal;
            if (_returning)
                goal = Combat.Hand(_owner);
            else if (_target != null && !_target.IsDead())
                goal = _target.GetCenterPoint();
            else
                goal = _aimPoint;
            Vector3 toGoal = goal - transform.position;
            Vector3 desired = toGoal.normalized * spd;
            // A shaft aimed at a target turns on it hard; one only going where
            // it was pointed keeps that line — it never curves onto anyone else.
            float steer = _returning || _target != null ? 12f : 3f;
            _vel = Vector3.Lerp(_vel, desired, Mathf.Clamp01(steer * dt));
            // A velocity below 1 unit per second snaps straight to the desired one, so the shaft
            // never stalls.
            if (_vel.sqrMagnitude < 1f) _vel = desired;

            Vector3 step = _vel * dt;
            // The wall test runs before the move, so the shaft never passes through geometry
            // within a single frame.
            if (Blocked(transform.position, step, out RaycastHit wall))
            {
                // A returning shaft that meets a wall is finished: it flashes at the wall and at
                // the hand, then disappears.
                if (_returning) { Fx.Flash(wall.point, Fx.SpectralColor, 4f, 8f, 0.25f); Fx.Flash(Combat.Hand(_owner), Fx.SpectralColor, 3f, 6f, 0.25f); End(); return; }
                // The shaft stops 0.3 short of the wall along its travel, and foes are swept only
                // up to that point.
                transform.position = wall.point - step.normalized * 0.3f;
                HitAlong(_last, transform.position);
                Combat.SmashObjects(_owner, wall.point, 1.6f, Plugin.GungnirObjectDamage.Value, _smashed);
                if (!_struck)
                {
                    Impact(wall.point);
                }
                if (Plugin.GungnirReturns.Value && !_noReturn)
                {
                    // It bounces back at 30% of its speed in the reverse direction, and the strong
                    // steer then swings it round to the hand; _last is reset to the stop point.
                    _returning = true; _hit.Clear(); _smashed.Clear(); _vel = -_vel * 0.3f; _last = transform.position;
                }
                else End();
                return;
            }
            transform.position += step;
            transform.rotation = Quaternion.LookRotation(_vel);
            _travel += step.magnitude;
            HitAlong(_last, transform.position);
            Combat.SmashObjects(_owner, transform.position, 1.6f, Plugin.GungnirObjectDamage.Value, _smashed);
            _last = transform.position;

            if (_returning)
            {
                // The distance is measured before this frame's move, so the catch radius of 1.2 is
                // tested one step late.
                if (toGoal.magnitude < 1.2f)
                {
                    Fx.Flash(transform.position, Fx.SpectralColor, 3f, 6f, 0.25f);
                    End();
                }
            }
            else
            {
                // The arrival radius grows with the step so a fast shaft cannot skip past its
                // goal: a step of 1.33 gives 2.0, and a slow step gives the floor of 1.5.
                bool done = toGoal.magnitude < Mathf.Max(1.5f, step.magnitude * 1.5f);
                if (done || _travel > Plugin.GungnirRange.Value)
                {
                    if (!_struck) Impact(transform.position);
                    if (Plugin.GungnirReturns.Value && !_noReturn) { _returning = true; _hit.Clear(); _smashed.Clear(); }
                    else End();
                }
            }
        }

        // Anything solid in the flight path, other than a character, stops
        // the shaft; the nearest such hit is the wall.
        bool Blocked(Vector3 from, Vector3 step, out RaycastHit wall)
        {
            // The out parameter must be assigned even when nothing is found.
            wall = default;
            float len = step.magnitude;
            if (len < 0.001f) return false;
            // right after the throw, what lies close to the start is ignored
            RaycastHit[] hits = Physics.RaycastAll(from, step / len, len + 0.2f, Combat.SolidMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                // RaycastAll returns hits in no set order, so the closest one is kept by hand.
                if (h.collider == null || h.distance >= nearest) continue;
                // Characters do not stop the shaft; HitAlong damages them instead.
                if (h.collider.GetComponentInParent<Character>() != null) continue;
                // For the first 0.12 s anything within 1 unit is ignored, so whatever stands close
                // to the throw point does not stop the shaft at once.
                if (_life < 0.12f && h.distance < 1f) continue;
                nearest = h.distance;
                wall = h;
                found = true;
            }
            return found;
        }

        void HitAlong(Vector3 a, Vector3 b)
        {
            Vector3 seg = b - a;
            float len = seg.magnitude;
            if (len < 0.001f) return;
            // The sweep is thick, with a 0.9 radius, and includes triggers, so glancing passes
            // still count as hits.
            RaycastHit[] hits = Physics.SphereCastAll(a, 0.9f, seg / len, len, Combat.CharMask, QueryTriggerInteraction.Collide);
            foreach (RaycastHit h in hits)
            {
                Character c = h.collider.GetComponentInParent<Character>();
                if (!Combat.IsFoe(c, _owner) || _hit.Contains(c)) continue;
                _hit.Add(c);
                // The shaft strikes with the steel and the storm behind it:
                // the blow is spear-work with lightning woven through it.
                HitData hit = Combat.Hit(_owner, c.GetCenterPoint(), _vel);
                // For example, a pierce setting of 100 deals 100 on the way out and 60 on the way
                // back; lightning scales the same way.
                hit.m_damage.m_pierce = Plugin.GungnirPierce.Value * (_returning ? 0.6f : 1f);
                hit.m_damage.m_lightning = Plugin.GungnirLightning.Value * (_returning ? 0.6f : 1f);
                hit.m_skill = Skills.SkillType.Spears;
                hit.m_pushForce = 60f;
                hit.m_staggerMultiplier = 3f;
                hit.m_blockable = false;
                Combat.Damage(c, hit);
                Fx.Flash(c.GetCenterPoint(), Fx.SpectralColor, 6f, 10f, 0.25f);
                Fx.SpawnNamed(Fx.LightningHitFx, c.GetCenterPoint());
                // Reaching the intended target on the outbound leg bursts the shaft right there,
                // rather than waiting for the arrival check.
                if (c == _target && !_returning) Impact(c.GetCenterPoint());
            }
        }

        void Impact(Vector3 pos)
        {
            // Set first, so the arrival and wall paths that test _struck will not trigger a second
            // burst.
            _struck = true;
            // A bolt lands like a thrown spear: a flash, a thunder crack, a
            // small shockwave and a few forks.
            Fx.Flash(pos, Fx.SpectralColor, 10f, 18f, 0.4f);
            Fx.SpawnNamed(Fx.ThunderSfx, pos);
            Fx.Shake(pos, 1.5f);
            for (int i = 0; i < 4; i++)
            {
                // Four forks reach 4 units out in random directions.
                Vector3 d = pos + UnityEngine.Random.onUnitSphere * 4f;
                Fx.Bolt(pos, d, 0.2f, Fx.BoltColor, 0.2f);
            }
            Combat.Blast(_owner, pos, 4f, Plugin.GungnirObjectDamage.Value, _smashed);
            List<Character> near = new List<Character>();
            Character.GetCharactersInRange(pos, 4f, near);
            foreach (Character c in near)
            {
                // Splash skips anyone already struck directly on this leg; the rest take half the
                // lightning setting, no pierce, and are pushed away from the burst.
                if (!Combat.IsFoe(c, _owner) || _hit.Contains(c)) continue;
                HitData h = Combat.Hit(_owner, c.GetCenterPoint(), c.transform.position - pos);
                h.m_damage.m_lightning = Plugin.GungnirLightning.Value * 0.5f;
                h.m_pushForce = 40f;
                Combat.Damage(c, h);
            }
        }

        void End()
        {
            // Destroy takes effect at the end of the frame, which is why each caller in Update
            // returns right after End.
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
