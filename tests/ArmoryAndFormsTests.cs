/*
 * Drives the wheels as a player would, through Choose: it finds a slot's page and angle from
 * Wheel, holds the wheel's key, scrolls, points the mouse and lets go. Each test first takes up
 * the mantle with Mantle, then picks from the Armory (H), Ragnarok (N), Weather (J), Shapeshift
 * (K), Left (G) or Right (B) wheel and checks the result on P, Plugin or the world.
 * Plugin.Current, Plugin.CurrentRight and the world's weather, music and clock are static state
 * shared by every test, so most tests set them back in a finally block for the ones that follow.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    /// <summary>The Divine Armory (H), the weapons of Ragnarök (N), the sky (J), the shapes (K) and
    /// the One Above All with his Radiance (G) and Dominion (B) wheels.</summary>
    public class ArmoryAndFormsTests : ModTest
    {
        /// <summary>Holds a wheel's key until its wheel is open, scrolls to the page of the slot
        /// named, moves the mouse onto it and lets go.</summary>
        private static void Choose(KeyCode key, WheelKind kind, string name)
        {
            // Pages are searched in order, and Enumerable.First throws when no page holds the
            // name, so a misspelt slot fails the test here instead of quietly choosing nothing.
            int page = Enumerable.Range(0, Wheel.PageCount(kind)).First(n => Wheel.Page(kind, n).Any(s => s.Name == name));
            var slots = Wheel.Page(kind, page);
            // The slot's place on its page sets the angle the mouse is moved to below.
            int index = slots.FindIndex(s => s.Name == name);
            // Hold(18, key) lets the held key open the wheel, and Input.Hold then keeps the key
            // down through the scrolling and pointing, since letting go is what picks the slot.
            Hold(18, key);
            Input.Hold(key);
            // Each downward scroll turns one page and gets a frame to register; page 0 needs no
            // scroll.
            for (int i = 0; i < page; i++) { Input.Scroll(-1f); Engine.Frame(); }
            // Slots are spread evenly round the circle, clockwise from the top, and Deg2Rad turns
            // the degrees into radians for Sin and Cos. For example, slot 2 of 8 gives 2 × 360 / 8
            // = 90 degrees, so Sin gives 15 and Cos 0, and the mouse moves 15 to the right and
            // none up.
            float a = index * 360f / slots.Count * Mathf.Deg2Rad;
            Input.MoveMouse(Mathf.Sin(a) * 15f, Mathf.Cos(a) * 15f);
            // One frame lets the wheel see the pointer before the key is let go.
            Engine.Frame();
            // Hold with no keys lets the wheel's key go, and that picks the slot under the
            // pointer.
            Input.Hold();
            Engine.Frame();
        }

        /// <summary>F9, then the ascension's storm has passed (it strikes the foes near by).</summary>
        private static void Mantle() { Press(KeyCode.F9); Seconds(1.5f); }

        /// <summary>
        /// Finds a held item by its drop prefab's name and skips items that have no prefab; returns
        /// null when the inventory holds no match.
        /// </summary>
        private static ItemDrop.ItemData Held(string name)
            => P.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);

        [Fact]
        public void TheArmorySummonsADivineWeaponWithItsShieldKeepsThemWholeAndPutAwaySendsOnlyThemBack()
        {
            try
            {
                Mantle();
                // A mortal sledge goes in before the summoning, so that Put Away can be seen to
                // send back only the divine pair.
                var own = P.GetInventory().AddItem("SledgeIron", 1, 1, 0, 0L, "Viking");
                Choose(KeyCode.H, WheelKind.Armory, "Sword & Shield");
                Seconds(0.5f);
                var sword = Held("SwordGold_BloodLightning");
                var shield = Held("ShieldGold");
                // The summoned sword becomes the current weapon, the shield is equipped beside it,
                // and Armory marks both as divine.
                Assert.Same(sword, P.GetCurrentWeapon());
                Assert.True(P.IsItemEquiped(shield));
                Assert.True(Armory.IsDivine(sword) && Armory.IsDivine(shield));
                Assert.Equal(Power.Normal, Plugin.Current);            // the click swings it

                // Wearing the sword down to 1 and waiting just over a second shows that it is
                // restored to full durability.
                sword.m_durability = 1f;
                Seconds(1.1f);
                Assert.Equal(sword.GetMaxDurability(), sword.m_durability);

                Choose(KeyCode.H, WheelKind.Armory, "Put Away");
                // The inventory must hold exactly the sledge: the summoned arms are gone, and
                // nothing else has been added or lost.
                Assert.Equal(new[] { own }, P.GetInventory().GetAllItems());
                Assert.Null(P.GetCurrentWeapon());
            }
            finally { Plugin.Current = Power.Lightning; }
        }

        [Fact]
        public void InTheMortalGuiseTheArmoryGivesPlainArmsAndRagnarokIsShut()
        {
            try
            {
                Mantle();
                // The Mortal Guise sets Plugin.Disguised, and that changes what the Armory wheel
                // offers.
                Choose(KeyCode.K, WheelKind.Shapeshift, "Mortal Guise");
                Assert.True(Plugin.Disguised);
                Choose(KeyCode.H, WheelKind.Armory, "Iron Sword");
                Seconds(0.5f);
                var sword = Held("SwordIron");
                Assert.True(P.IsItemEquiped(sword));
                Assert.True(Armory.IsPlain(sword));
                // At the arguments 1 and 0, a slash of 40 is the plain sword's own damage, with no
                // divine multiplier.
                Assert.Equal(40f, sword.GetDamage(1, 0f).m_slash);       // no divine strength

                // Pressing N while disguised must leave no wheel open, which is how a shut
                // Ragnarok wheel shows.
                Press(KeyCode.N);
                Assert.Equal(WheelKind.None, Plugin.OpenWheel);
            }
            finally { Plugin.Current = Power.Lightning; }
        }

        [Fact]
        public void ARagnarokWeaponCastsItsPowerOnEverySwing()
        {
            try
            {
                Mantle();
                Choose(KeyCode.N, WheelKind.Ragnarok, "The World-Cleaver");
                Seconds(0.5f);
                var blade = Held("THSwordSlayerBlood");
                Assert.True(P.IsItemEquiped(blade));
                // Ragnarok.KindOf names the power a weapon casts; for the World-Cleaver it is
                // cleave.
                Assert.Equal("cleave", Ragnarok.KindOf(blade));

                // At 30 m the boar stands ten times past the blade's 3 m reach but inside its 55 m
                // wave, so only the cast power can kill it.
                var far = Spawn("Boar", new Vector3(0f, 0f, 30f));
                Press(KeyCode.Mouse0);                                   // the blade reaches 3 m, its wave 55 m
                Seconds(1f);
                // Unity's overloaded == reports a destroyed object as null, and that is how a
                // killed creature shows here.
                Assert.True(far == null);
            }
            finally { Plugin.Current = Power.Lightning; }
        }

        [Fact]
        public void TheSkyWheelSetsOdinsStormWhichStrikesFoesAndKeepsItsMusicAndSetsTheHour()
        {
            // The world clock is saved so that the Noon choice below can be undone in the finally
            // block.
            double was = ZNet.instance.GetTimeSeconds();
            try
            {
                Mantle();
                Choose(KeyCode.J, WheelKind.Weather, "Odin's Storm");
                // Odin's Storm forces the ThunderStorm environment and triggers the boss_eikthyr
                // track.
                Assert.Equal("ThunderStorm", EnvMan.instance.m_forceEnv);
                Assert.Equal("boss_eikthyr", MusicMan.instance.m_triggeredMusic);

                // With 15 m on each axis the boar is about 21 m away on the diagonal, and it is
                // left to the storm's strikes for the ten seconds that follow.
                var boar = Spawn("Boar", new Vector3(15f, 0f, 15f));
                MusicMan.instance.Reset();                               // the track ends
                Seconds(10f);
                Assert.True(boar == null);
                // The track was reset, yet the storm triggers it again within those seconds.
                Assert.Equal("boss_eikthyr", MusicMan.instance.m_triggeredMusic);

                Choose(KeyCode.J, WheelKind.Weather, "Noon");
                Frames(1);
                // Noon is half the day, so the fraction is 0.5, with a hundredth of room for the
                // frame that has passed since.
                Assert.InRange(EnvMan.instance.m_dayFraction, 0.5f, 0.51f);
            }
            finally
            {
                // Clearing the weather and music and restoring the clock keep this storm and hour
                // out of later tests.
                Weather.Clear();
                MusicMan.instance.Reset();
                ZNet.instance.SetNetTime(was);
            }
        }

        [Fact]
        public void AShapeAttacksLikeItsCreatureAFlyingShapeFliesAndOdinTakesHisOwnShapeBack()
        {
            Mantle();
            // The Bear shape sets Shapeshift.Active and hangs its model under P's transform as
            // Allfather_form_Bear.
            Choose(KeyCode.K, WheelKind.Shapeshift, "Bear");
            Assert.True(Shapeshift.Active);
            Assert.NotNull(P.transform.Find("Allfather_form_Bear"));
            var boar = Spawn("Boar", new Vector3(0f, 0f, 2.5f));
            Press(KeyCode.Mouse0);
            Seconds(0.5f);
            // At 2.5 m the boar is within the bear's reach, and a 40 attack that leaves 20 means
            // the boar starts at 60.
            Assert.Equal(20f, boar.GetHealth());                    // the bear's attack: 40

            // Choosing another shape while shaped switches straight to it, and the Bat sets
            // Plugin.Flying.
            Choose(KeyCode.K, WheelKind.Shapeshift, "Bat");
            Assert.Equal("Bat", Shapeshift.Current.Name);
            Assert.True(Plugin.Flying);

            // Odin is the player's own shape, so choosing it ends the form and removes the bat
            // model.
            Choose(KeyCode.K, WheelKind.Shapeshift, "Odin");
            Assert.False(Shapeshift.Active);
            Assert.Null(P.transform.Find("Allfather_form_Bat"));
        }

        [Fact]
        public void AShapeLeftUnderTheCloakGivesTheBodyBackWhenTheCloakIsLifted()
        {
            try
            {
                Mantle();
                // The first skinned mesh under the visual stands for the body that a shape hides.
                var body = P.GetVisual().GetComponentInChildren<SkinnedMeshRenderer>();
                Choose(KeyCode.K, WheelKind.Shapeshift, "Bear");
                Frames(2);
                Assert.False(body.enabled);
                // With Invisibility as the right-hand power, B casts the cloak.
                Plugin.CurrentRight = Power.Invisibility;
                Press(KeyCode.B); Engine.Frame();
                Assert.True(Hide.Invisible);
                // Leaving the shape while cloaked must keep the body hidden, because the cloak
                // still holds.
                Choose(KeyCode.K, WheelKind.Shapeshift, "Odin");
                Frames(2);
                Assert.False(body.enabled);

                Seconds(0.5f);
                // The second B press lifts the cloak, and two frames later the body shows again,
                // now that neither shape nor cloak hides it.
                Press(KeyCode.B); Engine.Frame();
                Assert.False(Hide.Invisible);
                Frames(2);
                Assert.True(body.enabled);
            }
            finally { Hide.Invisible = false; Plugin.CurrentRight = Power.Bifrost; }
        }

        [Fact]
        public void TheOneAboveAllCastsFromRadianceAndDominion()
        {
            try
            {
                Mantle();
                // Becoming the One Above All swaps both hands' powers, to LetThereBeLight and
                // FinalJudgement.
                Choose(KeyCode.K, WheelKind.Shapeshift, "The One Above All");
                Seconds(0.5f);
                Assert.True(Supreme.Active);
                Assert.Equal(Power.LetThereBeLight, Plugin.Current);
                Assert.Equal(Power.FinalJudgement, Plugin.CurrentRight);

                // Supernova, picked from the Left wheel, is cast at once by the click, and the
                // boar 20 m off is well inside its 40 m.
                Choose(KeyCode.G, WheelKind.Left, "Supernova");
                var boar = Spawn("Boar", new Vector3(0f, 0f, 20f));
                Press(KeyCode.Mouse0);
                Assert.True(boar == null);                               // 40 m of sun

                Choose(KeyCode.B, WheelKind.Right, "Benediction");
                P.SetHealth(10f);
                // B opens the Right wheel when held and casts when tapped; the heal to full shows
                // on the frame after the key is let go.
                Press(KeyCode.B);
                Frames(1);                                               // the tap casts on release
                Assert.Equal(P.GetMaxHealth(), P.GetHealth());
            }
            finally { Supreme.Descend(P, false); }
        }

        [Fact]
        public void UsurpingTheAllfatherMarksThePlayer()
        {
            try
            {
                Mantle();
                Choose(KeyCode.K, WheelKind.Shapeshift, "The One Above All");
                Seconds(0.5f);
                // Usurp the Allfather plays out over time, and sixteen seconds let it finish
                // before its marks are checked.
                Choose(KeyCode.B, WheelKind.Right, "Usurp the Allfather");
                Press(KeyCode.B);
                Seconds(16f);
                // The mark is kept in P's m_customData under Usurp.Key, as the string "1".
                Assert.Equal("1", P.m_customData[Usurp.Key]);
                Assert.True(Usurp.Done);
                Assert.False(Weather.TempOverride);                      // the storm is let go
            }
            finally { Supreme.Descend(P, false); }
        }

        [Fact]
        public void DescendingLandsTheOneAboveAllAndGivesBackThePowersHeldBefore()
        {
            try
            {
                Mantle();
                Plugin.Current = Power.Gungnir;
                Plugin.CurrentRight = Power.Ravens;
                Choose(KeyCode.K, WheelKind.Shapeshift, "The One Above All");
                Seconds(0.5f);
                // Lifting P 6 m up shows that descending puts the body back on the ground, at a
                // height of 0 to two decimals.
                P.transform.position = new Vector3(0f, 6f, 0f);
                Choose(KeyCode.K, WheelKind.Shapeshift, "Odin");
                Assert.False(Supreme.Active);
                Assert.Equal(0f, P.transform.position.y, 2);
                // The powers set before the ascent, Gungnir and Ravens, come back in place of the
                // One Above All's.
                Assert.Equal(Power.Gungnir, Plugin.Current);
                Assert.Equal(Power.Ravens, Plugin.CurrentRight);
            }
            finally { Plugin.Current = Power.Lightning; Plugin.CurrentRight = Power.Bifrost; }
        }
    }
}
