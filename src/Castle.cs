/*
 * Builds Odin's hall from a plan of vanilla pieces read from an embedded text resource, whose X
 * positions are offset by the island's centre, and caches the pieces with a box around their
 * positions. On the server, Tick first tries to pave the ground under that box once, then waits
 * for the area to load, clears trees, rocks, pickables and logs, and starts a coroutine that
 * places the plan from the bottom up. Global keys record paving and raising so neither is started
 * again. Restore runs its own coroutine that raises only plan pieces with no matching piece
 * nearby, then repairs worn pieces. Static flags stop a new run while an earlier coroutine is
 * still going.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;
using Splatform;

namespace Allfather
{
    /// <summary>
    /// Odin's hall on the Valhalla island, built from vanilla pieces listed in
    /// the mod's embedded plan. The server raises it once, when a player first
    /// stands on the island, and marks that in a global key. Trees, rocks,
    /// pickables and logs in the hall's footprint are cleared first, and the
    /// ground under the hall is painted as paved. Players can later restore
    /// the hall: missing pieces are raised again and worn ones repaired.
    /// </summary>
    public static class Castle
    {
        /// <summary>
        /// Set once the raise has been decided, even when the plan is empty or the hall is found
        /// already standing.
        /// </summary>
        const string Key = "allfather_valhalla_castle_1";
        /// <summary>
        /// Set before the paving coroutine starts, so a paving run that fails partway is not tried
        /// again.
        /// </summary>
        const string PavedKey = "allfather_valhalla_hall_paved_1";

        /// <summary>
        /// One piece of the plan: its prefab, where it stands, its rotation,
        /// an optional sign text and an optional item.
        /// </summary>
        struct Bit { public string Prefab; public Vector3 Pos; public Quaternion Rot; public string Text; public string Item; }
        /// <summary>
        /// Null until the first Bits call. After a failed read it keeps whatever pieces were parsed
        /// and is never rebuilt.
        /// </summary>
        static List<Bit> _bits;
        /// <summary>
        /// Stays a default zero-size box at the origin if the plan yields no pieces.
        /// </summary>
        static Bounds _box; // where the plan knows its pieces to stand

        /// <summary>
        /// Each line reads prefab|x|y|z|qx|qy|qz|qw, then optional text and item fields; x is an
        /// offset added to Island.CX, while y and z are absolute. For example,
        /// "wood_wall|2.5|30|-10|0|0|0|1" with CX 1000 gives position (1002.5, 30, -10) and
        /// identity rotation.
        /// </summary>
        static List<Bit> Bits()
        {
            if (_bits != null) return _bits;
            _bits = new List<Bit>();
            // A parse error on any line ends the whole read at that point; the pieces read before
            // it stay cached.
            try
            {
                var asm = typeof(Castle).Assembly;
                using (var s = asm.GetManifestResourceStream("Allfather.valhalla_castle.txt"))
                using (var r = new StreamReader(s))
                {
                    // Invariant culture keeps "2.5" parsing as two and a half on machines whose
                    // locale uses a decimal comma.
                    var inv = CultureInfo.InvariantCulture;
                    string line; var seeded = false;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (line.StartsWith("#") || line.Trim().Length == 0) continue;
                        var f = line.Split('|');
                        // Lines with fewer than eight fields are skipped without a warning.
                        if (f.Length < 8) continue;
                        var b = new Bit
                        {
                            Prefab = f[0],
                            Pos = new Vector3(Island.CX + float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv)),
                            Rot = new Quaternion(float.Parse(f[4], inv), float.Parse(f[5], inv), float.Parse(f[6], inv), float.Parse(f[7], inv)),
                            Text = f.Length > 8 ? f[8] : string.Empty,
                            Item = f.Length > 9 ? f[9] : string.Empty,
                        };
                        _bits.Add(b);
                        // The box is seeded at the first piece rather than at Vector3.zero, which
                        // Encapsulate would otherwise stretch to include the origin.
                        if (!seeded) { _box = new Bounds(b.Pos, Vector3.zero); seeded = true; }
                        else _box.Encapsulate(b.Pos);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Valhalla: could not read the hall's plan: " + e.Message); }
            return _bits;
        }

        /// <summary>
        /// Reading either property parses the plan first, so the box is filled before it is used.
        /// </summary>
        public static Bounds Box { get { Bits(); return _box; } }
        /// <summary>The centre of the plan.</summary>
        public static Vector3 Middle { get { Bits(); return _box.center; } }

        /// <summary>Called once the player stands on the island, on the server: raise the hall and pave its floor.</summary>
        public static void Tick(Player p)
        {
            // Paving runs on every call before the hall key is checked, so it can still happen
            // after the hall is raised.
            Pave(p);
            var zs = ZoneSystem.instance;
            if (_raising || zs == null || ZNetScene.instance == null || ZDOMan.instance == null
                || zs.GetGlobalKey(Key)) return;
            // only the server raises the hall, so every client sees the same pieces
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var bits = Bits();
            if (bits.Count == 0) { zs.SetGlobalKey(Key); return; }
            if (!Island.Contains(p.transform.position) || p.IsTeleporting()) return;
            // Returning here leaves the key unset, so a later Tick tries again once the area is
            // loaded.
            if (!ZNetScene.instance.IsAreaReady(_box.center)) return;

            Dictionary<ZDOID, ZDO> all = null;
            // Reads ZDOMan's private object map by reflection; if that fails, nothing is marked
            // and a later call retries.
            try { all = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>(); }
            catch { }
            if (all == null) return;
            // Bounds.Expand grows the size, so this adds 4 m on each horizontal side and 20 m
            // above and below.
            var box = _box; box.Expand(new Vector3(8f, 40f, 8f));
            // Count the built pieces already standing here, and collect trees,
            // logs, rocks and pickables in the way. If the hall already
            // stands, nothing is cleared or raised again.
            int committed = 0;
            var kill = new List<ZDO>();
            foreach (var zdo in all.Values)
            {
                if (zdo == null || !box.Contains(zdo.GetPosition())) continue;
                // A nonzero creator marks a player-built piece; these are counted and never
                // cleared.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0) { committed++; continue; }
                var pf = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (pf == null) continue;
                if (pf.GetComponent<TreeBase>() != null || pf.GetComponent<Destructible>() != null
                    || pf.GetComponent<Pickable>() != null || pf.GetComponent<TreeLog>() != null) kill.Add(zdo);
            }
            // The key is set before clearing and raising, so a raise that fails partway is not
            // started again.
            zs.SetGlobalKey(Key);
            // With more than 50 built pieces in the box, the clearing list is dropped along with
            // the raise; at exactly 50, both go ahead.
            if (committed > 50) { Plugin.Log.LogInfo("Valhalla: the hall already stands here (" + committed + " pieces)"); return; }
            foreach (var zdo in kill) { try { ZDOMan.instance.DestroyZDO(zdo); } catch { } }
            Plugin.Instance.StartCoroutine(Raise(p, bits));
        }

        /// <summary>Restores the hall for a player standing in Valhalla near it: pieces of the plan that are missing are raised again, and worn pieces are repaired.</summary>
        public static void Restore(Player p)
        {
            // Restore refuses to start while either the first raise or another restore is still
            // running.
            if (p == null) return;
            if (_raising || _restoring) { p.Message(MessageHud.MessageType.Center, "The hall is already being restored"); return; }
            if (!Island.InRealm(p.transform.position)) { p.Message(MessageHud.MessageType.Center, "Go to Valhalla first (the Bifröst), then restore the hall"); return; }
            var bits = Bits();
            if (bits.Count == 0 || ZNetScene.instance == null || ZDOMan.instance == null) return;
            // The probe takes the player's own height, so the 160 m limit measures only horizontal
            // distance from the hall's centre.
            var probe = new Vector3(_box.center.x, p.transform.position.y, _box.center.z);
            if (Vector3.Distance(p.transform.position, probe) > 160f || !ZNetScene.instance.IsAreaReady(_box.center))
            { p.Message(MessageHud.MessageType.Center, "Come closer to the hall to restore it"); return; }
            Plugin.Instance.StartCoroutine(RestoreRun(p, bits));
        }

        static bool _restoring;

        static IEnumerator RestoreRun(Player p, List<Bit> bits)
        {
            _restoring = true;
            var origin = _box.center;
            Fx.Valknut(origin + Vector3.up * 40f, 10f, new Color(1f, 0.85f, 0.4f), 2.5f);
            Fx.Flash(origin + Vector3.up * 20f, new Color(1f, 0.85f, 0.5f), 12f, 120f, 1.5f);
            Fx.SpawnNamed(Fx.ThunderSfx, origin);
            Dictionary<ZDOID, ZDO> all = null;
            try { all = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>(); }
            catch { }
            // Index the pieces that already stand near the hall so a piece is
            // only raised where there is a gap.
            var have = new Dictionary<int, List<Vector3>>();
            if (all != null)
            {
                // Adds 3 m on each horizontal side and 20 m above and below, a little tighter than
                // the box Tick clears.
                var box = _box; box.Expand(new Vector3(6f, 40f, 6f));
                foreach (var z in all.Values)
                {
                    if (z == null) continue;
                    var pos = z.GetPosition();
                    if (!box.Contains(pos)) continue;
                    var key = z.GetPrefab();
                    if (!have.TryGetValue(key, out var l)) have[key] = l = new List<Vector3>();
                    l.Add(pos);
                }
            }
            long me = p != null ? p.GetPlayerID() : 0L;
            int raised = 0, n = 0;
            foreach (var b in bits.OrderBy(b => b.Pos.y))
            {
                // Uses the same stable hash the game uses for prefab ids, so it matches
                // ZDO.GetPrefab.
                var key = StringExtensionMethods.GetStableHashCode(b.Prefab);
                // A piece counts as present if one with the same prefab stands within 0.4 m: at
                // 0.3 m (0.09 < 0.16) it is skipped, at 0.5 m (0.25) it is raised. Newly raised
                // pieces are not added to the index.
                if (have.TryGetValue(key, out var here) && here.Any(x => (x - b.Pos).sqrMagnitude < 0.4f * 0.4f)) continue;
                var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(b.Prefab) : null;
                if (pf == null) continue;
                try
                {
                    var go = UnityEngine.Object.Instantiate(pf, b.Pos, b.Rot);
                    var ps = go.GetComponent<Piece>();
                    // With no player id, no creator is set on the raised piece.
                    if (ps != null && me != 0) ps.SetCreator(me, PlatformUserID.None);
                    var nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.GetZDO() != null && !string.IsNullOrEmpty(b.Text)) nv.GetZDO().Set(ZDOVars.s_text, b.Text);
                    raised++;
                    // Every sixth raised piece gets a lightning bolt.
                    if (raised % 6 == 0) Fx.Bolt(b.Pos + Vector3.up * 50f, b.Pos, 0.3f, new Color(1f, 0.85f, 0.45f), 0.25f);
                }
                catch (Exception e) { Plugin.Log.LogDebug("Restore " + b.Prefab + ": " + e.Message); }
                // Only attempted pieces advance n, not skipped ones, so the coroutine yields after
                // every 30 attempts.
                if (++n % 30 == 0) yield return null;
            }
            yield return null;
            // Mend worn pieces of the hall: walk the scene's instances, then
            // repair each WearNTear.
            int mended = 0;
            // Reads the scene's private instance map by reflection; if it cannot be read, the
            // mending step is skipped and mended stays 0.
            var dict = F_Inst != null && ZNetScene.instance != null ? F_Inst.GetValue(ZNetScene.instance) as System.Collections.IDictionary : null;
            if (dict != null)
            {
                var box = _box; box.Expand(new Vector3(6f, 40f, 6f));
                var list = new List<WearNTear>();
                foreach (var o in dict.Values)
                {
                    var nv = o as ZNetView;
                    if (nv == null || !box.Contains(nv.transform.position)) continue;
                    var w = nv.GetComponent<WearNTear>();
                    if (w != null) list.Add(w);
                }
                foreach (var w in list)
                {
                    // Repair's result is counted only when it reports true; exceptions are
                    // swallowed per piece.
                    try { if (w != null && w.Repair()) mended++; } catch { }
                }
            }
            _restoring = false;
            // Shows "stands whole" only when nothing was raised and nothing was mended.
            var msg = (raised == 0 && mended == 0) ? "Valhalla's hall stands whole"
                : "Valhalla's hall is restored: " + raised + " pieces raised, " + mended + " mended";
            if (p != null) p.Message(MessageHud.MessageType.Center, msg);
            Plugin.Log.LogInfo("Valhalla: " + msg);
        }
        static readonly System.Reflection.FieldInfo F_Inst = AccessTools.Field(typeof(ZNetScene), "m_instances");
        static bool _raising;
        static bool _paving;

        static void Pave(Player p)
        {
            var zs = ZoneSystem.instance;
            if (_paving || zs == null || ZNetScene.instance == null || zs.GetGlobalKey(PavedKey)) return;
            // The server alone paints the ground, like the raise.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return; // one server owns paving
            if (Bits().Count == 0) { zs.SetGlobalKey(PavedKey); return; }
            if (!Island.Contains(p.transform.position) || p.IsTeleporting()) return;
            var box = _box;
            // Probes the centre and the four corner columns of the box. The y value is 0 here
            // because only x and z matter.
            var probes = new[] { box.center, new Vector3(box.min.x, 0, box.min.z), new Vector3(box.max.x, 0, box.min.z),
                new Vector3(box.min.x, 0, box.max.z), new Vector3(box.max.x, 0, box.max.z) };
            // Every probe must be loaded; otherwise paving waits for a later Tick.
            foreach (var q in probes) if (!ZNetScene.instance.IsAreaReady(q)) return;
            zs.SetGlobalKey(PavedKey);
            Plugin.Instance.StartCoroutine(Paving());
        }

        /// <summary>
        /// Paints the ground a little out around the hall as paved, in patches
        /// every four metres.
        /// </summary>
        static IEnumerator Paving()
        {
            _paving = true;
            GameObject paint = null;
            try
            {
                // The modifier only paints: no levelling, raising or smoothing, with a flat curve
                // at full strength over a 3 m radius.
                paint = Meteor.OpPrefab("valhalla_hall_floor", st =>
                {
                    st.m_level = false; st.m_raise = false; st.m_smooth = false; st.m_paintCleared = true;
                    st.m_paintType = TerrainModifier.PaintType.Paved;
                    st.m_paintRadius = 3f; st.m_paintStrength = 1f; st.m_paintExp = 1f; st.m_paintHeightCheck = false;
                    st.m_paintCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Valhalla hall floor: " + e.Message); }
            int n = 0;
            if (paint != null)
            {
                var box = _box;
                // The grid runs from 2 m outside the box to 2 m outside it, in 4 m steps; the 0.01
                // absorbs float drift. For a box from x 0 to 10, x takes -2, 2, 6 and 10. A cell
                // corner lies 2.83 m from the nearest centre, inside the 3 m radius.
                for (var x = box.min.x - 2f; x <= box.max.x + 2f + 0.01f; x += 4f)
                    for (var z = box.min.z - 2f; z <= box.max.z + 2f + 0.01f; z += 4f)
                    {
                        var at = new Vector3(x, 0, z);
                        float h;
                        // Falls back to the box's lowest piece height when the ground height is
                        // unknown.
                        at.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out h) ? h : box.min.y;
                        try { Meteor.Place(paint, at); n++; } catch { }
                        // n counts only placed patches, so while it is still 0 the coroutine
                        // yields after every attempt.
                        if (n % 10 == 0) yield return null;
                    }
            }
            _paving = false;
            Plugin.Log.LogInfo("Valhalla: paved the ground under the hall (" + n + " patches)");
        }

        static IEnumerator Raise(Player p, List<Bit> bits)
        {
            _raising = true;
            // Player id 0 leaves pieces without a creator.
            long me = p != null ? p.GetPlayerID() : 0L;
            int n = 0, missing = 0;
            foreach (var b in bits.OrderBy(b => b.Pos.y)) // lowest pieces first
            {
                var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(b.Prefab) : null;
                // Prefabs not found in this game are counted as missing and skipped.
                if (pf == null) { missing++; continue; }
                try
                {
                    var go = UnityEngine.Object.Instantiate(pf, b.Pos, b.Rot);
                    var ps = go.GetComponent<Piece>();
                    if (ps != null && me != 0) ps.SetCreator(me, PlatformUserID.None);
                    var nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.GetZDO() != null && !string.IsNullOrEmpty(b.Text)) nv.GetZDO().Set(ZDOVars.s_text, b.Text);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Valhalla: " + b.Prefab + ": " + e.Message); }
                // n also counts pieces whose placement threw, so the logged total includes
                // failures.
                if (++n % 60 == 0) yield return null;
            }
            _raising = false;
            Plugin.Log.LogInfo("Valhalla: the hall is raised (" + n + " pieces" + (missing>0? ", " + missing + " missing from this game" : string.Empty) + ")");
        }
    }
}
