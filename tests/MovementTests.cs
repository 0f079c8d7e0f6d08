/*
 * Checks flight, the charged leap, ramming, the blink dodge and map teleport by feeding key and
 * mouse input frame by frame and reading P's position, Plugin.Flying and Flight.Vel. Nearly every
 * test first mantles with F9 and waits two seconds so the ascension is over; the position asserts
 * rely on P starting at the origin. xUnit disposes each test's instance after it runs, so Dispose
 * ends any flight left over before the next test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    public class MovementTests : ModTest, System.IDisposable
    {
        // The next test's player must not inherit this one's flight.
        public void Dispose() { if (Plugin.Flying) Flight.Stop(P); }

        /// <summary>
        /// The second Space comes one frame after the first, well inside DoubleTapWindow, which is
        /// what takes off or drops.
        /// </summary>
        private static void DoubleTap() { Press(KeyCode.Space); Frames(1); Press(KeyCode.Space); }

        // Mantled, with the ascension's lightning (which strikes the creatures nearby) over.
        private static void Mantle() { Press(KeyCode.F9); Seconds(2); }

        private static Vector3 Pos => P.transform.position;

        [Fact]
        public void DoubleTappingSpaceTakesOffAndDoubleTappingAgainDrops()
        {
            Mantle();
            DoubleTap();
            Assert.True(Plugin.Flying);
            Seconds(2);
            // Above 3 after two seconds means hovering; after dropping, two seconds is enough to
            // settle back to y 0 within two decimals.
            Assert.True(Pos.y > 3f);                  // hovering, long after a jump would have landed

            DoubleTap();
            Assert.False(Plugin.Flying);
            Seconds(2);
            Assert.Equal(0f, Pos.y, 2);               // fell back to the ground
        }

        [Fact]
        public void ATapOrTwoTapsTooFarApartOrSpaceWhileWalkingIsAPlainJump()
        {
            Mantle();
            Press(KeyCode.Space);
            // A single Space only jumps: P rises above 0.5 within ten frames but does not fly.
            Frames(10);
            Assert.True(Pos.y > 0.5f);
            Assert.False(Plugin.Flying);

            // Waiting just over DoubleTapWindow makes the next Space a fresh first tap, so it too
            // is a plain jump and P is back on the ground three seconds later.
            Seconds(Plugin.DoubleTapWindow.Value + 0.1f);
            Press(KeyCode.Space);
            Assert.False(Plugin.Flying);
            Seconds(3);
            Assert.Equal(0f, Pos.y, 2);

            // Space held with W would charge a leap if standing still; moving prevents the charge,
            // so flight stays off.
            Hold(120, KeyCode.W, KeyCode.Space);      // no charge while moving
            Frames(2);
            Assert.False(Plugin.Flying);
        }

        [Fact]
        public void WhileFlyingTheCameraSteersAndRunBoostsToOneSonicBoom()
        {
            Mantle();
            DoubleTap();
            Seconds(1);
            // Turning 90 degrees makes W fly along +x: after 60 frames x passes 15 while z stays
            // within 2, and speed stays within 0.5 of FlySpeed without Shift.
            Input.MoveMouse(90f, 0f);                 // look along +x
            Frames(1);
            Hold(60, KeyCode.W);
            Assert.True(Pos.x > 15f && Mathf.Abs(Pos.z) < 2f, Pos.ToString());
            Assert.True(Flight.Vel.magnitude <= Plugin.FlySpeed.Value + 0.5f);

            // The HashSet counts each white flash object once although it is seen on many frames;
            // boosting past 80 must make exactly one. Input.Hold with no keys releases them.
            var booms = new HashSet<GameObject>();
            Input.Hold(KeyCode.W, KeyCode.LeftShift);
            for (int i = 0; i < 180; i++)
            {
                Frames(1);
                foreach (var g in Engine.Objects)
                    if (g.name == "Allfather_flash" && g.GetComponent<Light>().color == Color.white) booms.Add(g);
            }
            Input.Hold();
            Assert.True(Flight.Vel.magnitude > 80f, Flight.Vel.ToString());
            Assert.Single(booms);
        }

        [Fact]
        public void DivingIntoTheGroundLandsWithAShockwave()
        {
            Mantle();
            DoubleTap();
            Seconds(1);
            var boar = Spawn("Boar", new Vector3(3f, 0f, 3f));
            // With building destruction off the dive cannot ram anything, so Ctrl and Shift end in
            // a landing; the boar is then destroyed (Unity's null) or under 60 health.
            Plugin.BuildingDestruction.Value = false;           // no ramming: the dive itself lands
            try { Hold(30, KeyCode.LeftControl, KeyCode.LeftShift); }   // straight down at full speed
            finally { Plugin.BuildingDestruction.Value = true; }

            Assert.False(Plugin.Flying);
            Assert.True(boar == null || boar.GetHealth() < 60f);
        }

        [Fact]
        public void RammingARockAtSpeedBreaksIt()
        {
            Mantle();
            // A rock-named object on the static_solid layer, with a collider and ZNetView, stands
            // across the path at z 40; the boosted flight must destroy it and carry P past z 60
            // still flying.
            var rock = new GameObject("Rock_big") { layer = LayerMask.NameToLayer("static_solid") };
            rock.transform.position = new Vector3(0f, 5f, 40f);
            rock.transform.localScale = new Vector3(8f, 20f, 2f);
            rock.AddComponent<ZNetView>();
            rock.AddComponent<BoxCollider>();
            DoubleTap();
            Seconds(1);
            Hold(90, KeyCode.W, KeyCode.LeftShift);

            Assert.True(rock == null);
            Assert.True(Plugin.Flying && Pos.z > 60f);   // and flew on through
        }

        [Fact]
        public void HoldingSpaceStandingStillChargesALeapIntoFlight()
        {
            Mantle();
            // P stays on the ground through the 90 held frames; the leap fires on the frame after,
            // and one second later P is above 20.
            Hold(90, KeyCode.Space);
            Assert.False(Plugin.Flying);
            Assert.Equal(0f, Pos.y, 2);               // held down while charging
            Frames(1);
            Assert.True(Plugin.Flying);
            Seconds(1);
            Assert.True(Pos.y > 20f, Pos.ToString());
        }

        [Fact]
        public void TheDodgeBlinksAwayAndLeavesThePlayerUntouchableForAMoment()
        {
            Mantle();
            // With no direction held the blink goes straight back by BlinkDistance along z. A 50
            // blunt hit right after leaves health unchanged, while the same hit half a second
            // later lands.
            Press(KeyCode.Q);                         // no direction: straight back
            Assert.Equal(-Plugin.BlinkDistance.Value, Pos.z, 3);
            Assert.Equal(0f, Pos.x, 3);

            float hp = P.GetHealth();
            P.Damage(new HitData { m_damage = { m_blunt = 50f } });
            Assert.Equal(hp, P.GetHealth());
            Seconds(0.5f);
            P.Damage(new HitData { m_damage = { m_blunt = 50f } });
            Assert.True(P.GetHealth() < hp);
        }

        [Fact]
        public void NoBlinkWhileFlyingOrInAForm()
        {
            Mantle();
            // In a form Q only rolls, keeping P within 1 of the origin; in flight Q moves P less
            // than 1.
            Plugin.Disguised = true;
            try
            {
                Press(KeyCode.Q);
                Assert.True(Pos.magnitude < 1f, Pos.ToString());   // a roll, no blink
            }
            finally { Plugin.Disguised = false; }

            DoubleTap();
            Seconds(1);
            var before = Pos;
            Press(KeyCode.Q);
            Assert.True(Vector3.Distance(before, Pos) < 1f);
        }

        [Fact]
        public void WithTheMapOpenAltClickTeleportsThereOnlyWhenMantled()
        {
            // The click is 20 and 10 pixels off the screen centre, and scaled by m_largeZoom those
            // give the world point the teleport must reach; at 0.5 per pixel that is (10, 0, 5).
            // Unmantled the Alt-click does nothing; mantled, P arrives there and the map drops
            // back to Small.
            var click = new Vector3(Screen.width / 2f + 20f, Screen.height / 2f + 10f, 0f);
            var there = new Vector3(20f * Minimap.instance.m_largeZoom, 0f, 10f * Minimap.instance.m_largeZoom);
            try
            {
                Press(KeyCode.M);                         // the map key opens the big map
                Input.mousePosition = click;
                Press(KeyCode.LeftAlt, KeyCode.Mouse0);
                Assert.Equal(Vector3.zero, Pos);          // not mantled: nothing

                Press(KeyCode.M);
                Mantle();
                Press(KeyCode.M);
                Press(KeyCode.LeftAlt, KeyCode.Mouse0);
                Assert.Equal(there, Pos);
                Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
            }
            finally
            {
                // Restores the small map and the mouse position so neither carries into the next
                // test.
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                Input.mousePosition = Vector3.zero;
            }
        }
    }
}
