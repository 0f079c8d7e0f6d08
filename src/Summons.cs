/*
 * Spawns tamed creatures around the player's aim point, tags each with an expiry time in its
 * networked data, and keeps the player's summons under a configured cap. Summon places, levels,
 * tames and styles each creature, then calls Trim. Mine collects every character this peer owns
 * that carries the expiry tag, and Trim, DismissAll and Cleanup all remove creatures through it
 * and Dismiss. There are two looks: Valhalla swaps materials for copies of a material taken from
 * another prefab, and Spectral adds a blue overlay layer, a light and particles. Expiry only takes
 * effect when Cleanup is called.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Allfather
                {
    /// Summoned creatures are ours while they live; at the cap the oldest steps aside
    public static class Summons
    {
        /// <summary>
        /// ZDO key holding the expiry time in world seconds, stored as a float; Mine treats any
        /// character with a positive value here as a summon.
        /// </summary>
        public const string Key = "allfather_until";
        public enum Look { Spectral, Valhalla }
        /// <summary>
        /// Ghost caches its result here, and _ghostLooked is set on the first call, so a null
        /// result is kept and never searched for again.
        /// </summary>
        static Material _ghost; static bool _ghostLooked;
        /// <summary>
        /// Shorter overload that always uses the Spectral look.
        /// </summary>
        public static void Summon(Player p, string prefabName, string fallback, int count, int level, string message)
         => Summon(p, prefabName, fallback, count, level, message, Look.Spectral);
        public static void Summon(Player p, string prefabName, string fallback, int count, int level, string message, Look style)
        {
            if (ZNetScene.instance == null) return;
            Fx.Init();
            // Uses the fallback prefab name only when the first name is not registered in the
            // scene.
            var prefab = ZNetScene.instance.GetPrefab(prefabName) ?? ZNetScene.instance.GetPrefab(fallback);
            if (prefab == null) { p.Message(MessageHud.MessageType.Center, "Nothing answers (no creature named " + prefabName + ")"); return; }
            Combat.Aim(p, 25f, out var spot, out _);
            // If the aim point is within 4 m of the player, the group is placed 4 m ahead of them
            // instead, so creatures do not spawn on top of the player.
            var ground = Vector3.Distance(spot, p.transform.position) < 4f ? p.transform.position + p.transform.forward * 4f : spot;
            ground = Combat.Ground(ground);
            // Every creature from one call shares this expiry, so Trim sees a whole group as
            // equally old.
            double until = ZNet.instance.GetTimeSeconds() + Plugin.SummonLifetime.Value;
            for (int i = 0; i < count; i++)
            {
                // Spreads the creatures evenly on a circle; with count 4 the angles are 0, 90, 180
                // and 270 degrees.
                float a = (float)i / Mathf.Max(1, count) * Mathf.PI * 2f;
                // A single creature gets radius 0 and sits on the centre; each ring point is
                // grounded separately and then raised 0.3 m.
                var pos = Combat.Ground(ground + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (count > 1 ? 2.5f : 0f)) + Vector3.up * 0.3f;
                var fwd = p.transform.forward; fwd.y = 0;
                // The facing is the player's horizontal forward; if that is near zero, world
                // forward is used so LookRotation gets a nonzero vector.
                var go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(fwd.sqrMagnitude > 0.01f ? fwd : Vector3.forward));
                var ch = go.GetComponent<Character>();
                // Levels below 1 are raised to 1.
                if (ch != null) { ch.SetLevel(Mathf.Max(1, level)); ch.SetTamed(true); }
                var ai = go.GetComponent<MonsterAI>();
                if (ai != null) ai.SetFollowTarget(p.gameObject);
                var znv = go.GetComponent<ZNetView>();
                // Without a valid ZNetView the creature gets no expiry tag, so Mine, Trim and
                // Cleanup never see it.
                if (znv != null && znv.IsValid()) znv.GetZDO().Set(Key, (float)until);
                Powers.Strike(null, pos, 0, 0); // visual only (0 damage arc)
                // With the Valhalla style and the config option off, the creature keeps its normal
                // look and gets no spirit light.
                if (style == Look.Valhalla)
                { if (Plugin.ValhallaWolves.Value) Valhalla(go); }
                else { Spectral(go);
                // spirit light above the creature
                var lt = new GameObject("Allfather_spirit"); lt.transform.SetParent(go.transform, false);
                lt.transform.localPosition = Vector3.up * 1.2f;
                var lite = lt.AddComponent<Light>(); lite.color = Fx.SpectralColor; lite.intensity = 1.5f; lite.range = 4f; lite.shadows = LightShadows.None; }
            }
            p.Message(MessageHud.MessageType.Center, message);
            // Trim runs after spawning, so the new creatures count toward the cap.
            Trim();
        }
        static Material Ghost()
        {
            if (_ghostLooked) return _ghost; _ghostLooked = true;
            if (ZNetScene.instance == null) return null;
            // The material comes from the configured prefab, or from FallenWarrior if that prefab
            // is missing: the first skinned mesh with a shared material wins.
            var r = ZNetScene.instance.GetPrefab(Plugin.EinherjarPrefab.Value) ?? ZNetScene.instance.GetPrefab("FallenWarrior");
            if (r != null) foreach (var smr in r.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.sharedMaterial != null) { _ghost = smr.sharedMaterial; break; }
            Plugin.Log.LogInfo("Summons: Valhalla look from " + (r != null ? r.name : "nothing")
                + " material " + (_ghost != null ? _ghost.name + " (" + _ghost.shader.name + ")" : "none, wolves look normal"));
            return _ghost;
        }
        /// <summary>
        /// Maps each original material to its Valhalla copy, so creatures that share materials
        /// reuse one copy; a destroyed copy compares equal to null and is rebuilt.
        /// </summary>
        static readonly Dictionary<Material, Material> _ghostFor = new Dictionary<Material, Material>();
        public static void Valhalla(GameObject go)
        {
            var m = Ghost(); if (m == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var orig = mats[i]; if (orig == null) continue;
                    if (!_ghostFor.TryGetValue(orig, out var g) || g == null)
                    {
                        // The copy keeps the borrowed material's shader and settings, but the next
                        // two lines carry over the original's main texture and normal map so the
                        // creature keeps its own markings.
                        g = new Material(m) { name = orig.name + "_valhalla" };
                        if (g.HasProperty("_MainTex") && orig.HasProperty("_MainTex") && orig.mainTexture != null) g.mainTexture = orig.mainTexture;
                        if (g.HasProperty("_BumpMap") && orig.HasProperty("_BumpMap")) g.SetTexture("_BumpMap", orig.GetTexture("_BumpMap"));
                        _ghostFor[orig] = g;
                    }
                    mats[i] = g;
                }
                // The sharedMaterials getter returns a copy of the array, so the edited array has
                // to be assigned back.
                r.sharedMaterials = mats;
            }
        }
        static Material _spirit;
        /// Spirit look: an additive blue layer over every mesh, plus rising particles
        public static void Spectral(GameObject go)
        {
            // One overlay material is built once and shared by every spectral creature.
            if (_spirit == null)
            {
                _spirit = new Material(Fx.AddShader);
                Color sc = new Color(0.2f, 0.45f, 0.8f, 1f);
                _spirit.color = sc;
                // Also sets _TintColor for shaders that tint through that property instead of the
                // main colour.
                if (_spirit.HasProperty("_TintColor")) _spirit.SetColor("_TintColor", sc);
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                var mats = r.sharedMaterials;
                var both = new Material[mats.Length + 1];
                // The overlay goes after the existing materials; Unity draws materials beyond the
                // submesh count over the last submesh again, which gives the added layer.
                mats.CopyTo(both, 0); both[mats.Length] = _spirit;
                r.sharedMaterials = both;
            }
            Ascension.Particles(new Vector3(0, 1f, 0), go.transform, 25f, 0.6f, 1f, 0.1f, 1.5f, 0.3f,
                new Color(0.4f, 0.7f, 1f), Color.white, -0.2f);
        }
        /// <summary>
        /// Lists this peer's summons with their expiry times, keeping only characters whose network
        /// object this peer owns.
        /// </summary>
        static List<KeyValuePair<Character, float>> Mine()
        {
            var list = new List<KeyValuePair<Character, float>>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                var znv = c.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid() || !znv.IsOwner()) continue;
                float until = znv.GetZDO().GetFloat(Key, 0f);
                if (until > 0) list.Add(new KeyValuePair<Character, float>(c, until));
            }
            return list;
        }
        static void Dismiss(Character c)
        {
            if (c == null) return;
            var pos = c.GetCenterPoint();
            Fx.Flash(pos, Fx.SpectralColor, 5f, 8f, 0.5f); Fx.SpawnNamed(Fx.PoofFx, pos);
            Fx.Bolt(pos, pos + Vector3.up * 60f, 0.5f, Fx.SpectralColor, 0.3f);
            ZNetScene.instance.Destroy(c.gameObject);
        }
        public static int DismissAll()
        {
            int n = 0;
            // Counts each character it dismisses.
            foreach (var kv in Mine()) { Dismiss(kv.Key); n++; }
            return n;
        }
        static void Trim()
        {
            var mine = Mine();
            // Orders by expiry, earliest first. Example: cap 3 and five summons gives over = 2, so
            // the two with the earliest expiry are dismissed.
            var order = mine.OrderBy(kv => kv.Value).ToList();
            // A cap below 1 is treated as 1; when the count is under the cap, over is negative and
            // nothing is dismissed.
            int over = order.Count - Mathf.Max(1, Plugin.MaxSummons.Value);
            for (int i = 0; i < over; i++) Dismiss(order[i].Key);
        }
        public static void Cleanup()
        {
            if (ZNet.instance == null || ZNetScene.instance == null) return;
            float now = (float)ZNet.instance.GetTimeSeconds();
            // Only living summons past their expiry are dismissed here; dead ones are skipped.
            foreach (var kv in Mine())
                if (now > kv.Value || kv.Key.IsDead())
                    if (!kv.Key.IsDead()) Dismiss(kv.Key);
        }
    }
}
