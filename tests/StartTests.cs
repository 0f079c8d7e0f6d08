/*
 * Checks how the plug-in starts: every patch class must be applied under the plug-in's own Harmony
 * id, and settings written to its config file must survive an edit on disk and a simulated
 * restart. The same key toggle is also checked while a game panel is open and when the local
 * player changes. Restart tears the running plug-in down and builds a new one, so shared settings
 * are reset in finally blocks. Later tests then find F9 and speed 30 again even if an assertion
 * fails.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Allfather.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    public class StartTests : ModTest
    {
        /// <summary>
        /// The path is built from Plugin.Guid, so it follows whatever id the plug-in registers its
        /// configuration under.
        /// </summary>
        private static string CfgFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");

        // The loader starts the plug-in again on the next launch: the old one is gone with its
        // patches, and a new one is added.
        private static void Restart()
        {
            // Only patches owned by Plugin.Guid are removed, so patches from other owners stay in
            // place; otherwise the destroyed component's patches would outlive it beside the new
            // ones.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Object.Destroy(Host.Plugin.gameObject);
            // Host.Plugin is repointed to the fresh component so that helpers such as Press reach
            // the new instance, not the destroyed one.
            Host.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        [Fact]
        public void EveryPatchClassIsApplied()
        {
            // Only types carrying HarmonyPatch directly are counted (inherit is false); the exact
            // count makes adding or removing a patch class fail here until the number is changed.
            var classes = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            Assert.Equal(87, classes.Count);
            foreach (var type in classes)
            {
                // The class-level HarmonyPatch attributes are merged into one target description,
                // which AccessTools then resolves by declaring type, name and argument types.
                var info = HarmonyMethodExtensions.GetMergedFromType(type);
                var target = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                // GetPatchInfo gives null for a method with no patches at all, which the assertion
                // reports by class name.
                var patches = Harmony.GetPatchInfo(target);
                Assert.True(patches != null, type.Name + " patches nothing");
                // Patches of all four kinds are gathered but filtered by owner, so another mod
                // patching the same method cannot satisfy the check.
                var mine = patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers)
                    .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod.DeclaringType);
                Assert.Contains(type, mine);
            }
        }

        [Fact]
        public void SettingsAreSavedAndReadBackOnTheNextStart()
        {
            string text = File.ReadAllText(CfgFile);
            Assert.Contains("ToggleMantle = F9", text);
            Assert.Contains("Speed = 30", text);

            // Changes two values, sets the grip range to 50 and appends a section whose key the
            // plug-in never declares.
            File.WriteAllText(CfgFile, text.Replace("Speed = 30", "Speed = 44")
                .Replace("ToggleMantle = F9", "ToggleMantle = F8")
                .Replace("Range = 250", "Range = 50")                     // Odin's Grip's old default
                + "\n[Gone]\nOldSwitch = true\n");
            Restart();
            try
            {
                Assert.Equal(44f, Plugin.FlySpeed.Value);
                Assert.Equal(KeyCode.F8, Plugin.ToggleKey.Value);
                Assert.Equal(250f, Plugin.GripRange.Value);               // lifted to the new default
                string after = File.ReadAllText(CfgFile);
                Assert.DoesNotContain("OldSwitch", after);               // the orphan is dropped
                Assert.Contains("Speed = 44", after);

                // Pressing F8 proves the rebound key is live after the restart, not just stored in
                // the file.
                Press(KeyCode.F8);
                Assert.True(Plugin.Mantle);
            }
            finally
            {
                // Values are reset through the entries rather than by editing the file.
                Plugin.FlySpeed.Value = 30f;
                Plugin.ToggleKey.Value = KeyCode.F9;
            }
        }

        [Fact]
        public void KeysDoNotReachTheWorldWhileAGamePanelIsOpen()
        {
            // With the inventory panel marked open, the F9 press must be swallowed.
            InventoryGui.s_visible = true;
            try
            {
                Press(KeyCode.F9);
                Assert.False(Plugin.Mantle);
            }
            finally { InventoryGui.s_visible = false; }
            // A frame passes after the panel closes before the same key is tried again.
            Frames(1);
            Press(KeyCode.F9);
            Assert.True(Plugin.Mantle);
        }

        [Fact]
        public void ANewPlayerStartsClean()
        {
            Press(KeyCode.F9);
            Flight.Start(P);
            // After one frame with a different Player, mantle and flight are both off, so neither
            // carries to the new character.
            Host.Player = Game.instance.SpawnPlayer(Vector3.zero);              // another character takes over
            Frames(1);
            Assert.False(Plugin.Mantle);
            Assert.False(Plugin.Flying);

            Press(KeyCode.F9);
            // The disguise is set before the player is destroyed and the local player cleared, as
            // on logout.
            Plugin.SetDisguise(P, true);
            Object.Destroy(P.gameObject);                             // logging out: the player is gone
            Player.m_localPlayer = null;
            Frames(1);
            Host.Player = Game.instance.SpawnPlayer(Vector3.zero);
            Frames(1);
            Assert.False(Plugin.Disguised);
            // Mantling the new player again must not bring the old disguise back.
            Press(KeyCode.F9);
            Assert.True(Plugin.Mantle);
            Assert.False(Plugin.Disguised);
        }
    }
}
