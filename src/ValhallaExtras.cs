/*
 * Runs on the server while a player is on the island and, once per world, brings old places onto
 * the island, then berry and mushroom patches, then pins the places on the minimap. Tick drives
 * the sequence: Find records location proxies already in the realm, and if fewer than three exist,
 * the Places coroutine spawns more along a band of x values, with ClearAround first removing
 * natural objects at each site. Berries runs on a later Tick, after the coroutine, so its patches
 * can keep clear of every site. Completion is stored as world global keys, while Placed, which
 * OdinVoice also reads, lives only in memory. A Harmony postfix lifts the no-build rule of
 * locations inside the realm.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace Allfather;

public static class ValhallaExtras
{
    /// <summary>
    /// Pairs of location prefab name and position, filled by Find and Places and read by PinThem,
    /// Berries and OdinVoice; a name is "Old place" when a proxy's hash was not recognised.
    /// </summary>
    public static readonly List<KeyValuePair<string, UnityEngine.Vector3>> Placed = new List<KeyValuePair<string, UnityEngine.Vector3>>();
    /// <summary>
    /// Both keys are set before their work starts, so each pass runs at most once per world,
    /// whatever its outcome.
    /// </summary>
    private const string PlacesKey = "allfather_valhalla_places_cr3";
    private const string BerriesKey = "allfather_valhalla_berries_cr";
    /// <summary>
    /// _found lets Find run only once per world, even when it finds nothing.
    /// </summary>
    private static bool _busy, _found, _pinned;
    /// <summary>
    /// The ZoneSystem that Find last ran for; a different instance forces a new Find and a new
    /// round of pins.
    /// </summary>
    private static ZoneSystem _foundFor;

    // The places of this world, worst of them left out.
    private static readonly string[] Wanted = new[]
    {
        "StoneHenge", "Giant", "Swords", "Statue", "Viaduct", "Lighthouse", "StoneTowerRuins", "Ruin", "ShipWreck", "Dolmen",
        "Runestone", "Waymarker", "WoodHouse", "WoodFarm", "GuardTower", "Excavation", "ShipSetting", "AbandonedLogCabin",
        "DrakeLorestone", "StoneHouse", "WoodTower", "Tower"
    };
    /// <summary>
    /// A location qualifies when its prefab name contains any Wanted entry and no Never entry, both
    /// as case-insensitive substrings: "Mistlands_GuardTower" qualifies through "GuardTower", but
    /// any name that also contains "Camp" is dropped.
    /// </summary>
    private static readonly string[] Never = new[]
    {
        "Crypt", "Cave", "Dungeon", "Boss", "Eikthyr", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Fader", "Vendor",
        "Hildir", "BogWitch", "StartTemple", "Entrance", "Mine", "MorgenHole", "CharredFortress", "TarPit", "Meteorite",
        "Vegvisir", "Camp", "Village", "Harbour", "Spawner", "Hive", "Nest", "Altar", "Leviathan", "Lair"
    };

    /// <summary>
    /// Prefab name and the number of patches to try; each patch that finds a spot gets 3 to 6
    /// plants, so 7 raspberry patches give at most 42 bushes.
    /// </summary>
    private static readonly System.Collections.Generic.KeyValuePair<string, int>[] Patches = new[]
    {
        new System.Collections.Generic.KeyValuePair<string, int>("RaspberryBush", 7),
        new System.Collections.Generic.KeyValuePair<string, int>("BlueberryBush", 7),
        new System.Collections.Generic.KeyValuePair<string, int>("CloudberryBush", 6),
        new System.Collections.Generic.KeyValuePair<string, int>("LingonberryBush", 6),
        new System.Collections.Generic.KeyValuePair<string, int>("Pickable_Mushroom", 5),
        new System.Collections.Generic.KeyValuePair<string, int>("Pickable_Mushroom_yellow", 4),
        new System.Collections.Generic.KeyValuePair<string, int>("Pickable_Mushroom_blue", 3),
        new System.Collections.Generic.KeyValuePair<string, int>("Pickable_Thistle", 3),
        new System.Collections.Generic.KeyValuePair<string, int>("Pickable_Dandelion", 5)
    };

    // Gather the world's own standing places.
    private static void Find(ZoneSystem zs)
    {
        // Cleared first, so a Find for a new world keeps nothing from the previous one; after any
        // early return below, the list stays empty.
        Placed.Clear();
        if (ZDOMan.instance == null || zs.m_locationProxyPrefab == null)
        {
            return;
        }
        Dictionary<ZDOID, ZDO> zdos = null;
        try
        {
            // The object table is a private field read through Traverse; if it cannot be read,
            // Find gives up without an error.
            zdos = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
        }
        catch
        {
        }
        if (zdos == null)
        {
            return;
        }

        // Standing places are recognised by the proxy prefab hash, and each proxy's s_location int
        // is looked up in this map from name hashes to prefab names.
        int proxy = zs.m_locationProxyPrefab.name.GetStableHashCode();
        var names = new Dictionary<int, string>();
        foreach (ZoneSystem.ZoneLocation loc in zs.m_locations)
        {
            if (loc != null && !string.IsNullOrEmpty(loc.m_prefabName))
            {
                names[loc.m_prefabName.GetStableHashCode()] = loc.m_prefabName;
                try
                {
                    // The prefab asset's own name is mapped too, in case it hashes differently; if
                    // it cannot be read, only that extra key is skipped.
                    names[loc.m_prefab.Name.GetStableHashCode()] = loc.m_prefabName;
                }
                catch
                {
                }
            }
        }

        foreach (ZDO zdo in zdos.Values)
        {
            if (zdo == null || zdo.GetPrefab() != proxy || !Island.InRealm(zdo.GetPosition()))
            {
                continue;
            }
            string place;
            if (!names.TryGetValue(zdo.GetInt(ZDOVars.s_location, 0), out place))
            {
                place = "Old place";
            }
            Placed.Add(new System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3>(place, zdo.GetPosition()));
        }
    }

    // The name the world uses lends the shape to what stands here.
    public static string Nice(string prefab)
    {
        // Entries are tried in order and the first case-insensitive prefix wins, so
        // "Mistlands_StatueGroup" must stay ahead of "Mistlands_Statue", and the broad "Ruin"
        // stays last.
        string[][] known =
        {
            new [] { "StoneHenge", "Stone circle" },
            new [] { "Mistlands_Swords", "Swords of the giants" },
            new [] { "Mistlands_StatueGroup", "Statues of old" },
            new [] { "Mistlands_Statue", "Old statue" },
            new [] { "Mistlands_Giant", "Giant's bones" },
            new [] { "ShipWreck", "Shipwreck" },
            new [] { "Dolmen", "Dolmen" },
            new [] { "StoneTowerRuins", "Ruined tower" },
            new [] { "WoodHouse", "Old farmhouse" },
            new [] { "WoodFarm", "Old farm" },
            new [] { "CombatRuin", "Old battlefield" },
            new [] { "CharredRuins", "Charred ruins" },
            new [] { "CharredTowerRuins", "Charred tower" },
            new [] { "Mistlands_Excavation", "Dvergr dig" },
            new [] { "Mistlands_GuardTower", "Dvergr tower" },
            new [] { "Mistlands_Viaduct", "Old road's arch" },
            new [] { "Mistlands_Lighthouse", "Lighthouse" },
            new [] { "Runestone", "Runestone" },
            new [] { "Waymarker", "Waymarker" },
            new [] { "AbandonedLogCabin", "Log cabin" },
            new [] { "DrakeLorestone", "Lorestone" },
            new [] { "StoneHouse", "Stone house" },
            new [] { "Ruin", "Ruin" }
        };
        foreach (string[] k in known)
        {
            if (prefab.StartsWith(k[0], System.StringComparison.OrdinalIgnoreCase))
            {
                return k[1];
            }
        }
        // Unmatched names only lose their underscores; "Old place" passes through unchanged.
        return prefab.Replace("_", " ");
    }

    private static void PinThem()
    {
        Minimap m = Minimap.instance;
        if (m == null)
        {
            return;
        }
        // HaveSimilarPin is found by reflection; if it is missing, every place gets a pin, and a
        // place that throws is skipped without stopping the rest.
        System.Reflection.MethodInfo havePin = AccessTools.Method(typeof(Minimap), "HaveSimilarPin");
        foreach (System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3> place in Placed)
        {
            try
            {
                string name = Nice(place.Key);
                bool have = havePin != null && (bool)havePin.Invoke(m, new object[] { place.Value, Minimap.PinType.Icon3, name, true });
                if (!have)
                {
                    m.AddPin(place.Value, Minimap.PinType.Icon3, name, true, false, 0L, Splatform.PlatformUserID.None);
                }
            }
            catch
            {
            }
        }
    }

    // The server, once, brings the far places great to Valhalla, then bushes and mushrooms.
    public static void Tick(Player p)
    {
        if (p == null || _busy || !Island.Contains(p.transform.position) || p.IsTeleporting())
        {
            return;
        }
        ZoneSystem zs = ZoneSystem.instance;
        // Only the server does this work, and only once the zone system, network and scene exist.
        if (zs == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null)
        {
            return;
        }
        if (!_found || _foundFor != zs)
        {
            _found = true;
            _foundFor = zs;
            _pinned = false;
            Find(zs);
        }
        if (!zs.GetGlobalKey(PlacesKey))
        {
            zs.SetGlobalKey(PlacesKey);
            // Three or more existing sites are enough and nothing is spawned. Otherwise the
            // coroutine starts and Tick returns; the _busy guard then holds off Berries until the
            // spawning ends.
            if (Placed.Count >= 3)
            {
                Plugin.Log.LogInfo("Valhalla: " + Placed.Count + " old places already stand on the island");
            }
            else
            {
            Plugin.Instance.StartCoroutine(Places(zs));
            return;
            }
        }
        if (!zs.GetGlobalKey(BerriesKey))
        {
            zs.SetGlobalKey(BerriesKey);
            Berries();
        }
        // Pins at most once per world load; Places sets _pinned itself after pinning the new
        // sites.
        if (!_pinned && Placed.Count > 0)
        {
            _pinned = true;
            PinThem();
        }
    }

    /// <summary>
    /// Cuts the name at its first digit and drops trailing underscores, so numbered variants share
    /// one family: "Ruin_2" becomes "Ruin".
    /// </summary>
    private static string Family(string n)
    {
        return new string(n.TakeWhile(c => !char.IsDigit(c)).ToArray()).TrimEnd('_');
    }

    private static System.Collections.IEnumerator Places(ZoneSystem zs)
    {
        // _busy blocks Tick for the whole run, including the two-second wait, and is cleared both
        // on the empty-pool exit and at the normal end.
        _busy = true;
        yield return new UnityEngine.WaitForSeconds(2f);

        // SpawnLocation is matched by its exact parameter list; if none matches, spawn is null and
        // the pass ends below.
        System.Reflection.MethodInfo spawn = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation",
            new[] { typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion), typeof(ZoneSystem.SpawnMode), typeof(List<UnityEngine.GameObject>), typeof(bool) });
        List<ZoneSystem.ZoneLocation> pool = null;
        try
        {
            List<ZoneSystem.ZoneLocation> all = zs.m_locations.Where(l => l != null && l.m_enable && !string.IsNullOrEmpty(l.m_prefabName)).ToList();
            Plugin.Log.LogInfo("Valhalla: the world's places: " + string.Join(", ", all.Select(l => l.m_prefabName).Distinct().OrderBy(n => n).ToArray()));
            // Besides the name filter, a location needs an exterior radius of at most 30 and a
            // valid prefab reference.
            pool = all.Where(l => Wanted.Any(w => l.m_prefabName.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0)
                && !Never.Any(w => l.m_prefabName.IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0)
                && l.m_exteriorRadius <= 30f
                && l.m_prefab.IsValid)
                .ToList();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Valhalla: could not list the world's places: " + e.Message);
        }
        if (spawn == null || pool == null || pool.Count == 0)
        {
            _busy = false;
            Plugin.Log.LogWarning("Valhalla: no old places to bring");
            yield break;
        }

        // Seeding from the world seed (7 with no world) makes the shuffle, row spacing and jitter
        // the same each time for a given world.
        var rnd = new System.Random(ZNet.World != null ? ZNet.World.m_seed : 7);
        pool = pool.OrderBy(_ => rnd.Next()).ToList();
        var used = new HashSet<string>();
        UnityEngine.Bounds hall = Castle.Box;
        // Bounds.Expand grows the size, so the castle box gains 80 units on each horizontal side;
        // the tests below use the box's centre height, so only x and z matter.
        hall.Expand(new UnityEngine.Vector3(160f, 400f, 160f));

        int placed = 0;
        // Rows run along z from -1150 to 1150, 190 to 240 units apart, so there are at most 13
        // rows, and the loop stops once 11 places stand.
        for (float z = -1150f; z <= 1150f && placed < 11; z += 190f + (float)rnd.NextDouble() * 50f)
        {
            float bestX = 0f, bestS = -1f;
            // Checks 181 x positions, 5 units apart, and keeps the one with the largest Island.S
            // for this row.
            for (float d = -11310f; d <= -10410f; d += 5f)
            {
                float s = Island.S(d, z);
                if (s > bestS)
                {
                    bestS = s;
                    bestX = d;
                }
            }
            // Jitters x by up to half of (bestS - 150) either way: bestS 190 gives ±20, and bestS
            // of 150 or less gives none.
            UnityEngine.Vector3 site = new UnityEngine.Vector3(bestX + (float)(rnd.NextDouble() - 0.5) * UnityEngine.Mathf.Max(0f, bestS - 150f), 0f, z);
            // room is Island.S at the final site minus 85; below 12 the row is skipped, and it
            // caps the exterior radius of the chosen location.
            float room = Island.S(site.x, site.z) - 85f;
            if (room < 12f)
            {
                continue;
            }
            // Also skipped: sites inside the widened castle box, within 150 of the point (CX,
            // -70), or within 70 of the pond.
            if (hall.Contains(new UnityEngine.Vector3(site.x, hall.center.y, site.z)) || new UnityEngine.Vector2(site.x - Island.CX, site.z + 70f).magnitude < 150f
                || new UnityEngine.Vector2(site.x - Island.PX, site.z - Island.PZ).magnitude < 70f)
            {
                continue;
            }
            // Prefers a family not used yet, and repeats a family only when no unused one fits;
            // either way the exterior radius must fit in room.
            ZoneSystem.ZoneLocation loc = pool.FirstOrDefault(l => !used.Contains(Family(l.m_prefabName)) && l.m_exteriorRadius <= room)
                ?? pool.FirstOrDefault(l => l.m_exteriorRadius <= room);
            if (loc == null)
            {
                continue;
            }
            used.Add(Family(loc.m_prefabName));
            site.y = Island.Height(site.x, site.z);
            // Clears a circle 4 units wider than the exterior radius, at least 8: a radius of 20
            // clears 24, and a radius of 3 clears 8.
            ClearAround(site, UnityEngine.Mathf.Max(8f, loc.m_exteriorRadius + 4f));
            try
            {
                // The spawn gets a seed from 0 to 99998 and a random yaw; the site joins Placed
                // only if the call does not throw.
                spawn.Invoke(zs, new object[] { loc, rnd.Next(0, 99999), site, UnityEngine.Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f), ZoneSystem.SpawnMode.Full, new List<UnityEngine.GameObject>(), false });
                Placed.Add(new System.Collections.Generic.KeyValuePair<string, UnityEngine.Vector3>(loc.m_prefabName, site));
                placed++;
                Plugin.Log.LogInfo("Valhalla: " + loc.m_prefabName + " now stands at " + site);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Valhalla: could not place " + loc.m_prefabName + ": " + (e.InnerException != null ? e.InnerException.Message : e.Message));
            }
            // Waits one frame after each attempted spawn; skipped rows do not wait.
            yield return null;
        }
        Plugin.Log.LogInfo("Valhalla: " + placed + " of the world's old places brought to the island");
        PinThem();
        _pinned = true;
        _busy = false;
    }

    // Forest that stood in the place is taken for the stone.
    private static void ClearAround(UnityEngine.Vector3 at, float r)
    {
        Dictionary<ZDOID, ZDO> zdos = null;
        try
        {
            zdos = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
        }
        catch
        {
        }
        if (zdos == null)
        {
            return;
        }
        var kill = new List<ZDO>();
        foreach (ZDO zdo in zdos.Values)
        {
            // ZDOs with a creator value other than 0 are left alone; the distance test is
            // horizontal and compares squared lengths.
            if (zdo == null || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
            {
                continue;
            }
            UnityEngine.Vector3 q = zdo.GetPosition();
            float dx = q.x - at.x, dz = q.z - at.z;
            if (dx * dx + dz * dz > r * r)
            {
                continue;
            }
            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // An object is removed when its prefab has a tree, destructible, pickable or log
            // component.
            if (prefab != null && (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<Destructible>() != null || prefab.GetComponent<Pickable>() != null || prefab.GetComponent<TreeLog>() != null))
            {
                kill.Add(zdo);
            }
        }
        // Deletes come after the scan, so the manager's dictionary is not changed while it is
        // being enumerated; a failed delete does not stop the others.
        foreach (ZDO zdo in kill)
        {
            try
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
            catch
            {
            }
        }
    }

    private static void Berries()
    {
        int n = 0;
        UnityEngine.Bounds hall = Castle.Box;
        // Widened by 16, so 8 units on each horizontal side, much tighter than the 80 that Places
        // keeps.
        hall.Expand(new UnityEngine.Vector3(16f, 200f, 16f));
        // Seed plus 3 gives a different sequence from the one Places uses, but still a fixed one
        // for each world.
        var rnd = new System.Random(ZNet.World != null ? ZNet.World.m_seed + 3 : 3);
        foreach (System.Collections.Generic.KeyValuePair<string, int> patch in Patches)
        {
            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(patch.Key);
            if (prefab == null)
            {
                continue;
            }
            for (int i = 0; i < patch.Value; i++)
            {
                UnityEngine.Vector3 at = UnityEngine.Vector3.zero;
                bool found = false;
                // Up to 40 random spots per patch, with x within 450 of CX and z within 1150; a
                // patch with no acceptable spot is dropped.
                for (int t = 0; t < 40 && !found; t++)
                {
                    float x = Island.CX + (float)(rnd.NextDouble() * 900d - 450d);
                    float z = (float)(rnd.NextDouble() * 2300d - 1150d);
                    // Rejects spots where Island.S is below 97, the castle box, 25 units around
                    // (CX, -70), 36 around the pond and 35 around any placed site.
                    if (Island.S(x, z) < 97f)
                    {
                        continue;
                    }
                    if (hall.Contains(new UnityEngine.Vector3(x, hall.center.y, z)))
                    {
                        continue;
                    }
                    if (new UnityEngine.Vector2(x - Island.CX, z + 70f).magnitude < 25f)
                    {
                        continue;
                    }
                    if (new UnityEngine.Vector2(x - Island.PX, z - Island.PZ).magnitude < 36f)
                    {
                        continue;
                    }
                    if (Placed.Any(pl => new UnityEngine.Vector2(x - pl.Value.x, z - pl.Value.z).magnitude < 35f))
                    {
                        continue;
                    }
                    at = new UnityEngine.Vector3(x, 0f, z);
                    found = true;
                }
                if (!found)
                {
                    continue;
                }
                // Next(0, 4) returns 0 to 3, so each patch holds 3 to 6 plants, each within 4
                // units on each axis and set at terrain height.
                int count = 3 + rnd.Next(0, 4);
                for (int k = 0; k < count; k++)
                {
                    float x = at.x + (float)(rnd.NextDouble() * 8d - 4d);
                    float z = at.z + (float)(rnd.NextDouble() * 8d - 4d);
                    var pos = new UnityEngine.Vector3(x, Island.Height(x, z), z);
                    try
                    {
                        // n counts only the instantiations that did not throw.
                        UnityEngine.Object.Instantiate(prefab, pos, UnityEngine.Quaternion.Euler(0f, (float)rnd.NextDouble() * 360f, 0f));
                        n++;
                    }
                    catch
                    {
                    }
                }
            }
        }
        Plugin.Log.LogInfo("Valhalla: " + n + " berry bushes and mushrooms planted");
    }

    [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
    private static class Patch_BuildByThePlaces
    {
        // Inside the realm, the old places no longer forbid building.
        private static void Postfix(UnityEngine.Vector3 point, ref bool __result)
        {
            // Only true results for points in the realm are changed; elsewhere the game's answer
            // stands.
            if (__result && Island.InRealm(point))
            {
                __result = false;
            }
        }
    }
}
