/*
 * Builds and draws the radial selection wheels and a two-line status HUD with Unity's
 * immediate-mode GUI. Static slot lists hold the powers, weapons and tools. Page and PageCount
 * split them into pages for each wheel kind, and switch to other lists while Supreme is active or
 * the player is disguised. Draw runs once per GUI pass: it builds textures and styles on first
 * use, prints the HUD while no wheel is open, and otherwise lays out the current page around the
 * screen centre. IndexFromCursor and Sticky turn a cursor offset into a slot index using the same
 * clockwise-from-top angle that Draw places slots at, and item icons are fetched from ObjectDB
 * only when first needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Allfather.Wheel;

namespace Allfather;

/// <summary>
/// Textures, styles and dealt icons are kept in static fields, so they are built once and then
/// reused every frame.
/// </summary>
public static class Wheel
{
    /// <summary>
    /// This is a white, soft-edged circle. Every round shape is this texture tinted through
    /// GUI.color, so it must stay white. Build creates it.
    /// </summary>
    private static Texture2D _disc;
    /// <summary>
    /// The wedge texture is keyed by slot count, because the wedge's angular width depends on how
    /// many slots share the circle.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> _wedges = new();
    /// <summary>
    /// The styles are created in Build from GUI.skin. _hudSmall is copied from _hud the first time
    /// the HUD is drawn.
    /// </summary>
    private static GUIStyle _title, _desc, _label, _hud, _hudSmall;
    /// <summary>
    /// Dark is the face colour of plain power wedges. Draw uses Gold for the HUD's first line, the
    /// slot name in the hub and the cursor dot.
    /// </summary>
    private static readonly Color Gold = Theme.Orange, Dark = new(0.1f, 0.075f, 0.05f, 0.86f);

    /// <summary>
    /// Maps each power to its display name, description and candidate icon item names, listed in
    /// order of preference. Any power not matched falls back to its enum name and an empty
    /// description. P copies this data into slots, so editing text here changes every wheel that
    /// lists the power.
    /// </summary>
    public static PowerInfo Info(Power p) => p switch
    {
        Power.Normal => new("Mortal Arms", "Your own weapon. Left click attacks as normal.", "ShieldBanded", "ShieldWood"),
        Power.Lightning => new("Allfather's Lightning", "Hold to unleash lightning that leaps from enemy to enemy.", "StaffLightning", "Thunderstone"),
        Power.ValknutBlast => new("Valknut Blast", "A vast valknut blazes in the sky and every enemy around you falls at once.", "TrophyDraugrElite"),
        Power.Valhalla => new("Valhalla", "Ride the Bifröst to Valhalla, an island of meadows in a ring of water, floating in the void beyond the world. Friendly herds to hunt, clear skies, room to build your hall. Use again to return.", "TankardOdin", "MeadTasty", "CookedMeat"),
        Power.Draupnir => new("Draupnir", "Odin's golden ring drips treasure: rubies, amber pearls, amber and silver necklaces to sell to Haldor.", "SilverNecklace", "Ruby", "Coins"),
        Power.Challenge => new("Challenge Odin", "Prove you are the true Allfather. Surely nothing bad will happen.", "HelmetOdin"),
        Power.Trial => new("Trial of Odin", "Call down the spirits of Valhalla in waves, then their Champion. A worthy fight for a god. Win for treasure and Odin's blessing. Use again to abandon it.", "TrophyDraugrFem", "TrophySkeletonHildir"),
        Power.Mjolnir => new("Mjölnir", "Tap: hurl Thor's hammer. It ricochets between enemies, calling lightning on each, and returns. Hold: it drinks the storm. Release to bring it crashing down.", "SledgeStagbreaker", "SledgeIron"),
        Power.Gungnir => new("Gungnir", "Hurl a spectral spear that homes in, strikes whatever stands in its way, and returns to your hand.", "SpearGold", "SpearCarapace"),
        Power.Grip => new("Odin's Grip", "Hold to seize an enemy, one of your tamed animals, a log, a boulder torn from the ground or anything lying about in coils of black mist, and lift it into the air (scroll to draw it in or push it away). Let go to hurl it where you aim: whatever it slams into bursts and craters, and everything near takes the blow. Or right click to just drop it, unharmed.", "BeltStrength", "Thunderstone"),
        Power.Storm => new("Wrath of the Storm", "Call a storm of lightning down where you look.", "Thunderstone", "StaffLightning"),
        Power.Wolves => new("Geri & Freki", "Odin's wolves come down from Valhalla to hunt at your side.", "TrophyWolf"),
        Power.Einherjar => new("Einherjar", "Viking spirits descend from Valhalla to fight for you.", "TrophyFallenWarrior", "TrophyDraugrElite", "TrophySkeleton"),
        Power.Bifrost => new("Thunderstep", "Become a bolt of lightning and strike down wherever you look.", "FireworksRocket_Cyan"),
        Power.Fimbulwinter => new("Fimbulwinter", "An endless-winter blast freezes and hurls back everything around you.", "FreezeGland", "StaffIceShards"),
        Power.Ravens => new("Huginn & Muninn", "Your ravens reveal the map, count and mark every enemy and viking around you, and find the boss altars (the nearest of each), dungeons and traders, pinning them on your map.", "Feathers"),
        Power.Thunderblood => new("Thunderblood", "Hold to hurl the red lightning of the Thunderblood staff.", "StaffThunderBlood", "MoldStaffthunderblood"),
        Power.RavenSwarm => new("Murder of Ravens", "A flock of ravens dives on your enemies and tears at them.", "CelestialFeather", "TrophyDeer"),
        Power.Fenrir => new("Fenrir", "Call the great black wolf to your side. Use again to ride him, and again to get off.", "CapeWolf", "WolfPelt"),
        Power.Fireball => new("Surtr's Fireball", "Hold to hurl great fireballs that explode on impact.", "StaffFireball", "SurtlingCore"),
        Power.FireBreath => new("Breath of Muspelheim", "Hold to breathe a torrent of fire.", "SurtlingCore", "Torch"),
        Power.RingOfFire => new("Ring of Fire", "A blast of flame around you; the ground keeps burning.", "Flametal", "SurtlingCore"),
        Power.FireRain => new("Rain of Fire", "Fire falls from the sky where you look.", "StaffClusterbomb"),
        Power.IceBarrage => new("Ice Barrage", "Hold to fire a storm of ice shards.", "StaffIceShards", "FreezeGland"),
        Power.Earthquake => new("Earthquake", "The earth splits around you in waves of stone.", "Stone", "SledgeStagbreaker"),
        Power.Miasma => new("Hel's Miasma", "A cloud of poison where you look.", "Ooze", "Guck"),
        Power.Vines => new("Vines of Yggdrasil", "Roots of the world tree burst up, coil around your enemies, hold them and crush them.", "StaffGreenRoots", "Root"),
        Power.Dig => new("Dig & Mine", "Hold to dig into the ground and mine rock, ore and trees where you look.", "IronOre", "CopperOre"),
        Power.Raise => new("Raise Earth", "Hold to raise the ground where you look.", "Stone"),
        Power.Flatten => new("Flatten", "Hold to level the ground where you look to the height you stand on.", "BlackMarble"),
        Power.Smooth => new("Smooth", "Hold to smooth the ground where you look.", "Grausten", "Flint"),
        Power.Decree => new("Odin's Decree", "On or off. While Odin's decree stands, every enemy around you is held where it stands, bound in gold, unable to move or strike. Any that come near are bound too. Use again to lift it.", "BellFragment"),
        Power.RestoreHall => new("Restore Valhalla", "In Valhalla, near the hall: every piece of the hall that's gone is raised again where it stood, and every damaged one is mended.", "FineWood"),
        Power.OneAboveAll => new("The One Above All", "Ascend beyond the Allfather. Radiant, vast and crowned in light. G: Let There Be Light. B: The Final Judgement. Use again to return.", "HelmetCrownofValheim"),
        Power.LetThereBeLight => new("Let There Be Light", "A pillar of creation falls from the heavens where you look and unmakes everything within 30 m.", "Lantern"),
        Power.Sunbeam => new("Sunbeam", "Hold to pour a beam of sunlight from your hand. It burns through everything it touches.", "FireworksRocket_Yellow"),
        Power.Starfall => new("Starfall", "Hold to rain falling stars where you look.", "FireworksRocket_White"),
        Power.EventHorizon => new("Event Horizon", "Open a well of darkness where you look. It drags every foe nearby into itself, then collapses.", "QueenDrop"),
        Power.Unmake => new("Unmake", "Whatever you look at dissolves into light: creature, tree, rock, or (with destruction on) building.", "DragonTear"),
        Power.Supernova => new("Supernova", "You blaze like a dying star: everything within 40 m is burned away.", "MoltenCore"),
        Power.FinalJudgement => new("The Final Judgement", "Every foe within 100 m is seized in light, lifted into the sky and unmade.", "CrownJewel"),
        Power.Benediction => new("Benediction", "Light pours down: you and everyone and everything friendly near you are healed, cleansed and rested.", "MeadHealthMajor"),
        Power.Omnipresence => new("Omnipresence", "You are simply there: appear wherever you look, up to 600 m away.", "Wisp"),
        Power.Rewrite => new("Rewrite", "Reality is rewritten: every enemy within 30 m becomes a harmless hen, hare or deer. Bosses are beyond it.", "ChickenEgg"),
        Power.EternalDawn => new("Eternal Dawn", "The sun rises at your word and the sky clears, and every foe within 80 m burns in its light.", "AmberPearl"),
        Power.HaloOfBlades => new("Halo of Blades", "Eight blades of light circle you, 6 m out, for 30 seconds, and fly out at any foe within 22 m, strike and return. Use again to dismiss them.", "KnifeVoid"),
        Power.Usurp => new("Usurp the Allfather", "Challenge Odin again. This time you are the stronger: tear his power from him, his lightning, his spear and his ravens, and make them yours. Your powers and fists strike twice as hard from then on.", "BlackCore"),
        Power.Command => new("Odin's Command", "The creature you look at kneels and becomes yours. Even bosses.", "Wishbone", "TrophyBoar"),
        Power.Valknut => new("Mark of the Valknut", "Odin's knot of the slain. Whatever you look at dies. Even bosses.", "TrophyDraugrElite", "BlackCore"),
        Power.Huginn => new("Huginn", "Send away (or call back) the raven that follows you.", "Demister"),
        Power.Invisibility => new("Wanderer's Cloak", "Become invisible. Enemies lose you completely. Use again to reappear.", "CapeOdin", "CapeFeather"),
        Power.Loki => new("Loki's Trick", "The creature you look at becomes a different creature.", "TrophyGreydwarfShaman", "Ooze"),
        Power.Dismiss => new("Return to Valhalla", "Send all your summons home.", "TrophySkeletonPoison"),
        Power.Meteor => new("Ragnarök", "Call a burning star down from the heavens. It leaves a crater.", "FlametalOreNew", "FlametalOre", "MineRock_Meteorite"),
        _ => new(p.ToString(), string.Empty),
    };

    /// <summary>Left click wheel: Odin's Might, The Elements and Shape the Earth.</summary>
    public static readonly List<List<Slot>> LeftPages = new()
    {
        new() { P(Power.Normal), P(Power.Lightning), P(Power.Thunderblood), P(Power.Gungnir), P(Power.Mjolnir), P(Power.Grip), P(Power.Valknut), P(Power.Storm), P(Power.Meteor), P(Power.RavenSwarm), P(Power.Fimbulwinter) },
        new() { P(Power.Fireball), P(Power.FireBreath), P(Power.RingOfFire), P(Power.FireRain), P(Power.IceBarrage), P(Power.Earthquake), P(Power.Miasma), P(Power.Vines) },
        new() { P(Power.Dig), P(Power.Raise), P(Power.Flatten), P(Power.Smooth) },
    };
    /// <summary>
    /// Holds the three left pages flattened in page order, 23 slots in all. Slots(Left) returns
    /// this list, while Page and PageCount read LeftPages directly.
    /// </summary>
    public static readonly List<Slot> LeftSlots = LeftPages.SelectMany(x => x).ToList();

    /// <summary>
    /// Each call creates a new Slot. A power listed twice, such as Normal on the first left page
    /// and on Radiance, therefore gets two independent slot objects, each with its own icon state.
    /// </summary>
    private static Slot P(Power p)
    {
        var i = Info(p);
        return new Slot { Power = p, Name = i.Name, Desc = i.Desc, Icons = i.Icons };
    }

    /// <summary>
    /// In a weapon slot the prefab name doubles as the icon item name. Put Away entries pass an
    /// empty prefab, so Weapon is empty rather than null. DealIcons treats such a slot as a
    /// non-weapon and deals it a Wishbone or BeltStrength icon. Draw tints it warm because Weapon
    /// is not null. Extra strings are stored as given.
    /// </summary>
    private static Slot W(string prefab, string name, string desc, params string[] extra) =>
        new Slot
        {
            Weapon = prefab, Name = name, Desc = desc, Extra = extra,
            Icons = prefab == string.Empty ? new[] { "Wishbone", "BeltStrength" } : new[] { prefab },
        };

    /// <summary>Right click wheel.</summary>
    public static readonly List<Slot> RightWill = new()
    {
        P(Power.Bifrost), P(Power.ValknutBlast), P(Power.Decree), P(Power.Command),
        P(Power.Invisibility), P(Power.Wolves), P(Power.Einherjar), P(Power.Loki), P(Power.Dismiss),
    };
    /// <summary>
    /// The Realm list follows the Will list in RightSlots and in RightPages.
    /// </summary>
    public static readonly List<Slot> RightRealm = new()
    {
        P(Power.Ravens), P(Power.Huginn), P(Power.Draupnir), P(Power.Valhalla),
        P(Power.RestoreHall), P(Power.Trial),
    };
    /// <summary>
    /// Contains 15 slots, Will followed by Realm. The Challenge slot lives only on the third page
    /// of RightPages, so it is not in this flat list.
    /// </summary>
    public static readonly List<Slot> RightSlots = RightWill.Concat(RightRealm).ToList();
    private static List<List<Slot>> _rightPages;
    /// <summary>
    /// Built on first read, so each read returns the same three list objects. The third page holds
    /// only Challenge, and Draw titles that page "???".
    /// </summary>
    public static List<List<Slot>> RightPages => _rightPages ??= new()
    {
        RightWill, RightRealm,
        new() { P(Power.Challenge) },
    };
    /// <summary>Radiance replaces the left wheel, Dominion the right wheel, while Supreme is active.</summary>
    public static readonly List<Slot> Radiance = new()
    {
        P(Power.Normal), P(Power.LetThereBeLight), P(Power.Sunbeam), P(Power.Starfall),
        P(Power.EventHorizon), P(Power.Unmake), P(Power.Supernova),
    };
    /// <summary>
    /// Page returns Radiance or Dominion whole while Supreme is active, and PageCount reports one
    /// page. These lists are never split, whatever their length.
    /// </summary>
    public static readonly List<Slot> Dominion = new()
    {
        P(Power.FinalJudgement), P(Power.Benediction), P(Power.Omnipresence), P(Power.Rewrite),
        P(Power.EternalDawn), P(Power.HaloOfBlades), P(Power.Usurp),
    };
    /// <summary>
    /// Wraps W and adds a Super tag, one short word per weapon. Other parts of the program read
    /// this tag; this file only stores it.
    /// </summary>
    private static Slot R(string prefab, string super, string name, string desc, params string[] extra)
    {
        var s = W(prefab, name, desc, extra);
        s.Super = super;
        return s;
    }
    /// <summary>
    /// Holds 26 slots. ArmoryPages cuts them into pages of PageSize, and only the first of those
    /// pages starts with Put Away.
    /// </summary>
    public static readonly List<Slot> ArmorySlots = new()
    {
        W(string.Empty, "Put Away", "Send your divine weapons back to Asgard."),
        W("THSwordGold_BloodLightning", "Thunderblood Greatsword", "A divine greatsword crackling with red lightning."),
        W("SpearGold_BloodLightning", "Thunderblood Spear", "A divine spear crackling with red lightning."),
        W("SledgeGold_BloodLightning", "Thunderblood Sledge", "A divine sledge crackling with red lightning."),
        W("BattleaxeGold_BloodLightning", "Thunderblood Battleaxe", "A divine battleaxe crackling with red lightning."),
        W("AtgeirGold_BloodLightning", "Thunderblood Atgeir", "A divine atgeir crackling with red lightning."),
        W("SwordGold_BloodLightning", "Sword & Shield", "A Thunderblood sword with a Bloodgold shield.", "ShieldGold"),
        W("THSwordGold_FrostFire", "Frostfire Greatsword", "A greatsword of frozen flame."),
        W("SwordGold_FrostFire", "Frostfire Sword", "A sword of frozen flame.", "ShieldGold"),
        W("SledgeGold_FrostFire", "Frostfire Sledge", "A sledge of frozen flame."),
        W("SwordDyrnwyn", "Dyrnwyn", "The legendary burning blade."),
        W("THSwordKrom", "Krom", "The great black-metal greatsword."),
        W("SwordMistwalker", "Mistwalker", "The glowing blade of the Mistlands."),
        W("MaceSilver", "Frostner", "The frost-bound silver mace.", "ShieldSerpentscale"),
        W("THSwordSlayerLightning", "Slayer", "The Ashlands greatsword, charged with lightning."),
        W("SwordNiedhoggLightning", "Nidhogg", "The Ashlands sword, charged with lightning.", "ShieldFlametal"),
        W("AxeBerzerkrLightning", "Berzerkr Axes", "Twin Ashlands axes, charged with lightning."),
        W("AxeJotunBane", "Jotun Bane", "The giant-slaying axe."),
        W("SledgeDemolisher", "Demolisher", "The great Mistlands hammer."),
        W("AtgeirHimminAfl", "Himmin Afl", "The lightning atgeir."),
        W("KnifeSkollAndHati", "Skoll and Hati", "Twin knives named for the wolves that chase the sun and moon."),
        W("FistFenrirClaw", "Fenris Claws", "Claws of the great wolf."),
        W("SpearChitin", "Abyssal Harpoon", "Hook your prey and drag it in."),
        W("BowGold_BloodLightning", "Thunderblood Bow", "A divine bow, with a quiver of Bloodgold arrows.", "ArrowBloodGold:200"),
        W("BowDraugrFang", "Draugr Fang", "The poison bow, with a quiver of charred arrows.", "ArrowCharred:200"),
        W("CrossbowRipperLightning", "Ripper", "The Ashlands crossbow, with charred bolts.", "BoltCharred:200"),
    };
    /// <summary>
    /// Holds 9 slots, which is within PageSize + 2, so the fallback rule in PageCount and Page
    /// shows all of them on a single page.
    /// </summary>
    public static readonly List<Slot> RagnarokSlots = new()
    {
        W(string.Empty, "Put Away", "Send the weapons of Ragnarök back to Asgard."),
        R("THSwordSlayerBlood", "cleave", "The World-Cleaver", "Every swing sends a wave of red lightning 55 m ahead, cutting through everything in its path."),
        R("SwordNiedhoggBlood", "fire", "Surtr's Sunder", "The fire giant's blade: every swing hurls a wall of flame 50 m across the land.", "ShieldFlametal"),
        R("SledgeGold", "quake", "Worldbreaker", "Every blow splits the earth: a shockwave tears out 25 m all around and leaves a crater."),
        R("BattleaxeGold_FrostFire", "ring", "Tyr's Reckoning", "Every swing cleaves all the way round you, 20 m out."),
        R("AtgeirGold_FrostFire", "arc", "Heimdall's Horizon", "Every sweep reaches 35 m to either side; the power attack, all the way round."),
        R("SpearSplitner_Lightning", "beam", "Jörmungandr's Fang", "Every thrust is a beam that runs 100 m ahead. Throw it (middle mouse) and it falls like a star."),
        R("BowAshlandsStorm", "star", "Skaði's Starbow", "Every arrow is a falling star that bursts where it lands.", "ArrowBloodGold:200"),
        R("FistGold_BloodLightning", "maw", "Fenrir's Maw", "Every blow bursts out in a 25 m cone of the great wolf's fury."),
    };
    /// <summary>While you are disguised, only mortal weapons are offered.</summary>
    public static readonly List<Slot> MortalSlots = new()
    {
        W(string.Empty, "Put Away", "Put your weapons away."),
        W("SwordIron", "Iron Sword", "An honest iron sword, with a banded shield.", "ShieldBanded"),
        W("AxeIron", "Iron Axe", "A woodsman's iron axe, with a banded shield.", "ShieldBanded"),
        W("MaceIron", "Iron Mace", "A plain iron mace, with a wooden shield.", "ShieldWood"),
        W("Battleaxe", "Battleaxe", "A heavy iron battleaxe."),
        W("SledgeIron", "Iron Sledge", "A blacksmith's sledge."),
        W("AtgeirIron", "Iron Atgeir", "A simple polearm."),
        W("SpearBronze", "Bronze Spear", "A hunter's spear."),
        W("KnifeCopper", "Copper Knife", "A belt knife."),
        W("BowFineWood", "Fine Wood Bow", "A good hunting bow, with iron arrows.", "ArrowIron:100"),
        W("BowHuntsman", "Huntsman Bow", "A huntsman's bow, with fire arrows.", "ArrowFire:100"),
    };
    private static List<List<Slot>> _mortalPages;
    public static readonly List<Slot> MortalTools = new()
    {
        W(string.Empty, "Put Away", "Put your tools away."),
        W("Hammer", "Hammer", "Build (every piece is still known to you)."),
        W("Hoe", "Hoe", "Level and pave the ground."),
        W("Cultivator", "Cultivator", "Till the soil and plant."),
        W("PickaxeIron", "Iron Pickaxe", "A miner's iron pick."),
        W("AxeBronze", "Woodcutter's Axe", "A bronze axe for felling trees."),
        W("FishingRod", "Fishing Rod", "A rod and a pouch of bait.", "FishingBait:20"),
        W("Torch", "Torch", "Light in the dark."),
    };
    /// <summary>
    /// Built once from the two mortal lists. Neither list is passed to DealIcons, so their icons
    /// are resolved one slot at a time by IconFor.
    /// </summary>
    private static List<List<Slot>> MortalPages => _mortalPages ??= new() { MortalSlots, MortalTools };
    /// <summary>
    /// Chosen afresh on every call. Toggling disguise while the armory is open switches page lists,
    /// and Page clamps the page index into the new count: page 3 of 4 becomes page 1 of 2.
    /// </summary>
    private static List<List<Slot>> ArmoryNow => Plugin.Disguised ? MortalPages : ArmoryPages;

    private static List<List<Slot>> _armoryPages;
    public static List<List<Slot>> ArmoryPages
    {
        get
        {
            // The result is cached after the first build. ArmorySlots must not change length
            // afterwards, or the cached pages go stale.
            if (_armoryPages != null) return _armoryPages;
            _armoryPages = new();
            // Splits 26 slots into chunks of 10, 10 and 6. ToolSlots is then appended, giving 4
            // pages. Draw titles the last index as the tools page.
            for (int i = 0; i < ArmorySlots.Count; i += PageSize)
                _armoryPages.Add(ArmorySlots.GetRange(i, Mathf.Min(PageSize, ArmorySlots.Count - i)));
            _armoryPages.Add(ToolSlots);
            return _armoryPages;
        }
    }
    /// <summary>
    /// Tools count as weapons in the first pass of DealIcons, so each one shows the icon of its own
    /// item.
    /// </summary>
    public static readonly List<Slot> ToolSlots = new()
    {
        W(string.Empty, "Put Away", "Send your divine weapons and tools back to Asgard."),
        W("Hammer", "Hammer", "Build anything (every piece is known while you are the Allfather)."),
        W("Hoe", "Hoe", "Level, raise and pave the ground."),
        W("Cultivator", "Cultivator", "Till the soil and plant (every seed is known)."),
        W("Scythe", "Scythe", "Reap whole fields of crops in one sweep."),
        W("PickaxeBlackMetal", "Pickaxe", "A black-metal pickaxe that breaks any ore."),
        W("AxeBlackMetal", "Woodcutter's Axe", "A black-metal axe for felling any tree."),
        W("FishingRod", "Fishing Rod", "A rod and a pouch of bait.", "FishingBait:50"),
        W("Torch", "Torch", "Light in the dark."),
    };

    /// <summary>
    /// Wheels paged from a flat list use up to this many slots per page.
    /// </summary>
    public const int PageSize = 10;
    /// <summary>
    /// Returns the slots per page for lists paged by the fallback rule. The left wheel is given two
    /// fewer.
    /// </summary>
    private static int Size(WheelKind k) => k == WheelKind.Left ? PageSize - 2 : PageSize;
    /// <summary>
    /// Supreme collapses the left and right wheels to one page. The left, armory and right wheels
    /// count their fixed page lists. Any other wheel shows up to Size + 2 slots (12) on one page
    /// and otherwise rounds up. For example, a list of 25 slots gives (25 + 9) / 10 = 3 pages, and
    /// a list of 13 gives 2 pages.
    /// </summary>
    public static int PageCount(WheelKind k) =>
        Supreme.Active && (k == WheelKind.Left || k == WheelKind.Right) ? 1
        : k == WheelKind.Left ? LeftPages.Count
        : k == WheelKind.Armory ? ArmoryNow.Count
        : k == WheelKind.Right ? RightPages.Count
        : Slots(k).Count <= Size(k) + 2 && k != WheelKind.Left ? 1 : Mathf.Max(1, (Slots(k).Count + Size(k) - 1) / Size(k));

    /// <summary>
    /// Must stay in step with PageCount, branch for branch, because Draw and CurrentIndex index
    /// into the list this returns using counts taken from PageCount.
    /// </summary>
    public static List<Slot> Page(WheelKind k, int page)
    {
        if (Supreme.Active && k == WheelKind.Left) return Radiance;
        if (Supreme.Active && k == WheelKind.Right) return Dominion;
        if (k == WheelKind.Left) return LeftPages[Mathf.Clamp(page, 0, LeftPages.Count - 1)];
        if (k == WheelKind.Armory) return ArmoryNow[Mathf.Clamp(page, 0, ArmoryNow.Count - 1)];
        if (k == WheelKind.Right) return RightPages[Mathf.Clamp(page, 0, RightPages.Count - 1)];
        var all = Slots(k);
        // A short list is returned whole, so a page can hold up to 12 slots, two more than
        // PageSize.
        if (all.Count <= Size(k) + 2 && k != WheelKind.Left) return all;
        // With 25 slots and page 2, start is 20 and GetRange takes min(10, 5) = 5 slots. An
        // out-of-range page is clamped to the last page first.
        int start = Mathf.Clamp(page, 0, PageCount(k) - 1) * Size(k);
        return all.GetRange(start, Mathf.Min(Size(k), all.Count - start));
    }

    /// <summary>
    /// Lists every slot of a wheel, ignoring pages. Weather slots are fetched anew on each call,
    /// while shapeshift slots are cached in _forms. The armory case returns the divine list even
    /// while disguised, unlike Page.
    /// </summary>
    public static List<Slot> Slots(WheelKind k) => k switch
    {
        WheelKind.Right => RightSlots,
        WheelKind.Armory => ArmorySlots,
        WheelKind.Ragnarok => RagnarokSlots,
        WheelKind.Weather => Weather.Slots(),
        WheelKind.Shapeshift => _forms ??= Shapeshift.Slots(),
        _ => LeftSlots,
    };

    /// <summary>
    /// Filled on the first Shapeshift request and kept for the rest of the session.
    /// </summary>
    private static List<Slot> _forms;

    /// <summary>
    /// Labels mouse keys for the HUD and headers. KeyCode.Mouse3 and Mouse4 are shown one number
    /// higher, as Mouse4 and Mouse5.
    /// </summary>
    private static string KeyName(KeyCode k) => k == KeyCode.Mouse2 ? "MMB" : k == KeyCode.Mouse3 ? "Mouse4" : k == KeyCode.Mouse4 ? "Mouse5" : k.ToString();
    /// <summary>
    /// Returns the degrees each wedge spans, for example 8 slots gives 45°.
    /// </summary>
    private static float Seg(int n) => 360f / n;

    /// <summary>Reusing the current wedge while the cursor is deeper inside it makes the wheel stop flickering.</summary>
    public static int Sticky(int current, Vector2 c, int n)
    {
        // The raw index comes first. Inside the dead zone it is -1, and the current selection is
        // kept.
        int i = IndexFromCursor(c, n);
        // With no current selection, or when the raw index already agrees, the raw index is used
        // as is.
        if (i < 0 || current < 0 || i == current) return i < 0 ? current : i;
        // Measures the angle the same way IndexFromCursor does, so the two can be compared.
        float ang = Mathf.Atan2(c.x, -c.y) * Mathf.Rad2Deg;
        if (ang < 0) ang += 360f;
        // Switches only once the cursor is more than 0.62 of a segment from the current slot's
        // centre. For 8 slots the limit is 27.9°, so a cursor at 25° keeps slot 0 even though the
        // raw index is 1, while one at 30° moves to slot 1.
        return Mathf.Abs(Mathf.DeltaAngle(ang, current * Seg(n))) > Seg(n) * 0.62f ? i : current;
    }

    public static int IndexFromCursor(Vector2 c, int n)
    {
        // A dead zone of 25 units around the centre selects nothing, so a cursor resting near the
        // hub does not pick a slot.
        if (c.magnitude < 25f) return -1;
        // The angle is measured clockwise from straight up in GUI coordinates, where y grows
        // downward. Draw places slot i at i * Seg(n) degrees along (sin, −cos), which is the same
        // convention.
        float ang = Mathf.Atan2(c.x, -c.y) * Mathf.Rad2Deg;
        if (ang < 0) ang += 360f;
        // Adding half a segment centres each slot's range on its angle. For 8 slots, 100° gives
        // (100 + 22.5) / 45 = 2.72, so slot 2. An angle of 350° gives 8.27, and the modulo wraps
        // it to slot 0.
        return Mathf.FloorToInt((ang + Seg(n) / 2f) / Seg(n)) % n;
    }

    /// <summary>One wedge per slot count: transparent outside, there, gone at the rim.</summary>
    private static Texture2D Wedge(int n)
    {
        // The null check also catches a cached texture that Unity has destroyed, which is then
        // rebuilt.
        if (_wedges.TryGetValue(n, out var t) && t != null) return t;
        const int res = 256;
        t = new Texture2D(res, res, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // Trimming 1° from each side leaves a 2° gap between neighbouring wedges.
        float half = Seg(n) / 2f - 1f;
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                // Maps pixel centres to u and v in −1..1, with the texture's centre at 0,0.
                float u = (x + 0.5f) / res * 2f - 1f, v = (y + 0.5f) / res * 2f - 1f;
                // The angle is measured from the +v axis and taken as an absolute value, so the
                // wedge lies symmetric about the axis that Draw rotates by i * Seg(n).
                float r = Mathf.Sqrt(u * u + v * v), ang = Mathf.Abs(Mathf.Atan2(u, v) * Mathf.Rad2Deg);
                // Alpha is the product of three soft ramps: the angular edge fades over half a
                // degree, the rim fades just inside radius 0.98, and the inner hole ends at radius
                // 0.34. The white colour lets GUI.color tint each wedge.
                float a = Mathf.Clamp01((half - ang) * 2f) * Mathf.Clamp01((0.98f - r) * 60f) * Mathf.Clamp01((r - 0.34f) * 60f);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        }
        t.Apply();
        // The texture is cached per slot count, so a page of a new size builds its wedge once.
        _wedges[n] = t;
        return t;
    }

    private static void Build()
    {
        // Unity's bool conversion is false for a destroyed texture, so the disc and styles are
        // recreated in that case too.
        if (_disc) return;
        const int res = 256;
        _disc = new Texture2D(res, res, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                float u = (x + 0.5f) / res * 2f - 1f, v = (y + 0.5f) / res * 2f - 1f;
                // Alpha is 1 inside the circle and falls to 0 over the outer 1/40 of the radius.
                _disc.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((1f - Mathf.Sqrt(u * u + v * v)) * 40f)));
            }
        }
        _disc.Apply();
        // GUI.skin is only available inside OnGUI, which is why the styles are made here on the
        // first Draw rather than in a static initialiser.
        _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
        _desc = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true };
        _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = true };
        _hud = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        // fontStyle is set back to Normal after Theme.Apply, overriding whatever Apply leaves
        // there.
        Theme.Apply(_title, Theme.Title); _title.fontStyle = FontStyle.Normal;
        Theme.Apply(_desc, Theme.Body);
        Theme.Apply(_label, Theme.BodyBold); _label.fontStyle = FontStyle.Normal;
        Theme.Apply(_hud, Theme.BodyBold); _hud.fontStyle = FontStyle.Normal;
    }

    /// <summary>
    /// This flag is set only once ObjectDB exists, so dealing is retried on later frames until the
    /// item database has loaded.
    /// </summary>
    private static bool _iconsDealt;
    /// <summary>
    /// These are fallback icon items, tried in this order once a slot's own icons are all taken.
    /// </summary>
    private static readonly string[] Spare =
    {
        "Amber", "Ruby", "GemstoneRed", "GemstoneGreen", "GemstoneBlue", "DragonEgg", "YggdrasilWood", "Bilebag",
        "CharredCogwheel", "MechanicalSpring", "VoltureEgg", "AsksvinEgg", "Sap", "Tar", "LinenThread", "ProustitePowder",
        "DyrnwynBladeFragment", "HildirKey_forestcrypt", "HildirKey_mountaincave", "HildirKey_plainsfortress", "Candle_resin",
        "BlackCore", "Eitr", "CryptKey", "FireworksRocket_Red", "FireworksRocket_Green", "FireworksRocket_Purple",
        "Softtissue", "TrophyGhost", "TrophyKvastur", "TrophyUlv", "TrophyTick", "TrophyMole", "Lantern_DN",
    };

    /// <summary>Weapons get their own icons first; every other slot then gets an icon no other slot uses,
    /// falling back to a spare item when all of its own are taken.</summary>
    private static void DealIcons()
    {
        // Returns early if dealing already ran or ObjectDB has not loaded yet.
        if (_iconsDealt || ObjectDB.instance == null) return;
        _iconsDealt = true;

        // Holds sprites already shown, to stop other slots reusing them.
        var taken = new HashSet<Sprite>();
        // Weapons always show their own item's icon, even when another weapon has already used it,
        // and their sprites are reserved before any other slot is served.
        foreach (var page in new[] { ArmorySlots, ToolSlots, RagnarokSlots })
            foreach (var s in page)
                if (!string.IsNullOrEmpty(s.Weapon))
                {
                    s.IconLooked = true;
                    s.Icon = ItemIcon(s.Weapon);
                    if (s.Icon != null) taken.Add(s.Icon);
                }

        // A Power.Valknut slot uses the theme's own valknut sprite when one exists.
        var valknut = Theme.Valknut();
        // The order of pages sets priority. Earlier slots claim their preferred icons first, so
        // the left wheel's first page is served before Radiance, the right wheel and the rest.
        var pages = new List<List<Slot>>();
        pages.AddRange(LeftPages);
        pages.Add(Radiance);
        pages.AddRange(RightPages);
        pages.Add(Dominion);
        pages.Add(Slots(WheelKind.Shapeshift));
        pages.Add(Weather.Slots());
        pages.Add(ArmorySlots);
        pages.Add(ToolSlots);
        pages.Add(RagnarokSlots);

        // A slot reached through more than one page, for example from the armory lists that were
        // already handled above, is dealt only once.
        var all = new HashSet<Slot>();
        foreach (var s in pages.SelectMany(x => x))
        {
            // Skips null entries, repeats, and real weapons. Put Away slots carry an empty Weapon,
            // so they continue into the loop.
            if (s is not { } || !all.Add(s) || !string.IsNullOrEmpty(s.Weapon)) continue;

            // The valknut sprite is not added to taken, because no item icon can equal it.
            if (s.Weapon == null && s.Weather == null && s.Form == null && s.Time < 0 && s.Power == Power.Valknut && valknut != null)
            { s.IconLooked = true; s.Icon = valknut; continue; }

            Sprite sp = null;
            // Takes the first of the slot's own icon items whose sprite is still free.
            foreach (var name in s.Icons ?? Array.Empty<string>()) { var t = ItemIcon(name); if (t != null && !taken.Contains(t)) { sp = t; break; } }
            // Falls back to the Spare list, and leaves the sprite null if every spare is taken
            // too.
            if (sp == null) foreach (var name in Spare) { var t = ItemIcon(name); if (t != null && !taken.Contains(t)) { sp = t; break; } }
            // The slot is marked as looked even when no sprite was found, so IconFor will not
            // search for it again.
            s.IconLooked = true;
            s.Icon = sp;
            if (sp != null) taken.Add(sp);
        }
    }

    /// <summary>
    /// Returns the first icon of the named item's ItemDrop, or null when the database, the prefab
    /// or the icon is missing.
    /// </summary>
    private static Sprite ItemIcon(string name)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && drop.m_itemData.m_shared.m_icons is { Length: > 0 } icons ? icons[0] : null;
    }

    private static Sprite IconFor(Slot s)
    {
        // DealIcons overwrites the icons of every slot it reaches once ObjectDB exists. The
        // valknut branch below therefore only lasts for slots it never reaches, or for calls made
        // before the database has loaded.
        DealIcons();
        if (!s.IconLooked && s.Weapon == null && s.Weather == null && s.Form == null && s.Time < 0)
            if (s.Power == Power.Valknut || s.Power == Power.ValknutBlast)
            {
                s.IconLooked = true;
                s.Icon = Theme.Valknut();
                return s.Icon;
            }
        // Before ObjectDB exists nothing is marked, so the lookup is retried on a later frame.
        if (s.IconLooked || ObjectDB.instance == null) return s.Icon;
        s.IconLooked = true;
        // Unlike DealIcons, this lookup takes the first available icon with no uniqueness check.
        // The mortal weapon and tool lists rely on it.
        foreach (var name in s.Icons)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) continue;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop && drop.m_itemData.m_shared.m_icons is { Length: > 0 } icons) { s.Icon = icons[0]; break; }
        }
        return s.Icon;
    }

    /// <summary>
    /// Draws the text twice: a black copy offset 2 px down and right at 80% of the colour's alpha,
    /// then the text itself. GUI.color is restored afterwards.
    /// </summary>
    private static void Shadowed(Rect r, string text, GUIStyle s, Color c)
    {
        var col = GUI.color;
        GUI.color = new Color(0, 0, 0, 0.8f * c.a);
        GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, s);
        GUI.color = c;
        GUI.Label(r, text, s);
        GUI.color = col;
    }

    private static void DrawIcon(Rect r, Sprite s)
    {
        if (s == null || s.texture == null) return;
        // A sprite may be a region of a larger atlas texture, so its pixel rectangle is converted
        // to 0..1 texture coordinates.
        var src = s.textureRect;
        var tex = s.texture;
        GUI.DrawTextureWithTexCoords(r, tex, new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height));
    }

    private static int CurrentIndex(WheelKind k)
    {
        // Only the page being shown is searched, so a selection stored on another page gives -1
        // and no wedge is marked.
        var page = Page(k, Plugin.WheelPage);
        // The armory, sky and Ragnarök wheels never mark a current slot.
        if (k == WheelKind.Armory || k == WheelKind.Weather || k == WheelKind.Ragnarok) return -1;
        if (k == WheelKind.Shapeshift)
        {
            // The form to match is Supreme's form while Supreme is active, then the active
            // shapeshift's prefab, then "guise" while disguised.
            for (int i = 0; i < page.Count; i++) if (page[i].Form == (Supreme.Active ? Supreme.Form : Shapeshift.Current != null ? Shapeshift.Current.Prefab : Plugin.Disguised ? "guise" : string.Empty)) return i;
            return -1;
        }
        var current = k == WheelKind.Right ? Plugin.CurrentRight : Plugin.Current;
        // Weapon and weather slots are excluded, so only power slots can match the left or right
        // selection.
        for (int i = 0; i < page.Count; i++) if (page[i].Weapon == null && page[i].Weather == null && page[i].Power == current) return i;
        return -1;
    }

    /// <summary>Everything is scaled by Screen.height against 1080p and by the UI scale setting.</summary>
    public static void Draw()
    {
        Build();
        // Everything is scaled from 1080 lines of height. For example, at 1440 lines with a UI
        // scale of 1, a 17 px font becomes 23 px.
        float scale = Screen.height / 1080f * Plugin.UiScale.Value;

        // The HUD appears only while no wheel is open and the game HUD exists and is not hidden by
        // the user.
        if (Plugin.ShowHud.Value && Plugin.OpenWheel == WheelKind.None && Hud.instance != null && !Hud.IsUserHidden())
        {
            // Sizes are reset every frame, so a change of resolution or UI scale applies
            // immediately.
            _hud.fontSize = Mathf.RoundToInt(17 * scale);
            _hud.wordWrap = false;
            _hud.clipping = TextClipping.Overflow;
            var small = _hudSmall ??= new GUIStyle(_hud) { fontStyle = FontStyle.Normal };
            small.fontSize = Mathf.RoundToInt(13 * scale);
            small.wordWrap = false;
            small.clipping = TextClipping.Overflow;

            // Each state below is prepended, so the last one applied ends up first. Flying while
            // invisible with destruction off reads "Destruction off · Invisible · Flying".
            string status = Steed.Mounted ? "Riding Fenrir" : Plugin.Flying ? "Flying" : string.Empty;
            if (Shapeshift.Active) status = Shapeshift.Current.Name + (status != string.Empty ? " · " + status : string.Empty);
            else if (Plugin.Disguised) status = "Mortal Guise" + (status != string.Empty ? " · " + status : string.Empty);
            if (Hide.Invisible) status = "Invisible" + (status != string.Empty ? " · " + status : string.Empty);
            if (Judgements.DecreeOn) status = "Decree" + (status != string.Empty ? " · " + status : string.Empty);
            if (Supreme.Active) status = "The One Above All" + (Usurp.Done ? " (Usurper)" : string.Empty) + (status != string.Empty ? " · " + status : string.Empty);
            // After this line the status is never empty, so the bracketed part always appears in
            // the first line.
            status = (Plugin.Destruction ? "Destruction ON" : "Destruction off") + (status != string.Empty ? " · " + status : string.Empty);

            // The first line names the current left-click and second-key powers. The second lists
            // the configured wheel keys.
            string line1 = "Left click: " + Info(Plugin.Current).Name + "      " + KeyName(Plugin.SecondKey.Value) + ": " + Info(Plugin.CurrentRight).Name + (status != string.Empty ? "      [" + status + "]" : string.Empty);
            string line2 = "Wheels:  " + Plugin.WheelKey.Value + " powers  ·  " + KeyName(Plugin.SecondKey.Value) + " second  ·  " + Plugin.ArmoryKey.Value + " armory  ·  " + Plugin.RagnarokKey.Value + " Ragnarök  ·  " + Plugin.WeatherKey.Value + " sky  ·  " + Plugin.ShapeKey.Value + " shapes  ·  " + Plugin.DestructionKey.Value + " destruction  ·  F Odin";
            // Both lines use 90% of the screen width, centred horizontally, and sit 168 and 144
            // scaled pixels above the bottom edge.
            float w = Screen.width * 0.9f;
            Shadowed(new Rect((Screen.width - w) / 2f, Screen.height - 168 * scale, w, 26 * scale), line1, _hud, Gold);
            Shadowed(new Rect((Screen.width - w) / 2f, Screen.height - 144 * scale, w, 22 * scale), line2, small, new Color(Theme.Text.r, Theme.Text.g, Theme.Text.b, 0.85f));
        }

        // With no wheel open, only the HUD is drawn.
        if (Plugin.OpenWheel == WheelKind.None) return;
        var slots = Page(Plugin.OpenWheel, Plugin.WheelPage);
        int n = slots.Count;
        int pages = PageCount(Plugin.OpenWheel);
        int current = CurrentIndex(Plugin.OpenWheel);

        var c = new Vector2(Screen.width / 2f, Screen.height / 2f);
        // The radius grows with crowding: more than 11 slots gives 340, more than 8 gives 300,
        // otherwise 260. An 11-slot left page therefore gets 300 × scale.
        float radius = (n > 11 ? 340f : n > 8 ? 300f : 260f) * scale;
        var box = new Rect(c.x - radius, c.y - radius, 2 * radius, 2 * radius);
        var wedge = Wedge(n);
        var col = GUI.color;
        var matrix = GUI.matrix;

        // Only the wedge the cursor is in carries orange: every other slot is the same dark bronze, so
        // the eye is drawn to one place instead of twelve. The currently equipped slot keeps a mark, far
        // more faintly, so it is not lost when the cursor has moved on.
        GUI.color = new Color(0, 0, 0, 0.45f);
        // A shadow disc 10% wider than the wheel is drawn first.
        GUI.DrawTexture(new Rect(c.x - radius * 1.1f, c.y - radius * 1.1f, radius * 2.2f, radius * 2.2f), _disc);

        GUI.color = new Color(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, 0.90f);
        // The bronze disc is 2% wider than the wheel.
        GUI.DrawTexture(new Rect(c.x - radius * 1.02f, c.y - radius * 1.02f, radius * 2.04f, radius * 2.04f), _disc);
        GUI.color = new Color(0.04f, 0.03f, 0.02f, 0.95f);
        // This dark disc covers all but a thin bronze rim. At radius 300 the rim is about 4.5 px.
        GUI.DrawTexture(new Rect(c.x - radius * 1.005f, c.y - radius * 1.005f, radius * 2.01f, radius * 2.01f), _disc);

        for (int i = 0; i < n; i++)
        {
            bool hover = i == Plugin.WheelHover;
            // The matrix is reset before each rotation so the rotations do not accumulate from one
            // wedge to the next.
            GUI.matrix = matrix;
            GUIUtility.RotateAroundPivot(i * Seg(n), c);
            var face = slots[i].Weapon != null ? new Color(0.15f, 0.06f, 0.04f, 0.88f)   // a weapon reads warm at a glance
                : slots[i].Weather != null || slots[i].Time >= 0 ? new Color(0.06f, 0.08f, 0.1f, 0.88f) // the sky is cool
                : Dark;
            // The hovered wedge shows orange, the current one a muted brown, and all others their
            // face colour.
            GUI.color = hover ? new Color(0.62f, 0.38f, 0.12f, 0.95f) : i == current ? new Color(0.30f, 0.20f, 0.09f, 0.92f) : face;
            GUI.DrawTexture(box, wedge);
        }
        // Restores the matrix so the icons and text that follow are drawn unrotated.
        GUI.matrix = matrix;

        // Pages with more than 8 slots get smaller labels and icons.
        _label.fontSize = Mathf.RoundToInt((n > 8 ? 12f : 15f) * scale);
        float labelW = (n > 8 ? 112f : 140f) * scale;

        for (int i = 0; i < n; i++)
        {
            // Uses the same angle and direction as IndexFromCursor, so slot 0 sits at the top and
            // the rest follow clockwise.
            float a = i * Seg(n) * Mathf.Deg2Rad;
            var dir = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
            var p = c + dir * radius * 0.67f;
            // The hovered icon is drawn 20% larger.
            float size = (n > 8 ? 52f : 64f) * scale * (i == Plugin.WheelHover ? 1.2f : 1f);
            GUI.color = Color.white;
            DrawIcon(new Rect(p.x - size / 2f, p.y - size / 2f - 10 * scale, size, size), IconFor(slots[i]));
            Shadowed(new Rect(p.x - labelW / 2f, p.y + size / 2f - 8 * scale, labelW, 40 * scale), slots[i].Name,
                _label, i == Plugin.WheelHover ? Color.white : Theme.Text);
        }

        // The hub's radius is 0.33 of the wheel, just inside the wedge texture's inner cutoff at
        // 0.34, so it covers the hole the wedges leave.
        float hub = radius * 0.33f;
        GUI.color = new Color(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, 0.95f);
        GUI.DrawTexture(new Rect(c.x - hub * 1.04f, c.y - hub * 1.04f, hub * 2.08f, hub * 2.08f), _disc);
        GUI.color = new Color(0.06f, 0.045f, 0.03f, 0.96f);
        GUI.DrawTexture(new Rect(c.x - hub, c.y - hub, hub * 2, hub * 2), _disc);

        // WheelHover is range-checked because it may still hold an index from a larger page. When
        // nothing is hovered, the current slot is described instead.
        var cur = Plugin.WheelHover >= 0 && Plugin.WheelHover < n ? slots[Plugin.WheelHover]
            : current >= 0 ? slots[current] : null;
        _title.fontSize = Mathf.RoundToInt(23 * scale);
        _desc.fontSize = Mathf.RoundToInt(12 * scale);

        // Every wheel says what it is, or it cannot be told apart from the others.
        string header = Plugin.OpenWheel == WheelKind.Right ? "SECOND POWER (" + KeyName(Plugin.SecondKey.Value) + ")"
            : Plugin.OpenWheel == WheelKind.Armory ? "DIVINE ARMORY"
            : Plugin.OpenWheel == WheelKind.Weather ? "THE SKY"
            : Plugin.OpenWheel == WheelKind.Shapeshift ? "SHAPES"
            : "LEFT CLICK";
        // The last armory page holds the tools, which get a name of their own.
        if (Plugin.OpenWheel == WheelKind.Armory && Plugin.WheelPage == ArmoryPages.Count - 1) header = "TOOLS OF THE GODS";
        // Each check from here on overrides the header set before it, so a later, more specific
        // rule wins.
        if (Plugin.OpenWheel == WheelKind.Ragnarok) header = "WEAPONS OF RAGNARÖK";
        // While disguised the armory has two pages, mortal arms and mortal tools, and this
        // overrides the tools title above.
        if (Plugin.OpenWheel == WheelKind.Armory && Plugin.Disguised) header = Plugin.WheelPage == 1 ? "MORTAL TOOLS" : "MORTAL ARMS";
        // The right wheel's third page, which holds only Challenge, is titled "???".
        if (Plugin.OpenWheel == WheelKind.Right) header = Plugin.WheelPage == 0 ? "ODIN'S WILL (" + KeyName(Plugin.SecondKey.Value) + ")" : Plugin.WheelPage == 1 ? "ODIN'S REALM (" + KeyName(Plugin.SecondKey.Value) + ")" : "???";
        if (Plugin.OpenWheel == WheelKind.Left) header = Plugin.WheelPage == 0 ? "ODIN'S MIGHT" : Plugin.WheelPage == 1 ? "THE ELEMENTS" : "SHAPE THE EARTH";
        // Supreme's wheels are checked last, so their titles win over every page title above.
        if (Supreme.Active && Plugin.OpenWheel == WheelKind.Left) header = "RADIANCE (left click)";
        if (Supreme.Active && Plugin.OpenWheel == WheelKind.Right) header = "DOMINION (" + KeyName(Plugin.SecondKey.Value) + ")";
        // The page counter, for example "2/3 (scroll)", appears only when there is more than one
        // page.
        if (pages > 1) header += "   " + (Plugin.WheelPage + 1) + "/" + pages + " (scroll)";
        // The header sits near the top of the hub, the name below it, and the description starts
        // at the hub's centre.
        Shadowed(new Rect(c.x - hub, c.y - hub * 0.78f, hub * 2, 20 * scale), header, _desc, Theme.Muted);
        if (cur != null)
        {
            Shadowed(new Rect(c.x - hub * 0.9f, c.y - hub * 0.5f, hub * 1.8f, 44 * scale), cur.Name, _title, Gold);
            Shadowed(new Rect(c.x - hub * 0.85f, c.y - hub * 0.02f, hub * 1.7f, hub), cur.Desc, _desc, Theme.Text);
        }

        GUI.color = Gold;
        float cpr = 12f * scale;
        // The cursor dot is the wheel cursor offset magnified 1.8 times and scaled like the wheel,
        // so it moves in the directions IndexFromCursor reads.
        Vector2 pp = c + Plugin.WheelCursor * scale * 1.8f;
        GUI.DrawTexture(new Rect(pp.x - cpr / 2f, pp.y - cpr / 2f, cpr, cpr), _disc);
        // GUI.color is restored to its value from before the wheel was drawn. The matrix was
        // already reset after the wedges.
        GUI.color = col;
    }
}
