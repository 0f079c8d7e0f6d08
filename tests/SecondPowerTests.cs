/*
 * Casts each second power with a one-frame tap of B while mantled, then checks the outcome through
 * chat messages from LastMessages, spawned characters, map pins, inventory and plugin state.
 * Mantled presses F9 and only then overrides CurrentRight, and Dispose puts Bifrost back after
 * every test. Tests that change config entries, summons, pins or timers undo them in finally,
 * because those live in static state every test shares. Boar and Greyling are the foes the
 * expected messages and kills count on, and Target reads a creature's private m_targetCreature by
 * reflection to see whom it hunts.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    /// <summary>The second power (B: a tap casts, a hold opens its wheel), calling Odin (F) and the
    /// power attack's blast (middle mouse), all while mantled.</summary>
    public class SecondPowerTests : ModTest, System.IDisposable
    {
        // After each test: the second power back to its start.
        public void Dispose()
        {
            // Without this a test that chose another power would leave it selected for the next.
            Plugin.CurrentRight = Power.Bifrost;
        }

        // Mantled, with this second power chosen (as the wheel's Select sets it).
        private static void Mantled(Power power)
        {
            Press(KeyCode.F9);
            Plugin.CurrentRight = power;
        }

        // A tap of B: one frame down, released the next.
        private static void Tap() { Press(KeyCode.B); Engine.Frame(); }

        /// <summary>
        /// Matches m_name exactly, counting every returned character with that name, tamed or not.
        /// </summary>
        private static Character[] Named(string name)
            => Character.GetAllCharacters().Where(c => c.m_name == name).ToArray();

        /// <summary>
        /// Skips destroyed entries, which Unity compares equal to null, before reading the name.
        /// </summary>
        private static int Objects(string name) => Engine.Objects.Count(g => g != null && g.name == name);

        /// <summary>
        /// HarmonyLib's AccessTools reaches the private field; the as cast gives null when the
        /// creature has no target.
        /// </summary>
        private static Character Target(Character c)
            => AccessTools.Field(typeof(MonsterAI), "m_targetCreature").GetValue(c.GetComponent<MonsterAI>()) as Character;

        /// <summary>
        /// Sums m_stack over every stack whose shared name matches, so items split over several
        /// slots count in full; 0 when there are none.
        /// </summary>
        private static int Count(string item)
            => P.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == item).Sum(i => i.m_stack);

        [Fact]
        public void HoldingBOpensTheWheelItsPagesTurnAndReleasePicksWithoutCasting()
        {
            // The wheel needs a long hold: closed after 10 frames, open after 20. Scrolling up
            // once shows a page holding only Challenge, and two scrolls down land on page 1.
            Mantled(Power.Bifrost);
            Input.Hold(KeyCode.B);
            Frames(10);
            Assert.Equal(WheelKind.None, Plugin.OpenWheel);                 // not held long enough yet
            Frames(10);
            Assert.Equal(WheelKind.Right, Plugin.OpenWheel);
            Assert.Equal(Power.Bifrost, Wheel.Page(WheelKind.Right, Plugin.WheelPage)[0].Power);       // Odin's Will
            Input.Scroll(1f);
            Engine.Frame();
            Assert.Equal(Power.Challenge, Wheel.Page(WheelKind.Right, Plugin.WheelPage).Single().Power); // "???"
            Input.Scroll(-1f);
            Engine.Frame();
            Input.Scroll(-1f);
            Engine.Frame();
            Assert.Equal(1, Plugin.WheelPage);                                                         // Odin's Realm
            // Moving down picks the fourth of the page's six entries, Valhalla; releasing B
            // selects it without casting, so P stays at the origin.
            Input.MoveMouse(0f, -20f);                                      // down: the fourth of six
            Engine.Frame();
            Input.Hold();
            Engine.Frame();

            Assert.Equal(WheelKind.None, Plugin.OpenWheel);
            Assert.Equal(Power.Valhalla, Plugin.CurrentRight);
            Assert.Contains("Valhalla  (B)", LastMessages());
            Assert.Equal(Vector3.zero, P.transform.position);               // the release cast nothing
        }

        [Fact]
        public void ThunderstepStrikesWhereYouLand()
        {
            Mantled(Power.Bifrost);
            // The deer stands at z 84; one tap carries P past z 80, and the strike at the landing
            // point kills it.
            var deer = Spawn("Deer", new Vector3(0f, 0f, 84f));
            Tap();
            Assert.True(P.transform.position.z > 80f);
            Assert.True(deer == null);
        }

        [Fact]
        public void ValknutBlastStrikesDownEveryFoeAround()
        {
            Mantled(Power.ValknutBlast);
            Tap();
            // The two souls are Boar and Greyling, and both must be gone a second later.
            Assert.Contains("The Valknut claims 2 souls", LastMessages());
            Seconds(1f);
            Assert.True(Boar == null && Greyling == null);
        }

        [Fact]
        public void ValknutBlastStillStrikesTheRestWhenAFoeIsGoneBeforeTheStrikes()
        {
            try
            {
                // With the ascension effect off, Boar is destroyed after the cast but before the
                // strikes land; the remaining foe must still be struck, so Greyling dies.
                Plugin.AscensionEffect.Value = false;
                Mantled(Power.ValknutBlast);
                Tap();
                Object.Destroy(Boar.gameObject);
                Seconds(1f);
                Assert.True(Greyling == null);
            }
            finally { Plugin.AscensionEffect.Value = true; }
        }

        [Fact]
        public void OdinsDecreeHoldsEveryFoeNearUntilLifted()
        {
            Mantled(Power.Decree);
            Tap();
            Assert.True(Judgements.DecreeOn);
            Frames(1);
            Assert.True(Frozen.IsFrozen(Boar) && Frozen.IsFrozen(Greyling));
            // A deer at z 90 lies beyond DecreeRange and stays free for 30 frames; moved to z 20
            // it must be bound within half a second, so the decree keeps catching foes that come
            // near while it is on.
            var far = Spawn("Deer", new Vector3(0f, 0f, 90f));
            Frames(30);
            Assert.False(Frozen.IsFrozen(far));                             // beyond DecreeRange
            far.transform.position = new Vector3(0f, 0f, 20f);
            Seconds(0.5f);
            Assert.True(Frozen.IsFrozen(far));                              // came near: bound too

            Tap();
            Assert.False(Judgements.DecreeOn);
            Assert.Contains("The decree is lifted", LastMessages());
            Frames(2);
            Assert.False(Frozen.IsFrozen(Boar));

            // Recasting turns the decree on again so laying down the mantle can be seen to lift
            // it; frozen foes are released within two frames.
            Tap();
            Assert.True(Judgements.DecreeOn);
            Press(KeyCode.F9);                                              // laying down the mantle lifts it too
            Assert.False(Judgements.DecreeOn);
            Frames(2);
            Assert.False(Frozen.IsFrozen(Boar));
        }

        [Fact]
        public void OdinsCommandMakesAThrallThatFightsForYou()
        {
            var wolf = Spawn("Wolf", new Vector3(0f, 0f, 15f));
            Mantled(Power.Command);
            Tap();
            Seconds(0.3f);
            Assert.Contains("Wolf kneels before the Allfather", LastMessages());
            Assert.True(wolf.IsTamed());

            // Giving the new draugr the Boss faction makes it a foe; a second later the tamed wolf
            // must be targeting it.
            var foe = Spawn("Draugr_Elite", new Vector3(5f, 0f, 15f));
            foe.m_faction = Character.Faction.Boss;
            Seconds(1f);
            Assert.Same(foe, Target(wolf));
        }

        [Fact]
        public void WanderersCloakHidesYouFromTheirSenses()
        {
            try
            {
                Mantled(Power.Invisibility);
                Frames(2);
                // The boar targets P before the cloak, loses its target within five frames after
                // it, and targets P again once a second tap drops invisibility. The finally clears
                // Hide.Invisible in case an assert fails while hidden.
                Assert.Same(P, Target(Boar));
                Tap();
                Assert.Contains("The Wanderer's cloak hides you", LastMessages());
                Frames(5);
                Assert.Null(Target(Boar));

                Seconds(0.5f);
                Tap();
                Assert.False(Hide.Invisible);
                Frames(2);
                Assert.Same(P, Target(Boar));
            }
            finally { Hide.Invisible = false; }
        }

        [Fact]
        public void GeriAndFrekiAndTheEinherjarAnswer()
        {
            try
            {
                Mantled(Power.Wolves);
                Seconds(1f);                                                // the summons' shared cooldown
                Tap();
                Seconds(0.3f);
                Assert.Contains("The wolves of Valhalla answer", LastMessages());
                // Each call brings two tamed creatures; waiting a second before switching to
                // Einherjar lets the shared cooldown pass.
                Assert.Equal(2, Named("Wolf").Count(w => w.IsTamed()));

                Seconds(1f);
                Plugin.CurrentRight = Power.Einherjar;
                Tap();
                Seconds(0.3f);
                Assert.Contains("The Einherjar descend from Valhalla", LastMessages());
                Assert.Equal(2, Named("FallenWarrior").Count(w => w.IsTamed()));
            }
            finally { Summons.DismissAll(); }
        }

        [Fact]
        public void SummonsAreCappedAndLeaveWhenTheirTimeIsUp()
        {
            try
            {
                // With MaxSummons 3 and two wolves per call, the second call makes four and the
                // oldest is removed, leaving three. With SummonLifetime 5, the newest are about
                // 7.3 seconds old at the last check, so all are gone.
                Plugin.MaxSummons.Value = 3;
                Plugin.SummonLifetime.Value = 5f;
                Mantled(Power.Wolves);
                Seconds(1f);
                Tap();
                Seconds(1.2f);
                Tap();
                Seconds(0.3f);
                Assert.Equal(3, Named("Wolf").Length);                      // the oldest stepped aside
                Seconds(7f);
                Assert.Empty(Named("Wolf"));
            }
            finally
            {
                Summons.DismissAll();
                Plugin.MaxSummons.Value = 10;
                Plugin.SummonLifetime.Value = 180f;
            }
        }

        [Fact]
        public void ReturnToValhallaSendsTheSummonsHome()
        {
            Mantled(Power.Wolves);
            Seconds(1f);
            Tap();
            Seconds(0.3f);
            Assert.Equal(2, Named("Wolf").Length);
            Plugin.CurrentRight = Power.Dismiss;
            // Dismiss removes both wolves within a frame of the tap.
            Tap();
            Frames(1);
            Assert.Empty(Named("Wolf"));
            Assert.Contains("Your summons return to Valhalla", LastMessages());
        }

        [Fact]
        public void LokisTrickTurnsACreatureIntoAnother()
        {
            try
            {
                // With LokiCreatures limited to Wolf and Deer, the only change possible is Wolf to
                // Deer: the wolf object is destroyed and one Deer takes its place. The finally
                // restores the entry's DefaultValue.
                Plugin.LokiCreatures.Value = "Wolf,Deer";
                var wolf = Spawn("Wolf", new Vector3(0f, 0f, 30f));
                Mantled(Power.Loki);
                Tap();
                Seconds(0.3f);
                Assert.Contains("Wolf becomes Deer", LastMessages());
                Assert.True(wolf == null);
                Assert.Single(Named("Deer"));
            }
            finally { Plugin.LokiCreatures.Value = (string)Plugin.LokiCreatures.DefaultValue; }
        }

        [Fact]
        public void HuginnAndMuninnRevealTheMapAndMarkFoesRichesAndPlaces()
        {
            var zs = ZoneSystem.instance;
            // Adds a location instance to ZoneSystem's list so the ravens have known places;
            // finally removes each again.
            ZoneSystem.LocationInstance Place(string prefab, Vector3 at)
            {
                var li = new ZoneSystem.LocationInstance { m_location = new ZoneSystem.ZoneLocation { m_prefabName = prefab }, m_position = at };
                zs.m_locationInstances.Add(li);
                return li;
            }
            // From the origin: Eikthyrnir 6000 east, Crypt3 1000 north, TrollCave02 4000 south,
            // the vendor 1500 west. With RavenStructureRange 2500 the crypt and vendor are pinned
            // and the troll cave is not, while the boss altar is pinned at 6000, beyond that
            // range.
            var places = new[]
            {
                Place("Eikthyrnir", new Vector3(6000f, 0f, 0f)), Place("Crypt3", new Vector3(0f, 0f, 1000f)),
                Place("TrollCave02", new Vector3(0f, 0f, -4000f)), Place("Vendor_BlackForest", new Vector3(-1500f, 0f, 0f)),
            };
            // An ore rock and a chest holding one item, both within 100 of the origin, give the
            // ravens riches to mark.
            var ore = new GameObject("rock4_copper");
            ore.transform.position = new Vector3(20f, 0f, 20f);
            ore.AddComponent<ZNetView>();
            ore.AddComponent<MineRock>();
            var chest = new GameObject("TreasureChest_meadows");
            chest.transform.position = new Vector3(-20f, 0f, 30f);
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Container>().GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, "");
            var pins = Minimap.instance.m_pins;
            bool Pinned(string name, Minimap.PinType type) => pins.Any(p => p.m_name == name && p.m_type == type);
            try
            {
                // A five-second scout time lets the temporary marks be seen to fade within the
                // test.
                Plugin.RavenScoutTime.Value = 5f;
                Plugin.RavenStructureRange.Value = 2500f;
                Mantled(Power.Ravens);
                Tap();
                Seconds(0.3f);
                // The map must be explored in a 600 radius around the origin, with exactly one
                // Huginn and one Muninn object present.
                Assert.Contains(new KeyValuePair<Vector3, float>(Vector3.zero, 600f), Minimap.instance.m_explored);
                Assert.True(Objects("Huginn") == 1 && Objects("Muninn") == 1);
                Assert.Contains("Huginn and Muninn return: 2 enemies within 100 m", LastMessages());
                Assert.True(Pinned("Boar", Minimap.PinType.Icon3) && Pinned("Greyling", Minimap.PinType.Icon3));
                Assert.True(Pinned("Copper", Minimap.PinType.Icon2) && Pinned("Treasure", Minimap.PinType.Icon4));
                Assert.True(Pinned("Eikthyr", Minimap.PinType.Boss) && Pinned("Burial Chambers", Minimap.PinType.Icon4)
                    && Pinned("Haldor", Minimap.PinType.Icon1));
                Assert.False(Pinned("Troll Cave", Minimap.PinType.Icon4));           // beyond RavenStructureRange
                Assert.Contains("Boss altars: Eikthyr 6.0 km east", LastMessages());

                Seconds(5f);                                                         // the marks fade, the places stay pinned
                Assert.False(Pinned("Boar", Minimap.PinType.Icon3) || Pinned("Copper", Minimap.PinType.Icon2));
                Assert.True(Pinned("Eikthyr", Minimap.PinType.Boss) && Pinned("Haldor", Minimap.PinType.Icon1));
            }
            finally
            {
                Plugin.RavenScoutTime.Value = 45f;
                Plugin.RavenStructureRange.Value = 2500f;
                Scout.Clear();
                // Removes every pin flagged m_save, then the added locations, ore and chest.
                pins.RemoveAll(p => p.m_save);
                foreach (var li in places) zs.m_locationInstances.Remove(li);
                Object.Destroy(ore);
                Object.Destroy(chest);
            }
        }

        [Fact]
        public void HuginnFliesOffAndReturns()
        {
            try
            {
                Mantled(Power.Huginn);
                // Mantling alone brings one companion raven; the first tap removes it by the next
                // frame and the second brings it back at once. The finally sets
                // CompanionRaven.Wanted so later tests start with it wanted.
                Assert.Equal(1, Objects("Huginn_companion"));
                Tap();
                Assert.Contains("Huginn flies off", LastMessages());
                Frames(1);
                Assert.Equal(0, Objects("Huginn_companion"));
                Tap();
                Assert.Contains("Huginn returns to your shoulder", LastMessages());
                Assert.Equal(1, Objects("Huginn_companion"));
            }
            finally { CompanionRaven.Wanted = true; }
        }

        [Fact]
        public void DraupnirDripsTreasure()
        {
            Mantled(Power.Draupnir);
            Tap();
            // Values each item at Ruby 20, AmberPearl 10, Amber 5 and SilverNecklace 30; with at
            // least 20 rubies and 10 necklaces the worth is at least 20×20 + 10×30 = 700, and the
            // message must state exactly this sum.
            int worth = Count("Ruby") * 20 + Count("AmberPearl") * 10 + Count("Amber") * 5 + Count("SilverNecklace") * 30;
            Assert.True(Count("Ruby") >= 20 && Count("SilverNecklace") >= 10);
            Assert.Contains("Draupnir drips gold: treasure worth about " + worth + " coins", LastMessages());
        }

        [Fact]
        public void ValhallaTakesYouOverTheBifrost()
        {
            Mantled(Power.Valhalla);
            Tap();
            // One tap must put P inside the area Island.InRealm accepts.
            Assert.True(Island.InRealm(P.transform.position));
            Assert.Contains("The Bifröst opens", LastMessages());
        }

        [Fact]
        public void RestoreValhallaAsksYouToGoThereFirst()
        {
            Mantled(Power.RestoreHall);
            Tap();
            Assert.Contains("Go to Valhalla first (the Bifröst), then restore the hall", LastMessages());
        }

        private static Character[] Spirits() => Character.GetAllCharacters()
            .Where(c => c.GetComponent<TrialSpirit>() != null && !c.IsDead()).ToArray();

        /// <summary>
        /// One hit of 1e7 generic damage, far above the spirits' health, so each dies in one call.
        /// </summary>
        private static void Slay(Character c) { var h = new HitData(); h.m_damage.m_damage = 1e7f; c.Damage(h); }

        [Fact]
        public void TheTrialsWavesEndInTheChampionAndOdinsReward()
        {
            try
            {
                // Two waves of one spirit keep the trial short: wave 1 appears after about 5.5
                // seconds with 360 health, and once it falls the final wave brings two spirits and
                // the champion.
                Plugin.TrialWaves.Value = 2;
                Plugin.TrialSpirits.Value = 1;
                Mantled(Power.Trial);
                Tap();
                Assert.True(Trial.Active);
                Assert.Contains("The Trial of Odin begins", LastMessages());
                Seconds(5.5f);
                Assert.Contains("Wave 1 of 2", LastMessages());
                var first = Assert.Single(Spirits());
                Assert.Equal("Spirit of Valhalla", first.m_name);
                Assert.Equal(60f * 6f, first.GetMaxHealth());               // TrialToughness
                Slay(first);

                Seconds(8f);
                Assert.Contains("Final wave: Valhalla's Champion!", LastMessages());
                Seconds(2f);
                Assert.Equal(3, Spirits().Length);                          // two spirits and the champion
                Assert.True(Assert.Single(Spirits(), c => c.m_name == "Valhalla's Champion").IsBoss());
                foreach (var c in Spirits()) Slay(c);
                Seconds(1f);

                Assert.False(Trial.Active);
                Assert.Contains("You are worthy.\nOdin is pleased and blesses you.", LastMessages());
                Assert.True(OdinCall.Blessed);
                // The finally resets waves and spirits to 5 and 3, ends the blessing and destroys
                // any coin objects still lying around.
                Hold(30, KeyCode.W);                                        // a step forward picks the reward up
                Assert.Contains(P.GetInventory().GetAllItems(), i => i.m_shared.m_name == "Coins" && i.m_stack == 300);
            }
            finally
            {
                Plugin.TrialWaves.Value = 5;
                Plugin.TrialSpirits.Value = 3;
                OdinCall.BlessedUntil = 0f;
                foreach (var g in Engine.Objects.Where(g => g != null && g.name.StartsWith("Coins") && g.activeInHierarchy).ToList()) Object.Destroy(g);
            }
        }

        [Fact]
        public void TheTrialEndsWhenAbandonedOrFled()
        {
            Mantled(Power.Trial);
            Tap();
            Seconds(6.5f);
            Assert.NotEmpty(Spirits());
            // The spirits vanish within a frame of the abandon.
            Tap();                                                          // again: abandon
            Assert.False(Trial.Active);
            Assert.Contains("You abandon the trial. Odin turns away.", LastMessages());
            Frames(1);
            Assert.Empty(Spirits());

            Tap();
            Seconds(6.5f);
            // Moving P to z = TrialArena × 3 + 5 (65 when TrialArena is 20) counts as fleeing
            // within 0.6 seconds.
            P.transform.position = new Vector3(0f, 0f, Plugin.TrialArena.Value * 3f + 5f);
            Seconds(0.6f);
            Assert.False(Trial.Active);
            Assert.Contains("You fled the trial. Odin turns away.", LastMessages());
            Assert.Empty(Spirits());
        }

        [Fact]
        public void ChallengingOdinHumblesYouForAWhile()
        {
            try
            {
                // With ChallengeTime 6, the mantle is gone after the six-second strike and F9 is
                // refused. Four seconds on the penalty message shows with mantle still off, and
                // two more restore it.
                Plugin.ChallengeTime.Value = 6f;
                Mantled(Power.Challenge);
                Tap();
                Assert.Contains("You challenge the Allfather...", LastMessages());
                Seconds(6f);                                         // Odin rises, speaks, strikes
                Assert.False(Plugin.Mantle);
                Press(KeyCode.F9);
                Assert.False(Plugin.Mantle);
                Assert.Contains("Odin still holds your power", LastMessages());
                Seconds(4f);
                Assert.Contains("Odin has taken back his power for 6 seconds.", LastMessages());
                Assert.False(Plugin.Mantle);
                Seconds(2f);
                Assert.True(Plugin.Mantle);
                Assert.Contains("Odin returns your power. You can still hear him laughing.", LastMessages());
            }
            finally { Plugin.ChallengeTime.Value = 60f; }
        }

        [Fact]
        public void FCallsOdinsJudgementAndBlessing()
        {
            try
            {
                Press(KeyCode.F9);
                // With the mantle on, F calls Odin and starts a 60-second guardian power cooldown
                // read from the HUD; a second F a frame later only reports the rest.
                Press(KeyCode.F);
                Assert.Contains("THE ALLFATHER COMES", LastMessages());
                P.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
                Assert.Equal("The Allfather's Judgement", se.m_name);
                Assert.InRange(cooldown, 59.9f, 60.1f);
                Engine.Frame();
                Press(KeyCode.F);
                Assert.Contains("Odin rests (60s)", LastMessages());

                // Within seven seconds both foes are dead and the blessing given; six more and the
                // weather override has ended.
                Seconds(7f);
                Assert.True(Boar == null && Greyling == null);
                Assert.Contains("Odin's blessing is upon you", LastMessages());
                Assert.True(OdinCall.Blessed);
                Seconds(6f);                                                // the storm passes
                Assert.False(Weather.TempOverride);
            }
            finally
            {
                // Resets the private _ready field by reflection so the cooldown this call started
                // does not carry into later tests; BlessedUntil 0 ends the blessing.
                AccessTools.Field(typeof(OdinCall), "_ready").SetValue(null, 0f);
                OdinCall.BlessedUntil = 0f;
            }
        }

        [Fact]
        public void ThePowerAttackEndsInTheCataclysm()
        {
            try
            {
                Press(KeyCode.F9);
                // An equipped iron sledge lets middle mouse make a power attack. With PowerBlastOn
                // off the boar keeps full health; switched on, the same attack kills both foes.
                // The finally switches it back on if an assert fails first.
                P.EquipItem(P.GetInventory().AddItem("SledgeIron", 1, 1, 0, 0L, ""));
                Plugin.PowerBlastOn.Value = false;
                Press(KeyCode.Mouse2);
                Assert.Equal(Boar.GetMaxHealth(), Boar.GetHealth());       // a plain power attack

                Plugin.PowerBlastOn.Value = true;
                Engine.Frame();
                Press(KeyCode.Mouse2);
                Assert.True(Boar == null && Greyling == null);
            }
            finally { Plugin.PowerBlastOn.Value = true; }
        }
    }
}
