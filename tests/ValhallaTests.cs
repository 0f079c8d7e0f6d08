/*
 * Exercises the Valhalla realm from end to end. It covers the island that world generation adds
 * and the weather, spawning and vegetation rules inside the realm. It also covers the objects that
 * exist only while the player is there, travel by the Valhalla power with its stored return point,
 * the hall built from its plan and repaired, and the feast. Every test uses the shared player P
 * and one static sea WaterVolume, which the constructor creates once. Most tests start with
 * ToValhalla, which mantles only if needed, selects the Valhalla power, taps B, runs thirty frames
 * and then puts the right-hand power back to Bifrost.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    /// <summary>Valhalla: the island in world generation, the realm's upkeep, the journey there and
    /// back, the hall, and the feast.</summary>
    public class ValhallaTests : ModTest
    {
        /// <summary>
        /// The landing spot the tests measure against: world generation reports a height of 36.5 at
        /// x -10860, the island's ground.
        /// </summary>
        private static readonly Vector3 Arrival = new Vector3(-10860f, 36.5f, -70f);
        /// <summary>
        /// xUnit creates a new instance for every test, so this static flag keeps the constructor
        /// from adding another sea object each time.
        /// </summary>
        private static bool _world;
        private static WaterVolume _sea;
        /// <summary>
        /// Read once by reflection from VikingTalk's static Foods field; used to recognise the food
        /// a viking hands over.
        /// </summary>
        private static readonly string[] Foods = (string[])AccessTools.Field(typeof(VikingTalk), "Foods").GetValue(null);

        // The sea's tile over the realm, which the realm's look hides. Set up once.
        public ValhallaTests()
        {
            if (_world) return;
            _world = true;
            // The object stays inactive while components are added, so WaterVolume's Awake and
            // OnEnable run only on SetActive(true), once m_waterSurface is assigned.
            var sea = new GameObject("WaterVolume");
            sea.SetActive(false);
            // Placed at x -11500, the deep sea beside the island, at Island.PR height.
            sea.transform.position = new Vector3(-11500f, Island.PR, 0f);
            _sea = sea.AddComponent<WaterVolume>();
            _sea.m_waterSurface = sea.AddComponent<MeshRenderer>();
            _sea.m_waterSurface.sharedMaterial = new Material((Shader)null);
            sea.SetActive(true);
        }

        /// <summary>
        /// Counts by exact name across the whole scene, Midgard included; null entries are
        /// destroyed objects.
        /// </summary>
        private static int Objects(string name) => Engine.Objects.Count(g => g != null && g.name == name);

        /// <summary>
        /// Unlike Objects, matches by name prefix and keeps only objects that Island.InRealm places
        /// in the realm, so copies elsewhere are not counted.
        /// </summary>
        private static GameObject[] Named(string prefix)
            => Engine.Objects.Where(g => g != null && g.name.StartsWith(prefix) && Island.InRealm(g.transform.position)).ToArray();

        // The Valhalla power, tapped (B) while mantled: there, or back again.
        private static void ToValhalla()
        {
            // F9 toggles, so it is pressed only when not mantled; pressing it again would unmantle
            // and the power would not fire.
            if (!Plugin.Mantle) Press(KeyCode.F9);
            Plugin.CurrentRight = Power.Valhalla;
            // Thirty frames give the journey time to finish, and the finally restores Bifrost even
            // if the press throws.
            try { Press(KeyCode.B); Frames(30); }
            finally { Plugin.CurrentRight = Power.Bifrost; }
        }

        // ---------------------------------------------------------------- 21. the island

        [Fact]
        public void TheIslandRisesBeyondTheEdgeAndTheRestOfTheWorldIsAsItWas()
        {
            var wg = WorldGenerator.instance;
            // The island stands at 36.5 in meadows named Valhalla, with deep ocean at -11500. The
            // mirrored point +10860 stays plain ocean at OceanDepth, so only the negative-x side
            // gains an island.
            Assert.Equal(36.5f, wg.GetHeight(-10860f, 0f), 2);
            Assert.Equal(Heightmap.Biome.Meadows, wg.GetBiome(-10860f, 0f));
            Assert.Equal("Valhalla", wg.GetBiomeSector(new Vector3(-10860f, 0f, 0f)).GetName());
            Assert.True(wg.GetHeight(-11500f, 0f) < -100f);                        // the deep sea round it
            Assert.Equal(Heightmap.Biome.Ocean, wg.GetBiome(-11500f, 0f));

            Assert.Equal(0f, wg.GetHeight(0f, 0f));                                  // Midgard
            Assert.Equal(Heightmap.Biome.Meadows, wg.GetBiome(0f, 0f));
            Assert.Equal("Meadows", wg.GetBiomeSector(0f, 0f).GetName());
            Assert.Equal(WorldGenerator.OceanDepth, wg.GetHeight(10860f, 0f));       // the other side of the edge
            Assert.Equal(Heightmap.Biome.Ocean, wg.GetBiome(10860f, 0f));

            string maps = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Allfather_maps.txt"));
            Assert.Contains("Midgard:42:valhalla-crescent-1", maps);                 // the map was drawn again
        }

        [Fact]
        public void OnTheIslandTheSkyIsClearTheEdgeSparesYouNothingSpawnsAndFewTreesGrow()
        {
            // Rain goes first and Clear last in the list, so getting Clear cannot come from simply
            // taking the first entry.
            var envs = EnvMan.instance.m_environments;
            var rain = new EnvSetup { m_name = "Rain" };
            var clear = new EnvSetup { m_name = "Clear" };
            envs.Insert(0, rain); envs.Add(clear);
            // Two boar spawners: one twenty metres east of Arrival inside the realm, one at (30,
            // 0, 30) in Midgard; only the second may produce a boar.
            var spawners = new[] { Arrival + Vector3.right * 20f, new Vector3(30f, 0f, 30f) }.Select(at =>
            {
                var s = new GameObject("spawner").AddComponent<CreatureSpawner>();
                s.transform.position = at;
                s.m_creaturePrefab = ZNetScene.instance.GetPrefab("Boar");
                return s;
            }).ToArray();
            var spawning = new GameObject("spawning").AddComponent<SpawnSystem>();       // the world's own, round the player
            spawning.m_creature = ZNetScene.instance.GetPrefab("Boar");
            // Inactive prefabs, a tree carrying TreeBase and a plain rock, each with equal min and
            // max so that placement counts are exact.
            var tree = new GameObject("Beech1"); tree.SetActive(false); tree.AddComponent<TreeBase>();
            var rock = new GameObject("rock4"); rock.SetActive(false);
            var veg = new[] { new ZoneSystem.ZoneVegetation { m_prefab = tree, m_min = 20f, m_max = 20f },
                              new ZoneSystem.ZoneVegetation { m_prefab = rock, m_min = 5f, m_max = 5f } };
            // Added to the live vegetation list and removed in finally, so later tests see the
            // original list.
            ZoneSystem.instance.m_vegetation.AddRange(veg);
            try
            {
                P.transform.position = Arrival;
                Frames(3);
                Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment().m_name);
                Assert.False(P.IsDead());
                Assert.Equal(EnvMan.instance.m_windDir, EnvMan.instance.m_currentWindDir);   // no wind home
                // only Midgard's spawner brought a boar; nothing spawned in the realm
                Assert.Contains(Character.GetAllCharacters(), c => c.m_name == "Boar" && (c.transform.position - spawners[1].transform.position).magnitude < 1f);
                Assert.DoesNotContain(Character.GetAllCharacters(), c => c.m_name == "Boar" && Island.InRealm(c.transform.position));

                var island = new System.Collections.Generic.List<GameObject>();
                var home = new System.Collections.Generic.List<GameObject>();
                ZoneSystem.instance.PlaceVegetation(new Vector3(-10860f, 0f, 300f), island);
                // The Midgard zone must still get 25 objects, the full 20 trees plus 5 rocks.
                ZoneSystem.instance.PlaceVegetation(new Vector3(64f, 0f, 64f), home);
                Assert.Equal(2, island.Count);                                        // a tenth of the trees, no rocks
                Assert.All(island, g => Assert.Equal("Beech1", g.name));
                Assert.Equal(25, home.Count);
                // The realm's thinning must not rewrite m_min or m_enable on the shared entries,
                // or zones placed later in Midgard would be thinned too.
                Assert.Equal(20f, veg[0].m_min);                                     // the list is as it was
                Assert.True(veg[1].m_enable);
                // Placed objects are destroyed so they do not add to counts in later tests.
                foreach (var g in island.Concat(home)) Object.Destroy(g);
            }
            finally
            {
                envs.Remove(rain); envs.Remove(clear);
                foreach (var s in spawners) Object.Destroy(s.gameObject);
                Object.Destroy(spawning.gameObject);
                // Each test entry is removed from the list and its inactive prefab destroyed.
                foreach (var v in veg) { ZoneSystem.instance.m_vegetation.Remove(v); Object.Destroy(v.m_prefab); }
            }
        }

        // ---------------------------------------------------------------- 22. the realm's upkeep

        [Fact]
        public void TheRealmIsKeptOnlyWhileYouAreInIt()
        {
            // Counts are taken after two frames in Midgard, before any journey.
            Frames(2);
            Assert.Equal(0, Objects("Allfather_valhalla_mist"));                  // nothing in Midgard
            ToValhalla();
            // Thirty-one seconds in the realm before the herd, places and map pins are checked.
            Seconds(31);
            Assert.Equal(1, Objects("Allfather_valhalla_mist"));
            Assert.Equal(1, Objects("Allfather_valhalla_water"));                 // the realm's own sheet of water
            Assert.False(_sea.m_waterSurface.enabled);                             // in place of the sea's tile
            // Island.Contains selects characters on the island itself; wild deer and tamed wolves
            // must both be among them.
            var herd = Character.GetAllCharacters().Where(c => Island.Contains(c.transform.position)).ToList();
            Assert.Contains(herd, c => c.m_name == "Deer" && !c.IsTamed());
            Assert.Contains(herd, c => c.m_name == "Wolf" && c.IsTamed());
            Assert.NotEmpty(Named("Dolmen01"));                                      // a place of the world, brought here
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Valhalla");
            Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "Dolmen" && Island.InRealm(p.m_pos));

            // Stepping onto Realm.Anchor must send the player to Arrival within two frames.
            P.transform.position = Realm.Anchor;                                     // the old realm in the sky
            Frames(2);
            Assert.True((P.transform.position - Arrival).magnitude < 1f);

            ToValhalla();                                                            // home again
            // Mist, water sheet and feast all go together on leaving, so their summed count is
            // zero.
            Assert.Equal(0, Objects("Allfather_valhalla_mist") + Objects("Allfather_valhalla_water") + Objects("Allfather_feast"));
        }

        [Fact]
        public void ValhallaCatchesYouWhenYouFallIntoItsSea()
        {
            // Starting twenty metres above the sea at -11500, the player falls; within three
            // seconds they must be at Arrival with the message.
            P.transform.position = new Vector3(-11500f, 20f, 0f);
            Seconds(3);
            Assert.Contains("Valhalla catches you", LastMessages());
            Assert.True((P.transform.position - Arrival).magnitude < 1f);
            Seconds(1);
            Assert.True((P.transform.position - Arrival).magnitude < 1f);           // and stands on its ground
        }

        // ---------------------------------------------------------------- travel

        [Fact]
        public void ThePowerTakesYouToValhallaAndBackToWhereYouLeft()
        {
            // This starting point is stored on leaving, and returning must land within half a
            // metre of it.
            P.transform.position = new Vector3(12f, 0f, -7f);
            ToValhalla();
            Assert.True((P.transform.position - Arrival).magnitude < 1f);
            Assert.Contains("Welcome to Valhalla", LastMessages());
            Assert.False(P.IsDead());

            ToValhalla();
            Assert.True((P.transform.position - new Vector3(12f, 0f, -7f)).magnitude < 0.5f);
            Assert.Contains("You return to Midgard", LastMessages());
        }

        [Fact]
        public void WithNoReturnPointReadableYouGoBackToTheStartTemple()
        {
            // A StartTemple location at (40, 0, 25) is registered as the place to fall back to.
            var temple = new ZoneSystem.LocationInstance
                { m_location = new ZoneSystem.ZoneLocation { m_prefabName = "StartTemple" }, m_position = new Vector3(40f, 0f, 25f) };
            ZoneSystem.instance.m_locationInstances.Add(temple);
            try
            {
                // Two cases: no stored return point, and one whose third field is not a number.
                // Both must land at the temple and leave no key behind.
                foreach (string stored in new[] { null, "1;2;three;4" })
                {
                    P.transform.position = Arrival;
                    // In the null case the key is left unset.
                    if (stored != null) P.m_customData["allfather_valhalla_return"] = stored;
                    Frames(2);
                    ToValhalla();
                    Assert.True((P.transform.position - temple.m_position).magnitude < 0.5f);
                    Assert.False(P.m_customData.ContainsKey("allfather_valhalla_return"));
                }
            }
            finally { ZoneSystem.instance.m_locationInstances.Remove(temple); }
        }

        // ---------------------------------------------------------------- 23. the hall

        private const string Wall = "Piece_grausten_wall_4x2";

        [Fact]
        public void TheHallIsRaisedOnceFromItsPlanAndItsGroundPaved()
        {
            var log = new System.Collections.Generic.List<string>();
            // Clearing the key makes paving run again, so its log line is produced inside the
            // captured window.
            ZoneSystem.instance.m_globalKeys.Remove("allfather_valhalla_hall_paved_1");   // paved on this visit
            // Every log line is captured through the static Logged event, and the handler is
            // detached in finally so later logging does not grow this list.
            ManualLogSource.Logged += log.Add;
            try
            {
                // The presses go there, back and there again, and the counts below must still
                // match a single build.
                ToValhalla();
                ToValhalla();
                ToValhalla();                                                      // a second visit raises nothing more
            }
            finally { ManualLogSource.Logged -= log.Add; }
            // The plan's counts: 8 floors, 15 walls, one throne, hearth, maypole and sign, and two
            // each of tables and benches.
            Assert.Equal(8, Named("Piece_grausten_floor_4x4").Length);
            Assert.Equal(15, Named(Wall).Length);
            foreach (string one in new[] { "piece_throne01", "hearth", "piece_maypole", "sign" }) Assert.Single(Named(one));
            Assert.Equal(2, Named("piece_table").Length);
            Assert.Equal(2, Named("piece_bench01").Length);
            Assert.Equal("Valhalla", Named("sign")[0].GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text));
            // One wall from the plan sits two metres above the island ground: 38.5 against 36.5.
            Assert.Contains(Named(Wall), w => (w.transform.position - new Vector3(-10864f, 38.5f, 2f)).magnitude < 0.01f);

            Assert.Contains(log, l => l.EndsWith("Valhalla: paved the ground under the hall (20 patches)"));
            ZoneSystem.instance.GetGroundHeight(new Vector3(-10864f, 0f, 2f), out float ground);
            Assert.Equal(36.5f, ground, 2);                                        // painted, not moved
        }

        [Fact]
        public void RestoreValhallaRaisesAMissingPieceAndMendsAWornOne()
        {
            // After arriving, one wall is removed through ZNetScene and another takes 40 damage,
            // leaving 14 of 15.
            ToValhalla();
            var walls = Named(Wall);
            Vector3 gone = walls[0].transform.position;
            ZNetScene.instance.Destroy(walls[0]);
            var worn = walls[1].GetComponent<WearNTear>();
            worn.ApplyDamage(40f);
            Frames(1);
            Assert.Equal(14, Named(Wall).Length);
            try
            {
                // RestoreHall is selected only for this press and set back to Bifrost in finally.
                Plugin.CurrentRight = Power.RestoreHall;
                Press(KeyCode.B);
                Frames(3);
            }
            finally { Plugin.CurrentRight = Power.Bifrost; }
            Assert.Contains("Valhalla's hall is restored: 1 pieces raised, 1 mended", LastMessages());
            // The removed wall comes back at its exact old position, and the damaged one is healed
            // to full health.
            Assert.Contains(Named(Wall), w => (w.transform.position - gone).magnitude < 0.01f);
            Assert.Equal(15, Named(Wall).Length);
            Assert.Equal(worn.m_health, worn.m_currentHealth);
        }

        // ---------------------------------------------------------------- 24. the feast

        private static GameObject[] Folk(Reveler.Mode mode)
            => Named("Valhalla_viking").Where(g => g.GetComponent<Reveler>().M == mode).ToArray();

        [Fact]
        public void TheFeastFillsTheHallWithVikingsDancersOdinAndMusic()
        {
            ToValhalla();
            // Three and a half seconds after arrival the feast's Odin, folk and table items are
            // checked.
            Seconds(3.5f);
            var odin = Named("Valhalla_Odin").Single();
            Assert.True((odin.transform.position - Named("piece_throne01")[0].transform.position).magnitude < 2f);
            Assert.Equal(4, Folk(Reveler.Mode.Seated).Length);                     // every seat of both benches
            Assert.Equal(8, Folk(Reveler.Mode.Dancer).Length);                     // round the maypole
            Assert.InRange(Folk(Reveler.Mode.Standing).Length, 1, 3);              // at the hearth, but not in a table
            // g.name[..^5] drops the five characters of "_look" to get an item prefab name, which
            // must exist in ObjectDB for the object to count.
            Assert.Equal(4, Engine.Objects.Count(g => g.name.EndsWith("_look") && Island.InRealm(g.transform.position) && ObjectDB.instance.GetItemPrefab(g.name[..^5]) != null));  // two on each table
            Assert.Equal("haldor", MusicMan.instance.m_locationMusic);
        }

        // Stands half a metre in front of someone, facing them.
        private static void Before(GameObject who)
        {
            // The player stands half a metre along the person's forward direction, then turns by
            // the yaw difference in degrees between the current look and the reverse of that
            // direction. Example: looking along +z (0°) while +x (90°) is wanted gives a turn of
            // 90.
            P.transform.position = who.transform.position + who.transform.forward * 0.5f;
            Vector3 look = P.GetLookDir(), want = -who.transform.forward;
            P.SetMouseLook(new Vector2(Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg - Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0f));
            // One frame applies the new position and look before the next key press.
            Engine.Frame();
        }

        [Fact]
        public void OdinBlessesYouThenTalksAndAVikingSharesHisFood()
        {
            ToValhalla();
            Seconds(3.5f);
            Before(Named("Valhalla_Odin").Single());
            // The first E blesses and gives Rested; a second E soon after only makes him talk.
            Press(KeyCode.E);
            Assert.Contains("Odin's blessing: rested, healed and renewed", LastMessages());
            Assert.True(P.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode()));
            Press(KeyCode.E);                                                      // blessed once a while: now he talks
            Assert.StartsWith("Odin: ", Chat.instance.m_npcTexts.Last());

            // Pressing E on any dancer must add exactly one item from VikingTalk's Foods list to
            // the inventory.
            Before(Folk(Reveler.Mode.Dancer)[0]);
            Press(KeyCode.E);
            var got = P.GetInventory().GetAllItems().Single(i => Foods.Contains(i.m_shared.m_name));
            Assert.Contains("Got " + got.m_shared.m_name, LastMessages());
        }

        [Fact]
        public void OdinSpeaksAMinuteAfterYouArrive()
        {
            ToValhalla();
            // At 55 seconds Odin must not appear among the last 50 messages; by 62 seconds his
            // orange-tagged line has arrived.
            Seconds(55f);
            Assert.DoesNotContain("Odin:</color>", LastMessages(50));
            Seconds(7f);
            Assert.Contains("<color=orange>Odin:</color> ", LastMessages());
        }
    }
}
