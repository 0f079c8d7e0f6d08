/*
 * Binds every setting at load, patches the assembly with Harmony, and then drives a god mode for
 * the local player from Unity's per-frame callbacks. Update first finds the local player and runs
 * the few systems that also work for mortals. Only while Mantle is on and the player is alive does
 * it handle the four hold-to-open wheels, the tap-or-hold second power key, double-tap flight,
 * resource refills, regeneration and casting of the current power. SetMantle and ResetState own
 * the shared static state that other classes read, including the base run speed and body scale
 * that SetMantle captures before ApplyLive rescales them. LateUpdate poses the body after
 * animation, and OnGUI draws the HUDs, the wheel and the settings menu.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony id used in Awake, so it scopes every patch this plugin
        /// applies.
        /// </summary>
        public const string Guid = "com.norlevan.allfather";
        public const string Name = "Allfather";
        public const string Version = "2.9.2";

        /// <summary>
        /// Set in Awake; static so patches and helper classes can reach the running plugin.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// The master switch for god mode. Update skips everything after the cleanup and steed
        /// steps while this is false.
        /// </summary>
        public static bool Mantle;
        /// <summary>
        /// True while the player flies. Update and SetMantle call Flight.Stop whenever the mantle
        /// drops or the player dies, so flight never outlives the mantle.
        /// </summary>
        public static bool Flying;
        /// <summary>
        /// Which wheel is showing. None means closed, and the WheelOpen property reads this value.
        /// </summary>
        public static WheelKind OpenWheel = WheelKind.None;
        /// <summary>
        /// The power the attack button fires. Select sets it from the left wheel, and it becomes
        /// Power.Normal when a weapon is summoned, which stops Update from calling Powers.Tick.
        /// </summary>
        public static Power Current = Power.Lightning;
        /// <summary>
        /// The power cast by a quick tap of SecondKey. Only a selection from the Right wheel
        /// changes it.
        /// </summary>
        public static Power CurrentRight = Power.Bifrost;
        /// <summary>
        /// Index of the highlighted wheel slot, or -1 for none. Select only runs when it lies
        /// inside the current page's item count.
        /// </summary>
        public static int WheelHover = -1;

        /// <summary>
        /// Counts down to the next regeneration tick. It starts at zero, so the first heal check
        /// runs on the first god frame.
        /// </summary>
        private float _healTimer;
        /// <summary>
        /// Time of the most recent cast. It starts far in the past so nothing counts as a recent
        /// cast before the first one.
        /// </summary>
        public static float LastCast = -10f;

        // --- shared settings below ---
        public static ConfigEntry<KeyCode> ToggleKey, WheelKey, ArmoryKey, WeatherKey,
            SecondKey, ShapeKey;
        public static ConfigEntry<string> LokiCreatures;
        public static ConfigEntry<bool> CompanionRavenOn;
        public static ConfigEntry<bool> MeteorBreaksBuildings;
        /// <summary>
        /// Used as the default for both the Judgement final strike and the power-attack blast
        /// damage, so those two defaults share one value.
        /// </summary>
        public const float ShapeMineDamage = 1500f;
        public static ConfigEntry<float> ChargedJumpSpeed, CarryWeight, FenrirSeatHeight, FenrirSeatForward, ShapeRadius, ShapeStrength;
        public static ConfigEntry<int> InventoryRows;
        public static ConfigEntry<float> SprintJump;
        public static ConfigEntry<float> RavenSize, FireDamage, BreathRange, FireRingRadius, IceDamage, QuakeRadius, QuakeDamage;
        public static ConfigEntry<float> PoisonDamage, VineDamage;
        /// <summary>
        /// Page of the open wheel. OpenWheelOf resets it to 0, and the scroll wheel steps it around
        /// in a circle.
        /// </summary>
        public static int WheelPage = 0;
        public static ConfigEntry<float> AttackSpeed, FrostFreezeTime, RavenSwarmDuration, RavenSwarmDamage, RavenSwarmCooldown;
        /// <summary>
        /// Counts down to the next status-effect sweep, which runs every half second.
        /// </summary>
        private static float _seTimer;
        public static ConfigEntry<float> GodArmor, GodRegen;
        /// <summary>
        /// Mortal Guise flag, set by SetDisguise. While it is true, ApplyLive keeps the base run
        /// speed and leaves the body scale alone.
        /// </summary>
        public static bool Disguised;
        public static ConfigEntry<int> RavenSwarmCount;
        public static ConfigEntry<string> FenrirPrefab;
        public static ConfigEntry<float> FenrirScale, FenrirSpeed, FenrirRunSpeed, FenrirJump;
        public static ConfigEntry<float> OdinCooldown, OdinRange, OdinDamage, OdinBlessing, OdinScale;
        /// <summary>
        /// Time the second-power key went down, or -1 when no press is being tracked. The release
        /// check later uses it to tell a tap from a hold.
        /// </summary>
        static float _rmbDown = -1f;
        /// <summary>
        /// Time of the last Space tap. It starts at -10 so the very first tap can never pass as the
        /// second half of a double tap.
        /// </summary>
        static float _lastJumpTap = -10f;
        /// <summary>
        /// The local player seen last frame. A change here means a different character object, and
        /// Update resets the god state.
        /// </summary>
        static Player _owner;
        public static ConfigEntry<float> GodScale, SprintMultiplier, ElementalResist;
        public static ConfigEntry<float> DoubleTapWindow, WheelSensitivity, UiScale;
        public static ConfigEntry<float> DamageTakenMultiplier;
        public static ConfigEntry<bool> InfiniteStamina, DamageBuildings, ShowHud;
        public static ConfigEntry<float> FlySpeed, FlyFastSpeed, FlyAccel;
        public static ConfigEntry<float> LightningDamage, LightningInterval, LightningChainRange;
        public static ConfigEntry<int> LightningChains;
        public static ConfigEntry<float> MjolnirDamage, MjolnirSpeed, MjolnirRange, MjolnirCooldown, MjolnirScale, MjolnirObjectDamage, MjolnirSmiteRadius, MjolnirChargeTime, MjolnirCrater;
        public static ConfigEntry<int> MjolnirBounces;
        public static ConfigEntry<string> MjolnirPrefab;
        public static ConfigEntry<float> GungnirPierce, GungnirLightning, GungnirSpeed, GungnirRange, GungnirCooldown, GungnirScale;
        public static ConfigEntry<bool> GungnirReturns, GungnirFlipModel;
        public static ConfigEntry<string> GungnirPrefab;
        public static ConfigEntry<float> StormDamage, StormRadius, StormCooldown;
        public static ConfigEntry<int> StormStrikes;
        public static ConfigEntry<float> FrostDamage, FrostRadius, FrostPush, FrostCooldown;
        public static ConfigEntry<string> WolfPrefab, EinherjarPrefab;
        public static ConfigEntry<int> WolfCount, WolfLevel, EinherjarCount, EinherjarLevel, MaxSummons;
        public static ConfigEntry<float> SummonLifetime, SummonCooldown;
        public static ConfigEntry<float> BifrostRange, BifrostCooldown;
        public static ConfigEntry<float> RavenRadius, RavenCooldown;
        public static ConfigEntry<float> ThunderbloodDamage, ThunderbloodCooldown;
        public static ConfigEntry<float> ThunderstepDamage;
        public static ConfigEntry<bool> EtherealArmor;
        public static ConfigEntry<bool> AscensionEffect;
        public static ConfigEntry<float> MeteorDamage, MeteorRadius, CraterRadius, CraterDepth, MeteorCooldown, MeteorScale;
        public static ConfigEntry<float> DivineDamageMultiplier, GodHealth, GungnirObjectDamage;
        public static ConfigEntry<float> RightClickHoldTime;
        public static ConfigEntry<string> ArmorHelmet, ArmorChest, ArmorLegs, ArmorCape, ArmorSetsOff;
        public static ConfigEntry<bool> BlinkOn, Wisdom, TrialRewards, ValhallaWolves, CivilianClothes, RotateArmor,
            PowerBlastBuildings, FreeBuild, InfiniteEitr, NoFallDamage, GlowingEyes, SonicBoom, LightEffects, PowerBlastOn,
            BuildingDestruction, TakeoffBlast, LandingBlast, FlightAura;
        public static ConfigEntry<HealthMode> Health;
        public static ConfigEntry<FlightElement> FlightFx;
        public static ConfigEntry<KeyCode> MenuKey;
        public static ConfigEntry<KeyCode> MapTeleportKey;
        public static ConfigEntry<float> DraupnirAmount, LandingHold, ChallengeTime, BlinkDistance;
        public static ConfigEntry<float> RavenScoutRange, RavenScoutTime, ValknutBlastRange;
        public static ConfigEntry<float> BeastDamage, PowerDamage;
        public static ConfigEntry<float> TrialToughness, TrialStrength, TrialArena;
        public static ConfigEntry<int> TrialWaves, TrialSpirits;
        public static ConfigEntry<float> PowerBlastRadius, PowerBlastDamage, PowerBlastCrater;
        public static ConfigEntry<int> ArmorSetIndex;
        static readonly string[] Sayings = {
            "Herds perish and kin perish; only the name of a worthy deed never dies.",
            "I hung nine nights on the windswept tree, and the runes became mine.",
            "Better to carry wisdom on the road than a sack of gold.",
            "The coward dreams he will live forever if he shuns the fight.",
            "No one is so wise that they need no counsel.",
            "The wise guest speaks little and listens much.",
            "Rise early, if you would take another's land or life.",
            "Huginn flies each dawn over the world; I fear he may not return. I fear more for Muninn.",
            "An eye I gave at Mimir's well, and saw all the more for it.",
            "Praise the day at evening, the blade once it is tested, the ice once it is crossed."
        };

        // elemental status effects the resistance keeps off you
        static readonly int[] Elemental = {
            "Cold".GetStableHashCode(), "Freezing".GetStableHashCode(),
            "Burning".GetStableHashCode(), "Poison".GetStableHashCode(), "Frost".GetStableHashCode()
        };


        /// <summary>
        /// True whenever any wheel is showing. Update uses it to stop key presses, jump taps and
        /// attacks from reaching the game while the player is picking.
        /// </summary>
        public static bool WheelOpen { get { return OpenWheel != WheelKind.None; } }
        /// <summary>
        /// True in Mortal Guise or in a shapeshifted form.
        /// </summary>
        public static bool InForm { get { return Disguised || Shapeshift.Active; } }
        /// <summary>
        /// Run speed from before the mantle was taken up, or -1 when none has been captured.
        /// SetMantle records it once so that taking the mantle again never multiplies an already
        /// boosted speed.
        /// </summary>
        static float _baseRun = -1f;
        /// <summary>
        /// Body scale from before the mantle. Every god or disguise scale is computed from it,
        /// never from the current scale, so repeated scaling does not compound.
        /// </summary>
        static Vector3 _baseVisScale = Vector3.one;

        /// <summary>
        /// Clears every god-mode flag and ends the helper systems when the local player object
        /// changes. It runs without a player, so calls that take a player get null.
        /// </summary>
        static void ResetState()
        {
            Mantle = false;
            Flying = false;
            OpenWheel = WheelKind.None;
            Disguised = false;
            _baseRun = -1f;
            // Each helper teardown sits in its own try/catch so that one failure cannot stop the
            // rest of the reset.
            try { Shapeshift.End(null, false); } catch { }
            Hide.Invisible = false;
            AllKnowing.Reset(null);
            try { CompanionRaven.Remove(); } catch { }
            try { Elements.StopBreath(); } catch { }
            // Clears the steed fields directly instead of dismissing the steed.
            Steed.Current = null;
            Steed.Mounted = false;
            Weather.OdinStorm = false;
            // With no forced weather and no storm or temperature override left, the weather goes
            // back to whatever the weather system picks.
            Weather.Forced = string.Empty;
            Weather.TempOverride = false;
            try { Trial.Reset(); } catch { }
            try { Scout.Clear(); } catch { }
            ChallengeOdin.Reset();
        }

        /// <summary>
        /// Turns Mortal Guise on or off. When it turns on, it may pick a random civilian outfit. It
        /// then sets the body scale from the stored base: the plain base while disguised, and base
        /// times GodScale otherwise. For example, a base of 1 and a GodScale of 1.25 gives 1.25
        /// when the guise ends.
        /// </summary>
        public static void SetDisguise(Player p, bool on)
        {
            Disguised = on;
            // A new civilian set is drawn each time the guise turns on, and only when the setting
            // allows it. Turning the guise off draws nothing.
            if (on && CivilianClothes.Value)
            {
                var z = ArmorSets.NewCivilian();
                p.Message(MessageHud.MessageType.TopLeft, "You walk among mortals, dressed in " + z.Name);
            }
            var v = p.GetVisual();
            if (v != null) v.transform.localScale = _baseVisScale * (on ? 1f : GodScale.Value);
            // Refreshes the armor look so it matches the new disguise state.
            Ascension.Refresh(p);
        }


        /// <summary>
        /// Binds every configuration entry, clears orphaned entries from the file, and applies all
        /// Harmony patches in this assembly. Config.Bind returns the value already stored in the
        /// file for a key, so the defaults below only apply to keys that are new.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            ToggleKey = Config.Bind("Keys", "ToggleMantle", KeyCode.F9, "Become (or stop being) the Allfather.");
            WheelKey = Config.Bind("Keys", "PowerWheel", KeyCode.G, "Hold to open the power wheel, move the mouse to pick, release to choose.");
            ShapeKey = Config.Bind("Keys", "ShapeshiftWheel", KeyCode.K, "Hold for the shapeshift wheel.");
            LokiCreatures = Config.Bind("Loki", "Creatures", "Boar,Deer,Hen,Neck,Greyling,Troll,Wolf,Lox,Fenring,Abomination,Tick,Bat,Serpent,Seeker,Asksvin,Draugr,Skeleton,Goblin",
                "What Loki's Trick can turn creatures into (prefab names, comma separated).");
            CompanionRavenOn = Config.Bind("Passive", "CompanionRaven", true, "Huginn follows you while you are the Allfather.");
            MeteorBreaksBuildings = Config.Bind("Meteor", "BreaksBuildings", true, "The meteor smashes buildings in its blast.");
            FenrirSeatHeight = Config.Bind("Fenrir", "SeatHeight", 0f, "Move your seat on Fenrir up (+) or down (-), in his size units.");
            FenrirSeatForward = Config.Bind("Fenrir", "SeatForward", 0f, "Move your seat on Fenrir forward (+) or back (-).");
            ShapeRadius = Config.Bind("Earthshaping", "Radius", 3f, "Size of the dig / raise / flatten brush (m).");
            ShapeStrength = Config.Bind("Earthshaping", "Strength", 0.5f, "How much the ground moves per tick while you hold the button (m).");
            ChargedJumpSpeed = Config.Bind("Passive", "ChargedJumpSpeed", 70f, "How fast a fully charged jump launches you (m/s). Stand still and hold Space.");
            CarryWeight = Config.Bind("Passive", "CarryWeight", 1200f, "Carry weight while you are the Allfather.");
            // SetMantle clamps this value to 4 through 9 and only ever grows the inventory, never
            // shrinks it.
            InventoryRows = Config.Bind("Passive", "InventoryRows", 8, "Inventory rows (the game allows up to 9). Grows when you become the Allfather and stays that way, so nothing is ever dropped.");
            FireDamage = Config.Bind("Elements", "FireDamage", 300f, "Surtr's Fireball damage (other fire powers scale from it).");
            BreathRange = Config.Bind("Elements", "BreathRange", 14f, "Breath of Muspelheim range (m).");
            FireRingRadius = Config.Bind("Elements", "RingOfFireRadius", 12f, "Ring of Fire radius (m).");
            IceDamage = Config.Bind("Elements", "IceDamage", 70f, "Ice Barrage damage per shard.");
            QuakeRadius = Config.Bind("Elements", "EarthquakeRadius", 22f, "Earthquake radius (m).");
            QuakeDamage = Config.Bind("Elements", "EarthquakeDamage", 600f, "Earthquake total damage.");
            PoisonDamage = Config.Bind("Elements", "PoisonDamage", 40f, "Hel's Miasma poison per half second.");
            VineDamage = Config.Bind("Elements", "VineDamage", 120f, "Vines of Yggdrasil damage when the roots grab (they keep squeezing after).");
            RavenSize = Config.Bind("Passive", "RavenSize", 0.6f, "Size of Huginn, the raven that follows you.");
            SprintJump = Config.Bind("Passive", "SprintJumpMultiplier", 2.0f, "Jump power while sprinting (2 = about 4x as high).");
            ArmoryKey = Config.Bind("Keys", "ArmoryWheel", KeyCode.H, "Hold for the Divine Armory wheel (weapons).");
            WeatherKey = Config.Bind("Keys", "WeatherWheel", KeyCode.J, "Hold for the weather wheel.");
            AttackSpeed = Config.Bind("Armory", "AttackSpeed", 2.5f, "How much faster you swing every weapon while you are the Allfather (1 = normal).");
            FrostFreezeTime = Config.Bind("Fimbulwinter", "FreezeTime", 3f, "Seconds enemies stay frozen before they shatter.");
            RavenSwarmCount = Config.Bind("RavenSwarm", "Ravens", 14, "Ravens in the flock.");
            RavenSwarmDuration = Config.Bind("RavenSwarm", "Duration", 8f, "Seconds the flock attacks.");
            RavenSwarmDamage = Config.Bind("RavenSwarm", "Damage", 35f, "Damage per peck.");
            RavenSwarmCooldown = Config.Bind("RavenSwarm", "Cooldown", 2f, "Seconds between flocks.");
            FenrirPrefab = Config.Bind("Fenrir", "Creature", "Wolf", "Creature Fenrir is made from.");
            FenrirScale = Config.Bind("Fenrir", "Scale", 2.4f, "How big Fenrir is.");
            FenrirSpeed = Config.Bind("Fenrir", "Speed", 9f, "Riding speed (m/s).");
            FenrirRunSpeed = Config.Bind("Fenrir", "SprintSpeed", 24f, "Riding speed while holding Shift (m/s).");
            FenrirJump = Config.Bind("Fenrir", "Leap", 13f, "How high Fenrir leaps.");
            // The Judgement is bound by its section; the key that triggers it is handled outside
            // this class.
            OdinCooldown = Config.Bind("Judgement", "Cooldown", 60f, "Seconds between calls to Odin (your forsaken power key, F).");
            OdinRange = Config.Bind("Judgement", "Range", 70f, "How far Odin's judgement reaches (m).");
            OdinDamage = Config.Bind("Judgement", "FinalStrikeDamage", ShapeMineDamage, "Damage of the final strike.");
            OdinBlessing = Config.Bind("Judgement", "BlessingSeconds", 60f, "How long Odin's blessing (double damage) lasts.");
            OdinScale = Config.Bind("Judgement", "OdinSize", 3f, "How tall Odin appears.");
            GodScale = Config.Bind("Passive", "BodyScale", 1.25f, "How big you are while you are the Allfather.");
            SprintMultiplier = Config.Bind("Passive", "SprintMultiplier", 2.0f, "Sprint speed multiplier while you are the Allfather.");
            ElementalResist = Config.Bind("Passive", "FireColdPoisonResist", 0.9f, "Fire, cold and poison resistance (0.9 = take 10%). Also stops freezing, burning and poisoned.");
            GodArmor = Config.Bind("Passive", "BonusArmor", 150f, "Extra armor while you are the Allfather.");
            // Used in Update as a percent per second, applied in quarter-second steps.
            GodRegen = Config.Bind("Passive", "HealthRegen", 4f, "Percent of max health regained per second.");
            // Update compares the gap between two Space presses against this window, and the gap
            // must be strictly shorter to toggle flight.
            DoubleTapWindow = Config.Bind("Keys", "DoubleTapWindow", 0.30f, "Seconds between two Space taps to start or stop flying.");
            WheelSensitivity = Config.Bind("Wheel", "MouseSensitivity", 4.0f, "How fast the mouse moves the wheel cursor.");
            UiScale = Config.Bind("Wheel", "Scale", 1.0f, "Size of the power wheel.");
            ShowHud = Config.Bind("Wheel", "ShowHud", true, "Show the current power at the bottom of the screen.");
            // This entry is only bound here; the code that applies it is not in this class.
            DamageTakenMultiplier = Config.Bind("Passive", "DamageTakenMultiplier", 0.3f, "Damage you take while you are the Allfather. 0 = immune, 1 = normal.");
            InfiniteStamina = Config.Bind("Passive", "InfiniteStamina", true, "Stamina never runs out.");
            BuildingDestruction = Config.Bind("Destruction", "AllfatherBreaksBuildings", true, "Master switch. Off = nothing the Allfather does (powers, blasts, meteors, landings, divine weapons) can damage or destroy a building. Mortal Guise swings still count as normal.");
            DamageBuildings = Config.Bind("Passive", "ExplosionsBreakBuildings", true, "Explosive powers (storm strikes, fireballs, earthquakes, Mjolnir's slam, Gungnir's impact, hard landings, the Judgement) break buildings. Trees and rocks always break.");
            FlySpeed = Config.Bind("Flight", "Speed", 30f, "Normal flying speed (m/s).");
            FlyFastSpeed = Config.Bind("Flight", "FastSpeed", 95f, "Flying speed while holding Run/Shift (m/s).");
            FlyAccel = Config.Bind("Flight", "Acceleration", 5f, "How quickly you reach full speed. Higher is snappier.");
            LightningDamage = Config.Bind("Lightning", "Damage", 70f, "Lightning damage per bolt, per target.");
            LightningInterval = Config.Bind("Lightning", "Interval", 0.08f, "Seconds between bolts while holding left click.");
            LightningChains = Config.Bind("Lightning", "Chains", 5, "How many extra enemies each bolt jumps to.");
            LightningChainRange = Config.Bind("Lightning", "ChainRange", 14f, "How far a bolt can jump between enemies (m).");
            GungnirPierce = Config.Bind("Gungnir", "PierceDamage", 350f, "Pierce damage.");
            GungnirLightning = Config.Bind("Gungnir", "LightningDamage", 150f, "Lightning damage on top of pierce.");
            GungnirSpeed = Config.Bind("Gungnir", "Speed", 130f, "Flight speed (m/s).");
            GungnirRange = Config.Bind("Gungnir", "Range", 150f, "Max distance (m).");
            GungnirCooldown = Config.Bind("Gungnir", "Cooldown", 0.15f, "Seconds between throws.");
            GungnirScale = Config.Bind("Gungnir", "Scale", 1.4f, "Size of the spectral spear.");
            MjolnirDamage = Config.Bind("Mjolnir", "Damage", 350f, "Blunt damage of each hammer blow (it adds half as much lightning). The charged slam hits up to 3x harder.");
            MjolnirSpeed = Config.Bind("Mjolnir", "Speed", 55f, "How fast the hammer flies (m/s).");
            MjolnirRange = Config.Bind("Mjolnir", "Range", 80f, "How far you can throw it (m).");
            MjolnirCooldown = Config.Bind("Mjolnir", "Cooldown", 0.35f, "Seconds between throws.");
            MjolnirBounces = Config.Bind("Mjolnir", "Ricochets", 4, "How many more enemies a thrown hammer bounces to before it comes back.");
            MjolnirScale = Config.Bind("Mjolnir", "Scale", 1.3f, "Size of the hammer.");
            MjolnirObjectDamage = Config.Bind("Mjolnir", "ObjectDamage", 1000f, "Damage to trees, rocks and objects it hits.");
            MjolnirSmiteRadius = Config.Bind("Mjolnir", "SlamRadius", 14f, "Radius of the fully charged slam (m).");
            MjolnirChargeTime = Config.Bind("Mjolnir", "ChargeTime", 1.5f, "Seconds of holding for a full charge.");
            MjolnirCrater = Config.Bind("Mjolnir", "SlamCrater", 5f, "Crater radius a fully charged slam leaves (m). 0 = none.");
            MjolnirPrefab = Config.Bind("Mjolnir", "Model", "SledgeIron", "Which hammer the model is copied from (an item name, e.g. SledgeIron, SledgeDemolisher, SledgeStagbreaker).");
            GungnirReturns = Config.Bind("Gungnir", "ReturnsToHand", true, "The spear flies back to you after it strikes, hitting anything on the way.");
            GungnirFlipModel = Config.Bind("Gungnir", "FlipModel", false, "Turn this on if the spear flies butt-first.");
            GungnirPrefab = Config.Bind("Gungnir", "SpearPrefab", "", "Item to copy the model from. Empty = the Deep North Nord spear.");
            StormStrikes = Config.Bind("Storm", "Strikes", 8, "Lightning strikes per cast.");
            StormDamage = Config.Bind("Storm", "Damage", 300f, "Lightning damage per strike.");
            StormRadius = Config.Bind("Storm", "Radius", 8f, "How spread out the strikes are (m).");
            StormCooldown = Config.Bind("Storm", "Cooldown", 0.6f, "Seconds between storms.");
            FrostDamage = Config.Bind("Fimbulwinter", "Damage", 150f, "Frost damage.");
            FrostRadius = Config.Bind("Fimbulwinter", "Radius", 16f, "Radius (m).");
            FrostPush = Config.Bind("Fimbulwinter", "Knockback", 150f, "How hard enemies get thrown back.");
            FrostCooldown = Config.Bind("Fimbulwinter", "Cooldown", 1f, "Seconds between casts.");
            WolfPrefab = Config.Bind("Summons", "WolfPrefab", "Wolf", "Creature for Geri & Freki.");
            WolfCount = Config.Bind("Summons", "WolfCount", 2, "Wolves per summon.");
            WolfLevel = Config.Bind("Summons", "WolfLevel", 3, "Star level + 1 (3 = two stars).");
            EinherjarPrefab = Config.Bind("Summons", "EinherjarPrefab", "FallenWarrior", "Creature for the Einherjar (Valhalla spirits). Falls back to Draugr_Elite.");
            EinherjarCount = Config.Bind("Summons", "EinherjarCount", 2, "Warriors per summon.");
            EinherjarLevel = Config.Bind("Summons", "EinherjarLevel", 3, "Star level + 1.");
            // The limit is bound here but enforced elsewhere.
            MaxSummons = Config.Bind("Summons", "MaxSummons", 10, "Most summons at once. The oldest leave when you go over.");
            SummonLifetime = Config.Bind("Summons", "Lifetime", 180f, "Seconds before a summon returns to Valhalla.");
            SummonCooldown = Config.Bind("Summons", "Cooldown", 1f, "Seconds between summons.");
            BifrostRange = Config.Bind("Thunderstep", "Range", 90f, "Max teleport distance (m).");
            BifrostCooldown = Config.Bind("Thunderstep", "Cooldown", 0.25f, "Seconds between jumps.");
            ThunderstepDamage = Config.Bind("Thunderstep", "Damage", 200f, "Lightning damage where you land.");
            RavenRadius = Config.Bind("Ravens", "RevealRadius", 600f, "Map radius the ravens reveal (m).");
            RavenCooldown = Config.Bind("Ravens", "Cooldown", 3f, "Seconds between flights.");
            ThunderbloodDamage = Config.Bind("Thunderblood", "Damage", 220f, "Damage of each red lightning bolt (from the Thunderblood staff).");
            ThunderbloodCooldown = Config.Bind("Thunderblood", "Cooldown", 0.15f, "Seconds between bolts while holding left click.");
            SecondKey = Config.Bind("Keys", "SecondPowerKey", KeyCode.B, "Tap to cast your second power, hold to open its wheel. Right click blocks and middle mouse power-attacks as normal.");
            // Update uses this as the dividing line: a release at or before this time counts as a
            // tap, and holding past it opens the Right wheel.
            RightClickHoldTime = Config.Bind("Keys", "SecondPowerHoldTime", 0.25f, "Hold the second-power key this long to open its wheel. A quick tap casts.");
            GodHealth = Config.Bind("Passive", "GodHealthAndStamina", 300f, "Your max health and stamina while you are the Allfather.");
            AscensionEffect = Config.Bind("Passive", "AscensionEffect", true, "Play the ascension (lightning, particles) when you become the Allfather.");
            EtherealArmor = Config.Bind("Passive", "EtherealArmor", true, "Wear Odin's ethereal armor while you are the Allfather (looks only; your real gear is untouched).");
            TakeoffBlast = Config.Bind("Flight", "TakeoffThunderclap", true, "Taking off (double-tap Space or a charged jump) strikes the ground with a blast of lightning that knocks enemies back. Off = a quiet take-off.");
            LandingBlast = Config.Bind("Flight", "LandingImpact", true, "Diving into the ground lands with a shockwave, flash and crater. Off = you just kneel and land.");
            FlightAura = Config.Bind("Flight", "AuraAndContrails", true, "The glowing aura, crackle and contrails around you while flying.");
            SonicBoom = Config.Bind("Flight", "SonicBoomAtTopSpeed", true, "A sonic boom (flash, thunderclap, shockwave) once each time you reach full flying speed.");
            LightEffects = Config.Bind("Performance", "LightEffects", false, "Fewer particles, flashes and spawned effects, for weaker PCs or busy places.");
            MapTeleportKey = Config.Bind("Keys", "MapTeleportHold", KeyCode.LeftAlt, "With the big map open, hold this and click anywhere to teleport there (as the Allfather).");
            // Update checks this key before the busy test, so the menu can close even though an
            // open menu makes UiBlocking return true.
            MenuKey = Config.Bind("Keys", "SettingsMenu", KeyCode.F10, "Open the Allfather settings menu in game.");
            Health = Config.Bind("Survival", "HealthMode", HealthMode.Mortal, "Mortal = you take damage and can be slain. CannotDie = you take damage but never drop below 1 health. Invulnerable = nothing hurts you.");
            InfiniteEitr = Config.Bind("Survival", "InfiniteEitr", true, "Eitr never runs out while you are the Allfather.");
            NoFallDamage = Config.Bind("Survival", "NoFallDamage", true, "No fall damage while you are the Allfather.");
            PowerDamage = Config.Bind("Combat", "PowerDamageMultiplier", 1f, "Multiplies the damage of every power.");
            GlowingEyes = Config.Bind("Passive", "GlowingEyes", true, "Your eyes burn white while you are the Allfather.");
            PowerBlastOn = Config.Bind("PowerAttack", "BlastOn", true, "Power attacks (middle mouse) as the Allfather end in a huge blast. Off = normal power attacks.");
            PowerBlastRadius = Config.Bind("PowerAttack", "BlastRadius", 22f, "Power attacks (middle mouse) as the Allfather end in a huge blast this wide (m). 0 = normal power attacks.");
            PowerBlastDamage = Config.Bind("PowerAttack", "BlastDamage", ShapeMineDamage, "Damage of the blast at its centre (it adds half as much fire and lightning).");
            PowerBlastBuildings = Config.Bind("PowerAttack", "BlastDestroysBuildings", true, "The blast tears buildings apart (careful near your base).");
            PowerBlastCrater = Config.Bind("PowerAttack", "BlastCrater", 0f, "Crater the blast leaves (m). 0 = none (craters are permanent).");
            CivilianClothes = Config.Bind("Passive", "MortalGuiseClothes", true, "Mortal Guise dresses you in a random set of ordinary clothes (tunics, dresses, rags, leathers, hats) each time. Off = your own gear.");
            RavenScoutRange = Config.Bind("Ravens", "ScoutRange", 150f, "Huginn & Muninn count and mark every enemy and viking within this distance (m). Creatures exist only in the loaded area around you, about 150 m.");
            RavenScoutTime = Config.Bind("Ravens", "MarkSeconds", 45f, "How long the ravens' marks (light pillars, screen markers, map pins) last.");
            ValknutBlastRange = Config.Bind("Judgement", "ValknutBlastRange", 60f, "Valknut Blast strikes down every enemy within this distance (m).");
            BeastDamage = Config.Bind("Shapes", "BeastDamageMultiplier", 1f, "1 = a beast hits exactly as hard as the real creature. Raise it to hit harder.");
            FlightFx = Config.Bind("Flight", "Element", FlightElement.Lightning, "What your flight is wreathed in, and what bursts out when you take off and land: Lightning, Fire, Frost, Nature or Shadow.");
            DraupnirAmount = Config.Bind("Draupnir", "Amount", 1f, "How much treasure Draupnir drips each time (1 = a handful of rubies, amber pearls, amber and a necklace or two).");
            LandingHold = Config.Bind("Flight", "LandingPoseSeconds", 2.2f, "How long you stay down on one knee after a superhero landing (moving gets you up early).");
            ChallengeTime = Config.Bind("Secrets", "HumbledSeconds", 60f, "How long Odin keeps your power after you foolishly challenge him.");
            BlinkOn = Config.Bind("Movement", "Blink", true, "As the Allfather, dodging is a blink: you vanish and reappear a few strides away, untouchable in between.");
            BlinkDistance = Config.Bind("Movement", "BlinkDistance", 9f, "How far a blink takes you (m).");
            Wisdom = Config.Bind("Passive", "OdinsWisdom", true, "A word of the Allfather's wisdom when you take up the mantle.");
            TrialWaves = Config.Bind("TrialOfOdin", "Waves", 5, "How many waves of Valhalla's spirits (the last one brings Valhalla's Champion).");
            TrialSpirits = Config.Bind("TrialOfOdin", "SpiritsInFirstWave", 3, "Spirits in the first wave; each wave brings one more.");
            TrialToughness = Config.Bind("TrialOfOdin", "Toughness", 6f, "Spirit health multiplier (the Champion has 6x this). They need to stand up to a god.");
            TrialStrength = Config.Bind("TrialOfOdin", "Strength", 2.5f, "How much harder the spirits hit than normal.");
            TrialArena = Config.Bind("TrialOfOdin", "ArenaRadius", 25f, "Size of the arena (m). Run more than 3x this far away and the trial ends.");
            TrialRewards = Config.Bind("TrialOfOdin", "Rewards", true, "Win and Odin leaves you treasure (coins, amber pearls, rubies and more) and his blessing.");
            ValhallaWolves = Config.Bind("Summons", "ValhallaWolves", true, "Geri & Freki come as wolves of Valhalla, with the same ghostly look as the Einherjar. Off = ordinary wolves.");
            FreeBuild = Config.Bind("Building", "FreeBuildAndCraft", true, "While you are the Allfather, building and crafting cost nothing. (Every recipe and building piece is always known, and crafting needs no workbench, while you are the Allfather.)");
            RotateArmor = Config.Bind("Passive", "RotateArmorSets", true, "Step out in a new armor set every time you become the Allfather (10 sets). Set false to always wear the ArmorHelmet/Chest/Legs/Cape below.");
            ArmorSetsOff = Config.Bind("Passive", "ArmorSetsOff", "", "Armor sets you never want to wear (their numbers, comma separated). Easiest to set in the F10 menu, Look tab.");
            ArmorSetIndex = Config.Bind("Passive", "ArmorSetIndex", 0, "Which armor set you wore last (moves on by itself each transformation).");
            ArmorHelmet = Config.Bind("Passive", "ArmorHelmet", "", "Helmet look when RotateArmorSets is off. Empty = keep your own helmet (e.g. HelmetFlametal, HelmetPadded).");
            ArmorChest = Config.Bind("Passive", "ArmorChest", "ArmorDeepNorthHeavyChest", "Chest look when RotateArmorSets is off.");
            ArmorLegs = Config.Bind("Passive", "ArmorLegs", "ArmorDeepNorthHeavylegs", "Legs look when RotateArmorSets is off.");
            ArmorCape = Config.Bind("Passive", "ArmorCape", "CapeOdin", "Cape look when RotateArmorSets is off.");
            GungnirObjectDamage = Config.Bind("Gungnir", "ObjectDamage", 1000f, "Damage to trees, rocks and other objects the spear passes through.");
            MeteorDamage = Config.Bind("Meteor", "Damage", 900f, "Damage at the impact.");
            MeteorRadius = Config.Bind("Meteor", "Radius", 16f, "Blast radius (m).");
            CraterRadius = Config.Bind("Meteor", "CraterRadius", 20f, "Crater radius (m). 0 = no crater.");
            // Bound here; the crater code that reads this value is elsewhere.
            CraterDepth = Config.Bind("Meteor", "CraterDepth", 8f, "Crater depth (m). The game caps terrain changes at 8 m.");
            MeteorCooldown = Config.Bind("Meteor", "Cooldown", 1.5f, "Seconds between meteors.");
            MeteorScale = Config.Bind("Meteor", "Scale", 3f, "Size of the meteor.");
            DivineDamageMultiplier = Config.Bind("Armory", "DamageMultiplier", 3f, "Damage multiplier for summoned divine weapons.");

            try
            {
                // Reads the config file's orphaned entries through reflection. These are stored
                // keys that no longer match any Bind call. Clearing them and saving drops stale
                // keys from the file. Any failure, such as the property not being found, is
                // swallowed so that loading goes on.
                var orph = Traverse.Create(Config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orph != null && orph.Count > 0) { orph.Clear(); Config.Save(); }
            }
            catch { }

            // Patches every Harmony-annotated class in this assembly under the plugin's GUID.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(Name + " " + Version + " loaded. Press " + ToggleKey.Value + " in game to become the Allfather.");
        }

        /// <summary>
        /// Reports whether a game or plugin window has keyboard or mouse focus. While it does,
        /// Update ignores mantle, wheel, jump and attack input. An exception from any check falls
        /// through to false, so input stays live.
        /// </summary>
        public static bool UiBlocking()
        {
            try
            {
                if (ConfigMenu.Open) return true;
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                // Covers the console, the pause menu, the inventory, text entry, the big map, the
                // trader, the build piece picker and the radial menu.
                if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                    || TextInput.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                    || Hud.IsPieceSelectionVisible() || Hud.InRadial()) return true;
            }
            catch { }
            return false;
        }

        static bool _lastArmor = true;
        static bool _lastRotate = true;

        /// <summary>
        /// Runs every frame. It detects a change of player, handles the settings menu, map teleport
        /// and scouting, the mantle toggle and the two-second cleanup. After that it stops unless
        /// the player holds the mantle and is alive. The rest runs in a fixed order: wheel opening,
        /// second-key tap or hold, wheel navigation and selection, charged jump, double-tap flight,
        /// resource refills, regeneration, status sweeps, the helper ticks, and last the firing of
        /// the current power.
        /// </summary>
        void Update()
        {
            Player p = Player.m_localPlayer;
            // A new or vanished player object means logout, death or a character switch. State is
            // reset only if something god-related is still active.
            if (p != _owner)
            {
                _owner = p;
                if (Mantle || Flying || Shapeshift.Active || Hide.Invisible) ResetState();
            }
            // With no player at all (for example at the main menu), the core flags are forced off
            // and nothing else runs this frame.
            if (p == null) { Mantle = false; Flying = false; OpenWheel = WheelKind.None; _baseRun = -1f; return; }

            // the settings menu itself
            if (ZInput.GetKeyDown(MenuKey.Value, false))
                if (!(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible())
                    ConfigMenu.Toggle();

            // Computed once and reused below, so every check in this frame sees the same blocking
            // state.
            var busy = UiBlocking();
            MapTeleport.Tick(p);
            Scout.Tick();
            // F9 toggles the mantle.
            if (!busy && ZInput.GetKeyDown(ToggleKey.Value, false) && !ChallengeOdin.BlockToggle(p))
                SetMantle(p, !Mantle);
            ChallengeOdin.Tick(p);
            // the few things that must still run while you are a mortal:
            // cleaning up summons, trials and the steed.
            _cleanupTimer -= Time.deltaTime;
            // Fires on the first frame because the timer starts at zero, then every two seconds
            // after that, mantle or not.
            if (_cleanupTimer <= 0f)
            {
                _cleanupTimer = 2f;
                Summons.Cleanup();
                Trial.Cleanup();
                Steed.CleanupLeftovers();
            }
            Steed.Update(p);
            AllKnowing.Sync(p);

            // Once the mantle is off, flight stops and the wheel closes every frame, so neither
            // can stay active for a mortal.
            if (!Mantle)
            {
                if (Flying) Flight.Stop(p);
                OpenWheel = WheelKind.None;
                return;
            }
            // A dead player keeps the mantle flag but gets no input handling until respawn.
            if (p.IsDead())
            {
                if (Flying) Flight.Stop(p);
                OpenWheel = WheelKind.None;
                return;
            }

            // hold G / H / J / K to open the power wheels, release to close and select
            if (!WheelOpen && !busy && ZInput.GetKeyDown(WheelKey.Value, false)) OpenWheelOf(WheelKind.Left);
            // Each check requires no wheel to be open yet, so if two wheel keys go down in the
            // same frame, the earlier check wins, starting with the Left wheel.
            if (!WheelOpen && !busy && ZInput.GetKeyDown(ArmoryKey.Value, false)) OpenWheelOf(WheelKind.Armory);
            if (!WheelOpen && !busy && ZInput.GetKeyDown(WeatherKey.Value, false)) OpenWheelOf(WheelKind.Weather);
            if (!WheelOpen && !busy && ZInput.GetKeyDown(ShapeKey.Value, false)) OpenWheelOf(WheelKind.Shapeshift);
            // hold the second power key: tap casts, hold opens its wheel.
            bool sk = Held(SecondKey.Value);
            // A press is tracked only when it starts with nothing blocking and no wheel showing. A
            // press made while a wheel is open is ignored.
            if (!busy && Down(SecondKey.Value) && !WheelOpen) _rmbDown = Time.time;
            // Holding past the threshold opens the Right wheel. With a 0.25 s threshold and a
            // press at 10.00 s, the wheel opens on the first frame after 10.25 s.
            if (_rmbDown > 0f && sk && !WheelOpen && Time.time - _rmbDown > RightClickHoldTime.Value)
                OpenWheelOf(WheelKind.Right);
            // Release handling runs before the wheel block below. On the frame the key is let go
            // after the Right wheel has opened, quick is false, so nothing is cast, and the wheel
            // block then closes the wheel and selects.
            if (_rmbDown > 0f && !sk)
            {
                bool quick = Time.time - _rmbDown <= RightClickHoldTime.Value && OpenWheel != WheelKind.Right;
                _rmbDown = -1f;
                // A tap casts CurrentRight as a single press-and-hold in one call. Taps are
                // ignored in build mode and while a UI is blocking.
                if (quick && !busy && !p.InPlaceMode()) { LastCast = Time.time; Powers.Tick(p, CurrentRight, true, true); }
            }

            if (WheelOpen)
            {
                int pages = Wheel.PageCount(OpenWheel);
                float sw = ZInput.GetMouseScrollWheel();
                if (pages > 1 && Mathf.Abs(sw) > 0.01f)
                {
                    // Scrolling down adds 1 and scrolling up adds pages - 1, which is -1 modulo
                    // pages. With 3 pages on page 0, scrolling up gives (0 + 2) % 3 = 2. The hover
                    // is cleared because slot indices differ from page to page.
                    WheelPage = (WheelPage + ((sw < 0f) ? 1 : pages - 1)) % pages;
                    WheelHover = -1;
                }
                var items = Wheel.Page(OpenWheel, WheelPage);
                Vector2 d = ZInput.GetMouseDelta();
                // Mouse movement builds a virtual cursor scaled by the sensitivity setting, with
                // the vertical axis flipped, instead of using the real pointer.
                WheelCursor += new Vector2(d.x, -d.y) * WheelSensitivity.Value;
                float keepOut = 110f;   // how far the cursor can move from the centre
                // Clamps the cursor to a circle of radius 110. A cursor at (150, 0) becomes (110,
                // 0), so moving back toward the centre answers at once.
                if (WheelCursor.magnitude > keepOut) WheelCursor = WheelCursor.normalized * keepOut;
                WheelHover = Wheel.Sticky(WheelHover, WheelCursor, items.Count);

                // Each wheel stays open only while its own key is held. The Right wheel falls
                // through to the second-power key state read above.
                bool held = (OpenWheel == WheelKind.Left) ? ZInput.GetKey(WheelKey.Value, false)
                    : (OpenWheel == WheelKind.Armory) ? ZInput.GetKey(ArmoryKey.Value, false)
                    : (OpenWheel == WheelKind.Weather) ? ZInput.GetKey(WeatherKey.Value, false)
                    : (OpenWheel == WheelKind.Shapeshift) ? ZInput.GetKey(ShapeKey.Value, false) : sk;
                // Letting go of the key, or any UI taking focus, closes the wheel. The kind is
                // copied first because Select needs it after OpenWheel is cleared. Nothing is
                // chosen if no slot is highlighted.
                if (!held || busy)
                {
                    WheelKind which = OpenWheel;
                    OpenWheel = WheelKind.None;
                    _rmbDown = -1f;
                    if (WheelHover >= 0 && WheelHover < items.Count) Select(p, which, items[WheelHover]);
                }
            }

            // Runs even while a wheel is open and receives the busy flag, so it decides for itself
            // when to act.
            ChargedJump.Tick(p, busy);

            // double-tap Space toggles flight
            if (!busy && !WheelOpen && ZInput.GetButtonDown("Jump"))
            {
                // Two taps closer than the window toggle flight. With a 0.30 s window, taps at
                // 5.00 and 5.20 toggle. The stamp then drops to -10, so a third tap at 5.40 starts
                // a new pair instead of toggling back.
                if (Time.time - _lastJumpTap < DoubleTapWindow.Value)
                {
                    if (Flying) Flight.Stop(p); else Flight.Start(p);
                    _lastJumpTap = -10f;
                }
                else _lastJumpTap = Time.time;
            }

            // your pool
            if (InfiniteStamina.Value) p.AddStamina(999f);
            if (InfiniteEitr.Value) p.AddEitr(999f);
            ApplyLive(p);

            // Heals every 0.25 s by max × GodRegen / 100 × 0.25, which is GodRegen percent per
            // second. With 300 max health and 4 %, that is 3 per tick or 12 per second. Nothing is
            // added at full health.
            _healTimer -= Time.deltaTime;
            if (_healTimer <= 0f)
            {
                _healTimer = 0.25f;
                if (p.GetHealth() < p.GetMaxHealth())
                    p.Heal(p.GetMaxHealth() * GodRegen.Value / 100f * 0.25f, false);
            }

            Armory.Tick(p);

            // keep the elemental status effects off you
            _seTimer -= Time.deltaTime;
            // Every half second, removes each listed elemental effect by its hash while the
            // resistance is above zero. This applies whatever the resistance value is.
            if (_seTimer <= 0f && ElementalResist.Value > 0f)
            {
                _seTimer = 0.5f;
                var se = p.GetSEMan();
                if (se != null) foreach (int h in Elemental) se.RemoveStatusEffect(h, true);
            }

            Weather.Tick(p);
            Shapeshift.Tick(p);
            CompanionRaven.Ensure(p);
            SpeedUpAttacks(p);
            Flight.Effects(p, Time.deltaTime);
            // Fire breath is stopped on any frame where it should not run, such as a different
            // power, a blocking UI, an open wheel, a shapeshifted form, or the attack button
            // released.
            if (Current != Power.FireBreath || busy || WheelOpen || Shapeshift.Active
                || !ZInput.GetButton("Attack"))
                Elements.StopBreath();
            // The current power fires only with no UI, no open wheel, no shapeshifted form, a real
            // power selected, no build mode, no teleport and no cutscene. Powers.Tick receives the
            // press edge and the held state separately.
            if (!busy && !WheelOpen && !Shapeshift.Active && Current != Power.Normal && !p.InPlaceMode() && !p.IsTeleporting()
                // never fire while a cutscene owns the camera
                && !p.InCutscene())
            {
                if (ZInput.GetButton("Attack")) LastCast = Time.time;
                Powers.Tick(p, Current, ZInput.GetButtonDown("Attack"),
                    ZInput.GetButton("Attack"));
            }
        }

        // speed / size tweaks that need to follow the live config values
        static void ApplyLive(Player p)
        {
            // Reapplied every frame so a changed SprintMultiplier takes effect at once. Nothing
            // happens before SetMantle has captured a base speed or while a shapeshift controls
            // the speed.
            if (_baseRun > 0f && !Shapeshift.Active)
                p.m_runSpeed = Disguised ? _baseRun : _baseRun * SprintMultiplier.Value;
            var v = p.GetVisual();
            if (v != null && !Disguised)
            {
                var want = _baseVisScale * GodScale.Value;
                // The scale is only written when it differs from the target by more than a tiny
                // threshold, so an unchanged scale is not rewritten each frame. A changed GodScale
                // is still picked up live.
                if ((v.transform.localScale - want).sqrMagnitude > 0.000001f) v.transform.localScale = want;
            }

            // the Ethereal Armor and armor rotation toggles refresh the look when you change them
            if (EtherealArmor.Value != _lastArmor || RotateArmor.Value != _lastRotate)
            {
                _lastArmor = EtherealArmor.Value;
                _lastRotate = RotateArmor.Value;
                Ascension.Refresh(p);
                Ascension.Recolor(p);
            }
        }

        /// <summary>
        /// Character's animator, read through reflection.
        /// </summary>
        static FieldInfo F_PAnim = AccessTools.Field(typeof(Character), "m_animator");
        /// <summary>
        /// Counts down to the next cleanup pass. It starts at zero, so the first pass runs at once.
        /// </summary>
        float _cleanupTimer;
        /// <summary>
        /// Virtual wheel cursor relative to the wheel centre. OpenWheelOf resets it, and Update
        /// keeps it within radius 110.
        /// </summary>
        public static Vector2 WheelCursor;
        public static float LastPowerAttack = -10f;
        /// <summary>
        /// During an attack only, raises the animator speed to AttackSpeed if it is lower. It never
        /// lowers a speed that is already higher. Outside attacks the speed is left alone.
        /// </summary>
        static void SpeedUpAttacks(Player p)
        {
            if (!p.InAttack()) return;
            if (F_PAnim.GetValue(p) is Animator a && a.speed < AttackSpeed.Value) a.speed = AttackSpeed.Value;
        }

        /// <summary>
        /// Covers the seven mouse button key codes, Mouse0 through Mouse6.
        /// </summary>
        static bool IsMouse(KeyCode k) { return k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6; }

        /// <summary>
        /// Lets bindings such as SecondKey be either keys or mouse buttons. A mouse key code
        /// becomes its button index, so Mouse1 maps to 1.
        /// </summary>
        public static bool Held(KeyCode k)
        {
            return IsMouse(k) ? (ZInput.GetMouseButton(k - KeyCode.Mouse0)) : ZInput.GetKey(k, false);
        }
        /// <summary>
        /// Press-edge version of Held, using the same key-or-mouse mapping.
        /// </summary>
        public static bool Down(KeyCode k)
        {
            return IsMouse(k) ? (ZInput.GetMouseButtonDown(k - KeyCode.Mouse0)) : ZInput.GetKeyDown(k, false);
        }

        /// <summary>
        /// Opens a wheel on its first page with the cursor centred and nothing highlighted, so no
        /// selection carries over from a previous opening.
        /// </summary>
        void OpenWheelOf(WheelKind k)
        {
            OpenWheel = k;
            WheelPage = 0;
            WheelCursor = Vector2.zero;
            WheelHover = -1;
        }

        /// <summary>
        /// Acts on a picked wheel slot. The first matching field wins, in this order: time of day,
        /// weather, shapeshift form, dismissing weapons, summoning a weapon, and last a power
        /// assignment. The empty-string weapon check must come before the non-null one, because an
        /// empty string is also non-null.
        /// </summary>
        public static void Select(Player p, WheelKind kind, Slot slot)
        {
            if (slot.Time >= 0f) { Sky.SetTime(p, slot); return; }
            if (slot.Weather != null) { Weather.Set(p, slot); return; }
            if (slot.Form != null) { Shapeshift.Become(p, slot.Form); return; }
            if (slot.Weapon == string.Empty) { Armory.RemoveAll(p); p.Message(MessageHud.MessageType.Center, "Your weapons return to Asgard"); return; }
            // Summoning a weapon sets the main power to Normal, so left click swings the weapon
            // instead of firing a power.
            if (slot.Weapon != null) { Armory.Summon(p, slot); Current = Power.Normal; return; }

            // A power slot from the Right wheel changes the tap power, and one from any other
            // wheel changes the left-click power. The message names the control that will fire it.
            if (kind == WheelKind.Right) CurrentRight = slot.Power;
            else Current = slot.Power;
            p.Message(MessageHud.MessageType.Center, slot.Name + (kind == WheelKind.Right ? "  (" + SecondKey.Value + ")" : "  (left click)"));
        }

        /// <summary>Flip the mantle.</summary>
        public static void SetMantle(Player p, bool on)
        {
            // Turning the mantle on starts the effects, advances the armor set, grows the
            // inventory, captures the base run speed and body scale and applies the god
            // multipliers, and shows the greeting. Turning it off stops flight and the steed,
            // plays a thunder effect, tears down every god system and restores the captured
            // baselines.
            Mantle = on;
            if (on)
            {
                Fx.Init();
                var favourite = ArmorSets.Advance();    // which set you step out in this time
                Ascension.Begin(p);
                try
                {
                    var inv = p.GetInventory();
                    // Clamps the rows to 4 through 9, so 12 becomes 9 and 2 becomes 4. The
                    // inventory is resized only when it is smaller, so leaving the mantle never
                    // shrinks it. A failure only logs a warning.
                    int rows = Mathf.Clamp(InventoryRows.Value, 4, 9);   // the game's limit
                    if (inv != null && inv.GetHeight() < rows) p.SetInventorySize(rows);
                }
                catch (Exception e) { Log.LogWarning("Inventory rows: " + e.Message); }
                // The base speed is captured only when none is stored, so a second activation does
                // not store an already boosted value. The off branch resets it to -1.
                if (_baseRun < 0f) _baseRun = p.m_runSpeed;
                p.m_runSpeed = _baseRun * SprintMultiplier.Value;
                var v = p.GetVisual();
                if (v != null)
                {
                    // The current scale is recorded on each activation as the base that ApplyLive
                    // and SetDisguise scale from.
                    _baseVisScale = v.transform.localScale;
                    v.transform.localScale = _baseVisScale * GodScale.Value;
                }
                p.Message(MessageHud.MessageType.Center, RotateArmor.Value ? "The Allfather awakens, clad in " + favourite.Name : "The Allfather awakens");
                if (Wisdom.Value)
                    p.Message(MessageHud.MessageType.TopLeft, "“" + Sayings[UnityEngine.Random.Range(0, Sayings.Length)] + "”");
                p.Message(MessageHud.MessageType.TopLeft,
                    "Wheels: hold " + WheelKey.Value + ", " + SecondKey.Value + ", " + ArmoryKey.Value + ", " + WeatherKey.Value + ". Double-tap Space to fly. F calls Odin.");
            }
            else
            {
                // Flight and the steed are stopped before the rest of the teardown.
                if (Flying) Flight.Stop(p);
                if (Steed.Active) Steed.Dismiss();
                // the sky goes quiet with a clap of thunder
                Vector3 at = p.transform.position;
                // Two bolts of different widths, colors and lifetimes go straight up 90 m,
                // followed by a flash, impact effects, thunder and camera shake.
                Fx.Bolt(at + Vector3.up * 0.5f, at + Vector3.up * 90f, 1.2f, Color.white, 0.35f);
                Fx.Bolt(at + Vector3.up * 0.5f, at + Vector3.up * 90f, 0.7f, Fx.BoltColor, 0.45f);
                Fx.Flash(at + Vector3.up, Fx.BoltColor, 10f, 25f, 0.5f);
                Fx.SpawnNamed(Fx.StrikeFx ?? Fx.LightningHitFx, at);
                Fx.SpawnNamed(Fx.ThunderSfx, at);
                Fx.Shake(at, 2.5f);
                OpenWheel = WheelKind.None;
                Armory.RemoveAll(p);
                Weather.Clear();
                Shapeshift.End(p, false);
                Hide.Invisible = false;
                CompanionRaven.Remove();
                Disguised = false;
                Ascension.End(p);
                // Restores the captured run speed and clears it, so the next activation captures a
                // fresh value.
                if (_baseRun > 0f) { p.m_runSpeed = _baseRun; _baseRun = -1f; }
                var v = p.GetVisual();
                if (v != null) v.transform.localScale = _baseVisScale;
                p.Message(MessageHud.MessageType.Center, "You are mortal again");
            }
        }

        // LateUpdate runs after the animator, so the pose sticks.
        private void LateUpdate()
        {
            try
            {
                // only as a fallback: Flight poses the body right after it moves
                if (Time.frameCount - FlightPose.PosedFrame > 2)
                {
                    FlightPose.Tick(Player.m_localPlayer, Time.deltaTime);
                    FlightPose.Reach(Player.m_localPlayer);
                }
                Steed.Pose(Time.deltaTime);
                Ascension.LateTick(Player.m_localPlayer);
                Hide.LateTick(Player.m_localPlayer);
            }
            catch (Exception e) { Log.LogWarning("FlightPose: " + e.Message); }
        }

        /// <summary>
        /// Draws nothing without a local player. The trial, scout, challenge and map-teleport
        /// overlays draw whether or not the mantle is on. The wheel draws only in god mode, and the
        /// settings menu is drawn last so it sits above the rest.
        /// </summary>
        void OnGUI()
        {
            if (Player.m_localPlayer == null) return;
            Trial.DrawHud();
            Scout.DrawHud();
            ChallengeOdin.DrawHud();
            MapTeleport.DrawHint();
            if (Mantle) Wheel.Draw();
            ConfigMenu.Draw();
        }
    }
}
