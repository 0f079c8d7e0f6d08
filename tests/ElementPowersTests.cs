/*
 * Tests the left-click powers one at a time: each test sets Plugin.Current to a power, clicks or
 * holds Mouse0, waits, then checks the foes, the fields left behind or the ground. xUnit builds a
 * new instance for every test, so the constructor mantles P afresh each time, and Dispose sets
 * back the ascension effect and the chosen power. Boar and Greyling are the creatures each test
 * starts with. Several tests move Boar 9 m ahead, to the spot LookDown aims at, and Ahead reads
 * the ground height at that same spot.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Allfather.Tests
{
    /// <summary>
    /// The left-click powers of the elements and the earth, cast by holding the attack button
    /// (Mouse0) while mantled, with the power chosen as the G wheel chooses it (Plugin.Current).
    /// </summary>
    public class ElementPowersTests : ModTest, IDisposable
    {
        // Mantled without the awakening's strike (it would hit the foes in front), and long enough
        // after any earlier cast for the shared cooldowns to have run out.
        public ElementPowersTests()
        {
            Plugin.AscensionEffect.Value = false;
            Press(KeyCode.F9);
            Seconds(1.6f);
        }

        /// <summary>
        /// Runs after every test: it turns the ascension effect back on for other classes and
        /// restores the default Lightning power.
        /// </summary>
        public void Dispose()
        {
            Plugin.AscensionEffect.Value = true;
            Plugin.Current = Power.Lightning;
        }

        // Looks 12 degrees down, at the ground about 9 m ahead (the camera follows a frame later).
        private static void LookDown() { Input.MoveMouse(0f, -12f); Frames(2); }

        /// <summary>
        /// Counts active objects whose names start with the prefix, so spawned copies with suffixed
        /// names are counted and inactive leftovers are not.
        /// </summary>
        private static int Count(string name) => Engine.Objects.Count(g => g.activeInHierarchy && g.name.StartsWith(name));

        // The ground's height 9 m ahead, where LookDown aims.
        private static float Ahead() { ZoneSystem.instance.GetGroundHeight(new Vector3(0f, 0f, 9f), out float h); return h; }

        [Fact]
        public void FimbulwinterFreezesTheFoesAroundAndShattersThem()
        {
            // With 1000 health the boar lives through the freeze, so both stages of damage can be
            // measured.
            Boar.m_health = 1000f;
            Greyling.SetTamed(true);
            Plugin.Current = Power.Fimbulwinter;
            Press(KeyCode.Mouse0);
            Seconds(0.5f);
            // Half a second in, the boar is frozen, while the tamed Greyling and P are left out of
            // the freeze.
            Assert.True(Frozen.IsFrozen(Boar));
            Assert.Equal(925f, Boar.GetHealth());                // half the frost at once
            Assert.False(Frozen.IsFrozen(Greyling));              // tamed: spared
            Assert.Equal(60f, Greyling.GetHealth());
            Assert.False(Frozen.IsFrozen(P));                     // the caster too

            Seconds(3f);                                          // FreezeTime: it thaws and shatters
            Assert.False(Frozen.IsFrozen(Boar));
            // 300 is lost in all: 75 when the freeze lands and 225 more when it thaws and
            // shatters.
            Assert.Equal(700f, Boar.GetHealth());
        }

        [Fact]
        public void SurtrsFireballFliesAtTheFoeAimedAt()
        {
            // The boar stands 9 m ahead, the spot LookDown aims at, so the fireball's flight ends
            // on it.
            Boar.transform.position = new Vector3(0f, 0f, 9f);
            LookDown();
            Plugin.Current = Power.Fireball;
            Press(KeyCode.Mouse0);
            Seconds(0.6f);
            Assert.True(Boar.IsDead());
        }

        [Fact]
        public void BreathOfMuspelheimBurnsTheFoeBeforeYouWhileHeld()
        {
            Boar.transform.position = new Vector3(0f, 0f, 6f);
            Plugin.Current = Power.FireBreath;
            // Holding the button, as Hold(10, ...) does, keeps the breath on the boar at 6 m until
            // it dies.
            Hold(10, KeyCode.Mouse0);
            Assert.True(Boar.IsDead());
        }

        [Fact]
        public void RingOfFireBurnsEveryFoeAroundAndLeavesAFireField()
        {
            Plugin.Current = Power.RingOfFire;
            Press(KeyCode.Mouse0);
            Seconds(0.7f);                                        // the slam lands
            Assert.True(Boar.IsDead());
            Assert.True(Greyling.IsDead());
            // The slam leaves a Field owned by P with Ring set, which tells it apart from Miasma's
            // poison field.
            Assert.Contains(Object.FindObjectsOfType<Field>(), f => f.Owner == P && f.Ring);
        }

        [Fact]
        public void RainOfFireFallsOnTheGroundAimedAt()
        {
            Boar.transform.position = new Vector3(0f, 0f, 9f);
            Boar.m_health = 1000f;
            UnityEngine.Random.InitState(1);                      // the drops scatter at random
            LookDown();
            Plugin.Current = Power.FireRain;
            Press(KeyCode.Mouse0);
            Seconds(4f);
            // After 4 s no active drop remains, so all have fallen; the boar only has to have lost
            // some health, since the scatter decides how many drops hit it.
            Assert.Equal(0, Count("Allfather_firedrop"));         // every drop has come down
            Assert.True(Boar.GetHealth() < 1000f);
        }

        [Fact]
        public void IceBarrageShootsShardsAtTheFoeAimedAt()
        {
            Boar.transform.position = new Vector3(0f, 0f, 9f);
            LookDown();
            Plugin.Current = Power.IceBarrage;
            Hold(6, KeyCode.Mouse0);
            // The extra half second lets shards already in flight reach the boar.
            Seconds(0.5f);
            Assert.True(Boar.IsDead());
        }

        [Fact]
        public void EarthquakeWavesHitFoesByTheirDistance()
        {
            Boar.m_health = 1000f;                                // 8.5 m away: the 2nd and 3rd waves
            Plugin.Current = Power.Earthquake;
            Press(KeyCode.Mouse0);
            Seconds(2f);
            // 400 is lost in all, from the two waves that reach 8.5 m.
            Assert.Equal(600f, Boar.GetHealth());
        }

        [Fact]
        public void HelsMiasmaPoisonsTheGroundAimedAt()
        {
            LookDown();
            Plugin.Current = Power.Miasma;
            Press(KeyCode.Mouse0);
            // The poison field exists right after the click, before any time has passed.
            Assert.Contains(Object.FindObjectsOfType<Field>(), f => f.Owner == P && f.Poison > 0f);
            // Two ticks of 40 exceed the boar's 60, the health implied where a 40 slash leaves it
            // at 20 in the Mortal Arms test.
            Seconds(1f);
            Assert.True(Boar.IsDead());                           // 40 poison each half second
        }

        [Fact]
        public void VinesOfYggdrasilSnagTheFoesWhereAimed()
        {
            // With 1000 health the boar lives, so the 168 taken (1000 − 832) can be read.
            Boar.m_health = 1000f;
            LookDown();
            Plugin.Current = Power.Vines;
            Press(KeyCode.Mouse0);
            Seconds(0.3f);
            // A snagged foe counts as frozen, through the same Frozen check Fimbulwinter uses.
            Assert.True(Frozen.IsFrozen(Boar));
            Assert.Equal(832f, Boar.GetHealth());                 // the grab, then one squeeze
        }

        [Fact]
        public void DigAndMineDigsAndBreaksRockEvenWithDestructionOff()
        {
            // Scaling by 2 gives the default 0.5 m sphere collider a 1 m radius, so a rock centred
            // 1 m up rests on the ground 9 m ahead, where the dig aims.
            var rock = new GameObject("Rock");
            rock.transform.position = new Vector3(0f, 1f, 9f);
            rock.transform.localScale = Vector3.one * 2f;
            rock.AddComponent<SphereCollider>();
            rock.AddComponent<MineRock>();
            // Destruction is switched off to show that Dig works anyway, and the finally block
            // switches it back on.
            Plugin.BuildingDestruction.Value = false;
            try
            {
                LookDown();
                Plugin.Current = Power.Dig;
                Hold(3, KeyCode.Mouse0);
                Assert.True(rock == null);
                // The ground 9 m ahead now lies below 0, dug down from the flat ground.
                Assert.True(Ahead() < 0f);
            }
            finally
            {
                Plugin.BuildingDestruction.Value = true;
                Object.Destroy(rock);
            }
        }

        [Fact]
        public void RaiseHeapsTheAimedGroundAndFlattenLevelsItToYourFeet()
        {
            LookDown();
            Plugin.Current = Power.Raise;
            Hold(3, KeyCode.Mouse0);
            Assert.True(Ahead() > 0f);
            Seconds(0.2f);                                        // the shaping tools' beat
            Plugin.Current = Power.Flatten;
            Hold(3, KeyCode.Mouse0);
            // Flatten brings the raised spot back to the level of P's feet, 0 to three decimals.
            Assert.Equal(0f, Ahead(), 3);
        }

        [Fact]
        public void MortalArmsSwingsTheWeaponAndCastsNothing()
        {
            Boar.transform.position = new Vector3(0f, 0f, 2f);
            P.EquipItem(P.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, ""));
            // LastCast must not change during the swing, which shows that Normal casts nothing.
            float lastCast = Plugin.LastCast;
            Plugin.Current = Power.Normal;
            Press(KeyCode.Mouse0);
            Assert.Equal(20f, Boar.GetHealth());                  // the sword's 40 slash
            Assert.Equal(lastCast, Plugin.LastCast);
        }

        [Fact]
        public void EarthPowersShareOneCooldown()
        {
            LookDown();
            Plugin.Current = Power.Miasma;
            Press(KeyCode.Mouse0);
            Frames(1);
            Plugin.Current = Power.Vines;
            Press(KeyCode.Mouse0);                                // within Miasma's second: refused
            // While the shared cooldown runs, P owns no VineGrove; once a second has passed, the
            // same click makes one.
            Assert.DoesNotContain(Object.FindObjectsOfType<VineGrove>(), g => g.Owner == P);
            Seconds(1f);
            Press(KeyCode.Mouse0);
            Assert.Contains(Object.FindObjectsOfType<VineGrove>(), g => g.Owner == P);
        }
    }
}
