/*
 * Exercises the mantle toggled by F9, the building-destruction switch toggled by L, and the
 * passives that hold while the mantle is on. The tests drive the game through the ModTest base's
 * input and time calls (Press, Hold, Frames, Seconds) and then read results back from P, its
 * components and Plugin's settings, usually comparing a value before and after TakeUpMantle or a
 * second F9. Static settings a test changes (Plugin's config entries, Plugin.Current,
 * ChallengeOdin, OdinCall) are restored in a finally block, and objects a test makes are destroyed
 * there, so later tests start from the same state. The helpers build inputs: items to wield or
 * register, a hit with chosen damage, and private fields read through Harmony's Traverse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Allfather.Tests
{
    /// <summary>The mantle (F9), the destruction switch (L) and the passives that act while it is worn.</summary>
    public class MantleTests : ModTest
    {
        /// <summary>
        /// The config file the L test reads back, named from the plugin's Guid inside the base
        /// class's ConfigDir.
        /// </summary>
        private static string CfgFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");

        // F9, then the ascension plays out (its closing strike hits every foe within 12 m).
        private static void TakeUpMantle() { Press(KeyCode.F9); Seconds(1f); Assert.True(Plugin.Mantle); }

        // A sturdy creature to strike, placed after the ascension.
        private static Character Dummy(Vector3 at) { var c = Spawn("Deer", at); c.SetMaxHealth(1000f); return c; }

        /// <summary>
        /// Adds one item of this prefab name to P's inventory and equips it, returning that same
        /// item so a test can mark it.
        /// </summary>
        private static ItemDrop.ItemData Wield(string item)
        {
            // The arguments after the name are passed as 1, 1, 0, 0L and an empty string, so every
            // call adds a single item the same way.
            var it = P.GetInventory().AddItem(item, 1, 1, 0, 0L, "");
            P.EquipItem(it);
            return it;
        }

        // Item prefabs the game would have, registered by name for one test.
        private static GameObject[] AddItems(params string[] names)
        {
            // Each prefab gets an ItemDrop whose shared name is its own name and is then made
            // inactive; the physics stub's queries and Step skip inactive objects, while
            // Resources.FindObjectsOfTypeAll still lists them.
            var made = names.Select(n => { var g = new GameObject(n); g.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = n; g.SetActive(false); return g; }).ToArray();
            // Appended to the live ObjectDB list, so they stay there until Drop removes them.
            ObjectDB.instance.m_items.AddRange(made);
            return made;
        }

        /// <summary>
        /// Undoes AddItems: call it in a finally block with the array AddItems returned.
        /// </summary>
        private static void Drop(params GameObject[] gos)
        {
            // The list entry is removed before the null check, so it is unlisted even when the
            // object is gone.
            foreach (var g in gos) { ObjectDB.instance.m_items.Remove(g); if (g != null) UnityEngine.Object.Destroy(g); }
        }

        /// <summary>
        /// Reads a field by name through Traverse, which also reaches private fields.
        /// </summary>
        private static T Field<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();
        /// <summary>
        /// The hash of the chest item VisEquipment shows; the tests compare it with the item name's
        /// GetStableHashCode, and expect 0 when no chest piece is shown.
        /// </summary>
        private static int Chest() => Field<int>(P.GetComponent<VisEquipment>(), "m_chestItem");

        /// <summary>
        /// Builds a hit carrying only the given slash and fire damage and hit type; every other
        /// damage kind keeps its default.
        /// </summary>
        private static HitData Blow(float slash, float fire = 0f, HitData.HitType type = HitData.HitType.Undefined)
        {
            var hit = new HitData { m_hitType = type };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_fire = fire;
            return hit;
        }

        // ---- job 4: F9

        [Fact]
        public void F9PutsOnTheMantleAndTakesItOff()
        {
            // ArmorSetIndex is a static config entry, so its value is saved here and restored in
            // finally.
            int index = Plugin.ArmorSetIndex.Value;
            Plugin.ArmorSetIndex.Value = 0;                    // the mantle steps on to the next set: Flametal
            try
            {
                // Taken before F9, so the expected speeds are run × 2 while mantled and run again
                // afterwards.
                float run = P.m_runSpeed;
                Press(KeyCode.F9);
                Assert.True(Plugin.Mantle);
                Assert.Contains("The Allfather awakens, clad in the Flametal of Muspelheim", LastMessages());
                // Right after F9, with no frame run, the inventory height, speed and visual scale
                // have already changed.
                Assert.Equal(8, P.GetInventory().GetHeight());
                Assert.Equal(run * 2f, P.m_runSpeed);
                Assert.Equal(1.25f, P.GetVisual().transform.localScale.y, 3);
                Seconds(1f);                                   // the ascension's storm, then its strike
                // Both creatures are gone once the strike lands.
                Assert.True(Boar == null && Greyling == null);
                Assert.True(Ascension.Aura != null);          // the storm ends in the glowing aura
                // Index 0 steps on to Flametal, so the chest shown is ArmorFlametalChest.
                Assert.Equal("ArmorFlametalChest".GetStableHashCode(), Chest());

                Press(KeyCode.F9);
                Assert.False(Plugin.Mantle);
                Assert.Contains("You are mortal again", LastMessages(1));
                Assert.Equal(run, P.m_runSpeed);
                Assert.Equal(1f, P.GetVisual().transform.localScale.y, 3);
                // Taking the mantle off clears the shown chest piece back to 0.
                Assert.Equal(0, Chest());
            }
            finally { Plugin.ArmorSetIndex.Value = index; }
        }

        [Fact]
        public void F9IsRefusedWhileOdinHoldsThePlayerHumbled()
        {
            // A time 30 s in the future; ChallengeOdin.Reset in finally clears it for the other
            // tests.
            ChallengeOdin.Until = Time.time + 30f;
            try
            {
                Press(KeyCode.F9);
                Assert.False(Plugin.Mantle);
                Assert.Contains("Odin still holds your power", LastMessages(1));
            }
            finally { ChallengeOdin.Reset(); }
        }

        // ---- job 5: L

        [Fact]
        public void LFlipsDestructionSavesItAndSaysSo()
        {
            // Flips the setting twice, from its default of true to false and back, checking the
            // saved file each time.
            try
            {
                Press(KeyCode.L);
                Assert.False(Plugin.BuildingDestruction.Value);
                // Case is ignored, so the check holds whatever case the boolean is written in.
                Assert.Contains("AllfatherBreaksBuildings = false", File.ReadAllText(CfgFile), StringComparison.OrdinalIgnoreCase);
                Assert.Contains("Destruction OFF", LastMessages(1));
                // One frame passes, so the second L comes in a later frame than the first.
                Frames(1);
                Press(KeyCode.L);
                Assert.True(Plugin.BuildingDestruction.Value);
                Assert.Contains("AllfatherBreaksBuildings = true", File.ReadAllText(CfgFile), StringComparison.OrdinalIgnoreCase);
                Assert.Contains("Destruction ON", LastMessages(1));
            }
            finally { Plugin.BuildingDestruction.Value = true; }
        }

        // ---- job 6: the passives

        [Fact]
        public void GodStatsHoldOnlyWhileMantled()
        {
            // Health, armour and carry weight are read straight after the ascension; stamina and
            // eitr are checked after one frame.
            TakeUpMantle();
            Assert.Equal(300f, P.GetMaxHealth());
            Assert.Equal(150f, P.GetBodyArmor());
            Assert.Equal(1200f, P.GetMaxCarryWeight());
            Assert.True(P.GetHealth() > 100f);                 // regenerating towards 300
            P.AddStamina(-250f); P.AddEitr(-80f);              // spent on a sprint and a spell
            Frames(1);
            // 300 − 250 = 50 stamina and 100 − 80 = 20 eitr are refilled to full within a single
            // frame.
            Assert.Equal(300f, P.GetStamina());
            Assert.Equal(100f, P.GetEitr());

            Press(KeyCode.F9);
            Assert.Equal(100f, P.GetMaxHealth());
            Assert.Equal(0f, P.GetBodyArmor());
            // Mortal again: 300 − 250 leaves 50 stamina after one frame, so no refill happens
            // without the mantle.
            Assert.Equal(300f, P.GetMaxCarryWeight());
            P.AddStamina(-250f);
            Frames(1);
            Assert.Equal(50f, P.GetStamina());
        }

        // Drops the player from so many metres up, to land on the ground.
        private static void Fall(float height) { P.transform.position = Vector3.up * height; Seconds(2f); }

        /// <summary>
        /// Mortal falls cost 25 health for 4 m past the safe height, and the mantled 12 m fall
        /// works out to 50 before scaling; both come to 6.25 per metre past 4 m.
        /// </summary>
        [Fact]
        public void DamageTakenIsScaledWardedAndFallsDoNoHarm()
        {
            // Assumes P starts at 100 health; a mortal 50-slash blow leaves 50.
            P.Damage(Blow(50f));
            Assert.Equal(50f, P.GetHealth());                  // mortal: the whole blow
            Fall(8f);
            Assert.Equal(25f, P.GetHealth(), 0);               // and 8 m of fall: 4 m past the safe 4 m
            TakeUpMantle();
            // Full health first, so each expected value is measured from hp.
            P.SetHealth(P.GetMaxHealth());
            float regen = Plugin.GodRegen.Value, hp = P.GetHealth();
            Plugin.GodRegen.Value = 0f;                        // health stays put while falling
            try
            {
                // 100 × 0.3 = 30 slash plus 100 × 0.1 × 0.3 = 3 fire: 33 taken.
                P.Damage(Blow(100f, fire: 100f));              // 100 × 0.3 + 100 × 0.1 × 0.3
                Assert.Equal(hp - 33f, P.GetHealth(), 3);
                Fall(12f);
                Assert.Equal(hp - 33f, P.GetHealth(), 3);
                // With NoFallDamage off, the same 12 m fall hurts, scaled like any other damage.
                Plugin.NoFallDamage.Value = false;
                Fall(12f);
                Assert.Equal(hp - 33f - 15f, P.GetHealth(), 0);   // 50 × 0.3
            }
            finally { Plugin.GodRegen.Value = regen; Plugin.NoFallDamage.Value = true; }
        }

        /// <summary>
        /// A 5000-slash blow is far past any health here, so each mode shows its lethal-blow rule.
        /// </summary>
        [Fact]
        public void EachHealthModeDecidesWhatALethalBlowDoes()
        {
            TakeUpMantle();
            try
            {
                float hp = P.GetHealth();
                // Invulnerable: health does not change at all.
                Plugin.Health.Value = HealthMode.Invulnerable;
                P.Damage(Blow(5000f));
                Assert.Equal(hp, P.GetHealth());
                // CannotDie: the blow leaves exactly 1 health.
                Plugin.Health.Value = HealthMode.CannotDie;
                P.Damage(Blow(5000f));
                Assert.Equal(1f, P.GetHealth(), 3);
                // Mortal, the setting's default, which finally restores: the same blow kills.
                Plugin.Health.Value = HealthMode.Mortal;
                P.Damage(Blow(5000f));
                Assert.True(P.IsDead());
            }
            finally { Plugin.Health.Value = HealthMode.Mortal; }
        }

        /// <summary>
        /// A status effect named "Burning" is registered so SEMan can add it by
        /// s_statusEffectBurning, and is removed again in finally.
        /// </summary>
        [Fact]
        public void NoBurningTakesHoldWhileMantled()
        {
            var burning = ScriptableObject.CreateInstance<StatusEffect>();
            burning.name = "Burning";
            ObjectDB.instance.m_StatusEffects.Add(burning);
            try
            {
                // Burning is applied before the mantle, to check that the mantle puts out a fire
                // already burning.
                SEMan se = P.GetSEMan();
                se.AddStatusEffect(SEMan.s_statusEffectBurning);
                Assert.True(se.HaveStatusEffect(SEMan.s_statusEffectBurning));
                TakeUpMantle();                                // the fire already on is put out
                Assert.False(se.HaveStatusEffect(SEMan.s_statusEffectBurning));
                // Both ways of adding it, by hash and by the effect object, are refused while
                // mantled and return null.
                Assert.Null(se.AddStatusEffect(SEMan.s_statusEffectBurning));
                Assert.Null(se.AddStatusEffect(burning));
                Assert.False(se.HaveStatusEffect(SEMan.s_statusEffectBurning));
            }
            finally { ObjectDB.instance.m_StatusEffects.Remove(burning); }
        }

        [Fact]
        public void SwingsPlayFasterWhileMantled()
        {
            // Normal is the power in which the left click swings the weapon; the current power is
            // saved and restored.
            Power was = Plugin.Current;
            Plugin.Current = Power.Normal;
            var events = P.GetComponentInChildren<CharacterAnimEvent>();
            var animator = P.GetComponentInChildren<Animator>();
            try
            {
                Wield("SwordIron");
                Press(KeyCode.Mouse0);
                // The mortal swing leaves the animator at speed 1.
                Assert.Equal(1f, animator.speed);
                TakeUpMantle();
                Press(KeyCode.Mouse0);
                Assert.Equal(2.5f, animator.speed);
                // After one frame, the swing's own animation event sets speed 1, yet the animator
                // keeps 2.5.
                Frames(1);
                events.Speed(1f);                              // an animation event of the swing
                Assert.Equal(2.5f, animator.speed);
            }
            finally { Plugin.Current = was; }
        }

        [Fact]
        public void DivineWeaponsAndTheBlessingStrikeHarder()
        {
            // The foe's health runs 1000 → 880 → 640 → 600 across three swings.
            Power was = Plugin.Current;
            Plugin.Current = Power.Normal;
            try
            {
                TakeUpMantle();
                var foe = Dummy(new Vector3(0f, 0f, 2f));
                // Marking the custom data with Armory.Mark makes this iron sword a divine weapon.
                Wield("SwordIron").m_customData[Armory.Mark] = "1";
                Press(KeyCode.Mouse0);
                // The iron sword's 40 slash, × 3 for a divine weapon: 120.
                Assert.Equal(1000f - 120f, foe.GetHealth());     // 40 × 3
                // Sixty seconds of blessing; the frame before the next click lets it take effect
                // and gives the next swing a fresh click.
                OdinCall.BlessedUntil = Time.time + 60f;
                Frames(1);
                Press(KeyCode.Mouse0);
                Assert.Equal(880f - 240f, foe.GetHealth());      // and × 2 blessed

                Press(KeyCode.F9);                               // the divine sword returns to Asgard
                Wield("SwordIron");
                Press(KeyCode.Mouse0);
                // Unmarked and mortal: the plain 40, though the blessing time has not run out.
                Assert.Equal(640f - 40f, foe.GetHealth());       // a mortal's blessing counts for nothing
            }
            finally { Plugin.Current = was; OdinCall.BlessedUntil = 0f; }
        }

        [Fact]
        public void GodFistsHitHarderAndWithDestructionFellTreesAndBreakRock()
        {
            // The foe's health runs 1000 → 850 → 700 → 698 across three punches.
            Power was = Plugin.Current;
            Plugin.Current = Power.Normal;                   // the click swings: bare-handed, a punch
            TreeBase tree = null;
            MineRock5 rock = null;
            void Punch() { Press(KeyCode.Mouse0); Frames(1); }
            try
            {
                TakeUpMantle();
                // Foe, tree and rock are placed 1 m ahead, with the tree and rock 0.4 m to either
                // side, so one punch reaches all three.
                var foe = Dummy(new Vector3(0f, 0f, 1f));
                tree = new GameObject("Beech").AddComponent<TreeBase>();
                rock = new GameObject("rock_big").AddComponent<MineRock5>();
                tree.transform.position = new Vector3(0.4f, 0f, 1f);
                rock.transform.position = new Vector3(-0.4f, 0f, 1f);
                Plugin.BuildingDestruction.Value = false;
                Punch();
                Assert.Equal(1000f - 150f, foe.GetHealth());     // 2 × 50 blunt, + 50 lightning
                // 100 is the tree's starting health, so the first punch did nothing to it.
                Assert.Equal(100f, tree.m_health);               // no destruction: no chopping
                Plugin.BuildingDestruction.Value = true;
                Punch();
                // The second punch, with destruction on, removes both the tree and the rock and
                // also takes 150 more from the foe: 850 → 700.
                Assert.True(tree == null && rock == null);

                Press(KeyCode.F9);
                Punch();
                // A mortal bare-handed punch does 2.
                Assert.Equal(700f - 2f, foe.GetHealth());
            }
            finally
            {
                Plugin.Current = was;
                Plugin.BuildingDestruction.Value = true;
                // Destroyed only when the punch has left them, as the second punch normally
                // removes both.
                if (tree != null) UnityEngine.Object.Destroy(tree.gameObject);
                if (rock != null) UnityEngine.Object.Destroy(rock.gameObject);
            }
        }

        [Fact]
        public void WithDestructionOffTheAllfathersPowersSpareBuildingsAndTrees()
        {
            // Both start at 100 health; each Strike deals 30 chop to each.
            var wall = new GameObject("wood_wall").AddComponent<WearNTear>();
            var tree = new GameObject("Beech").AddComponent<TreeBase>();
            void Strike()
            {
                foreach (IDestructible d in new IDestructible[] { wall, tree })
                {
                    // The hit is built by Combat.Hit with P as its attacker, so the rule can tell
                    // the Allfather's hits apart.
                    HitData hit = Combat.Hit(P, ((Component)d).transform.position, Vector3.forward);
                    hit.m_damage.m_chop = 30f;
                    d.Damage(hit);
                }
            }
            try
            {
                Plugin.BuildingDestruction.Value = false;
                // Mortal with destruction off: both lose 30, 100 → 70.
                Strike();                                        // not mantled: nothing is spared
                Assert.Equal(70f, wall.m_currentHealth);
                Assert.Equal(70f, tree.m_health);
                TakeUpMantle();
                // Mantled with destruction off: both stay at 70.
                Strike();
                Assert.Equal(70f, wall.m_currentHealth);
                Assert.Equal(70f, tree.m_health);
                Plugin.BuildingDestruction.Value = true;
                // With destruction back on, both lose 30 again: 70 → 40.
                Strike();
                Assert.Equal(40f, wall.m_currentHealth);
                Assert.Equal(40f, tree.m_health);
            }
            finally
            {
                Plugin.BuildingDestruction.Value = true;
                UnityEngine.Object.Destroy(wall.gameObject);
                UnityEngine.Object.Destroy(tree.gameObject);
            }
        }

        [Fact]
        public void WithDestructionOffThePowersLeaveTheGround()
        {
            // The terrain height under P, as ZoneSystem reports it.
            float Ground() { ZoneSystem.instance.GetGroundHeight(P.transform.position, out float h); return h; }
            try
            {
                TakeUpMantle();
                Wield("SledgeIron");
                P.transform.position = new Vector3(0f, 0f, -40f);    // away from the wall, which would hold any crater back
                Plugin.BuildingDestruction.Value = false;
                Press(KeyCode.Mouse2);                           // the Cataclysm
                // With destruction off, the Cataclysm leaves the ground at its flat height of 0.
                Assert.Equal(0f, Ground());
                // Half a second passes before the second Cataclysm, so it is not refused.
                Seconds(0.5f);                                   // the blast's own rest
                Plugin.BuildingDestruction.Value = true;
                Press(KeyCode.Mouse2);
                // With destruction on, the same blast lowers the ground by more than a metre.
                Assert.True(Ground() < -1f);
            }
            finally { Plugin.BuildingDestruction.Value = true; }
        }

        [Fact]
        public void TheMantleKnowsEveryPieceAndRecipeBuildsFreeAndNeedsNoStation()
        {
            // An inactive piece prefab in a new PieceTable, set as the Hammer's build pieces, with
            // a recipe that needs a crafting station.
            var pieceGo = new GameObject("forge");
            var piece = pieceGo.AddComponent<Piece>();
            piece.m_name = "$piece_forge";
            pieceGo.SetActive(false);
            var table = ScriptableObject.CreateInstance<PieceTable>();
            table.m_pieces.Add(pieceGo);
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared;
            hammer.m_buildPieces = table;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = ObjectDB.instance.GetItemPrefab("SledgeIron").GetComponent<ItemDrop>();
            recipe.m_craftingStation = new GameObject("forge_station").AddComponent<CraftingStation>();
            ObjectDB.instance.m_recipes.Add(recipe);
            var recipes = new List<Recipe>();
            try
            {
                Wield("Hammer");
                TakeUpMantle();
                // m_availablePieces is a private list, read through Traverse.
                Assert.Contains(piece, Field<List<Piece>>(table, "m_availablePieces"));
                Assert.True(Field<bool>(P, "m_noPlacementCost"));
                P.GetAvailableRecipes(ref recipes);
                Assert.Contains(recipe, recipes);
                // While mantled, the recipe's crafting station counts as present though none is
                // near.
                Assert.True(P.RequiredCraftingStation(recipe, 1, true));
                // FreeBuild alone brings placement cost back, after one frame; the known pieces
                // stay.
                Plugin.FreeBuild.Value = false;                  // building costs again, every piece still known
                Frames(1);
                Assert.False(Field<bool>(P, "m_noPlacementCost"));
                Assert.Contains(piece, Field<List<Piece>>(table, "m_availablePieces"));

                Press(KeyCode.F9);
                // Off again, the table lists no piece and the recipe is no longer available.
                Assert.Empty(Field<List<Piece>>(table, "m_availablePieces"));
                Assert.False(Field<bool>(P, "m_noPlacementCost"));
                P.GetAvailableRecipes(ref recipes);
                Assert.Empty(recipes);
                Assert.False(P.RequiredCraftingStation(recipe, 1, true));
            }
            finally
            {
                Plugin.FreeBuild.Value = true;
                ObjectDB.instance.m_recipes.Remove(recipe);
                // Set back to null, and the piece and the station's object are destroyed.
                hammer.m_buildPieces = null;
                UnityEngine.Object.Destroy(pieceGo);
                UnityEngine.Object.Destroy(recipe.m_craftingStation.gameObject);
            }
        }

        [Fact]
        public void NoDoorIsLockedForTheAllfather()
        {
            // The door's key is a registered CryptKey prefab that P does not carry.
            var key = AddItems("CryptKey");
            var go = new GameObject("crypt_door");
            // 1.5 m ahead, where E reaches it.
            go.transform.position = new Vector3(0f, 0f, 1.5f);
            var view = go.AddComponent<ZNetView>();
            go.AddComponent<Door>().m_keyItem = key[0].GetComponent<ItemDrop>();
            try
            {
                Press(KeyCode.E);
                // State 0 after E: the door stayed shut.
                Assert.Equal(0, view.GetZDO().GetInt(ZDOVars.s_state, 0));   // locked: no key
                TakeUpMantle();
                Press(KeyCode.E);
                // State 1 after the same E while mantled: opened without the key.
                Assert.Equal(1, view.GetZDO().GetInt(ZDOVars.s_state, 0));
                Assert.Contains("No door is locked for the Allfather", LastMessages(1));
            }
            finally { Drop(key); UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void BossAltarsAnswerTheAllfatherWithoutAnOffering()
        {
            // The altar's offering is a TrophyDeer that P does not carry.
            var trophy = AddItems("TrophyDeer");
            var go = new GameObject("altar");
            go.transform.position = new Vector3(0f, 0f, 1.5f);
            var bowl = go.AddComponent<OfferingBowl>();
            bowl.m_bossPrefab = ZNetScene.instance.GetPrefab("Draugr_Elite");
            bowl.m_bossItem = trophy[0].GetComponent<ItemDrop>();
            // The boss counts as summoned when any character has its name.
            bool Boss() => Character.GetAllCharacters().Any(c => c.m_name == "Draugr_Elite");
            try
            {
                Press(KeyCode.E);
                Assert.False(Boss());                            // no offering, no boss
                TakeUpMantle();
                Press(KeyCode.E);
                Assert.True(Boss());
                Assert.Contains("Draugr_Elite", LastMessages(1));
            }
            finally { Drop(trophy); UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void TheEtherealArmourIsWornOverTheGearWhileItsSettingIsOn()
        {
            // Index 0 again: the Flametal set.
            int index = Plugin.ArmorSetIndex.Value;
            Plugin.ArmorSetIndex.Value = 0;
            try
            {
                TakeUpMantle();
                // Equipping makes the game dress P again, and the Flametal chest still shows over
                // it.
                Wield("SwordIron");                              // the game dresses the player again
                Assert.Equal("ArmorFlametalChest".GetStableHashCode(), Chest());
                Plugin.EtherealArmor.Value = false;
                Frames(1);
                // With EtherealArmor off, the chest piece goes after one frame.
                Assert.Equal(0, Chest());
            }
            finally { Plugin.EtherealArmor.Value = true; Frames(1); Plugin.ArmorSetIndex.Value = index; }
        }

        [Fact]
        public void SprintingJumpsGoHigherWhileMantled()
        {
            // Static local function: it captures nothing.
            static float SprintJump()
            {
                // One frame of sprinting, then Space joins while sprinting continues.
                Hold(1, KeyCode.W, KeyCode.LeftShift);
                Hold(1, KeyCode.W, KeyCode.LeftShift, KeyCode.Space);
                Frames(20);
                // Height after 20 frames of the jump, then two seconds to land before the next
                // jump.
                float y = P.transform.position.y;
                Seconds(2f);                                     // and down again
                return y;
            }
            // Mortal sprint jump peaks between 1.5 and 3 m; mantled, between 4 and 6 m, with jump
            // force 8.
            Assert.InRange(SprintJump(), 1.5f, 3f);
            TakeUpMantle();
            Assert.InRange(SprintJump(), 4f, 6f);
            Assert.Equal(8f, P.m_jumpForce);
        }

        [Fact]
        public void TheAllfathersWeaponsMayHurtTamedCreatures()
        {
            // The pet's health runs 1000 → 1000 → 960 across two swings.
            Power was = Plugin.Current;
            Plugin.Current = Power.Normal;
            try
            {
                var pet = Dummy(new Vector3(0f, 0f, 2f));
                pet.SetTamed(true);
                Wield("SwordIron");
                Press(KeyCode.Mouse0);
                Assert.Equal(1000f, pet.GetHealth());            // a mortal's sword spares it
                TakeUpMantle();
                Press(KeyCode.Mouse0);
                // The mantled sword does its 40 to the tamed creature.
                Assert.Equal(960f, pet.GetHealth());
            }
            finally { Plugin.Current = was; }
        }

        [Fact]
        public void WhileAWheelIsOpenTheClickNeverSwingsTheWeapon()
        {
            // The foe takes no damage while G holds the wheel open, then 40 once it has closed.
            Power was = Plugin.Current;
            Plugin.Current = Power.Normal;
            try
            {
                TakeUpMantle();
                var foe = Dummy(new Vector3(0f, 0f, 2f));
                Wield("SwordIron");
                // G alone for a frame, then G with a left click in the next.
                Hold(1, KeyCode.G);
                Hold(1, KeyCode.G, KeyCode.Mouse0);
                Assert.Equal(1000f, foe.GetHealth());
                Frames(1);                                       // letting go of G closes the wheel
                Press(KeyCode.Mouse0);
                Assert.Equal(960f, foe.GetHealth());
            }
            finally { Plugin.Current = was; }
        }

        [Fact]
        public void ABrokenWorldObjectIsClearedInsteadOfFailingTheSweep()
        {
            // m_instances is private, so Traverse reaches it.
            var instances = Field<Dictionary<ZDO, ZNetView>>(ZNetScene.instance, "m_instances");
            // A ZDO with the default id at the origin, destroyed in ZDOMan but still listed with a
            // null view.
            var zdo = new ZDO(default, Vector3.zero, 0);
            ZDOMan.instance.DestroyZDO(zdo);
            instances[zdo] = null;                               // an object that lost its view
            var log = new List<string>();
            Action<string> keep = log.Add;
            // The handler collects every logged line during the test and is removed in finally.
            ManualLogSource.Logged += keep;
            try
            {
                Frames(1);                                       // the game's sweep, RemoveObjects
                // The sweep removed the entry and logged a count of 1 instead of failing.
                Assert.False(instances.ContainsKey(zdo));
                // finally also removes the entry, in case the sweep left it behind.
                Assert.Contains(log, l => l.Contains("Cleared 1 broken world object"));
            }
            finally { ManualLogSource.Logged -= keep; instances.Remove(zdo); }
        }
    }
}
