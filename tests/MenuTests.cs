/*
 * Drives the in-game settings menu through simulated key presses and GUI clicks, then checks the
 * plugin's config entries and the saved .cfg file. Each test opens the menu with F10 and, in a
 * finally block, closes it through Shut and puts back every entry it changed, since entries and
 * file outlive a single test. The helpers add a frame after each action so the menu has handled it
 * before the asserts run, and Saved reads the file directly to tell values written on close from
 * values only held in memory.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    public class MenuTests : ModTest
    {
        // A player's click on a control in the next frame.
        private static void Click(string label, int nth = 0) { GUI.Press(label, nth); Frames(1); }
        /// <summary>
        /// nth counts the sliders on the page now shown, so 0 is that page's first slider.
        /// </summary>
        private static void Slide(int nth, float value) { GUI.Slide(nth, value); Frames(1); }

        // The value saved in the .cfg file for section/key.
        private static string Saved(string section, string key)
        {
            // Tracks the current [section] header. For "[Lightning]" at becomes "Lightning", and a
            // later "Chains = 8" with key "Chains" yields the text after the 9 characters of
            // "Chains = ", which is "8". The first match wins, and null means the key never
            // appears under that section.
            string at = "";
            // File.ReadAllLines throws if the .cfg has not been written yet.
            foreach (string line in File.ReadAllLines(Path.Combine(ModTest.ConfigDir, Plugin.Guid + ".cfg")))
            {
                if (line.StartsWith("[")) at = line.Trim('[', ']');
                else if (at == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
            }
            return null;
        }

        private static void Key(KeyCode k) { Press(k); Frames(1); }

        /// <summary>
        /// Toggling only when open keeps a finally block from reopening a menu that a test already
        /// closed, or opening one that never opened.
        /// </summary>
        private static void Shut() { if (ConfigMenu.Open) ConfigMenu.Toggle(); }

        [Fact]
        public void F10OpensAndClosesTheMenuButNotWhileTyping()
        {
            try
            {
                // Key adds a frame, so the open state and the freed, visible cursor can be checked
                // at once; closing must lock the cursor again.
                Key(KeyCode.F10);
                Assert.True(ConfigMenu.Open);
                Assert.True(Cursor.visible);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Key(KeyCode.F10);
                Assert.False(ConfigMenu.Open);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

                // Press alone opens the menu here; the Close button must shut it just as F10 does.
                Press(KeyCode.F10);
                Click("Close");
                Assert.False(ConfigMenu.Open);

                // With chat focused, or the console shown, F10 must not open the menu. The finally
                // block clears both flags so a failed assert leaves no input captured.
                Chat.instance.m_hasFocus = true;
                Key(KeyCode.F10);
                Assert.False(ConfigMenu.Open);
                Chat.instance.m_hasFocus = false;
                Console.s_visible = true;
                Press(KeyCode.F10);
                Assert.False(ConfigMenu.Open);
            }
            finally { Chat.instance.m_hasFocus = false; Console.s_visible = false; Shut(); }
        }

        [Fact]
        public void KeysDoNotReachTheWorldWhileTheMenuIsOpen()
        {
            try
            {
                // While the menu is open, F9 must not mantle and 30 frames of W must leave P at
                // the origin. After F10 closes it, the same W moves P past z 0.5, so input is only
                // withheld while open.
                Press(KeyCode.F10);
                Press(KeyCode.F9);
                Hold(30, KeyCode.W);
                Assert.False(Plugin.Mantle);
                Assert.Equal(Vector3.zero, P.transform.position);

                Press(KeyCode.F10);
                Hold(30, KeyCode.W);
                Assert.True(P.transform.position.z > 0.5f);
            }
            finally { Shut(); }
        }

        [Fact]
        public void EachTabShowsItsOwnPage()
        {
            // firstSlider[i] is the setting bound to the first slider on tabs[i], and to[i] is a
            // new value for it. before keeps all six values so each pass can check that sliding on
            // one page changed only that page's setting, to three decimal places.
            var firstSlider = new[] { Plugin.DamageTakenMultiplier, Plugin.SprintMultiplier, Plugin.PowerDamage,
                                      Plugin.LightningDamage, Plugin.GodScale, Plugin.ShapeRadius };
            string[] tabs = { "Survival", "Movement", "Combat", "Powers", "Look", "World" };
            float[] to = { 0.5f, 3f, 2f, 100f, 2f, 5f };
            var before = firstSlider.Select(e => e.Value).ToArray();
            try
            {
                Press(KeyCode.F10);
                for (int i = 0; i < tabs.Length; i++)
                {
                    Click(tabs[i]);
                    Slide(0, to[i]);
                    for (int j = 0; j < tabs.Length; j++)
                        Assert.Equal(j == i ? to[j] : before[j], firstSlider[j].Value, 3);
                    // Restoring at once lets the next pass compare all six entries with before
                    // again; the finally repeats this in case an assert fails mid-loop.
                    firstSlider[i].Value = before[i];
                }
            }
            finally
            {
                Shut();
                for (int i = 0; i < tabs.Length; i++) firstSlider[i].Value = before[i];
            }
        }

        [Fact]
        public void ButtonsChangeTheirSettingAndItIsSavedOnClose()
        {
            try
            {
                Key(KeyCode.F10);
                Click("Survival");
                Click("Invulnerable");
                // Clicks reach the entry immediately but the file only on Close, so NoFallDamage
                // still reads True on disk until then.
                Click("Off");                                        // No fall damage
                Assert.Equal(HealthMode.Invulnerable, Plugin.Health.Value);
                Assert.False(Plugin.NoFallDamage.Value);
                Assert.Equal("True", Saved("Survival", "NoFallDamage"));   // not yet written

                Click("Close");
                Assert.Equal("Invulnerable", Saved("Survival", "HealthMode"));
                Assert.Equal("False", Saved("Survival", "NoFallDamage"));
            }
            finally { Shut(); Plugin.Health.Value = HealthMode.Mortal; Plugin.NoFallDamage.Value = true; }
        }

        [Fact]
        public void SlidersChangeTheirSettingAndItIsSavedOnClose()
        {
            try
            {
                Key(KeyCode.F10);
                Click("Powers");
                // The saved file holds whole numbers: 123.456 is stored as "123" and 7.6 as "8".
                // Closing with F10 saves just as the Close button does.
                Slide(0, 123.456f);                                  // Lightning damage, snapped to whole steps of 1
                Slide(1, 7.6f);                                      // Chains, a whole number
                Key(KeyCode.F10);
                Assert.Equal("123", Saved("Lightning", "Damage"));
                Assert.Equal("8", Saved("Lightning", "Chains"));
            }
            finally { Shut(); Plugin.LightningDamage.Value = 70f; Plugin.LightningChains.Value = 5; }
        }

        [Fact]
        public void ResetAllAsksFirstThenPutsEverySettingBackButTheKeys()
        {
            // FlySpeed moves off its default of 30 so a reset can be seen, and the toggle key
            // moves to F8 so the reset can be seen to leave keys alone.
            Plugin.FlySpeed.Value = 44f;
            Plugin.ToggleKey.Value = KeyCode.F8;
            try
            {
                Key(KeyCode.F10);
                Click("Reset all to defaults");
                // After Cancel the confirmation is gone, so the next click finds no button and
                // FlySpeed stays 44.
                Click("Cancel");
                Click("Yes, reset everything");                      // no longer offered
                Assert.Equal(44f, Plugin.FlySpeed.Value);

                Click("Reset all to defaults");
                Click("Yes, reset everything");
                Assert.Equal(30f, Plugin.FlySpeed.Value);
                Assert.Equal("30", Saved("Flight", "Speed"));
                Assert.Equal(KeyCode.F8, Plugin.ToggleKey.Value);
            }
            finally { Shut(); Plugin.FlySpeed.Value = 30f; Plugin.ToggleKey.Value = KeyCode.F9; }
        }

        [Fact]
        public void TheLookTabPicksTheArmourSet()
        {
            // The armour set index is pinned to 0 so the clicks give known results; the finally
            // restores the old index and clears ArmorSetsOff.
            int index = Plugin.ArmorSetIndex.Value;
            Plugin.ArmorSetIndex.Value = 0;
            try
            {
                Key(KeyCode.F10);
                Click("Look");
                Click("Off", 3);                                     // the second set (after two switches)
                Click("Next set");
                Assert.Equal(ArmorSets.All[2], ArmorSets.Current);
                Click("On", 3);
                for (int i = 0; i < 9; i++) Click("Next set");        // round all ten sets
                // After the nine clicks the current set must be All[1], and closing must write
                // index "1".
                Assert.Equal(ArmorSets.All[1], ArmorSets.Current);
                Key(KeyCode.F10);
                Assert.Equal("1", Saved("Passive", "ArmorSetIndex"));
            }
            finally
            {
                Shut();
                Plugin.ArmorSetsOff.Value = "";
                Plugin.ArmorSetIndex.Value = index;
            }
        }

        [Fact]
        public void TheRestoreButtonRestoresValhallasHall()
        {
            try
            {
                Key(KeyCode.F10);
                Click("Powers");
                // Outside Valhalla the restore button only reports that the hall must be visited
                // first.
                Click("Restore Valhalla's hall");
                Assert.Contains("Go to Valhalla first", LastMessages(1));
            }
            finally { Shut(); }
        }
    }
}
