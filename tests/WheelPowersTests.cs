/*
 * Drives the mod through simulated input to check the G power wheel and what each left-click power
 * does to a Boar and a Greyling placed ahead of the player. Each test gets a fresh instance, so
 * the constructor's setup and Dispose's restoring run around every test. The constructor mantles
 * the player and waits out cooldowns; Dispose puts the shared Plugin settings back to their
 * defaults. LookAt aims the camera at a foe and WheelTo steers the wheel cursor, and both move the
 * simulated mouse. Damage checks compare exact health values derived from fixed base damage and
 * multipliers.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    /// <summary>The G wheel (hold, move the mouse, scroll, release) and the left-click powers of
    /// Odin's Might, cast with Mouse0 through Plugin.Update.</summary>
    public class WheelPowersTests : ModTest, IDisposable
    {
        // Mantled without the awakening's strike (it would hit the foes in front), and long enough
        // after any earlier cast for the cooldowns to have run out. No cast leaves a crater in the
        // ground the other tests stand on.
        public WheelPowersTests()
        {
            // The three settings are changed before F9 is pressed, so the mantling and any later
            // cast already see them.
            Plugin.AscensionEffect.Value = false;
            Plugin.CraterRadius.Value = 0f;
            Plugin.MjolnirCrater.Value = 0f;
            Press(KeyCode.F9);
            Seconds(2f);
        }

        public void Dispose()
        {
            // Plugin settings are static and shared by all tests, so each one changed by the
            // constructor is set back to its default here; MjolnirRange is restored by its own
            // test.
            Plugin.AscensionEffect.Value = true;
            Plugin.CraterRadius.Value = 40f;
            Plugin.MjolnirCrater.Value = 5f;
            Plugin.Current = Power.Lightning;
        }

        // Turns the player's look (the mouse) so the camera ray runs from his eyes through the
        // point.
        private static void LookAt(Vector3 point)
        {
            // Yaw is the heading measured from +z toward +x, and pitch is negated so that looking
            // up gives a negative value.
            Vector3 want = (point - P.GetEyePoint()).normalized, now = P.GetLookDir();
            float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float Pitch(Vector3 d) => -Mathf.Asin(d.y) * Mathf.Rad2Deg;
            // DeltaAngle keeps the yaw turn between -180 and 180 degrees, so going from a yaw of
            // 170 to -170 turns 20 degrees rather than -340.
            Input.MoveMouse(Mathf.DeltaAngle(Yaw(now), Yaw(want)), Pitch(now) - Pitch(want));
            // Two frames let the look change reach the camera before the caller casts.
            Frames(2);
        }

        // With G held, moves the wheel's cursor to this angle (clockwise from the top) and radius.
        private static void WheelTo(float deg, float r = 80f)
        {
            // Zero degrees points to the top of the wheel, which has negative y, and 90 degrees
            // points right: WheelTo(90) gives (80, 0).
            Vector2 to = new Vector2(Mathf.Sin(deg * Mathf.Deg2Rad), -Mathf.Cos(deg * Mathf.Deg2Rad)) * r;
            // Dividing by the sensitivity turns the cursor distance into mouse movement. For
            // example, with the cursor at the centre, 0 degrees and a sensitivity of 2, d is (0,
            // -40) and the mouse moves (0, 40), because mouse y grows upward.
            Vector2 d = (to - Plugin.WheelCursor) / Plugin.WheelSensitivity.Value;
            Input.MoveMouse(d.x, -d.y);
            Engine.Frame();
        }

        /// <summary>
        /// This is one slot's width in degrees: about 32.7 for 11 slots and 90 for 4. Slot i is
        /// aimed at i times this angle, which the hover test shows to be the slot's centre.
        /// </summary>
        private static float Seg(int slots) => 360f / slots;

        /// <summary>
        /// The null check skips destroyed objects, so this counts only live objects with exactly
        /// this name.
        /// </summary>
        private static int Alive(string name) => Engine.Objects.Count(g => g != null && g.name == name);

        [Fact]
        public void TheWheelPicksTheValknutAndTheClickKillsTheBoar()
        {
            Input.Hold(KeyCode.G);
            Engine.Frame();
            // Holding G opens the left wheel on its first page, which has 11 slots.
            Assert.Equal(WheelKind.Left, Plugin.OpenWheel);
            WheelTo(6 * Seg(11));                               // Odin's Might: Mark of the Valknut
            // Hold with no keys releases G, and letting go chooses the hovered slot.
            Input.Hold();
            Engine.Frame();
            Assert.Equal(WheelKind.None, Plugin.OpenWheel);
            Assert.Equal(Power.Valknut, Plugin.Current);
            Assert.Contains("Mark of the Valknut  (left click)", LastMessages());

            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Seconds(0.3f);
            Assert.True(Boar == null);
            Assert.Contains("The Valknut claims Boar", LastMessages());
            // The Greyling still has its 60 health, so the Valknut hit only the aimed foe.
            Assert.Equal(60f, Greyling.GetHealth());
        }

        [Fact]
        public void ScrollTurnsThePageRoundAndDropsTheHover()
        {
            Input.Hold(KeyCode.G);
            Engine.Frame();
            Input.Scroll(1f);                                   // up from the first page: the last
            Engine.Frame();
            // Three pages, numbered 0 to 2, wrap in both directions.
            Assert.Equal(2, Plugin.WheelPage);
            Input.Scroll(-1f);                                  // down from the last: the first
            Engine.Frame();
            Assert.Equal(0, Plugin.WheelPage);
            WheelTo(2 * Seg(11));                               // Thunderblood, then the dead middle
            WheelTo(0f, 10f);
            Assert.Equal(2, Plugin.WheelHover);
            Input.Scroll(-1f);                                  // the page turns and the hover goes
            Engine.Frame();
            Input.Hold();
            Engine.Frame();
            // With the hover dropped, the release chooses nothing and the current power stays
            // Lightning.
            Assert.Equal(Power.Lightning, Plugin.Current);

            Input.Hold(KeyCode.G);
            Engine.Frame();
            Assert.Equal(0, Plugin.WheelPage);                  // it opens on the first page
            Input.Scroll(1f);
            Engine.Frame();
            // Page 2 has four slots, so Seg(4) aims at slot 1 there.
            WheelTo(Seg(4));                                    // Shape the Earth: Raise Earth
            Input.Hold();
            Engine.Frame();
            Assert.Equal(Power.Raise, Plugin.Current);
        }

        [Fact]
        public void TheHoverSticksPastTheEdgeAndInTheMiddle()
        {
            Input.Hold(KeyCode.G);
            Engine.Frame();
            float seg = Seg(11);
            WheelTo(seg);                                       // Lightning
            Assert.Equal(1, Plugin.WheelHover);
            // The border between slots 1 and 2 is at 1.5 segments. The hover changes only
            // somewhere between 0.1 and 0.2 segments past it: 1.6 keeps slot 1 and 1.7 takes slot
            // 2.
            WheelTo(seg * 1.6f);                                // past the edge, not far enough
            Assert.Equal(1, Plugin.WheelHover);
            WheelTo(seg * 1.7f);
            Assert.Equal(2, Plugin.WheelHover);                 // Thunderblood
            // Going back, 1.4 is 0.1 segments over the border and again keeps the hover.
            WheelTo(seg * 1.4f);                                // back over the edge, not far enough
            Assert.Equal(2, Plugin.WheelHover);
            WheelTo(0f, 10f);                                   // the dead middle keeps it
            Assert.Equal(2, Plugin.WheelHover);
            Input.Hold();
            Engine.Frame();
            Assert.Equal(Power.Thunderblood, Plugin.Current);
        }

        [Fact]
        public void LightningChainsFromTheAimedFoeToTheNext()
        {
            Plugin.Current = Power.Lightning;
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Assert.True(Boar == null);                          // 70
            // The chain deals 70% of 70, which is 49, so the Greyling drops from 60 to 11.
            Assert.Equal(11f, Greyling.GetHealth());            // 70% of it
        }

        [Fact]
        public void LightningSparesTamedCreatures()
        {
            Plugin.Current = Power.Lightning;
            Greyling.SetTamed(true);
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Assert.True(Boar == null);
            // The tamed Greyling is skipped by the chain and keeps all 60 health.
            Assert.Equal(60f, Greyling.GetHealth());
        }

        [Fact]
        public void ThunderbloodStrikesTheAimedFoe()
        {
            // Raising the Boar's health keeps it alive, so the exact damage can be read.
            Boar.m_health = 1000f;
            Plugin.Current = Power.Thunderblood;
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Seconds(0.5f);                                      // the staff's bolt flies
            // 220 times 1.3 is 286, leaving 714; the unchanged Greyling shows the bolt hit only
            // the aimed foe.
            Assert.Equal(1000f - 220f * 1.3f, Boar.GetHealth());
            Assert.Equal(60f, Greyling.GetHealth());
        }

        [Fact]
        public void GungnirFliesToTheFoeAndComesBack()
        {
            Boar.m_health = 1000f;
            Plugin.Current = Power.Gungnir;
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            // The spear exists as soon as the click is made.
            Assert.Equal(1, Alive("Gungnir"));
            Seconds(1f);
            // 500 times 1.6 is 800, leaving 200 health.
            Assert.Equal(1000f - 500f * 1.6f, Boar.GetHealth());   // through it and back
            Assert.Equal(0, Alive("Gungnir"));
        }

        [Fact]
        public void MjolnirThrownRicochetsToTheNextFoe()
        {
            Plugin.Current = Power.Mjolnir;
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Frames(1);                                          // the release throws
            Assert.Equal(1, Alive("Mjolnir"));
            Seconds(2f);
            Assert.True(Boar == null);
            Assert.True(Greyling == null);
        }

        [Fact]
        public void MjolnirsRangeCountsFromItsLastBounce()
        {
            try
            {
                Plugin.MjolnirRange.Value = 12f;
                // The limit is 12 m: this Boar is beyond it when measured from the throw, but
                // within it when measured from the Greyling.
                var far = Spawn("Boar", new Vector3(-4f, 0f, 20f));     // 10 m on from the Greyling, 20 m from the throw
                Plugin.Current = Power.Mjolnir;
                LookAt(Boar.GetCenterPoint());
                Press(KeyCode.Mouse0);
                Seconds(2f);
                Assert.True(Greyling == null);
                Assert.True(far == null);
            }
            finally { Plugin.MjolnirRange.Value = 80f; }
        }

        [Fact]
        public void MjolnirChargedSlamsTheGroundAround()
        {
            Plugin.Current = Power.Mjolnir;
            LookAt(Boar.GetCenterPoint());
            // After 60 frames of holding, the hammer is still held rather than thrown.
            Hold(60, KeyCode.Mouse0);
            Assert.Equal(1, Alive("Mjolnir_held"));
            Hold(40, KeyCode.Mouse0);
            // After the release frame, the held hammer is gone and the slam follows. The
            // constructor's zero crater settings keep the ground flat.
            Frames(1);
            Assert.Equal(0, Alive("Mjolnir_held"));
            Seconds(2f);
            Assert.True(Boar == null);
            Assert.True(Greyling == null);
        }

        [Fact]
        public void GripLiftsTheFoeAndHurlsIt()
        {
            Plugin.Current = Power.Grip;
            LookAt(Boar.GetCenterPoint());
            Hold(60, KeyCode.Mouse0);
            Assert.True(Grip.IsGripped(Boar));
            // The Boar is lifted above 0.5 m without losing any health.
            Assert.True(Boar.transform.position.y > 0.5f);
            Assert.Equal(60f, Boar.GetHealth());
            // This frame has Mouse0 up, which ends the hold and hurls the Boar.
            Frames(1);                                          // let go: it is hurled
            Assert.False(Grip.Holding);
            Seconds(2f);
            Assert.True(Boar == null);
        }

        [Fact]
        public void GripDropsTheFoeUnharmedOnRightClick()
        {
            Plugin.Current = Power.Grip;
            LookAt(Boar.GetCenterPoint());
            Hold(30, KeyCode.Mouse0);
            Assert.True(Grip.IsGripped(Boar));
            // A right click while still gripping lets the Boar go. The next second shows it is
            // dropped without damage.
            Press(KeyCode.Mouse0, KeyCode.Mouse1);
            Assert.False(Grip.Holding);
            Assert.False(Grip.IsGripped(Boar));
            Seconds(1f);
            Assert.Equal(60f, Boar.GetHealth());
        }

        [Fact]
        public void WrathOfTheStormStrikesWhereYouLook()
        {
            Plugin.Current = Power.Storm;
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Assert.True(Boar == null);                          // the first strike, at once
            // The wait lets the remaining strikes finish inside this test, before Dispose runs.
            Seconds(2f);                                        // the rest fall around
        }

        [Fact]
        public void TheMeteorFallsOnTheFoesAndWaitsItsCooldown()
        {
            Plugin.Current = Power.Meteor;
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Seconds(0.5f);
            Assert.Equal(1, Alive("Allfather_meteor"));
            // This second press comes half a second after the cast and makes no new meteor.
            Press(KeyCode.Mouse0);                              // still cooling down
            Seconds(0.5f);
            Assert.Equal(1, Alive("Allfather_meteor"));
            Seconds(1.5f);
            Assert.True(Boar == null);
            Assert.True(Greyling == null);
            Assert.Equal(0, Alive("Allfather_meteor"));
            // A press 2.5 seconds after the first cast makes a new meteor, so the cooldown ends
            // within that time.
            Press(KeyCode.Mouse0);                              // ready again
            Seconds(0.5f);
            Assert.Equal(1, Alive("Allfather_meteor"));
            // The wait lets the second meteor land before Dispose resets the settings.
            Seconds(2f);                                        // it lands
        }

        [Fact]
        public void TheRavensTearAtTheFoes()
        {
            Plugin.Current = Power.RavenSwarm;
            LookAt(Boar.GetCenterPoint());
            Press(KeyCode.Mouse0);
            Seconds(0.3f);
            Assert.Contains("The ravens descend", LastMessages());
            // Both foes are dead within the following four seconds.
            Seconds(4f);
            Assert.True(Boar == null);
            Assert.True(Greyling == null);
        }
    }
}
