/*
 * Runs a BepInEx plugin for Valheim that turns the local player into the Allfather and back. Awake
 * binds every setting to the config file, drops entries the file no longer defines, and applies
 * the Harmony patches in this assembly. Update then drives one frame: it notices a character
 * change, handles the menu, mantle and destruction keys, runs the world systems, and when the
 * mantle is on it opens and resolves the power wheels, casts powers and applies the passive boons.
 * SetMantle and SetDisguise switch the god state on and off, and the static fields hold the state
 * every other part reads.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// BepInEx creates this component once and calls Awake, then Update, LateUpdate and OnGUI every
    /// frame. Almost all state is static, so other classes read it through Plugin without holding
    /// an instance.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The plugin id, also used as the Harmony id in Awake when the patches are applied.
        /// </summary>
        public const string Guid = "com.norlevan.allfather";
        public const string Name = "Allfather";
        public const string Version = "4.18.0";

        /// <summary>
        /// Set in Awake, so it is null before the plugin has loaded.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// The BepInEx logger, copied in Awake so static code can write warnings such as the ones
        /// Update logs when a subsystem throws.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>
        /// The main gate: while false, Update returns before any wheel, cast or passive boon, and
        /// OnGUI draws no wheel.
        /// </summary>
        public static bool Mantle;
        /// <summary>
        /// Flight.Start and Flight.Stop are called from the double tap in Update, and the flag is
        /// cleared by SetMantle(false), by ResetState and whenever no local player exists.
        /// </summary>
        public static bool Flying;
        /// <summary>
        /// Only one wheel can be open at a time; None means closed, and both Update and OpenWheelOf
        /// write it.
        /// </summary>
        public static WheelKind OpenWheel = WheelKind.None;
        /// <summary>
        /// Select writes this when a slot is chosen on the Left wheel, and it is set to
        /// Power.Normal when a divine weapon is summoned, which turns off left-click casting.
        /// </summary>
        public static Power Current = Power.Lightning;   // current left-click power
        /// <summary>
        /// Select writes this when a slot is chosen on the Right wheel; a quick tap of SecondKey
        /// casts it.
        /// </summary>
        public static Power CurrentRight = Power.Bifrost; // current right-click power

        /// <summary>
        /// While true, ApplyLive keeps the base run speed and leaves the body scale alone, the
        /// Ragnarok wheel cannot open, and InForm reports true.
        /// </summary>
        public static bool Disguised;

        /// <summary>
        /// Key entries are read through ZInput every frame, so a new binding takes effect on its
        /// next press.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<KeyCode> ToggleKey;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> WheelKey;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> ArmoryKey;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> WeatherKey;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> SecondKey;   // tap to cast, hold for its wheel
        public static BepInEx.Configuration.ConfigEntry<KeyCode> ShapeKey;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> RagnarokKey;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> DestructionKey;
        public static BepInEx.Configuration.ConfigEntry<string> LokiCreatures;
        public static BepInEx.Configuration.ConfigEntry<bool> CompanionRavenOn;
        /// <summary>
        /// OpenWheelOf puts it back to 0 each time a wheel opens.
        /// </summary>
        public static int WheelPage; // which page of the wheel is showing (mouse wheel flips it)
        /// <summary>
        /// The wheel pointer's offset from the wheel centre, built from mouse movement while a
        /// wheel is open and held within a radius of 110.
        /// </summary>
        public static Vector2 WheelCursor;
        private static Player _owner; // so a new character starts clean, not wearing the last one's armour
        public static BepInEx.Configuration.ConfigEntry<float> AttackSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> FrostFreezeTime;
        public static BepInEx.Configuration.ConfigEntry<float> RavenSwarmDuration;
        public static BepInEx.Configuration.ConfigEntry<float> RavenSwarmDamage;
        public static BepInEx.Configuration.ConfigEntry<float> RavenSwarmCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> GodArmor;
        public static BepInEx.Configuration.ConfigEntry<float> GodRegen;
        public static BepInEx.Configuration.ConfigEntry<int> RavenSwarmCount;
        public static BepInEx.Configuration.ConfigEntry<string> FenrirPrefab;
        public static BepInEx.Configuration.ConfigEntry<float> FenrirScale;
        public static BepInEx.Configuration.ConfigEntry<float> FenrirSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> FenrirRunSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> FenrirJump;
        public static BepInEx.Configuration.ConfigEntry<float> OdinCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> OdinRange;
        /// <summary>
        /// A fixed damage value, kept as a constant rather than a config entry, so it cannot be
        /// changed from the config file.
        /// </summary>
        public const float ShapeMineDamage = 1500f;
        public static BepInEx.Configuration.ConfigEntry<float> OdinDamage;
        public static BepInEx.Configuration.ConfigEntry<float> OdinBlessing;
        public static BepInEx.Configuration.ConfigEntry<float> OdinScale;
        public static BepInEx.Configuration.ConfigEntry<float> ChargedJumpSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> GodScale;
        public static BepInEx.Configuration.ConfigEntry<float> SprintMultiplier;
        public static BepInEx.Configuration.ConfigEntry<float> CarryWeight;
        public static BepInEx.Configuration.ConfigEntry<float> FenrirSeatHeight;
        public static BepInEx.Configuration.ConfigEntry<float> FenrirSeatForward;
        public static BepInEx.Configuration.ConfigEntry<float> ShapeRadius;
        public static BepInEx.Configuration.ConfigEntry<float> ShapeStrength;
        public static BepInEx.Configuration.ConfigEntry<int> InventoryRows;
        public static BepInEx.Configuration.ConfigEntry<float> HuginnMist;
        public static BepInEx.Configuration.ConfigEntry<float> SprintJump;
        public static BepInEx.Configuration.ConfigEntry<float> RavenSize;
        public static BepInEx.Configuration.ConfigEntry<float> ElementalResist;
        public static BepInEx.Configuration.ConfigEntry<float> FireDamage;
        public static BepInEx.Configuration.ConfigEntry<float> BreathRange;
        public static BepInEx.Configuration.ConfigEntry<float> FireRingRadius;
        public static BepInEx.Configuration.ConfigEntry<float> IceDamage;
        public static BepInEx.Configuration.ConfigEntry<float> QuakeRadius;
        public static BepInEx.Configuration.ConfigEntry<float> QuakeDamage;
        public static BepInEx.Configuration.ConfigEntry<float> PoisonDamage;
        public static BepInEx.Configuration.ConfigEntry<float> VineDamage;
        /// <summary>
        /// Counts down to the next sweep of the elemental status effects in Update, which runs
        /// every half second.
        /// </summary>
        private static float _seTimer;
        public static BepInEx.Configuration.ConfigEntry<float> DoubleTapWindow;
        public static BepInEx.Configuration.ConfigEntry<float> WheelSensitivity;
        public static BepInEx.Configuration.ConfigEntry<float> UiScale;
        public static BepInEx.Configuration.ConfigEntry<float> DamageTakenMultiplier;
        public static BepInEx.Configuration.ConfigEntry<bool> InfiniteStamina;
        public static BepInEx.Configuration.ConfigEntry<bool> ShowHud;
        public static BepInEx.Configuration.ConfigEntry<float> FlySpeed;
        public static BepInEx.Configuration.ConfigEntry<float> FlyFastSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> FlyAccel;
        // Lightning
        public static BepInEx.Configuration.ConfigEntry<float> LightningDamage;
        public static BepInEx.Configuration.ConfigEntry<float> LightningInterval;
        public static BepInEx.Configuration.ConfigEntry<float> LightningChainRange;
        public static BepInEx.Configuration.ConfigEntry<int> LightningChains;
        // Gungnir
        public static BepInEx.Configuration.ConfigEntry<float> GungnirPierce;
        public static BepInEx.Configuration.ConfigEntry<float> GungnirLightning;
        public static BepInEx.Configuration.ConfigEntry<float> GungnirSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> GungnirRange;
        public static BepInEx.Configuration.ConfigEntry<float> GungnirCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> GungnirScale;
        // Mjolnir
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirDamage;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirRange;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirScale;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirObjectDamage;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirSmiteRadius;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirChargeTime;
        public static BepInEx.Configuration.ConfigEntry<float> MjolnirCrater;
        public static BepInEx.Configuration.ConfigEntry<int> MjolnirBounces;
        public static BepInEx.Configuration.ConfigEntry<string> MjolnirPrefab;
        // Gungnir
        public static BepInEx.Configuration.ConfigEntry<string> GungnirPrefab;
        public static BepInEx.Configuration.ConfigEntry<bool> GungnirReturns;
        public static BepInEx.Configuration.ConfigEntry<bool> GungnirFlipModel;
        public static BepInEx.Configuration.ConfigEntry<bool> MjolnirFlipModel;
        public static BepInEx.Configuration.ConfigEntry<float> StormDamage;
        public static BepInEx.Configuration.ConfigEntry<float> StormRadius;
        public static BepInEx.Configuration.ConfigEntry<float> StormCooldown;
        public static BepInEx.Configuration.ConfigEntry<int> StormStrikes;
        public static BepInEx.Configuration.ConfigEntry<float> FrostDamage;
        public static BepInEx.Configuration.ConfigEntry<float> FrostRadius;
        public static BepInEx.Configuration.ConfigEntry<float> FrostPush;
        public static BepInEx.Configuration.ConfigEntry<float> FrostCooldown;
        public static BepInEx.Configuration.ConfigEntry<string> WolfPrefab;
        public static BepInEx.Configuration.ConfigEntry<string> EinherjarPrefab;
        public static BepInEx.Configuration.ConfigEntry<int> WolfCount;
        public static BepInEx.Configuration.ConfigEntry<int> WolfLevel;
        public static BepInEx.Configuration.ConfigEntry<int> EinherjarCount;
        public static BepInEx.Configuration.ConfigEntry<int> EinherjarLevel;
        public static BepInEx.Configuration.ConfigEntry<int> MaxSummons;
        public static BepInEx.Configuration.ConfigEntry<float> SummonLifetime;
        public static BepInEx.Configuration.ConfigEntry<float> SummonCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> BifrostRange;
        public static BepInEx.Configuration.ConfigEntry<float> BifrostCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> RavenRadius;
        public static BepInEx.Configuration.ConfigEntry<float> RavenCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> ThunderbloodDamage;
        public static BepInEx.Configuration.ConfigEntry<float> ThunderbloodCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> ThunderstepDamage;
        public static BepInEx.Configuration.ConfigEntry<bool> EtherealArmor;
        public static BepInEx.Configuration.ConfigEntry<bool> AscensionEffect;
        public static BepInEx.Configuration.ConfigEntry<float> MeteorDamage;
        public static BepInEx.Configuration.ConfigEntry<float> MeteorRadius;
        public static BepInEx.Configuration.ConfigEntry<float> CraterRadius;
        public static BepInEx.Configuration.ConfigEntry<float> CraterDepth;
        public static BepInEx.Configuration.ConfigEntry<float> MeteorCooldown;
        public static BepInEx.Configuration.ConfigEntry<float> MeteorScale;
        public static BepInEx.Configuration.ConfigEntry<float> DivineDamageMultiplier;
        public static BepInEx.Configuration.ConfigEntry<float> GodHealth;
        public static BepInEx.Configuration.ConfigEntry<float> GungnirObjectDamage;
        public static BepInEx.Configuration.ConfigEntry<float> RightClickHoldTime;
        public static BepInEx.Configuration.ConfigEntry<string> ArmorHelmet;
        public static BepInEx.Configuration.ConfigEntry<string> ArmorChest;
        public static BepInEx.Configuration.ConfigEntry<string> ArmorLegs;
        public static BepInEx.Configuration.ConfigEntry<string> ArmorCape;
        public static BepInEx.Configuration.ConfigEntry<string> ArmorSetsOff;
        public static BepInEx.Configuration.ConfigEntry<bool> ValhallaAnimals;
        public static BepInEx.Configuration.ConfigEntry<float> ValhallaTrees;
        public static BepInEx.Configuration.ConfigEntry<bool> ValhallaFeast;
        public static BepInEx.Configuration.ConfigEntry<string> ValhallaMusic;
        public static BepInEx.Configuration.ConfigEntry<bool> OdinWhispers;
        public static BepInEx.Configuration.ConfigEntry<float> OdinWhisperMinutes;
        public static BepInEx.Configuration.ConfigEntry<float> GripRange;
        public static BepInEx.Configuration.ConfigEntry<float> GripHoldTime;
        public static BepInEx.Configuration.ConfigEntry<float> GripThrowSpeed;
        public static BepInEx.Configuration.ConfigEntry<float> GripDamage;
        public static BepInEx.Configuration.ConfigEntry<float> GripImpactRadius;
        public static BepInEx.Configuration.ConfigEntry<float> GripCrater;
        public static BepInEx.Configuration.ConfigEntry<float> GripMaxSize;
        public static BepInEx.Configuration.ConfigEntry<float> GripVolume;
        public static BepInEx.Configuration.ConfigEntry<bool> HurtFriendlies;
        public static BepInEx.Configuration.ConfigEntry<bool> BlinkOn;
        public static BepInEx.Configuration.ConfigEntry<bool> Wisdom;
        public static BepInEx.Configuration.ConfigEntry<bool> TrialRewards;
        public static BepInEx.Configuration.ConfigEntry<bool> ValhallaWolves;
        public static BepInEx.Configuration.ConfigEntry<bool> CivilianClothes;
        public static BepInEx.Configuration.ConfigEntry<bool> RotateArmor;
        public static BepInEx.Configuration.ConfigEntry<bool> FreeBuild;
        /// <summary>
        /// Starts true to match EtherealArmor's default. If the saved setting is false, the first
        /// ApplyLive sees a difference and runs the armour refresh once.
        /// </summary>
        private static bool _lastArmor = true;
        /// <summary>
        /// Starts true to match RotateArmor's default, with the same first-frame behaviour as
        /// _lastArmor.
        /// </summary>
        private static bool _lastRotate = true;
        public static BepInEx.Configuration.ConfigEntry<bool> InfiniteEitr;
        public static BepInEx.Configuration.ConfigEntry<bool> NoFallDamage;
        public static BepInEx.Configuration.ConfigEntry<bool> GlowingEyes;
        public static BepInEx.Configuration.ConfigEntry<bool> SonicBoom;
        public static BepInEx.Configuration.ConfigEntry<bool> LightEffects;
        public static BepInEx.Configuration.ConfigEntry<bool> PowerBlastOn;
        public static BepInEx.Configuration.ConfigEntry<bool> BuildingDestruction;
        // One switch for the whole world: with Destruction on, powers and god weapons tear
        // buildings, chop trees, crack rock and crater the ground. The One Above All always does.
        public static bool Destruction =>
            (BuildingDestruction != null && BuildingDestruction.Value) || Supreme.Active;
        /// <summary>
        /// True whenever OpenWheel holds any kind other than None.
        /// </summary>
        public static bool WheelOpen => OpenWheel != WheelKind.None;
        /// <summary>
        /// True while the player is disguised or shapeshifted.
        /// </summary>
        public static bool InForm => Disguised || Shapeshift.Active;
        public static BepInEx.Configuration.ConfigEntry<bool> TakeoffBlast;
        public static BepInEx.Configuration.ConfigEntry<bool> LandingBlast;
        public static BepInEx.Configuration.ConfigEntry<bool> FlightAura;
        public static BepInEx.Configuration.ConfigEntry<HealthMode> Health;
        public static BepInEx.Configuration.ConfigEntry<FlightElement> FlightFx;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> MenuKey;
        public static BepInEx.Configuration.ConfigEntry<KeyCode> MapTeleportKey;
        public static BepInEx.Configuration.ConfigEntry<float> DraupnirAmount;
        public static BepInEx.Configuration.ConfigEntry<float> LandingHold;
        public static BepInEx.Configuration.ConfigEntry<float> ChallengeTime;
        public static BepInEx.Configuration.ConfigEntry<float> BlinkDistance;
        public static BepInEx.Configuration.ConfigEntry<float> RavenScoutRange;
        public static BepInEx.Configuration.ConfigEntry<float> RavenScoutTime;
        public static BepInEx.Configuration.ConfigEntry<float> RavenStructureRange;
        public static BepInEx.Configuration.ConfigEntry<float> ValknutBlastRange;
        public static BepInEx.Configuration.ConfigEntry<float> BeastDamage;
        public static BepInEx.Configuration.ConfigEntry<float> PowerDamage;
        public static BepInEx.Configuration.ConfigEntry<float> TrialToughness;
        public static BepInEx.Configuration.ConfigEntry<float> TrialStrength;
        public static BepInEx.Configuration.ConfigEntry<float> TrialArena;
        public static BepInEx.Configuration.ConfigEntry<int> TrialWaves;
        public static BepInEx.Configuration.ConfigEntry<int> TrialSpirits;
        // Power attack (middle mouse)
        public static BepInEx.Configuration.ConfigEntry<float> PowerBlastRadius;
        public static BepInEx.Configuration.ConfigEntry<float> PowerBlastDamage;
        public static BepInEx.Configuration.ConfigEntry<float> PowerBlastCrater;
        public static BepInEx.Configuration.ConfigEntry<float> FlightCrater;
        public static BepInEx.Configuration.ConfigEntry<float> DecreeRange;
        public static BepInEx.Configuration.ConfigEntry<float> RagnarokDamage;
        public static BepInEx.Configuration.ConfigEntry<float> RagnarokReach;
        public static BepInEx.Configuration.ConfigEntry<float> FistDamage;
        public static BepInEx.Configuration.ConfigEntry<float> SupremeFistDamage;
        // Which armor set was worn last.
        public static BepInEx.Configuration.ConfigEntry<int> ArmorSetIndex;

        /// <summary>
        /// Both count down by Time.deltaTime in Update: _healTimer fires the regen every 0.25 s and
        /// _cleanupTimer fires the leftover cleanup every 2 s.
        /// </summary>
        private float _healTimer, _cleanupTimer;
        private float _rmbDown = -1f;   // when the second-power was pressed (hold = its wheel)
        /// <summary>
        /// Starting 10 s in the past means the first Space press can never be read as the second
        /// half of a double tap.
        /// </summary>
        private float _lastJumpTap = -10f;

        /// <summary>
        /// Opening a wheel always starts clean: first page, pointer centred and no slot
        /// highlighted, so nothing from a wheel opened earlier is chosen by accident.
        /// </summary>
        private void OpenWheelOf(WheelKind k)
        {
            OpenWheel = k;
            WheelPage = 0;
            WheelCursor = Vector2.zero;
            WheelHover = -1;
        }

        /// <summary>
        /// Binds every setting, moves a few stored values to their current meaning, removes
        /// orphaned entries from the file and finally applies the patches. Binding comes first, so
        /// every entry is set by the time the patches are in place.
        /// </summary>
        void Awake()
        {
            // Published before anything else so static code can reach the component.
            Instance = this;
            Log = Logger;

            // Each Bind returns an entry holding the value read from the config file, or the given
            // default when the file has none; the section and key pair names the setting in the
            // file.
            ToggleKey = Config.Bind("Keys", "ToggleMantle", KeyCode.F9, "Become (or stop being) the Allfather.");
            WheelKey = Config.Bind("Keys", "PowerWheel", KeyCode.G, "Hold to open the power wheel, move the mouse to pick, release to choose.");
            ShapeKey = Config.Bind("Keys", "ShapeshiftWheel", KeyCode.K, "Hold for the shapeshift wheel.");
            LokiCreatures = Config.Bind("Loki", "Creatures", "Boar,Deer,Hen,Neck,Greyling,Troll,Wolf,Lox,Fenring,Abomination,Tick,Bat,Serpent,Seeker,Asksvin,Draugr,Skeleton,Goblin", "What Loki's Trick can turn creatures into (prefab names, comma separated).");
            CompanionRavenOn = Config.Bind("Passive", "CompanionRaven", true, "Huginn follows you while you are the Allfather.");
            FenrirSeatHeight = Config.Bind("Fenrir", "SeatHeight", 0f, "Move your seat on Fenrir up (+) or down (-), in his size units.");
            FenrirSeatForward = Config.Bind("Fenrir", "SeatForward", 0f, "Move your seat on Fenrir forward (+) or back (-).");
            ShapeRadius = Config.Bind("Earthshaping", "Radius", 3f, "Size of the dig / raise / flatten brush (m).");
            ShapeStrength = Config.Bind("Earthshaping", "Strength", 0.5f, "How much the ground moves per tick while you hold the button (m).");
            ChargedJumpSpeed = Config.Bind("Passive", "ChargedJumpSpeed", 70f, "How fast a fully charged jump launches you (m/s). Stand still and hold Space.");
            CarryWeight = Config.Bind("Passive", "CarryWeight", 1200f, "Carry weight while you are the Allfather.");
            // SetMantle clamps this to 4 through 9 before it is used, so a value of 12 acts as 9.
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
            HuginnMist = Config.Bind("Passive", "HuginnClearsMist", 60f, "While Huginn follows you he clears the Mistlands mist like a wisp, only far stronger: this far around him (m). A wisplight clears about 10 m. 0 = off.");
            SprintJump = Config.Bind("Passive", "SprintJumpMultiplier", 2f, "Jump power while sprinting (2 = about 4x as high).");
            ArmoryKey = Config.Bind("Keys", "ArmoryWheel", KeyCode.H, "Hold for the Divine Armory wheel (weapons).");
            DestructionKey = Config.Bind("Keys", "ToggleDestruction", KeyCode.L, "Turn destruction on or off (whether your powers break buildings, trees, rocks and the ground). Always on while you are the One Above All.");
            FistDamage = Config.Bind("Combat", "FistDamage", 50f, "Bare-handed, the Allfather's fists hit this many times harder, crackle with lightning, and (with destruction on) fell trees and break rock.");
            SupremeFistDamage = Config.Bind("Combat", "SupremeFistDamage", 10f, "As the One Above All, bare fists hit this many times harder again (on top of the above), and every blow bursts with light.");
            RagnarokKey = Config.Bind("Keys", "RagnarokWheel", KeyCode.N, "Hold for the Weapons of Ragnarök wheel (weapons whose every swing reaches across the land).");
            RagnarokDamage = Config.Bind("Ragnarok", "Damage", 5000f, "Damage of every wave, beam and falling star from the Weapons of Ragnarök.");
            RagnarokReach = Config.Bind("Ragnarok", "Reach", 1f, "How far their swings reach (1 = 55 m for the World-Cleaver, 100 m for Jörmungandr's Fang, and so on).");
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
            OdinCooldown = Config.Bind("Judgement", "Cooldown", 60f, "Seconds between calls to Odin (your forsaken power key, F).");
            OdinRange = Config.Bind("Judgement", "Range", 70f, "How far Odin's judgement reaches (m).");
            OdinDamage = Config.Bind("Judgement", "FinalStrikeDamage", 1500f, "Damage of the final strike.");
            OdinBlessing = Config.Bind("Judgement", "BlessingSeconds", 60f, "How long Odin's blessing (double damage) lasts.");
            OdinScale = Config.Bind("Judgement", "OdinSize", 3f, "How tall Odin appears.");
            GodScale = Config.Bind("Passive", "BodyScale", 1.25f, "How big you are while you are the Allfather.");
            SprintMultiplier = Config.Bind("Passive", "SprintMultiplier", 2f, "Sprint speed multiplier while you are the Allfather.");
            // Update only tests whether this is above zero before clearing elemental status
            // effects; at 0 the clearing is off.
            ElementalResist = Config.Bind("Passive", "FireColdPoisonResist", 0.9f, "Fire, cold and poison resistance (0.9 = take 10%). Also stops freezing, burning and poisoned.");
            GodArmor = Config.Bind("Passive", "BonusArmor", 150f, "Extra armor while you are the Allfather.");
            // Used in Update as a percentage of max health per second, paid out in quarter-second
            // slices.
            GodRegen = Config.Bind("Passive", "HealthRegen", 4f, "Percent of max health regained per second.");
            // The gap between two Space presses must be shorter than this many seconds for Update
            // to count them as a double tap.
            DoubleTapWindow = Config.Bind("Keys", "DoubleTapWindow", 0.3f, "Seconds between two Space taps to start or stop flying.");
            WheelSensitivity = Config.Bind("Wheel", "MouseSensitivity", 4f, "How fast the mouse moves the wheel cursor.");
            UiScale = Config.Bind("Wheel", "Scale", 1f, "Size of the power wheel.");
            ShowHud = Config.Bind("Wheel", "ShowHud", false, "Show the current power at the bottom of the screen.");
            DamageTakenMultiplier = Config.Bind("Passive", "DamageTakenMultiplier", 0.3f, "Damage you take while you are the Allfather. 0 = immune, 1 = normal.");
            InfiniteStamina = Config.Bind("Passive", "InfiniteStamina", true, "Stamina never runs out.");
            HurtFriendlies = Config.Bind("Combat", "HurtFriendlies", true, "As the Allfather your weapons can hurt and kill tamed creatures, including ones under Odin's Command (normally only the butcher knife can). Your summons and your steed are never hurt. Your powers still only strike enemies.");
            BuildingDestruction = Config.Bind("Destruction", "AllfatherBreaksBuildings", true, "The one switch for destruction. On = your powers and god weapons tear buildings apart, fell trees, burst rocks (even the great ones) and crater the ground. Off = your powers break nothing in the world (no buildings, trees, rocks or ground) and only creatures are hurt. Your weapons and tools still chop and mine as normal, and Dig & Mine and the Earthshaper tools still work.");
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
            MjolnirFlipModel = Config.Bind("Mjolnir", "TurnModelOver", true, "Turns the hammer model head-up. Turn this off if it's upside down for you (it depends on which sledge the model is copied from).");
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
            // Compared with the time since SecondKey went down: longer opens the Right wheel, this
            // long or less on release counts as a tap and casts.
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
            MenuKey = Config.Bind("Keys", "SettingsMenu", KeyCode.F10, "Open the Allfather settings menu in game.");
            Health = Config.Bind("Survival", "HealthMode", HealthMode.Mortal, "Mortal = you take damage and can be slain. CannotDie = you take damage but never drop below 1 health. Invulnerable = nothing hurts you.");
            InfiniteEitr = Config.Bind("Survival", "InfiniteEitr", true, "Eitr never runs out while you are the Allfather.");
            NoFallDamage = Config.Bind("Survival", "NoFallDamage", true, "No fall damage while you are the Allfather.");
            PowerDamage = Config.Bind("Combat", "PowerDamageMultiplier", 1f, "Multiplies the damage of every power.");
            GlowingEyes = Config.Bind("Passive", "GlowingEyes", true, "Your eyes burn white while you are the Allfather.");
            PowerBlastOn = Config.Bind("PowerAttack", "BlastOn", true, "Power attacks (middle mouse) as the Allfather end in a huge blast. Off = normal power attacks.");
            PowerBlastRadius = Config.Bind("PowerAttack", "BlastRadius", 50f, "Power attacks (middle mouse) as the Allfather end in a huge blast this wide (m). 0 = normal power attacks.");
            PowerBlastDamage = Config.Bind("PowerAttack", "BlastDamage", 10000f, "Damage of the blast at its centre (it adds half as much fire and lightning).");
            PowerBlastCrater = Config.Bind("PowerAttack", "BlastCrater", 20f, "Crater the blast leaves (m). 0 = none (craters are permanent).");
            CivilianClothes = Config.Bind("Passive", "MortalGuiseClothes", true, "Mortal Guise dresses you in a random set of ordinary clothes (tunics, dresses, rags, leathers, hats) each time. Off = your own gear.");
            RavenStructureRange = Config.Bind("Ravens", "StructureRange", 2500f, "Huginn & Muninn find dungeons (burial chambers, crypts, caves, mines, fortresses, Hildir's dungeons) and traders within this distance (m) and pin them on your map. Boss altars are found wherever they are: the nearest of each boss.");
            RavenScoutRange = Config.Bind("Ravens", "ScoutRange", 100f, "Huginn & Muninn count and mark every enemy and viking within this distance (m). Creatures exist only in the loaded area around you, about 150 m.");
            RavenScoutTime = Config.Bind("Ravens", "MarkSeconds", 45f, "How long the ravens' marks (light pillars, screen markers, map pins) last.");
            DecreeRange = Config.Bind("Judgement", "DecreeRange", 60f, "While Odin's Decree stands, every enemy within this distance of you is held still (m).");
            ValknutBlastRange = Config.Bind("Judgement", "ValknutBlastRange", 60f, "Valknut Blast strikes down every enemy within this distance (m).");
            BeastDamage = Config.Bind("Shapes", "BeastDamageMultiplier", 1f, "1 = a beast hits exactly as hard as the real creature. Raise it to hit harder.");
            FlightFx = Config.Bind("Flight", "Element", FlightElement.Lightning, "What your flight is wreathed in, and what bursts out when you take off and land: Lightning, Fire, Frost, Nature or Shadow.");
            GripRange = Config.Bind("OdinsGrip", "Range", 250f, "How far away you can seize something (m): anything in sight.");
            // an old default is moved up to the new one
            if (Mathf.Approximately(GripRange.Value, 50f)) GripRange.Value = 250f;
            GripVolume = Config.Bind("OdinsGrip", "Loudness", 1.8f, "How loud Odin's Grip is (its sounds also carry much further than normal, so you hear them with the camera pulled back).");
            GripHoldTime = Config.Bind("OdinsGrip", "HoldSeconds", 9.6f, "How long you can hold one in the air before it's thrown anyway.");
            GripThrowSpeed = Config.Bind("OdinsGrip", "ThrowSpeed", 45f, "How hard you hurl it (m/s).");
            GripDamage = Config.Bind("OdinsGrip", "ImpactDamage", 800f, "Damage when it slams into something (a hard throw does more). Enemies close by take most of it too.");
            GripImpactRadius = Config.Bind("OdinsGrip", "ImpactRadius", 5f, "How far the impact reaches (m).");
            GripMaxSize = Config.Bind("OdinsGrip", "BiggestThing", 100f, "The biggest log, boulder, cart or other thing you can seize (m across). 100 or more = no limit: whole fallen trees, anything.");
            // A stored value of exactly 14 or exactly 8 is replaced by 100, the no-limit size; any
            // other value the player set is left alone.
            if (Mathf.Approximately(GripMaxSize.Value, 14f) || Mathf.Approximately(GripMaxSize.Value, 8f)) GripMaxSize.Value = 100f;
            FlightCrater = Config.Bind("Destruction", "FlightCrater", 10f, "Size of the crater left when you fly hard into the ground or slam down from a dive (m). 0 = none. Only with destruction on.");
            GripCrater = Config.Bind("OdinsGrip", "Crater", 10f, "Size of the crater it leaves in the ground (m). 0 = none (craters are permanent).");
            ValhallaTrees = Config.Bind("Valhalla", "Trees", 0.1f, "How many trees grow in Valhalla, compared with normal meadows (0.1 = a tenth: open grassland with a few trees). Only affects land not yet visited.");
            ValhallaFeast = Config.Bind("Valhalla", "Feast", true, "The hall is alive while you're there: vikings feasting at every bench, dancers round the maypole, folk at the hearths and fires, music and cheering, and Odin standing by his throne (talk to him).");
            ValhallaMusic = Config.Bind("Valhalla", "FeastMusic", "auto", "Music in Valhalla: auto = the cheeriest tune the game has (the traders' music), or one of the game's music names (listed in the log), or empty for none.");
            // A stored value of "home" is rewritten to "auto"; every other music name passes
            // through unchanged.
            if (ValhallaMusic.Value == "home") ValhallaMusic.Value = "auto";
            OdinWhispers = Config.Bind("Valhalla", "OdinSpeaks", true, "Now and then in Valhalla, Odin speaks: a thought, a jest, or an idea for what to build next and where (a watchtower on that hill, a farm on that meadow, a bathhouse by the pond...).");
            OdinWhisperMinutes = Config.Bind("Valhalla", "OdinSpeaksEveryMinutes", 4f, "Roughly how often Odin speaks in Valhalla (minutes).");
            ValhallaAnimals = Config.Bind("Valhalla", "Animals", true, "Valhalla's island keeps its herds: deer, boar and hares to hunt, and friendly lox, wolves, moose and seals (by the pond).");
            DraupnirAmount = Config.Bind("Draupnir", "Amount", 10f, "How much treasure Draupnir drips each time (1 = a handful of rubies, amber pearls, amber and a necklace or two).");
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
            CraterRadius = Config.Bind("Meteor", "CraterRadius", 40f, "Crater radius (m). 0 = no crater.");
            CraterDepth = Config.Bind("Meteor", "CraterDepth", 8f, "Crater depth (m). The game caps terrain changes at 8 m.");
            MeteorCooldown = Config.Bind("Meteor", "Cooldown", 1.5f, "Seconds between meteors.");
            MeteorScale = Config.Bind("Meteor", "Scale", 3f, "Size of the meteor.");
            DivineDamageMultiplier = Config.Bind("Armory", "DamageMultiplier", 3f, "Damage multiplier for summoned divine weapons.");

            // drop settings that no longer exist from the config file
            try
            {
                // OrphanedEntries is reached through Harmony's Traverse because it is not read
                // here as a public member; it holds file entries that no Bind call claimed.
                var orphans = Traverse.Create(Config).Property("OrphanedEntries")
                    .GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphans != null && orphans.Count > 0)
                {
                    // Clearing the orphans and then saving rewrites the file with only the
                    // settings bound above. If the property cannot be read, the empty catch lets
                    // loading carry on with the file as it was.
                    orphans.Clear();
                    Config.Save();
                }
            }
            catch { }

            // Applies every Harmony patch class in this assembly under the plugin id.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(Name + " " + Version + " loaded. Press " + ToggleKey.Value + " in game to become the Allfather.");
        }

        // true while a UI panel is open, so keys don't also work the world
        public static bool UiBlocking()
        {
            // Any exception thrown while asking the game about its UI is swallowed and the method
            // reports not blocked, so input keeps working rather than locking up.
            try
            {
                // The config menu counts first, so while it is open no world key of this plugin
                // acts.
                if (ConfigMenu.Open) return true; // the F10 menu eats every key
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                // Because && binds tighter than ||, the radial check counts only when piece
                // selection is not visible; piece selection being visible blocks on its own.
                if (Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                    || TextInput.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                    || Hud.IsPieceSelectionVisible() || Hud.IsPieceSelectionVisible() == false
                       && Hud.InRadial()) return true;
            }
            catch { }
            // Reached when no panel, chat, console or map is open, or when a query above threw.
            return false;
        }

        /// <summary>
        /// Runs once a frame and is ordered so cheap exits come first: character change, no player,
        /// then the keys that work without the mantle, then the world ticks, then the mantle-only
        /// work. Anything placed after the early returns runs only while the mantle is on and the
        /// player is alive.
        /// </summary>
        void Update()
        {
            // Null in the main menu and while no character is loaded; the owner check below treats
            // that as a change of owner too.
            Player p = Player.m_localPlayer;

            // A new character must not wake up wearing the armour the previous one had. The mod's
            // state belongs to a player, and when that player is gone the state is void.
            if (!ReferenceEquals(p, _owner))
            {
                // The owner is recorded before the reset, so the reset happens once per change and
                // not every frame.
                _owner = p;
                // ResetState runs only if some god state is actually live, so switching to a
                // character with nothing active costs nothing.
                if (Mantle || Flying || Shapeshift.Active || Hide.Invisible) ResetState();
                // Valhalla clings to whoever it brought in, so if this newcomer is not part of
                // that saga the island and its people would linger.
                try { Valhalla.CheckStranded(p); } catch { }
            }

            // With no character, the flags are cleared and the frame ends here, so no tick below
            // ever receives a null player.
            if (p == null)
            {
                Mantle = false; Flying = false;
                OpenWheel = WheelKind.None;
                // Forgetting the saved run speed makes the next SetMantle read a fresh base speed
                // from whichever character comes next.
                _baseRun = -1f;
                return;
            }

            // settings menu
            if (ZInput.GetKeyDown(MenuKey.Value))
            {
                // The menu key is ignored while chat has focus or the console is open, so typing
                // its letter does not open the menu; any other UI panel does not stop it.
                if (Chat.instance == null || !Chat.instance.HasFocus())
                    if (!Console.IsVisible()) ConfigMenu.Toggle();
            }
            // Computed after the menu toggle, so a menu opened this frame already blocks the rest
            // of the frame.
            bool blocked = UiBlocking();
            MapTeleport.Tick(p);
            Scout.Tick();

            // Pressing the toggle key flips the mantle unless ChallengeOdin.BlockToggle vetoes it
            // for this player.
            if (!blocked && ZInput.GetKeyDown(ToggleKey.Value)
                && !ChallengeOdin.BlockToggle(p)) SetMantle(p, !Mantle);

            // Destruction switch: toggle whether your powers break the world.
            if (!blocked && ZInput.GetKeyDown(DestructionKey.Value))
                ToggleDestruction(p);

            // These world systems tick whether or not the mantle is on; Valhalla's errors are
            // logged and do not stop the rest of the frame.
            ChallengeOdin.Tick(p);
            try { Valhalla.Tick(p); } catch (Exception e) { Log.LogWarning("Valhalla: " + e.Message); }
            // Cleanup of summons, trial leftovers and steed leftovers runs every 2 s rather than
            // every frame, also without the mantle.
            _cleanupTimer -= Time.deltaTime;
            if (_cleanupTimer <= 0f) { _cleanupTimer = 2f; Summons.Cleanup(); Trial.Cleanup(); Steed.CleanupLeftovers(); }
            Steed.Update(p);
            AllKnowing.Sync(p);

            // Without the mantle, only the teardown of god-only states runs: the One Above All
            // descends, a standing Decree keeps ticking until it ends, flight stops and any wheel
            // closes. The return keeps everything below from running for a mortal.
            if (!Mantle)
            {
                if (Supreme.Active) Supreme.Descend(p, false);
                if (Judgements.DecreeOn) Judgements.DecreeTick(p);
                Usurp.Tick(p);
                if (Flying) Flight.Stop(p);
                OpenWheel = WheelKind.None;
                return;
            }

            // Dead players can't cast or open wheels
            if (p.IsDead())
            {
                // A dead player falls out of flight and loses any open wheel; the return skips
                // casting, regen and all passive boons until they are alive again.
                if (Flying) Flight.Stop(p);
                OpenWheel = WheelKind.None;
                return;
            }

            // Supreme mode
            bool supreme = false;
            // Supreme.Tick reports whether the One Above All is active this frame; if it throws,
            // supreme stays false and the warning is logged. The result keeps the Left wheel key
            // from opening a wheel.
            try { supreme = Supreme.Tick(p, blocked); } catch (Exception e) { Log.LogWarning("One Above All: " + e.Message); }

            // The Decree: every enemy near you holds still while it stands
            try { Judgements.DecreeTick(p); } catch (Exception e) { Log.LogWarning("Decree: " + e.Message); }
            // Usurp errors are swallowed so the wheels and casting below still run.
            try { Usurp.Tick(p); } catch { }

            // open a wheel
            if (!WheelOpen && !blocked && !supreme && ZInput.GetKeyDown(WheelKey.Value)) OpenWheelOf(WheelKind.Left);
            // Each line checks WheelOpen again, so when two wheel keys go down in the same frame
            // only the first in this order opens. The Ragnarok wheel is refused while disguised.
            if (!WheelOpen && !blocked && ZInput.GetKeyDown(ArmoryKey.Value)) OpenWheelOf(WheelKind.Armory);
            if (!WheelOpen && !blocked && !Disguised && ZInput.GetKeyDown(RagnarokKey.Value)) OpenWheelOf(WheelKind.Ragnarok);
            if (!WheelOpen && !blocked && ZInput.GetKeyDown(WeatherKey.Value)) OpenWheelOf(WheelKind.Weather);
            if (!WheelOpen && !blocked && ZInput.GetKeyDown(ShapeKey.Value)) OpenWheelOf(WheelKind.Shapeshift);

            // The second power: tap to cast, hold for its wheel.
            // While the Grip is live the click is the Grip's.
            bool rmbHeld = Held(SecondKey.Value);
            // holding a body in the air means right click takes it instead
            bool gripHeld = Grip.Holding && !blocked && !WheelOpen && (rmbHeld || ZInput.GetMouseButton(1));
            if (Grip.Holding) Grip.Frame(p, gripHeld);
            // A press the Grip took is forgotten, so releasing it later neither casts nor opens
            // the Right wheel.
            if (gripHeld) _rmbDown = -1f;
            // The press time is recorded only when nothing else claims the key: no Grip hold, no
            // UI, no wheel open.
            if (!gripHeld && !Grip.Holding && !blocked && Down(SecondKey.Value) && !WheelOpen) _rmbDown = Time.time;
            // Example with the 0.25 s default: pressed at 10.00 and still held at 10.30 gives 0.30
            // > 0.25, so the Right wheel opens. The _rmbDown > 0 test treats -1 as no press being
            // tracked.
            if (_rmbDown > 0f && rmbHeld && !WheelOpen && Time.time - _rmbDown > RightClickHoldTime.Value)
                OpenWheelOf(WheelKind.Right);
            if (_rmbDown > 0f && !rmbHeld)
            {
                // Released at 10.20 gives 0.20 <= 0.25, a tap. A release after the Right wheel
                // opened is never a tap, because the wheel's own release makes the selection.
                bool tap = Time.time - _rmbDown <= RightClickHoldTime.Value && OpenWheel != WheelKind.Right;
                _rmbDown = -1f;
                // Passing true for both pressed and held makes the tap a one-frame cast of
                // CurrentRight; it is skipped while UI is up or the player is placing a build
                // piece.
                if (tap && !blocked && !p.InPlaceMode()) { LastCast = Time.time; Powers.Tick(p, CurrentRight, true, true); }
            }

            if (WheelOpen)
            {
                // wheel open: look around, release to choose. A mouse wheel turns the page.
                int pages = Wheel.PageCount(OpenWheel);
                float scroll = ZInput.GetMouseScrollWheel();
                if (pages > 1 && Mathf.Abs(scroll) > 0.01f)
                {
                    // Scrolling down moves one page forward; scrolling up adds pages-1, which
                    // under the modulo steps one page back. With 3 pages on page 0, scrolling up
                    // gives (0+2)%3 = 2, the last page.
                    WheelPage = (WheelPage + (scroll < 0f ? 1 : pages - 1)) % pages;
                    // A page flip drops the highlight, since the same slot index names a different
                    // slot on the new page.
                    WheelHover = -1;
                }
                // Fetched after any page flip, so hover and selection refer to the page now shown.
                List<Slot> slots = Wheel.Page(OpenWheel, WheelPage);
                Vector2 m = ZInput.GetMouseDelta();
                // Mouse y is negated so moving the mouse up moves the pointer up on screen. With
                // sensitivity 4, a delta of (3, 2) moves the pointer by (12, -8).
                WheelCursor += new Vector2(m.x, -m.y) * WheelSensitivity.Value;
                float maxR = 110f;
                // Past 110 the pointer is pulled back onto that circle along its own direction, so
                // it never drifts far off the wheel.
                if (WheelCursor.magnitude > maxR) WheelCursor = WheelCursor.normalized * maxR;
                // Wheel.Sticky receives the previous hover together with the pointer and the slot
                // count, and the result becomes the new highlight.
                WheelHover = Wheel.Sticky(WheelHover, WheelCursor, slots.Count);

                // Every wheel is held open by the key that opened it; the Right wheel is the only
                // one kept open by the second-power key.
                bool held = OpenWheel == WheelKind.Left ? ZInput.GetKey(WheelKey.Value)
                    : OpenWheel == WheelKind.Armory ? ZInput.GetKey(ArmoryKey.Value)
                    : OpenWheel == WheelKind.Ragnarok ? ZInput.GetKey(RagnarokKey.Value)
                    : OpenWheel == WheelKind.Weather ? ZInput.GetKey(WeatherKey.Value)
                    : OpenWheel == WheelKind.Shapeshift ? ZInput.GetKey(ShapeKey.Value)
                    : rmbHeld;
                // Releasing the key, or a UI panel opening, closes the wheel. The kind is saved
                // first because OpenWheel is cleared before Select runs.
                if (!held || blocked)
                {
                    WheelKind kind = OpenWheel;
                    OpenWheel = WheelKind.None;
                    _rmbDown = -1f;
                    // A hover of -1, or one past the page's slot count, closes the wheel without
                    // choosing anything.
                    if (WheelHover >= 0 && WheelHover < slots.Count)
                        Select(p, kind, slots[WheelHover]);
                }
            }

            // Charged leap (stand still, hold Space): basejump up into the flight pose. Read
            // before the double-tap so nothing else treats the Space press as a take-off.
            ChargedJump.Tick(p, blocked);

            // double-tap Space to start/stop flying
            if (!blocked && !WheelOpen && ZInput.GetButtonDown("Jump"))
            {
                // Example with the 0.3 s window: taps at 5.00 and 5.20 give 0.20 < 0.3, so flight
                // toggles. Resetting to -10 means a third tap at 5.40 starts a new pair instead of
                // toggling again.
                if (Time.time - _lastJumpTap < DoubleTapWindow.Value)
                {
                    if (Flying) Flight.Stop(p); else Flight.Start(p);
                    _lastJumpTap = -10f;
                }
                else _lastJumpTap = Time.time;
            }

            // Topping up by 999 every frame keeps the bar full no matter what was spent in
            // between.
            if (InfiniteStamina.Value) p.AddStamina(999f);
            if (InfiniteEitr.Value) p.AddEitr(999f);

            // Re-applied every frame so speed and size stay correct after anything else in the
            // game changes them.
            ApplyLive(p);

            _healTimer -= Time.deltaTime;
            if (_healTimer <= 0f)
            {
                // Each quarter-second tick heals max health × GodRegen / 100 × 0.25. With 300 max
                // health and 4 %, that is 3 health per tick, 12 per second, and none when already
                // full.
                _healTimer = 0.25f;
                if (p.GetHealth() < p.GetMaxHealth())
                    p.Heal(p.GetMaxHealth() * GodRegen.Value / 100f * 0.25f, false);
            }

            Armory.Tick(p);

            _seTimer -= Time.deltaTime;
            if (_seTimer <= 0f && ElementalResist.Value > 0f)
            {
                // Every half second the five status effects in Elemental are removed from the
                // player's status effect manager, which is skipped if the player has none.
                _seTimer = 0.5f;
                SEMan se = p.GetSEMan();
                if (se != null) foreach (int h in Elemental) se.RemoveStatusEffect(h, true);
            }
            Weather.Tick(p);
            Shapeshift.Tick(p);
            CompanionRaven.Ensure(p);
            SpeedUpAttacks(p);
            Flight.Effects(p, Time.deltaTime);

            // breath: only while held
            if (Current != Power.FireBreath || blocked || WheelOpen || Shapeshift.Active || !ZInput.GetButton("Attack"))
                Elements.StopBreath();

            // casting (left-click powers)
            if (!blocked && !WheelOpen && !Shapeshift.Active && Current != Power.Normal && !p.InPlaceMode() && !p.IsTeleporting() && !p.InCutscene())
            {
                // LastCast is refreshed on every frame the attack button is held, not only on the
                // press.
                if (ZInput.GetButton("Attack")) LastCast = Time.time;
                // Powers.Tick gets both the press edge and the held state, which lets the same
                // call serve single casts and held powers.
                Powers.Tick(p, Current, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"));
            }
        }

        // Flip the allfather's destruction on or off, with the effect that marks it.
        public static void ToggleDestruction(Player p)
        {
            bool on = !BuildingDestruction.Value;
            BuildingDestruction.Value = on;
            Vector3 at = p.transform.position;
            if (Mantle)
            {
                Fx.Init();
                Fx.Ring(at, 12f,
                    on ? new Color(1f, 0.45f, 0.15f) : new Color(0.45f, 0.75f, 1f), 0.8f, 1.2f);
                Fx.Flash(at + Vector3.up * 2f,
                    on ? new Color(1f, 0.5f, 0.2f) : new Color(0.5f, 0.8f, 1f), 5f, 15f, 0.4f);
                if (on) Fx.SpawnNamed(Fx.ThunderSfx, at);
            }
            string msg = on ? "Destruction ON: your powers break the world"
                : "Destruction OFF: only creatures are harmed";
            // While the One Above All is active, Destruction stays true even with the setting off,
            // so the message says so.
            if (!on && Supreme.Active) msg += " (except as the One Above All, who breaks everything)";
            p.Message(MessageHud.MessageType.Center, msg);
        }

        /// <summary>
        /// Keeps run speed, body size and armour appearance in step with the current settings and
        /// state, once a frame from Update.
        /// </summary>
        static void ApplyLive(Player p)
        {
            // Run speed is written only after SetMantle has recorded a base speed, and not while
            // shapeshifted. Disguised gets the plain base speed; otherwise, with base 7 and
            // multiplier 2, the speed is 14.
            if (_baseRun > 0f && !Shapeshift.Active)
                p.m_runSpeed = Disguised ? _baseRun : _baseRun * SprintMultiplier.Value;
            GameObject vis = p.GetVisual();
            if (vis != null && !Disguised)
            {
                // One Above All stands taller than Allfather
                Vector3 want = _baseVisScale * GodScale.Value * (Supreme.Active ? Supreme.Scale : 1f);
                // Writing only when the squared difference exceeds 0.000001 (about 0.001 in
                // length) leaves the transform untouched on frames where it already matches.
                if ((vis.transform.localScale - want).sqrMagnitude > 0.000001f)
                    vis.transform.localScale = want;
            }
            // sections toggled in the config menu take effect as soon as you turn them off or on
            if (EtherealArmor.Value != _lastArmor || RotateArmor.Value != _lastRotate)
            {
                _lastArmor = EtherealArmor.Value;
                _lastRotate = RotateArmor.Value;
                Ascension.Refresh(p);
                Ascension.Recolor(p);
            }
        }

        /// <summary>
        /// -1 means no slot is highlighted; Select runs only for an index inside the current page.
        /// </summary>
        public static int WheelHover = -1;
        /// <summary>
        /// -1 means no base run speed has been recorded; SetMantle records it and SetMantle(false),
        /// ResetState and the no-player path clear it.
        /// </summary>
        private static float _baseRun = -1f;
        /// <summary>
        /// The body scale seen when the mantle was taken, restored when it is laid down and used as
        /// the base for every scaling.
        /// </summary>
        private static Vector3 _baseVisScale = Vector3.one;

        // when a power was last cast
        public static float LastCast = -10f;
        public static float LastPowerAttack = -10f;
        /// <summary>
        /// Character's m_animator field, looked up once through AccessTools so each frame only
        /// reads it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_PAnim =
            AccessTools.Field(typeof(Character), "m_animator");

        // drive the attack animation faster
        static void SpeedUpAttacks(Player p)
        {
            if (!p.InAttack()) return;
            Animator an = F_PAnim.GetValue(p) as Animator;
            if (an != null && an.speed < AttackSpeed.Value) an.speed = AttackSpeed.Value;
        }

        /// <summary>
        /// Mouse0 to Mouse6 are consecutive KeyCode values, which is what lets the helpers below
        /// turn one into a button index.
        /// </summary>
        static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;

        // hold-to-cast for a second power that may be a mouse button
        public static bool Held(KeyCode k) { return IsMouse(k) ? ZInput.GetMouseButton((int)k - (int)KeyCode.Mouse0) : ZInput.GetKey(k); }
        public static bool Down(KeyCode k) { return IsMouse(k) ? ZInput.GetMouseButtonDown((int)k - (int)KeyCode.Mouse0) : ZInput.GetKeyDown(k); }


        // Choose a slot on a wheel.
        public static void Select(Player p, WheelKind kind, Slot slot)
        {
            // Time and weather rows act straight from the wheel.
            if (slot.Time >= 0f) { Sky.SetTime(p, slot); return; }
            // A slot with a Time of 0 or more is handled as a time slot, so negative values mark
            // slots that are not.
            if (slot.Weather != null) { Weather.Set(p, slot); return; }
            // the One Above All leaves any other form first
            if (slot.Form == Supreme.Form)
            {
                // Any shapeshift or disguise is ended first, and Toggle is called only if the One
                // Above All is not already active, so choosing it twice does not turn it off.
                if (Shapeshift.Active || Disguised) Shapeshift.Become(p, "");
                if (!Supreme.Active) Supreme.Toggle(p);
                return;
            }
            if (slot.Form != null)
            {
                // Taking another form while the One Above All is active makes it descend first.
                if (Supreme.Active) Supreme.Descend(p, false);
                Shapeshift.Become(p, slot.Form);
                return;
            }
            // An empty weapon name means dismiss; null means the slot is not a weapon slot at all,
            // so the two cases are tested separately.
            if (slot.Weapon == "") { Armory.RemoveAll(p); p.Message(MessageHud.MessageType.Center, "Your weapons return to Asgard"); return; }
            // A summoned weapon sets the left-click power to Normal so clicks swing the weapon and
            // do not cast.
            if (slot.Weapon != null) { Armory.Summon(p, slot); Current = Power.Normal; return; }
            // The OneAboveAll power toggles, unlike the form slot above, so choosing it while
            // active descends.
            if (slot.Power == Power.OneAboveAll) { Supreme.Toggle(p); return; }
            // The Right wheel writes the second power and every other wheel writes the left-click
            // power; the message names the key that will cast it.
            if (kind == WheelKind.Right) CurrentRight = slot.Power; else Current = slot.Power;
            p.Message(MessageHud.MessageType.Center, slot.Name + (kind == WheelKind.Right ? "  (" + SecondKey.Value + ")" : "  (left click)"));
        }

        /// <summary>
        /// Update never reads this; SetMantle shows one saying at random when Wisdom is on.
        /// </summary>
        private static readonly string[] Sayings =
        {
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

        // status effects the elemental resistance clears
        private static readonly int[] Elemental = { "Cold".GetStableHashCode(), "Freezing".GetStableHashCode(),
            "Burning".GetStableHashCode(), "Poison".GetStableHashCode(), "Frost".GetStableHashCode() };

        /// <summary>
        /// Sets Mantle first, then brings the body, gear and effects up or down to match. The run
        /// speed is only recorded when none is stored, so repeated calls do not multiply it twice.
        /// </summary>
        public static void SetMantle(Player p, bool on)
        {
            Mantle = on;
            if (on)
            {
                Fx.Init();
                // One call takes on the whole set: helmet, chest, legs, cape and stats together.
                ArmorSets.Set gear = ArmorSets.Advance();
                Ascension.Begin(p);
                // wider inventory (grows only, never shrinks - so bags and gear still fit)
                try
                {
                    Inventory inv = p.GetInventory();
                    // Clamped to 4–9: 8 grows a 4-row inventory to 8, 12 acts as 9, and an
                    // inventory already taller is left as is, never shrunk.
                    int want = Mathf.Clamp(InventoryRows.Value, 4, 9);
                    if (inv != null && inv.GetHeight() < want) p.SetInventorySize(want);
                } catch (Exception e) { Log.LogWarning("Inventory rows: " + e.Message); }
                // Records the mortal speed only if none is stored, so the base stays the unboosted
                // value.
                if (_baseRun < 0f) _baseRun = p.m_runSpeed;
                p.m_runSpeed = _baseRun * SprintMultiplier.Value;
                GameObject vis = p.GetVisual();
                // The current visual scale is saved before it is enlarged, so turning back
                // restores the true size.
                if (vis != null) { _baseVisScale = vis.transform.localScale; vis.transform.localScale = _baseVisScale * GodScale.Value; }
                p.Message(MessageHud.MessageType.Center,
                    RotateArmor.Value ? "The Allfather awakens, clad in " + gear.Name : "The Allfather awakens");
                if (Wisdom.Value)
                    p.Message(MessageHud.MessageType.TopLeft, "“" + Sayings[UnityEngine.Random.Range(0, Sayings.Length)] + "”");
                p.Message(MessageHud.MessageType.TopLeft,
                    "Wheels: hold " + WheelKey.Value + ", " + SecondKey.Value + ", " + ArmoryKey.Value + ", " + WeatherKey.Value + ". Double-tap Space to fly. F calls Odin.");
            }
            else
            {
                // Teardown stops flight and dismisses the steed first, plays the departing bolts,
                // flash, thunder and shake, then clears weapons, weather, forms, invisibility,
                // raven, disguise and ascension before restoring speed and size.
                if (Flying) Flight.Stop(p);
                if (Steed.Active) Steed.Dismiss();
                Vector3 at = p.transform.position;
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
                // Restores the mortal speed and marks it unrecorded, so the next transformation
                // reads it again.
                if (_baseRun > 0f) { p.m_runSpeed = _baseRun; _baseRun = -1f; }
                GameObject vis = p.GetVisual();
                if (vis != null) vis.transform.localScale = _baseVisScale;
                p.Message(MessageHud.MessageType.Center, "You are mortal again");
            }
        }

        // Take the flight pose as late as possible, once per frame: after every
        // animator, camera, ragdoll and VFX write of the frame. Moving or lowering the
        // visual any earlier gets overwritten before it is drawn.
        void LateUpdate()
        {
            try
            {
                // The pose is laid here only when FlightPose.PosedFrame is more than two frames
                // old. Any exception from the four calls is logged under the FlightPose label and
                // the frame goes on.
                if (Time.frameCount - FlightPose.PosedFrame > 2)
                {
                    FlightPose.Tick(Player.m_localPlayer, Time.deltaTime);
                    FlightPose.Reach(Player.m_localPlayer);   // after the pose is laid, for the weapons
                }
                Steed.Pose(Time.deltaTime);
                Ascension.LateTick(Player.m_localPlayer);
                Hide.LateTick(Player.m_localPlayer);      // you stay invisible however much you are dressed again
            }
            catch (Exception e) { Log.LogWarning("FlightPose: " + e.Message); }
        }

        void OnGUI()
        {
            // Nothing is drawn without a character. The trial, scout, challenge and map hints draw
            // with or without the mantle, the wheel only with it, and the config menu always.
            if (Player.m_localPlayer == null) return;
            Trial.DrawHud();
            Scout.DrawHud();
            ChallengeOdin.DrawHud();
            MapTeleport.DrawHint();
            if (Mantle) Wheel.Draw();
            ConfigMenu.Draw();
        }

        // Clear the Allfather's state when the character changes. The state is a property of a
        // player, not of the mod: without this the next character woke up already Allfather.
        private static void ResetState()
        {
            Mantle = false; Flying = false; OpenWheel = WheelKind.None; Disguised = false;
            _baseRun = -1f;
            try { Shapeshift.End(null, false); } catch { }
            Hide.Invisible = false;
            AllKnowing.Reset(null);
            try { CompanionRaven.Remove(); } catch { }
            try { Elements.StopBreath(); } catch { }
            // Steed state is cleared by hand rather than through Dismiss.
            Steed.Current = null; Steed.Mounted = false;
            Weather.OdinStorm = false; Weather.Forced = ""; Weather.TempOverride = false;
            try { Trial.Reset(); } catch { }
            try { Scout.Clear(); } catch { }
            ChallengeOdin.Reset();
            try { Valhalla.Reset(); } catch { }
        }

        // Put on or take off a disguise. With civilian clothes on, a disguise dresses you in a
        // random set of ordinary clothes.
        public static void SetDisguise(Player p, bool on)
        {
            Disguised = on;
            // A new random civilian set is picked only when putting the disguise on with
            // CivilianClothes enabled; taking it off picks nothing.
            if (on && CivilianClothes.Value)
            {
                ArmorSets.Set set = ArmorSets.NewCivilian();
                p.Message(MessageHud.MessageType.TopLeft, "You walk among mortals, dressed in " + set.Name);
            }
            GameObject vis = p.GetVisual();
            // Disguised shows the base scale, otherwise GodScale. The One Above All size is not
            // included here, but ApplyLive sets it on the next frame while not disguised.
            if (vis != null) vis.transform.localScale = _baseVisScale * (on ? 1f : GodScale.Value);
            Ascension.Refresh(p);
        }
    }

}
