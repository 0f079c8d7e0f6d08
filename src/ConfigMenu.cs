/*
 * A settings window, drawn with Unity's immediate-mode GUI, that shows the mod's BepInEx config
 * entries as sliders, on/off pairs and option rows, split across six tabs. Draw runs only while
 * Open is set and must be called from an OnGUI pass. It builds the styles lazily, scales a 1080p
 * design layout to the screen, and hands a window to Window. Window draws the tab row, the chosen
 * page inside a scroll view, and a footer with the reset and close buttons. Each page calls the
 * control helpers below, which read a ConfigEntry each frame and write it back only when the user
 * changes it. Toggle turns off per-set saving while the menu is open and saves once on close;
 * ResetAll restores defaults and saves at once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Allfather
{
    // A proper settings screen for every one of the mod's options, with sliders and
    // on/off buttons. Opens and shuts with the same key (Plugin.MenuKey).
    //
    // Drawn in plain IMGUI.
    public static class ConfigMenu
    {
        /// <summary>
        /// Toggle flips this and adjusts saving to match; setting it directly skips that, so edits
        /// would not be written on close.
        /// </summary>
        public static bool Open;

        /// <summary>
        /// Index into Tabs that picks the page in Window's switch (0 to 5); _scroll is the page's
        /// scroll offset and goes back to zero whenever the tab changes.
        /// </summary>
        private static int _tab;
        private static Vector2 _scroll;

        // styles
        private static GUIStyle _win, _tabOn, _tabOff, _label, _small, _head, _btn, _btnOn, _val;
        /// <summary>
        /// Background textures built once in Styles and shared by several styles; _row is also read
        /// by Row().
        /// </summary>
        private static Texture2D _bg, _row, _gold, _dark;

        // Set once the reset buttons have been clicked once; the second click resets.
        private static bool _confirmReset;

        // The scroll bars, so they match the menu instead of being plain grey ones.
        private static GUIStyle _track, _thumb, _vbar, _vthumb;
        /// <summary>
        /// Thin line texture drawn under each heading by Head.
        /// </summary>
        private static Texture2D _rule;


        /// <summary>
        /// The order here must match the case numbers in Window's switch, because a tab's index is
        /// what selects its page.
        /// </summary>
        private static readonly string[] Tabs = { "Survival", "Movement", "Combat", "Powers", "Look", "World" };

        /// <summary>
        /// Called for both opening and closing. The two branches pair up: saving is switched off on
        /// open and restored on close, after one explicit Save.
        /// </summary>
        public static void Toggle()
        {
            Open = !Open;
            if (Open)
            {
                // While the menu is open changes apply instantly; they are written to
                // the config file when it closes, rather than once per keystroke.
                Plugin.Instance.Config.SaveOnConfigSet = false;
                // Each opening starts with the reset button unarmed, so a half-finished
                // confirmation from an earlier session cannot carry over.
                _confirmReset = false;
            }
            else
            {
                // With SaveOnConfigSet off, values changed while the menu was open are held only
                // in memory. This Save writes them all in one go, and only after that is per-set
                // saving switched back on.
                Plugin.Instance.Config.Save();
                Plugin.Instance.Config.SaveOnConfigSet = true;
            }
        }

        /// <summary>
        /// Makes a 1x1 texture of colour c. Apply uploads the pixel to the GPU, and HideAndDontSave
        /// keeps Unity from unloading or saving it along with scene objects.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // A gold-bordered button: dark fill, amber edge, gold on hover.
        private static GUIStyle Btn(Texture2D normal, Texture2D hover, Color text, Color hoverText,
            Font font, int size, int h)
        {
            // Copying GUI.skin.button leaves the shared skin untouched; fixedHeight makes every
            // button built with the same h line up in a row.
            var s = new GUIStyle(GUI.skin.button)
            {
                fontSize = size, fixedHeight = h,
                border = new RectOffset(4, 4, 4, 4), padding = new RectOffset(10, 10, 4, 4),
                alignment = TextAnchor.MiddleCenter
            };
            // Pressed (active) uses the hover look, and the on-states reuse the normal and hover
            // textures, so a button looks the same whether or not IMGUI treats it as toggled.
            s.normal.background = normal; s.hover.background = hover; s.active.background = hover;
            s.focused.background = normal; s.onNormal.background = normal; s.onHover.background = hover;
            s.normal.textColor = s.focused.textColor = text; s.hover.textColor = s.active.textColor = hoverText;
            Theme.Apply(s, font);
            return s;
        }

        private static void Styles()
        {
            // Built once. The _bg check matters because a destroyed Unity texture compares equal
            // to null, so if the textures are lost the whole set is rebuilt rather than drawn with
            // missing backgrounds.
            if (_win != null && _bg != null) return;

            _bg    = Theme.Frame(Theme.Panel, Theme.Bronze, trimPx: 3);
            _row   = Theme.Frame(new Color(0.13f, 0.10f, 0.075f, 0.75f),
                                 new Color(0.30f, 0.22f, 0.13f, 0.9f), 1);
            _gold  = Theme.Frame(new Color(0.38f, 0.24f, 0.09f, 1f), Theme.Orange, 2);
            _dark  = Theme.Frame(new Color(0.16f, 0.125f, 0.09f, 1f), new Color(0.38f, 0.28f, 0.16f, 1f), 2);
            var hover = Theme.Frame(new Color(0.24f, 0.18f, 0.11f, 1f), Theme.Amber, 2);

            _rule = Theme.Rule(new Color(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, 0.9f));

            // The 56 px top padding leaves room for the 26 pt title, and contentOffset moves the
            // title 10 px down inside that band.
            _win = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(22, 22, 56, 18), border = new RectOffset(6, 6, 6, 6),
                fontSize = 26, alignment = TextAnchor.UpperCenter,
                contentOffset = new Vector2(0f, 10f)
            };
            _win.normal.background = _bg; _win.onNormal.background = _bg;
            _win.focused.background = _bg; _win.onFocused.background = _bg;
            _win.normal.textColor = _win.onNormal.textColor = _win.focused.textColor =
                _win.onFocused.textColor = Theme.Orange;
            Theme.Apply(_win, Theme.Title);

            // The selected variants (_tabOn, _btnOn) use the gold frame for both normal and hover,
            // so a chosen tab or option does not change when the mouse passes over it. The
            // unselected ones light up on hover.
            _tabOff = Btn(_dark, hover, Theme.Muted, Theme.Text, Theme.BodyBold, 16, 36);
            _tabOn  = Btn(_gold, _gold, Theme.Orange, Theme.Orange, Theme.BodyBold, 16, 36);
            _btn    = Btn(_dark, hover, Theme.Text, Theme.Orange, Theme.BodyBold, 14, 28);
            _btnOn  = Btn(_gold, _gold, Theme.Orange, Theme.Orange, Theme.BodyBold, 14, 28);

            // Row labels do not wrap, so a long label stays on one line; _small below does wrap
            // and is used for the notes under controls.
            _label = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = false,
                                                    alignment = TextAnchor.MiddleLeft };
            _label.normal.textColor = Theme.Text;
            Theme.Apply(_label, Theme.Body);

            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true,
                                                    fontStyle = FontStyle.Italic };
            _small.normal.textColor = Theme.Muted;
            Theme.Apply(_small, Theme.Body);

            _head = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.LowerLeft };
            _head.normal.textColor = Theme.Orange;
            Theme.Apply(_head, Theme.Title);

            _val = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleRight };
            _val.normal.textColor = Theme.Orange;
            Theme.Apply(_val, Theme.BodyBold);

            // Sliders: a dark bronze groove with an amber ring thumb.
            _track = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 10f, margin = new RectOffset(4, 4, 11, 4),
                border = new RectOffset(3, 3, 3, 3)
            };
            _track.normal.background = Theme.Frame(new Color(0.05f, 0.04f, 0.03f, 1f),
                                                   new Color(0.35f, 0.26f, 0.15f, 1f), 1);
            _thumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedHeight = 20f, fixedWidth = 14f, margin = new RectOffset(0, 0, -5, 0),
                border = new RectOffset(3, 3, 3, 3)
            };
            var ring = Theme.Frame(Theme.Amber, new Color(0.35f, 0.20f, 0.06f, 1f), 2);
            _thumb.normal.background = _thumb.hover.background = _thumb.active.background = ring;

            // The scroll bar and thumb are both 10 px wide; Window puts them into the skin while
            // the scroll view is drawn.
            _vbar = new GUIStyle(GUI.skin.verticalScrollbar)
            {
                fixedWidth = 10f, border = new RectOffset(2, 2, 2, 2)
            };
            _vbar.normal.background = Theme.Solid(new Color(0.05f, 0.04f, 0.03f, 0.8f));
            _vthumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
            {
                fixedWidth = 10f, border = new RectOffset(2, 2, 2, 2)
            };
            _vthumb.normal.background = _vthumb.hover.background = _vthumb.active.background =
                Theme.Frame(new Color(0.45f, 0.32f, 0.17f, 1f), Theme.Bronze, 1);
        }

        /// <summary>
        /// Set in each Draw. Example: a screen 720 px tall gives 720/1080 = 0.667 and 2160 gives
        /// 2.0, while 600 would give 0.556, so the floor of 0.6 applies instead.
        /// </summary>
        private static float _scale = 1f;

        public static void Draw()
        {
            if (!Open) return;
            Styles();

            // Everything below is laid out in a 1080p design space, and the whole window is
            // then scaled to the real screen height.
            _scale = Mathf.Max(0.6f, Screen.height / 1080f);
            // The window is drawn through a scaling matrix. The previous matrix is restored after
            // GUI.Window so nothing drawn later by other code is scaled.
            var savedMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                                       new Vector3(_scale, _scale, 1f));

            // Window size in design units; once multiplied by _scale it fills the same share of
            // the screen at any height.
            const float w = 760f, h = 820f;
            // The screen measured in design units. Example: 1920x1080 gives scale 1, x =
            // (1920-760)/2 = 580, y = (1080-820)/2 = 130 and a full 820 height. A 1280x480 screen
            // gives scale 0.6 and designH 800, so y is held at 10 and the height shrinks to 780,
            // leaving a 10-unit margin at top and bottom.
            float designW = Screen.width / _scale, designH = Screen.height / _scale;
            var rect = new Rect((designW - w) * 0.5f, Mathf.Max(10f, (designH - h) * 0.5f),
                                w, Mathf.Min(h, designH - 20f));

            // The rect is recomputed every frame and the returned rect is discarded, so the window
            // stays centred. 3354 is the window id, which IMGUI uses to keep this window's state
            // across frames.
            GUI.Window(3354, rect, Window, "The Allfather", _win);
            GUI.matrix = savedMatrix;
        }

        /// <summary>
        /// Window callback. It runs inside the scaled matrix that Draw set, so every size here is
        /// in design units.
        /// </summary>
        private static void Window(int id)
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
            {
                if (GUILayout.Button(Tabs[i], i == _tab ? _tabOn : _tabOff))
                {
                    // Switching tab starts the new page at the top instead of keeping the old
                    // page's scroll position.
                    _tab = i;
                    _scroll = Vector2.zero;
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(8);
            // The scroll bar matches the menu rather than being a grey ghost of one.
            var savedBar   = GUI.skin.verticalScrollbar;
            // BeginScrollView accepts only the bar styles, not the thumb. So both are put on the
            // shared skin while the view is drawn, and the saved originals are restored after
            // EndScrollView.
            var savedThumb = GUI.skin.verticalScrollbarThumb;
            GUI.skin.verticalScrollbar = _vbar;
            GUI.skin.verticalScrollbarThumb = _vthumb;
            _scroll = GUILayout.BeginScrollView(_scroll, false, false,
                                                GUIStyle.none, _vbar);
            // If a page throws, the rest of that page is replaced by the exception message, and
            // the footer below still draws, so Close and the reset controls stay reachable.
            try
            {
                switch (_tab)
                {
                    case 0: Survival(); break;
                    case 1: Movement(); break;
                    case 2: Combat(); break;
                    case 3: Powers(); break;
                    case 4: Look(); break;
                    case 5: World(); break;
                }
            }
            catch (Exception e)
            {
                GUILayout.Label("Error: " + e.Message, _small);
            }
            GUILayout.EndScrollView();
            GUI.skin.verticalScrollbar = savedBar;
            GUI.skin.verticalScrollbarThumb = savedThumb;

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            // The key is read from its config entry every frame, so a rebound key shows up here at
            // once.
            GUILayout.Label("Changes apply at once and are saved when you close.  " +
                            Plugin.MenuKey.Value + " to close.", _small);
            GUILayout.FlexibleSpace();
            // Resetting takes two clicks. The first sets _confirmReset, which swaps this button
            // for a highlighted confirm button plus Cancel; either of those clears the flag again.
            if (!_confirmReset)
            {
                if (GUILayout.Button("Reset all to defaults", _btn, GUILayout.Width(190)))
                    _confirmReset = true;
            }
            else
            {
                if (GUILayout.Button("Yes, reset everything", _btnOn, GUILayout.Width(190)))
                {
                    // ResetAll saves straight away, even though saving on each change is off while
                    // the menu is open.
                    ResetAll();
                    _confirmReset = false;
                }
                if (GUILayout.Button("Cancel", _btn, GUILayout.Width(80)))
                    _confirmReset = false;
            }
            // Close goes through Toggle, so it saves and restores saving exactly as the menu key
            // does.
            if (GUILayout.Button("Close", _btn, GUILayout.Width(90))) Toggle();
            GUILayout.EndHorizontal();
        }

        // ---- pages -------------------------------------------------------------

        private static void Survival()
        {
            Note("Everything on this page applies while you are the Allfather.");

            Head("Health");
            // The description follows the current value and is rebuilt every frame, so it changes
            // as soon as an option is clicked. Choice pairs these names with the enum values in
            // value order, so the names must follow HealthMode's order.
            Choice("When you take damage", Plugin.Health,
                new[] { "Mortal", "Can't die", "Invulnerable" },
                Plugin.Health.Value == HealthMode.Mortal ? "You take damage and can be slain."
                : Plugin.Health.Value == HealthMode.CannotDie
                    ? "You take damage, but it never takes you below 1 health."
                    : "Nothing can hurt you.");
            // The damage-taken slider is hidden while Invulnerable is chosen. Its stored value is
            // kept and comes back when another mode is picked.
            if (Plugin.Health.Value != HealthMode.Invulnerable)
                Slider(Plugin.DamageTakenMultiplier, "Damage you take", 0f, 1f, "0", 100, "%");
            Slider(Plugin.GodHealth, "Max health and stamina", 50f, 3000f, "0");
            Slider(Plugin.GodRegen, "Health regen per second", 0f, 25f, "0.#", 1, "%");
            Slider(Plugin.GodArmor, "Bonus armor", 0f, 1000f, "0");
            Check(Plugin.NoFallDamage, "No fall damage");

            Head("Stamina and eitr");
            Check(Plugin.InfiniteStamina, "Infinite stamina");
            Check(Plugin.InfiniteEitr, "Infinite eitr", "For staffs and magic weapons.");

            Head("Elements");
            // Stored as a fraction from 0 to 1 and shown times 100, so a stored 0.35 reads "35%".
            Slider(Plugin.ElementalResist, "Fire, cold and poison resistance", 0f, 1f, "0", 100, "%",
                   "Above 0 you also never freeze, burn or get poisoned.");
        }

        private static void Movement()
        {
            Head("On foot");
            Slider(Plugin.SprintMultiplier, "Sprint speed", 1f, 5f, "0.0", 1, "x");
            Slider(Plugin.SprintJump, "Sprint jump power", 1f, 5f, "0.0", 1, "x");
            Slider(Plugin.ChargedJumpSpeed, "Charged jump launch", 20f, 200f, "0", 1, " m/s");
            Slider(Plugin.CarryWeight, "Carry weight", 300f, 10000f, "0");

            Head("Blink (dodge)");
            Check(Plugin.BlinkOn, "Dodge is a blink", "You vanish and reappear in the dodge direction, untouchable in between.");
            Slider(Plugin.BlinkDistance, "Blink distance", 3f, 25f, "0", 1, " m");

            Head("Flight");
            Slider(Plugin.FlySpeed, "Flying speed", 5f, 100f, "0", 1, " m/s");
            Slider(Plugin.FlyFastSpeed, "Flying speed with Shift", 20f, 300f, "0", 1, " m/s");
            Slider(Plugin.FlyAccel, "Acceleration", 1f, 20f, "0.0");
            Slider(Plugin.DoubleTapWindow, "Double-tap Space window", 0.15f, 0.6f, "0.00", 1, " s");

            // The five names are matched in order to the values of the entry's enum type. If the
            // enum has fewer values, the extra names get no button.
            Choice("Flight element", Plugin.FlightFx,
                new[] { "Lightning", "Fire", "Frost", "Nature", "Shadow" },
                "Colours your aura, contrails and sonic boom, and what bursts out when you " +
                "take off and land.");
            Slider(Plugin.LandingHold, "Superhero landing pose", 0.5f, 5f, "0.0", 1, " s",
                "How long you stay down on one knee. Moving gets you up early.");
            Check(Plugin.TakeoffBlast, "Lightning blast on take-off",
                "The thunderclap, flash and knock-back when you leave the ground. Off = a quiet take-off.");
            Check(Plugin.LandingBlast, "Impact on landing",
                "The shockwave, flash and crater when you dive into the ground. Off = you just land and kneel.");
            Check(Plugin.FlightAura, "Aura and contrails",
                "The glow, crackle and trails around you while you fly.");
            Check(Plugin.SonicBoom, "Sonic boom at full speed",
                "A flash and thunderclap once each time you hit top speed.");
        }

        private static void Combat()
        {
            Head("Everything");
            // Every slider here can only set values inside its own min and max. A value edited
            // into the file that lies outside this range still shows as stored, and is only
            // clamped once the slider is moved.
            Slider(Plugin.PowerDamage, "Damage of all your powers", 0.1f, 10f, "0.0", 1, "x",
                   "Multiplies every power, the blast and the Judgement.");
            Slider(Plugin.AttackSpeed, "Weapon swing speed", 1f, 5f, "0.0", 1, "x");
            Slider(Plugin.DivineDamageMultiplier, "Divine Armory weapon damage", 1f, 20f, "0.0", 1, "x");

            Head("Power attack blast (middle mouse)");
            Check(Plugin.PowerBlastOn, "Power attack blast",
                "Off = middle mouse is just your weapon's normal power attack.");
            Slider(Plugin.PowerBlastRadius, "Blast size", 0f, 100f, "0", 1, " m");
            Slider(Plugin.PowerBlastDamage, "Blast damage", 100f, 50000f, "0");
            Slider(Plugin.PowerBlastCrater, "Blast crater", 0f, 40f, "0", 1, " m",
                   "Craters are permanent. 0 = none.");
            Check(Plugin.HurtFriendlies, "Your weapons can kill tamed creatures",
                "Including ones under Odin's Command (normally only the butcher knife can). " +
                "Summons and your steed are spared; powers still only strike enemies.");

            Head("Bare fists");
            Slider(Plugin.FistDamage, "The Allfather's fists", 1f, 200f, "0", 1, "x",
                   "Bare-handed blows hit this many times harder and crackle with lightning; " +
                   "with destruction on they fell trees and break rock.");
            Slider(Plugin.SupremeFistDamage, "The One Above All's fists", 1f, 50f, "0", 1, "x",
                   "On top of the above. Every blow bursts with light.");

            // The heading includes the key's current binding, read fresh every frame.
            Head("Weapons of Ragnarök (" + Plugin.RagnarokKey.Value + ")");
            Slider(Plugin.RagnarokDamage, "Damage", 500f, 50000f, "0", 1, "",
                   "Every wave, beam and falling star.");
            Slider(Plugin.RagnarokReach, "Reach", 0.25f, 3f, "0.00", 1, "x",
                   "1 = 55 m for the World-Cleaver, 100 m for Jörmungandr's Fang.");

            Head("Destruction");
            // Both the label and the note are rebuilt each frame from DestructionKey, so they show
            // the current binding.
            Check(Plugin.BuildingDestruction, "Destruction (the world)  [" + Plugin.DestructionKey.Value + "]",
                "Toggle it any time with " + Plugin.DestructionKey.Value +
                ". Always on as the One Above All. On = your powers and god weapons tear " +
                "buildings apart, fell trees, burst rocks (even the great ones) and crater " +
                "the ground. Off = your powers break nothing in the world, no buildings, " +
                "trees, rocks or ground, and only creatures are hurt. Your weapons and " +
                "tools still chop and mine as normal, and Dig & Mine and the Earthshaper " +
                "tools still work.");
            Slider(Plugin.CraterRadius, "Meteor crater size", 0f, 80f, "0", 1, " m", "0 = no crater.");
            Slider(Plugin.GripCrater, "Odin's Grip throw crater", 0f, 25f, "0.0", 1, " m",
                   "Where something you hurl slams into the ground. 0 = none.");
            Slider(Plugin.FlightCrater, "Flying impact crater", 0f, 25f, "0.0", 1, " m",
                   "When you fly into the ground or slam down from a dive. With destruction " +
                   "on, flying fast into trees, rocks, buildings or enemies smashes through " +
                   "them. 0 = no crater.");
        }

        private static void Powers()
        {
            Head("Lightning");
            Slider(Plugin.LightningDamage, "Lightning damage", 10f, 1000f, "0");
            IntSlider(Plugin.LightningChains, "Chains to extra enemies", 0, 20);

            Head("Gungnir and Mjölnir");
            Slider(Plugin.GungnirPierce, "Gungnir damage", 50f, 5000f, "0");
            Slider(Plugin.GungnirScale, "Gungnir size", 0.5f, 5f, "0.0", 1, "x");
            Slider(Plugin.MjolnirDamage, "Mjölnir damage", 50f, 5000f, "0");
            IntSlider(Plugin.MjolnirBounces, "Mjölnir ricochets", 0, 15);
            Slider(Plugin.MjolnirSmiteRadius, "Mjölnir slam size", 4f, 40f, "0", 1, " m");
            Slider(Plugin.MjolnirScale, "Mjölnir size", 0.5f, 5f, "0.0", 1, "x");
            Check(Plugin.MjolnirFlipModel, "Turn Mjölnir head-up", "Turn this off if the hammer is upside down for you.");

            Head("The Allfather's Judgement (F)");
            Slider(Plugin.OdinCooldown, "Cooldown", 0f, 600f, "0", 1, " s");
            Slider(Plugin.OdinBlessing, "Blessing length", 0f, 300f, "0", 1, " s");

            Head("Shapes");
            Slider(Plugin.BeastDamage, "Beast attack damage", 0.5f, 10f, "0.0", 1, "x",
                   "1 = exactly as hard as the real creature.");

            Head("Huginn & Muninn");
            Slider(Plugin.RavenScoutRange, "Scouting range", 30f, 300f, "0", 1, " m",
                   "Creatures exist only in the loaded area around you (about 150 m).");
            Slider(Plugin.RavenStructureRange, "Dungeon and trader search", 500f, 10000f, "0", 1, " m",
                   "How far they look for dungeons and traders to pin on the map. " +
                   "Boss altars: the nearest of each boss, anywhere.");
            Slider(Plugin.RavenScoutTime, "How long marks last", 5f, 180f, "0", 1, " s");

            Head("Odin's Grip");
            Slider(Plugin.GripRange, "Reach", 10f, 500f, "0", 1, " m");
            Slider(Plugin.GripVolume, "Loudness", 0.5f, 3f, "0.0", 1, "x");
            Slider(Plugin.GripThrowSpeed, "Throw strength", 15f, 120f, "0", 1, " m/s");
            Slider(Plugin.GripDamage, "Impact damage", 50f, 5000f, "0", 1, "",
                   "A hard throw does more. Enemies close by take most of it too.");
            Slider(Plugin.GripImpactRadius, "Impact reach", 1f, 15f, "0.0", 1, " m");
            Slider(Plugin.GripHoldTime, "Longest hold", 2f, 60f, "0", 1, " s");
            Slider(Plugin.GripMaxSize, "Biggest thing you can lift", 2f, 100f, "0", 1, " m",
                   "100 = no limit: whole fallen trees, boulders, carts, anything in sight.");

            Head("Valhalla");
            Slider(Plugin.ValhallaTrees, "Trees", 0f, 1f, "0", 100, "%",
                   "How many trees grow there compared with normal meadows. " +
                   "Only affects land not yet visited.");
            Check(Plugin.ValhallaFeast, "The feast in the hall",
                  "Vikings feasting at every bench, dancers round the maypole, folk at the hearths, " +
                  "music and cheering, and Odin by his throne.");
            Check(Plugin.OdinWhispers, "Odin speaks now and then",
                  "A thought, a jest, or an idea for what to build next and where.");
            Slider(Plugin.OdinWhisperMinutes, "How often he speaks", 1f, 20f, "0", 1, " min");
            Check(Plugin.ValhallaAnimals, "Animals on the island", "Deer, boar and hares to hunt; friendly lox, wolves, moose, and seals by the pond. Topped up while you're there.");

            Head("Draupnir");
            Slider(Plugin.DraupnirAmount, "Treasure per use", 0.2f, 25f, "0.0", 1, "x");

            Head("???");
            Slider(Plugin.ChallengeTime, "How long Odin keeps your power", 10f, 600f, "0", 1, " s",
                   "If you are ever foolish enough to challenge him.");

            // The button acts on a single click, with no confirmation. It passes the local player
            // as it is at that moment.
            GUILayout.BeginVertical(Row());
            GUILayout.Label("If Valhalla's hall is ever damaged or torn down, raise it again " +
                            "as it was (go to Valhalla, near the hall).", _small);
            if (GUILayout.Button("Restore Valhalla's hall", _btn, GUILayout.Width(230)))
                Castle.Restore(Player.m_localPlayer);
            GUILayout.EndVertical();

            Head("Odin's Decree");
            Slider(Plugin.DecreeRange, "Reach", 10f, 200f, "0", 1, " m",
                   "Every enemy within this distance is held still.");

            Head("Valknut Blast");
            Slider(Plugin.ValknutBlastRange, "Reach", 10f, 200f, "0", 1, " m",
                   "Every enemy within this distance falls.");

            Head("Trial of Odin");
            // IntSlider rounds the slider position to a whole number, so the stored value is
            // always a whole number from 1 to 10.
            IntSlider(Plugin.TrialWaves, "Waves", 1, 10, "The last wave brings Valhalla's Champion.");
            IntSlider(Plugin.TrialSpirits, "Spirits in the first wave", 1, 10, "Each wave brings one more.");
            Slider(Plugin.TrialToughness, "Spirit toughness", 0.5f, 30f, "0.0", 1, "x");
            Slider(Plugin.TrialStrength, "Spirit strength", 0.5f, 10f, "0.0", 1, "x");
            Slider(Plugin.TrialArena, "Arena size", 10f, 60f, "0", 1, " m");
            Check(Plugin.TrialRewards, "Treasure when you win");

            Head("Summons");
            Slider(Plugin.SummonLifetime, "How long summons stay", 10f, 1800f, "0", 1, " s");
            IntSlider(Plugin.MaxSummons, "Most summons at once", 1, 40);
            IntSlider(Plugin.WolfCount, "Geri & Freki: wolves per call", 1, 10);
            IntSlider(Plugin.EinherjarCount, "Einherjar: warriors per call", 1, 10);
            Check(Plugin.ValhallaWolves, "Geri & Freki look like Valhalla's warriors",
                  "Off = ordinary wolves.");
        }

        private static void Look()
        {
            Head("The Allfather");
            Slider(Plugin.GodScale, "Body size", 0.5f, 3f, "0.00", 1, "x");

            Check(Plugin.EtherealArmor, "Wear god armor (looks only)");
            // The armor rotation options, and the per-set list under them, are drawn only while
            // their parent option is on. Their values are kept while hidden.
            if (Plugin.EtherealArmor.Value)
            {
                Check(Plugin.RotateArmor, "New armor set every transformation");
                if (Plugin.RotateArmor.Value)
                {
                    GUILayout.BeginHorizontal(Row());
                    GUILayout.Label("Wearing: " + ArmorSets.Current.Name, _label);
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Next set", _btn, GUILayout.Width(110)))
                    {
                        // Advance moves to the next set, then the player's look is refreshed and
                        // recoloured so the change shows at once. That step is skipped when there
                        // is no local player.
                        ArmorSets.Advance();
                        var pl = Player.m_localPlayer;
                        if (pl != null) { Ascension.Refresh(pl); Ascension.Recolor(pl); }
                    }
                    GUILayout.EndHorizontal();
                    Note("Switch off any set that doesn't sit right on you (some armors fit a bigger body badly; a body size of 1.0 helps too).");
                    for (int i = 0; i < ArmorSets.All.Count; i++)
                    {
                        bool on = ArmorSets.IsOn(i);
                        GUILayout.BeginHorizontal(Row());
                        // The first letter of the set's name is capitalised for display; for
                        // example "bronze" shows as "Bronze".
                        GUILayout.Label(char.ToUpper(ArmorSets.All[i].Name[0]) + ArmorSets.All[i].Name.Substring(1), _label);
                        GUILayout.FlexibleSpace();
                        // The On/Off pair works like Check: the highlighted button shows the set's
                        // current state, and a click writes that state through ArmorSets.SetOn.
                        if (GUILayout.Button("On", on ? _btnOn : _btn, GUILayout.Width(60))) ArmorSets.SetOn(i, true);
                        if (GUILayout.Button("Off", !on ? _btnOn : _btn, GUILayout.Width(60))) ArmorSets.SetOn(i, false);
                        GUILayout.EndHorizontal();
                    }
                }
            }
            Check(Plugin.CivilianClothes, "Ordinary clothes in Mortal Guise", "A random outfit each time: tunics, dresses, rags, leathers, hats.");
            Check(Plugin.GlowingEyes, "Glowing white eyes");
            Check(Plugin.AscensionEffect, "Lightning when you transform");
            Check(Plugin.Wisdom, "A word of Odin's wisdom when you transform");

            Head("Huginn");
            Check(Plugin.CompanionRavenOn, "Huginn the raven follows you");
            Slider(Plugin.RavenSize, "Huginn's size", 0.2f, 2f, "0.0", 1, "x");
            Slider(Plugin.HuginnMist, "Huginn clears the mist", 0f, 150f, "0", 1, " m",
                   "Like a wisplight, only far stronger. A wisp clears about 10 m. 0 = off.");

            Head("Performance");
            Check(Plugin.LightEffects, "Lighter effects",
                  "Fewer particles, flashes and spawned effects. Turn on if busy places (swamps, big fights) get slow.");

            Head("Screen");
            Check(Plugin.ShowHud, "Show the current powers at the bottom");
            Slider(Plugin.UiScale, "Wheel size", 0.5f, 2f, "0.0", 1, "x");
            Slider(Plugin.WheelSensitivity, "Wheel mouse sensitivity", 0.5f, 15f, "0.0", 1, "");
        }

        private static void World()
        {
            Head("Building and crafting");
            Note("While you are the Allfather every crafting recipe, building piece and " +
                 "planting recipe is known, and you can craft anything anywhere, no " +
                 "workbench or forge needed.");
            Check(Plugin.FreeBuild, "Free building and crafting", "Nothing costs materials while you are the Allfather.");

            Head("Earthshaping");
            Slider(Plugin.ShapeRadius, "Brush size", 1f, 12f, "0.0", 1, " m");
            Slider(Plugin.ShapeStrength, "Strength", 0.05f, 3f, "0.00", 1, " m");

            Head("Inventory");
            // Limited to whole rows from 4 to 9.
            IntSlider(Plugin.InventoryRows, "Inventory rows", 4, 9,
                      "Rows only ever grow, so nothing is dropped. Applies when you transform.");
        }

        // ---- controls ----------------------------------------------------------

        private static GUIStyle _rowStyle;
        /// <summary>
        /// Built on first use and cached. It takes the _row texture, so Styles must already have
        /// run; Draw calls Styles before the window callback that reaches here.
        /// </summary>
        private static GUIStyle Row()
        {
            if (_rowStyle == null)
            {
                _rowStyle = new GUIStyle
                {
                    padding = new RectOffset(12, 12, 7, 7),
                    margin = new RectOffset(0, 4, 3, 3),
                    border = new RectOffset(3, 3, 3, 3)
                };
                _rowStyle.normal.background = _row;
            }
            return _rowStyle;
        }

        /// <summary>
        /// Section heading. It adds 12 units of space above, the title text, a 2-unit line across
        /// the full width, and 4 units below.
        /// </summary>
        private static void Head(string t)
        {
            GUILayout.Space(12);
            GUILayout.Label(t, _head);
            // A carved line under the heading, instead of IMGUI's default grey rule.
            Rect r = GUILayoutUtility.GetRect(1f, 2f, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(r, _rule);
            GUILayout.Space(4);
        }

        private static void Note(string desc)
        {
            // Null or empty draws nothing, so every helper can pass its optional desc straight
            // through.
            if (!string.IsNullOrEmpty(desc)) GUILayout.Label(desc, _small);
        }

        /// <summary>
        /// An on/off pair in a framed row: the button matching the current value is highlighted,
        /// and the entry is written only when a button is clicked.
        /// </summary>
        private static void Check(ConfigEntry<bool> e, string label, string desc = null)
        {
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("On", e.Value ? _btnOn : _btn, GUILayout.Width(60))) e.Value = true;
            if (GUILayout.Button("Off", !e.Value ? _btnOn : _btn, GUILayout.Width(60))) e.Value = false;
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// One button per enum value, taken in Enum.GetValues order (sorted by underlying value)
        /// and paired with names by position; the shorter of the two lists sets the count. Buttons
        /// are 84 units wide when there are more than three names and 110 otherwise, so Health's
        /// three options get 110 and FlightFx's five get 84.
        /// </summary>
        private static void Choice<T>(string label, ConfigEntry<T> e, string[] names, string desc) where T : struct
        {
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label);
            GUILayout.FlexibleSpace();
            // The struct constraint does not require an enum. A non-enum T makes GetValues throw,
            // and Window's catch then shows the error in place of the page.
            var values = (T[])Enum.GetValues(typeof(T));
            for (int i = 0; i < values.Length && i < names.Length; i++)
            {
                // EqualityComparer compares the generic T without boxing; the button for the
                // current value gets the highlighted style.
                if (GUILayout.Button(names[i], EqualityComparer<T>.Default.Equals(e.Value, values[i]) ? _btnOn : _btn,
                                     GUILayout.Width(names.Length > 3 ? 84 : 110)))
                    e.Value = values[i];
            }
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();
        }

        // Shows the value already multiplied by `show`, with `unit` after it, so the
        // numbers read as metres/seconds/percent rather than the underlying fractions.
        private static void Slider(ConfigEntry<float> e, string label, float min, float max, string fmt,
                                   float show = 1f, string unit = "", string desc = null)
        {
            // Fixed widths (300 for the label, 280 for the slider, 90 for the value) line the rows
            // up down the page.
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label, GUILayout.Width(300));
            // The slider is given the clamped value, so an out-of-range stored value puts the
            // thumb at the nearer end. The label on the next lines shows the real stored value
            // times show.
            float v = GUILayout.HorizontalSlider(Mathf.Clamp(e.Value, min, max), min, max,
                                                  _track, _thumb, GUILayout.Width(280));
            GUILayout.Space(8);
            GUILayout.Label((e.Value * show).ToString(fmt) + unit, _val, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();

            // The entry is written only when the slider has moved away from the clamped value.
            // Drawing alone never rewrites an out-of-range value, and an unchanged entry is never
            // written.
            if (Mathf.Abs(v - Mathf.Clamp(e.Value, min, max)) > 0.00001f)
            {
                // Round to a sensible step for the range.
                float step = (max - min) / 200f;
                float precision = Mathf.Pow(10, Mathf.Floor(Mathf.Log10(Mathf.Max(0.0001f, step))));
                v = Mathf.Round(v / precision) * precision;
                // Clamped again because rounding to the precision can push the value just past min
                // or max.
                e.Value = Mathf.Clamp(v, min, max);
            }
        }

        /// <summary>
        /// Works like Slider, but the float slider position is rounded to the nearest whole number
        /// and there is no step snapping.
        /// </summary>
        private static void IntSlider(ConfigEntry<int> e, string label, int min, int max, string desc = null)
        {
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label, GUILayout.Width(300));
            int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(Mathf.Clamp(e.Value, min, max), min, max,
                                     _track, _thumb, GUILayout.Width(280)));
            GUILayout.Space(8);
            GUILayout.Label(e.Value.ToString(), _val, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();
            // As in Slider, the value is written only when the rounded position differs from the
            // clamped stored value.
            if (v != Mathf.Clamp(e.Value, min, max)) e.Value = v;
        }

        private static void ResetAll()
        {
            // Walks every entry in the plugin's config file and sets its boxed value to its
            // default. The Keys section is skipped so key bindings survive, and ArmorSetIndex is
            // skipped as well.
            foreach (var kv in Plugin.Instance.Config)
            {
                if (kv.Key.Section == "Keys" || kv.Key.Key == "ArmorSetIndex") continue; // keep the key bindings
                kv.Value.BoxedValue = kv.Value.DefaultValue;
            }
            // Saved at once, because SaveOnConfigSet is off while the menu is open and the reset
            // would otherwise wait for the menu to close.
            Plugin.Instance.Config.Save();
        }
    }
}
