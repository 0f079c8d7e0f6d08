/*
 * Builds the radial selection wheels and the one-line status HUD with Unity's immediate-mode GUI.
 * Static slot tables (powers described by Info, weapons and tools built by W) are grouped into
 * pages. Page and PageCount pick and clamp the page for a wheel kind, and IndexFromCursor and
 * Sticky turn a cursor offset into a slot index with some hysteresis. Draw reads the open wheel,
 * page, hover index and cursor from Plugin, then paints discs, wedges, icons, labels and a centre
 * description. Textures, styles, resolved icons and lazily built page lists live in static fields
 * and are reused every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Allfather {
public static class Wheel {
    /// <summary>
    /// White 256x256 disc with a soft alpha edge, built once by Build and tinted through GUI.color
    /// for every round shape Draw paints.
    /// </summary>
    static Texture2D _disc;
    /// <summary>
    /// Wedge textures keyed by slot count, so each wheel size builds its ring sector only once.
    /// </summary>
    static readonly Dictionary<int, Texture2D> _wedges = new();
    /// <summary>
    /// Created in Build (_hudSmall lazily in Draw); their font sizes are rewritten every frame from
    /// the UI scale, so only alignment and wrapping are fixed here.
    /// </summary>
    static GUIStyle _title, _desc, _label, _hud, _hudSmall;
    /// <summary>
    /// Gold colours the HUD line, titles and cursor; Dark is the default wedge fill for power
    /// slots.
    /// </summary>
    static readonly Color Gold = Theme.Orange, Dark = new Color(.10f, .075f, .05f, .86f);

    /// <summary>
    /// Gives each Power its display name, description and candidate icon item names in order of
    /// preference; IconFor uses the first name that resolves to an item icon. Any value not listed
    /// falls back to its enum name with an empty description and no icon names, so its slot shows a
    /// label but no icon.
    /// </summary>
    public static PowerInfo Info(Power p) => p switch {
        Power.Normal => new("Mortal Arms", "Your own weapon. Left click attacks as normal.", "SwordIron", "AxeIron"),
        Power.Lightning => new("Allfather's Lightning", "Hold to unleash lightning that leaps from enemy to enemy.", "StaffLightning", "Thunderstone"),
        Power.ValknutBlast => new("Valknut Blast", "A vast valknut blazes in the sky and every enemy around you falls at once.", "TrophyDraugrElite"),
        Power.Draupnir => new("Draupnir", "Odin's golden ring drips treasure: rubies, amber pearls, amber and silver necklaces to sell to Haldor.", "SilverNecklace", "Ruby", "Coins"),
        Power.Challenge => new("Challenge Odin", "Prove you are the true Allfather. Surely nothing bad will happen.", "Thunderstone"),
        Power.Trial => new("Trial of Odin", "Call down the spirits of Valhalla in waves, then their Champion. A worthy fight for a god. Win for treasure and Odin's blessing. Use again to abandon it.", "TrophyFallenWarrior", "TrophyDraugrElite", "TrophySkeleton"),
        Power.Mjolnir => new("Mjölnir", "Tap: hurl Thor's hammer. It ricochets between enemies, calling lightning on each, and returns. Hold: it drinks the storm. Release to bring it crashing down.", "SledgeIron", "SledgeDemolisher"),
        Power.Gungnir => new("Gungnir", "Hurl a spectral spear that never misses, smashes through trees and stone, and returns to your hand.", "SpearGold", "SpearCarapace"),
        Power.Storm => new("Wrath of the Storm", "Call a storm of lightning down where you look.", "Thunderstone", "StaffLightning"),
        Power.Wolves => new("Geri & Freki", "Odin's wolves come down from Valhalla to hunt at your side.", "TrophyWolf"),
        Power.Einherjar => new("Einherjar", "Viking spirits descend from Valhalla to fight for you.", "TrophyFallenWarrior", "TrophyDraugrElite", "TrophySkeleton"),
        Power.Bifrost => new("Thunderstep", "Become a bolt of lightning and strike down wherever you look.", "Thunderstone", "StaffLightning"),
        Power.Fimbulwinter => new("Fimbulwinter", "An endless-winter blast freezes and hurls back everything around you.", "FreezeGland", "StaffIceShards"),
        Power.Ravens => new("Huginn & Muninn", "Your ravens reveal the map, count every enemy and viking around you, and mark them (light pillars, screen markers, map pins) so you can hunt them down.", "Feathers"),
        Power.Thunderblood => new("Thunderblood", "Hold to hurl the red lightning of the Thunderblood staff.", "StaffThunderBlood", "MoldStaffthunderblood"),
        Power.RavenSwarm => new("Murder of Ravens", "A flock of ravens dives on your enemies and tears at them.", "Feathers", "TrophyDeer"),
        Power.Fenrir => new("Fenrir", "Call the great black wolf to your side. Use again to ride him, and again to get off.", "TrophyWolf", "TrophyFenring"),
        Power.Fireball => new("Surtr's Fireball", "Hold to hurl great fireballs that explode on impact.", "StaffFireball", "SurtlingCore"),
        Power.FireBreath => new("Breath of Muspelheim", "Hold to breathe a torrent of fire.", "SurtlingCore", "Torch"),
        Power.RingOfFire => new("Ring of Fire", "A blast of flame around you; the ground keeps burning.", "Torch", "SurtlingCore"),
        Power.FireRain => new("Rain of Fire", "Fire falls from the sky where you look.", "FlametalOreNew", "SurtlingCore"),
        Power.IceBarrage => new("Ice Barrage", "Hold to fire a storm of ice shards.", "StaffIceShards", "FreezeGland"),
        Power.Earthquake => new("Earthquake", "The earth splits around you in waves of stone.", "Stone", "SledgeStagbreaker"),
        Power.Miasma => new("Hel's Miasma", "A cloud of poison where you look.", "Ooze", "Guck"),
        Power.Vines => new("Vines of Yggdrasil", "Roots of the world tree burst up, coil around your enemies, hold them and crush them.", "StaffGreenRoots", "Root"),
        Power.Dig => new("Dig & Mine", "Hold to dig into the ground and mine rock, ore and trees where you look.", "PickaxeBlackMetal", "PickaxeIron"),
        Power.Raise => new("Raise Earth", "Hold to raise the ground where you look.", "Hoe", "Stone"),
        Power.Flatten => new("Flatten", "Hold to level the ground where you look to the height you stand on.", "Hoe", "Cultivator"),
        Power.Smooth => new("Smooth", "Hold to smooth the ground where you look.", "Cultivator", "Hoe"),
        Power.Command => new("Odin's Command", "The creature you look at kneels and becomes yours. Even bosses.", "Wishbone", "TrophyBoar"),
        Power.Valknut => new("Mark of the Valknut", "Odin's knot of the slain. Whatever you look at dies. Even bosses.", "TrophyDraugrElite", "BlackCore"),
        Power.Huginn => new("Huginn", "Send away (or call back) the raven that follows you.", "Feathers", "TrophyDeer"),
        Power.Invisibility => new("Wanderer's Cloak", "Become invisible. Enemies lose you completely. Use again to reappear.", "CapeOdin", "CapeFeather"),
        Power.Loki => new("Loki's Trick", "The creature you look at becomes a different creature.", "TrophyGreydwarfShaman", "Ooze"),
        Power.Dismiss => new("Return to Valhalla", "Send all your summons home.", "TrophySkeleton", "Wishbone"),
        Power.Meteor => new("Ragnarök", "Call a burning star down from the heavens. It leaves a crater.", "FlametalOreNew", "FlametalOre", "MineRock_Meteorite"),
        _ => new(p.ToString(), "", Array.Empty<string>())
    };

    /// <summary>
    /// Copies Info into a power slot and leaves Weapon unset, which is how CurrentIndex, IconFor
    /// and Draw tell power slots from equipment slots.
    /// </summary>
    static Slot P(Power p) { var i = Info(p); return new() { Power = p, Name = i.Name, Desc = i.Desc, Icons = i.Icons }; }
    /// <summary>
    /// Builds an equipment slot. An empty prefab marks a "Put Away" entry and gets two fixed icon
    /// names; any other prefab is its own icon. Extra lists further item names, some with a count
    /// after a colon such as "ArrowIron:100".
    /// </summary>
    static Slot W(string prefab, string name, string desc, params string[] extra) =>
        new() { Weapon = prefab, Name = name, Desc = desc, Extra = extra, Icons = prefab == "" ? new[] { "Wishbone", "BeltStrength" } : new[] { prefab } };

    /// <summary>
    /// Three fixed pages of 10, 8 and 4 slots. Page returns them directly, and Draw picks the
    /// heading from the page index (0, 1, anything else).
    /// </summary>
    public static readonly List<List<Slot>> LeftPages = new() {
        new() { P(Power.Normal), P(Power.Lightning), P(Power.Thunderblood), P(Power.Gungnir), P(Power.Mjolnir), P(Power.Valknut), P(Power.Storm), P(Power.Meteor), P(Power.RavenSwarm), P(Power.Fimbulwinter) },
        new() { P(Power.Fireball), P(Power.FireBreath), P(Power.RingOfFire), P(Power.FireRain), P(Power.IceBarrage), P(Power.Earthquake), P(Power.Miasma), P(Power.Vines) },
        new() { P(Power.Dig), P(Power.Raise), P(Power.Flatten), P(Power.Smooth) },
    };
    /// <summary>
    /// Flat list in page order, returned by Slots for the left wheel and for any kind Slots does
    /// not name.
    /// </summary>
    public static readonly List<Slot> LeftSlots = LeftPages.SelectMany(x => x).ToList();
    /// <summary>
    /// Twelve powers forming the first page of the right wheel.
    /// </summary>
    public static readonly List<Slot> RightSlots = new() {
        P(Power.Bifrost), P(Power.ValknutBlast), P(Power.Command), P(Power.Invisibility), P(Power.Wolves), P(Power.Einherjar), P(Power.Ravens), P(Power.Huginn), P(Power.Loki), P(Power.Draupnir), P(Power.Trial), P(Power.Dismiss)
    };
    static List<List<Slot>> _rightPages;
    /// <summary>
    /// Built on first read. Its second page holds only Challenge, and Draw headings that page
    /// "???".
    /// </summary>
    public static List<List<Slot>> RightPages => _rightPages ??= new() { RightSlots, new() { P(Power.Challenge) } };
    /// <summary>
    /// 26 entries, split into pages of PageSize by ArmoryPages, so the "Put Away" entry appears
    /// only on the first armory page.
    /// </summary>
    public static readonly List<Slot> ArmorySlots = new() {
        W("", "Put Away", "Send your divine weapons back to Asgard."),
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
    /// Appended whole as the last armory page, which Draw headings "TOOLS OF THE GODS".
    /// </summary>
    public static readonly List<Slot> ToolSlots = new() {
        W("", "Put Away", "Send your divine weapons and tools back to Asgard."),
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
    /// Replaces the divine armory while Plugin.Disguised is set; 11 entries, shown as one page.
    /// </summary>
    public static readonly List<Slot> MortalSlots = new() {
        W("", "Put Away", "Put your weapons away."),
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
    public static readonly List<Slot> MortalTools = new() {
        W("", "Put Away", "Put your tools away."),
        W("Hammer", "Hammer", "Build (every piece is still known to you)."),
        W("Hoe", "Hoe", "Level and pave the ground."),
        W("Cultivator", "Cultivator", "Till the soil and plant."),
        W("PickaxeIron", "Iron Pickaxe", "A miner's iron pick."),
        W("AxeBronze", "Woodcutter's Axe", "A bronze axe for felling trees."),
        W("FishingRod", "Fishing Rod", "A rod and a pouch of bait.", "FishingBait:20"),
        W("Torch", "Torch", "Light in the dark."),
    };
    static List<List<Slot>> _mortalPages;
    /// <summary>
    /// Two pages, arms then tools; Draw headings page index 1 "MORTAL TOOLS" and the other "MORTAL
    /// ARMS".
    /// </summary>
    static List<List<Slot>> MortalPages => _mortalPages ??= new() { MortalSlots, MortalTools };
    static List<List<Slot>> _armoryPages;
    /// <summary>
    /// Chunks ArmorySlots on first read and keeps the result. With 26 slots: i=0 takes 10, i=10
    /// takes 10, i=20 takes Min(10, 6) = 6, then ToolSlots is added, giving 4 pages.
    /// </summary>
    public static List<List<Slot>> ArmoryPages {
        get {
            if (_armoryPages != null) return _armoryPages;
            _armoryPages = new();
            for (int i = 0; i < ArmorySlots.Count; i += PageSize)
                _armoryPages.Add(ArmorySlots.GetRange(i, Mathf.Min(PageSize, ArmorySlots.Count - i)));
            _armoryPages.Add(ToolSlots);
            return _armoryPages;
        }
    }
    /// <summary>
    /// Chosen on every read, so the armory page count switches between 4 and 2 as the guise
    /// changes; Page clamps the page index so a stale value still lands on a real page.
    /// </summary>
    static List<List<Slot>> ArmoryNow => Plugin.Disguised ? MortalPages : ArmoryPages;
    /// <summary>
    /// Left, Armory and Right use their prebuilt pages with the index clamped. Other kinds chunk
    /// Slots(k): a list of up to Size+2 (12) slots is returned whole as a single page, otherwise
    /// page index × size is the start. For 25 slots and page 5: PageCount is (25+9)/10 = 3, the
    /// clamp gives 2, start is 20, and Min(10, 5) = 5 slots come back.
    /// </summary>
    public static List<Slot> Page(WheelKind k, int page) {
        if (k == WheelKind.Left) return LeftPages[Mathf.Clamp(page, 0, LeftPages.Count - 1)];
        if (k == WheelKind.Armory) return ArmoryNow[Mathf.Clamp(page, 0, ArmoryNow.Count - 1)];
        if (k == WheelKind.Right) return RightPages[Mathf.Clamp(page, 0, RightPages.Count - 1)];
        var all = Slots(k); int size = Size(k);
        if (all.Count <= size + 2 && k != WheelKind.Left) return all;
        int start = Mathf.Clamp(page, 0, PageCount(k) - 1) * size;
        return all.GetRange(start, Mathf.Min(size, all.Count - start));
    }
    /// <summary>
    /// Slots per armory page and the chunk size Page uses for wheels without prebuilt pages.
    /// </summary>
    public const int PageSize = 10;
    static int Size(WheelKind k) => k == WheelKind.Left ? 8 : PageSize;
    /// <summary>
    /// Mirrors Page: prebuilt page counts for the three fixed wheels, otherwise one page up to
    /// Size+2 slots and ceiling division above that. For 13 slots: 13 &gt; 12, so (13+9)/10 = 2
    /// pages of 10 and 3.
    /// </summary>
    public static int PageCount(WheelKind k) => k == WheelKind.Left ? LeftPages.Count : k == WheelKind.Armory ? ArmoryNow.Count : k == WheelKind.Right ? RightPages.Count :
        Slots(k).Count <= Size(k) + 2 && k != WheelKind.Left ? 1 : Mathf.Max(1, (Slots(k).Count + Size(k) - 1) / Size(k));
    /// <summary>
    /// Holds the first result of Shapeshift.Slots(); Weather.Slots() is called again on every
    /// request.
    /// </summary>
    static List<Slot> _forms;
    public static List<Slot> Slots(WheelKind k) => k switch { WheelKind.Right => RightSlots, WheelKind.Armory => ArmorySlots, WheelKind.Weather => Weather.Slots(), WheelKind.Shapeshift => _forms ??= Shapeshift.Slots(), _ => LeftSlots };

    /// <summary>
    /// Three numeric key codes get short labels; every other key uses its enum name.
    /// </summary>
    static string KeyName(KeyCode k) => (int)k == 325 ? "MMB" : (int)k == 326 ? "Mouse4" : (int)k == 327 ? "Mouse5" : k.ToString();

    /// <summary>
    /// Degrees per slot, e.g. 36 for a ten-slot wheel.
    /// </summary>
    static float Seg(int n) => 360f / n;

    /// <summary>
    /// Adds hysteresis to hover selection. A cursor inside the dead zone keeps the current index,
    /// and with no current index the raw index is taken. Otherwise the current slot is kept until
    /// the cursor is more than 0.62 of a segment from its centre, 0.12 past the real boundary. With
    /// n=10 (36° segments) and current 0, a cursor at 20° maps to slot 1, but 20 ≤ 22.32 keeps 0;
    /// at 23° it switches.
    /// </summary>
    public static int Sticky(int current, Vector2 c, int n) {
        var i = IndexFromCursor(c, n);
        if (i < 0 || current < 0 || i == current) return i < 0 ? current : i;
        // Same angle convention as IndexFromCursor, so the distance is measured in the units the
        // wheel is drawn in.
        float a = Mathf.Atan2(c.x, -c.y) * Mathf.Rad2Deg; if (a < 0) a += 360;
        float d = Mathf.Abs(Mathf.DeltaAngle(a, current * Seg(n)));
        return d > Seg(n) * 0.62f ? i : current;
    }
    /// <summary>
    /// Returns -1 within 25 units of the centre. Otherwise the angle is measured clockwise from
    /// straight up, with screen y pointing down: (0,-1) gives 0° and (1,0) gives 90°. Adding half a
    /// segment centres each slot on its own angle. With n=8, 350° gives floor(372.5/45) = 8, and 8
    /// % 8 = 0, so slot 0 covers both sides of vertical.
    /// </summary>
    public static int IndexFromCursor(Vector2 c, int n) {
        if (c.magnitude < 25f) return -1;
        float a = Mathf.Atan2(c.x, -c.y) * Mathf.Rad2Deg;
        if (a < 0) a += 360;
        return Mathf.FloorToInt((a + Seg(n) / 2f) / Seg(n)) % n;
    }
    /// <summary>
    /// Builds one ring-sector texture centred on the vertical axis, matching slot 0; Draw rotates
    /// it for the other slots. The `&amp;&amp; t` check rebuilds an entry whose texture Unity has
    /// destroyed.
    /// </summary>
    static Texture2D Wedge(int n) {
        if (_wedges.TryGetValue(n, out var t) && t) return t;
        int N = 256; t = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        // Removing 1° from each side leaves a 2° gap between neighbouring wedges.
        float half = Seg(n) / 2f - 1f;
        for (int y = 0; y < N; y++) {
            float ny = (y + .5f) / N * 2f - 1f;
            for (int x = 0; x < N; x++) {
                float nx = (x + .5f) / N * 2f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny), ang = Mathf.Abs(Mathf.Atan2(nx, ny) * Mathf.Rad2Deg);
                // Alpha is the product of three ramps: the angular edge fades over about 0.5°, the
                // outer edge over 1/60 of the radius below 0.98, and the inner edge over 1/60
                // above 0.34, which leaves a hole for the centre disc.
                float a = Mathf.Clamp01((half - ang) * 2f) * Mathf.Clamp01((.98f - r) * 60f) * Mathf.Clamp01((r - .34f) * 60f);
                t.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        }
        // Apply uploads the pixels to the GPU before the texture is cached.
        t.Apply(); _wedges[n] = t; return t;
    }
    /// <summary>
    /// Runs its body only once, gated on _disc. The styles copy GUI.skin, so the first call must
    /// happen during a GUI pass. fontStyle is set after Theme.Apply so the final style is Normal
    /// whatever Apply does.
    /// </summary>
    static void Build() {
        if (_disc) return;
        int N = 256;
        _disc = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++) {
                float nx = (x + .5f) / N * 2f - 1, ny = (y + .5f) / N * 2f - 1;
                // Alpha is 1 inside the circle and fades to 0 over the last 1/40 of the radius; at
                // r=0.99 it is 0.4.
                _disc.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((1f - Mathf.Sqrt(nx * nx + ny * ny)) * 40f)));
            }
        _disc.Apply();
        _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
        _desc = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true };
        _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = true };
        _hud = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        Theme.Apply(_title, Theme.Title); _title.fontStyle = FontStyle.Normal;
        Theme.Apply(_desc, Theme.Body);
        Theme.Apply(_label, Theme.BodyBold); _label.fontStyle = FontStyle.Normal;
        Theme.Apply(_hud, Theme.BodyBold); _hud.fontStyle = FontStyle.Normal;
    }
    /// <summary>
    /// Resolves a slot's icon once and caches it on the slot. Valknut powers take a Theme sprite
    /// instead of an item icon. While ObjectDB.instance is null, IconLooked stays false, so the
    /// lookup is retried on a later frame. The names are tried in order, and the first ItemDrop
    /// with at least one icon wins. If none matches, Icon stays as it was and is not looked up
    /// again.
    /// </summary>
    static Sprite IconFor(Slot s) {
        if (!s.IconLooked && s.Weapon == null && s.Weather == null && s.Form == null && s.Time < 0) {
            if (s.Power == Power.Valknut || s.Power == Power.ValknutBlast) { s.IconLooked = true; return s.Icon = Theme.Valknut(); }
        }
        if (s.IconLooked || ObjectDB.instance == null) return s.Icon;
        s.IconLooked = true;
        foreach (var name in s.Icons) {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (!prefab) continue;
            var item = prefab.GetComponent<ItemDrop>();
            if (!item || item.m_itemData.m_shared.m_icons == null || item.m_itemData.m_shared.m_icons.Length == 0) continue;
            s.Icon = item.m_itemData.m_shared.m_icons[0]; break;
        }
        return s.Icon;
    }
    /// <summary>
    /// Draws the text twice: first in black, offset 2 pixels at 80% of the colour's alpha, then in
    /// the colour itself. GUI.color is restored afterwards.
    /// </summary>
    static void Shadowed(Rect r, string text, GUIStyle s, Color c) {
        var old = GUI.color;
        GUI.color = new(0, 0, 0, .8f * c.a);
        GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, s);
        GUI.color = c;
        GUI.Label(r, text, s);
        GUI.color = old;
    }
    /// <summary>
    /// Sprites can sit inside a larger atlas, so their pixel rect is turned into normalised texture
    /// coordinates. It draws nothing when the sprite or its texture is missing.
    /// </summary>
    static void DrawIcon(Rect r, Sprite s) {
        if (!s || !s.texture) return;
        var tr = s.textureRect; var t = s.texture;
        GUI.DrawTextureWithTexCoords(r, t, new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height));
    }
    /// <summary>
    /// Finds the slot to highlight as the active choice on the shown page. Armory and Weather never
    /// have one. Shapeshift matches the current form's prefab, or "guise" while disguised. For
    /// power wheels it is the first slot with no Weapon or Weather whose Power is the current
    /// choice, and -1 when that power is on another page.
    /// </summary>
    static int CurrentIndex(WheelKind k) {
        var page = Page(k, Plugin.WheelPage);
        if (k == WheelKind.Armory || k == WheelKind.Weather) return -1;
        if (k == WheelKind.Shapeshift) {
            var cur = Shapeshift.Current != null ? Shapeshift.Current.Prefab : Plugin.Disguised ? "guise" : "";
            for (int i = 0; i < page.Count; i++) if (page[i].Form == cur) return i;
            return -1;
        }
        var cp = k == WheelKind.Right ? Plugin.CurrentRight : Plugin.Current;
        for (int i = 0; i < page.Count; i++) if (page[i].Weapon == null && page[i].Weather == null && page[i].Power == cp) return i;
        return -1;
    }
    /// <summary>
    /// u scales layout from a 1080-pixel-tall reference by the user's UI scale. At 1440 pixels and
    /// scale 1, u is 1.333 and the 17-point HUD font becomes 23.
    /// </summary>
    public static void Draw() {
        Build();
        // Current choices
        float u = Screen.height / 1080f * Plugin.UiScale.Value;
        // The HUD shows only when it is enabled, no wheel is open, the game HUD exists and the
        // user has not hidden it.
        if (Plugin.ShowHud.Value && Plugin.OpenWheel == WheelKind.None && Hud.instance != null && !Hud.IsUserHidden()) {
            // No wrapping and overflow clipping keep each HUD line on one row even when it is
            // wider than its rect.
            _hud.fontSize = Mathf.RoundToInt(17 * u); _hud.wordWrap = false; _hud.clipping = TextClipping.Overflow;
            if (_hudSmall == null) _hudSmall = new GUIStyle(_hud) { fontStyle = FontStyle.Normal };
            _hudSmall.fontSize = Mathf.RoundToInt(13 * u); _hudSmall.wordWrap = false; _hudSmall.clipping = TextClipping.Overflow;
            // Modes stack as prefixes: ride or flight first, then shape or guise, then
            // invisibility. An invisible, disguised flyer reads "Invisible · Mortal Guise ·
            // Flying".
            string mode = Steed.Mounted ? "Riding Fenrir" : Plugin.Flying ? "Flying" : "";
            if (Shapeshift.Active) mode = Shapeshift.Current.Name + (mode != "" ? " · " + mode : "");
            else if (Plugin.Disguised) mode = "Mortal Guise" + (mode != "" ? " · " + mode : "");
            if (Hide.Invisible) mode = "Invisible" + (mode != "" ? " · " + mode : "");
            var hud = "Left click: " + Info(Plugin.Current).Name + "      " + KeyName(Plugin.SecondKey.Value) + ": " + Info(Plugin.CurrentRight).Name
                + (mode != "" ? "      [" + mode + "]" : "");
            var h2 = "Wheels:  " + Plugin.WheelKey.Value + " powers  ·  " + KeyName(Plugin.SecondKey.Value) + " second  ·  " + Plugin.ArmoryKey.Value + " armory  ·  " + Plugin.WeatherKey.Value + " sky  ·  " + Plugin.ShapeKey.Value + " shapes  ·  F Odin";
            // Both lines are centred in 90% of the screen width, 168u and 144u above the bottom
            // edge.
            float w = Screen.width * .9f;
            Shadowed(new Rect((Screen.width - w) / 2, Screen.height - 168 * u, w, 26 * u), hud, _hud, Gold);
            Shadowed(new Rect((Screen.width - w) / 2, Screen.height - 144 * u, w, 22 * u), h2, _hudSmall, new Color(Theme.Text.r, Theme.Text.g, Theme.Text.b, .85f));
        }

        if (Plugin.OpenWheel == WheelKind.None) return;
        var slots = Page(Plugin.OpenWheel, Plugin.WheelPage);
        int n = slots.Count;
        int pages = PageCount(Plugin.OpenWheel);
        int cur = CurrentIndex(Plugin.OpenWheel);
        var o = new Vector2(Screen.width / 2f, Screen.height / 2f);
        // The radius grows with the slot count: 260 up to 8 slots, 300 for 9 to 11, and 340 above
        // that, in 1080-pixel units.
        float u0 = (n > 11 ? 340f : n > 8 ? 300f : 260f) * u;
        var r = new Rect(o.x - u0, o.y - u0, 2 * u0, 2 * u0);
        var wedge = Wedge(n);
        // Saved so the matrix can be reset after the rotated wedges and the colour restored at the
        // end.
        var oldC = GUI.color; var oldM = GUI.matrix;
        // Three stacked discs: a dark halo at 1.1 radius, a bronze rim at 1.02 and a near-black
        // fill at 1.005. The bronze shows only as a thin ring around the wedges.
        GUI.color = new Color(0, 0, 0, .45f);
        GUI.DrawTexture(new Rect(o.x - u0 * 1.1f, o.y - u0 * 1.1f, u0 * 2.2f, u0 * 2.2f), _disc);
        GUI.color = new Color(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, .9f);
        GUI.DrawTexture(new Rect(o.x - u0 * 1.02f, o.y - u0 * 1.02f, u0 * 2.04f, u0 * 2.04f), _disc);
        GUI.color = new Color(.04f, .03f, .02f, .95f);
        GUI.DrawTexture(new Rect(o.x - u0 * 1.005f, o.y - u0 * 1.005f, u0 * 2.01f, u0 * 2.01f), _disc);
        for (int i = 0; i < n; i++) {
            bool hover = i == Plugin.WheelHover;
            // RotateAroundPivot multiplies onto the current matrix, so it is reset each pass;
            // otherwise the rotations would add up.
            GUI.matrix = oldM;
            GUIUtility.RotateAroundPivot(i * Seg(n), o);
            // The base tint depends on slot kind: reddish for weapons, bluish for weather or time
            // slots, Dark otherwise. Hover takes precedence over the current highlight, which
            // takes precedence over the kind tint.
            var dark = slots[i].Weapon != null ? new Color(.15f, .06f, .04f, .88f) : slots[i].Weather != null || slots[i].Time >= 0 ? new Color(.06f, .08f, .10f, .88f) : Dark;
            GUI.color = hover ? new Color(.62f, .38f, .12f, .95f) : i == cur ? new Color(.3f, .20f, .09f, .92f) : dark;
            GUI.DrawTexture(r, wedge);
        }
        GUI.matrix = oldM;
        // Icons around the middle
        _label.fontSize = Mathf.RoundToInt((n > 8 ? 12 : 15) * u);
        // 0.67 of the radius falls mid-way through the wedge's ring band (0.34 to 0.98), where the
        // icons are placed.
        float iconR = u0 * .67f, icon = (n > 8 ? 52 : 64) * u, lw = (n > 8 ? 112 : 140) * u;
        for (int i = 0; i < n; i++) {
            float a = i * Seg(n) * Mathf.Deg2Rad;
            // Same convention as IndexFromCursor: slot 0 is straight up and angles grow clockwise,
            // so the slot under the cursor is the one drawn there.
            var dir = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));
            var c = o + dir * iconR;
            // The hovered icon is drawn 20% larger.
            float s2 = icon * (i == Plugin.WheelHover ? 1.2f : 1f);
            GUI.color = Color.white;
            DrawIcon(new Rect(c.x - s2 / 2, c.y - s2 / 2 - 10 * u, s2, s2), IconFor(slots[i]));
            Shadowed(new Rect(c.x - lw / 2, c.y + s2 / 2 - 8 * u, lw, 40 * u), slots[i].Name, _label, i == Plugin.WheelHover ? Color.white : Theme.Text);
        }
        // Center hole with description
        float mid = u0 * .33f;
        // The centre disc at 0.33 radius, with a bronze rim slightly wider, covers the wedge's
        // inner hole at 0.34.
        GUI.color = new(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, .95f);
        GUI.DrawTexture(new Rect(o.x - mid * 1.04f, o.y - mid * 1.04f, mid * 2.08f, mid * 2.08f), _disc);
        GUI.color = new Color(.06f, .045f, .03f, .96f);
        GUI.DrawTexture(new Rect(o.x - mid, o.y - mid, 2 * mid, 2 * mid), _disc);
        // Shows the hovered slot when the hover index is on this page, otherwise the current slot;
        // with neither, only the heading is drawn.
        var shown = Plugin.WheelHover >= 0 && Plugin.WheelHover < n ? slots[Plugin.WheelHover] : cur >= 0 ? slots[cur] : null;
        _title.fontSize = Mathf.RoundToInt(23 * u);
        _desc.fontSize = Mathf.RoundToInt(12 * u);
        // The heading is chosen by wheel kind and then overridden for particular pages. The guise
        // check comes after the tools check, so while disguised the mortal headings replace "TOOLS
        // OF THE GODS".
        var pk = Plugin.OpenWheel == WheelKind.Right ? "SECOND POWER (" + KeyName(Plugin.SecondKey.Value) + ")" : Plugin.OpenWheel == WheelKind.Armory ? "DIVINE ARMORY" : Plugin.OpenWheel == WheelKind.Weather ? "THE SKY" : Plugin.OpenWheel == WheelKind.Shapeshift ? "SHAPES" : "LEFT CLICK";
        if (Plugin.OpenWheel == WheelKind.Armory && Plugin.WheelPage == ArmoryPages.Count - 1) pk = "TOOLS OF THE GODS";
        if (Plugin.OpenWheel == WheelKind.Armory && Plugin.Disguised) pk = Plugin.WheelPage == 1 ? "MORTAL TOOLS" : "MORTAL ARMS";
        if (Plugin.OpenWheel == WheelKind.Right && Plugin.WheelPage == 1) pk = "???";
        if (Plugin.OpenWheel == WheelKind.Left) pk = Plugin.WheelPage == 0 ? "ODIN'S MIGHT" : Plugin.WheelPage == 1 ? "THE ELEMENTS" : "SHAPE THE EARTH";
        // The page indicator is 1-based: armory page index 2 of 4 reads "3/4 (scroll)".
        if (pages > 1) pk += "   " + (Plugin.WheelPage + 1) + "/" + pages + " (scroll)";
        Shadowed(new Rect(o.x - mid, o.y - mid * .78f, mid * 2, 20 * u), pk, _desc, Theme.Muted);
        if (shown != null) {
            Shadowed(new Rect(o.x - mid * .9f, o.y - mid * .5f, mid * 1.8f, 44 * u), shown.Name, _title, Gold);
            Shadowed(new Rect(o.x - mid * .85f, o.y - mid * .02f, mid * 1.7f, mid), shown.Desc, _desc, Theme.Text);
        }
        // Cursor
        GUI.color = Gold;
        float cs = 12 * u;
        // The cursor dot sits at the centre plus WheelCursor scaled by u and a further 1.8.
        var cpp = o + Plugin.WheelCursor * u * 1.8f;
        GUI.DrawTexture(new Rect(cpp.x - cs / 2, cpp.y - cs / 2, cs, cs), _disc);
        // Only the colour needs restoring here; the matrix was reset after the wedge loop.
        GUI.color = oldC;
    }
}
}
