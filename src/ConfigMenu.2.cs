/*
 * Draws an in-game settings panel for the plugin's BepInEx config entries and writes changes
 * straight back to those entries. Toggle flips the Open flag and holds back saving until the panel
 * closes. Draw does nothing while closed; otherwise it builds the cached styles, scales a fixed
 * 760 by 820 layout from a 1080-pixel-high reference, and hands off to Window. Window draws the
 * tab row, the chosen tab's page inside a scroll view, and a footer with reset and close. Each
 * page is a list of calls to small row helpers that show an entry's value and assign it only when
 * the user acts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// The Allfather's own in-game menu: one panel of tabs, saved on close.
    /// </summary>
    public static class ConfigMenu
    {
        /// <summary>
        /// Read by Draw on every call. Change it through Toggle so the save setting stays in step
        /// with it.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Index into Tabs, picked by the switch in Window; it starts at 0, the Survival page.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Scroll position of the page area, set back to zero whenever the tab changes.
        /// </summary>
        private static Vector2 _scroll;

        /// <summary>
        /// While the panel is open, SaveOnConfigSet is off, so dragging a slider changes values in
        /// memory without writing the file on every step. Closing writes the file once and then
        /// turns automatic saving back on.
        /// </summary>
        public static void Toggle()
        {
            Open = !Open;
            if (Open)
            {
                Plugin.Instance.Config.SaveOnConfigSet = false; // saved on close instead
                // Clears any half-finished reset, so a reopened panel never starts on the "Yes,
                // reset everything" button.
                _confirmReset = false;
            }
            else
            {
                // Saving comes before SaveOnConfigSet is turned back on, so every change made
                // while the panel was open reaches the file.
                Plugin.Instance.Config.Save();
                Plugin.Instance.Config.SaveOnConfigSet = true;
            }
        }

        /// <summary>
        /// The order must match the case numbers in Window's switch: six names for cases 0 to 5. A
        /// name added here with no case shows an empty page.
        /// </summary>
        static readonly string[] Tabs = { "Survival", "Movement", "Combat", "Powers", "Look", "World" };

        // =================================================================
        // STYLE: a parchment panel with bronze frames; Theme has the palette and frames.
        // =================================================================

        static Texture2D Tex(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>A carved button: dark plate at rest, lit frame when you aim.</summary>
        static GUIStyle Btn(Texture2D normal, Texture2D hover, Color text, Color hoverText,
            Font font, int size, int h)
        {
            // Starts from a copy of the skin's button and replaces the background of every state.
            // The pressed and hovered-while-on states reuse the hover texture, so a press looks
            // the same as a hover. The 4-pixel border keeps the frame edges from stretching when
            // the button is resized.
            var s = new GUIStyle(GUI.skin.button)
            {
                fontSize = size, fixedHeight = h,
                border = new RectOffset(4, 4, 4, 4),
                padding = new RectOffset(10, 10, 4, 4),
                alignment = TextAnchor.MiddleCenter,
            };
            s.normal.background = normal; s.hover.background = hover; s.active.background = hover;
            s.focused.background = normal; s.onNormal.background = normal; s.onHover.background = hover;
            s.normal.textColor = s.focused.textColor = text;
            s.hover.textColor = s.active.textColor = hoverText;
            Theme.Apply(s, font);
            return s;
        }

        /// <summary>
        /// Builds every shared style and frame texture once, on the first Draw, and keeps them in
        /// the static fields below.
        /// </summary>
        static void Styles()
        {
            // Unity's == treats a destroyed texture as null. If either guard field is gone, the
            // whole set is rebuilt.
            if (_win != null && _bg != null) return;
            _bg = Theme.Frame(Theme.Panel, Theme.Bronze, 3);
            _row = Theme.Frame(new Color(0.13f, 0.10f, 0.075f, 0.75f), new Color(0.30f, 0.22f, 0.13f, 0.9f), 1);
            _gold = Theme.Frame(new Color(0.38f, 0.24f, 0.09f, 1f), Theme.Orange, 2);  // selected
            _dark = Theme.Frame(new Color(0.16f, 0.125f, 0.09f, 1f), new Color(0.38f, 0.28f, 0.16f, 1f), 2);
            var hover = Theme.Frame(new Color(0.24f, 0.18f, 0.11f, 1f), Theme.Amber, 2);
            _rule = Theme.Rule(new Color(Theme.Bronze.r, Theme.Bronze.g, Theme.Bronze.b, 0.9f));

            // The 56-pixel top padding leaves room for the 26-point title, which contentOffset
            // moves 10 pixels down.
            _win = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(22, 22, 56, 18),
                border = new RectOffset(6, 6, 6, 6),
                fontSize = 26, alignment = TextAnchor.UpperCenter,
                contentOffset = new Vector2(0, 10),
            };
            // All four window states share one background and text colour, so the panel looks the
            // same whether or not it has focus.
            _win.normal.background = _win.onNormal.background = _bg;
            _win.focused.background = _win.onFocused.background = _bg;
            _win.onFocused.textColor = _win.focused.textColor = _win.onNormal.textColor = _win.normal.textColor = Theme.Orange;
            Theme.Apply(_win, Theme.Title);

            // Unselected tabs use muted text on the dark plate. The selected tab uses the gold
            // plate for both rest and hover, so it does not react when aimed at. _btn and _btnOn
            // follow the same scheme at a smaller size.
            _tabOff = Btn(_dark, hover, Theme.Muted, Theme.Text, Theme.BodyBold, 16, 36);
            _tabOn = Btn(_gold, _gold, Theme.Orange, Theme.Orange, Theme.BodyBold, 16, 36);
            _btn = Btn(_dark, hover, Theme.Text, Theme.Orange, Theme.BodyBold, 14, 28);
            _btnOn = Btn(_gold, _gold, Theme.Orange, Theme.Orange, Theme.BodyBold, 14, 28);

            _label = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            _label.normal.textColor = Theme.Text;
            Theme.Apply(_label, Theme.Body);

            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, fontStyle = FontStyle.Italic };
            _small.normal.textColor = Theme.Muted;
            Theme.Apply(_small, Theme.Body);

            _head = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.LowerLeft };
            _head.normal.textColor = Theme.Orange;
            Theme.Apply(_head, Theme.Title);

            _val = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleRight };
            _val.normal.textColor = Theme.Orange;
            Theme.Apply(_val, Theme.BodyBold);

            // A deep carved groove with a bronze rim and an amber thumb.
            _track = new GUIStyle(GUI.skin.horizontalSlider)
            {
                fixedHeight = 10, margin = new RectOffset(4, 4, 11, 4),
                border = new RectOffset(3, 3, 3, 3),
            };
            _track.normal.background = Theme.Frame(new Color(0.05f, 0.04f, 0.03f, 1f), new Color(0.35f, 0.26f, 0.15f, 1f), 1);
            // The thumb is 20 pixels high on a 10-pixel track. The -5 top margin is half the
            // difference, (20 - 10) / 2, which centres the thumb on the groove.
            _thumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedHeight = 20, fixedWidth = 14, margin = new RectOffset(0, 0, -5, 0),
                border = new RectOffset(3, 3, 3, 3),
            };
            _thumb.normal.background = _thumb.active.background = _thumb.hover.background
                = Theme.Frame(Theme.Amber, new Color(0.35f, 0.2f, 0.06f, 1f), 2);

            // Both scrollbar styles are 10 pixels wide, so the bar and its thumb line up.
            _vbar = new GUIStyle(GUI.skin.verticalScrollbar)
            {
                fixedWidth = 10, border = new RectOffset(2, 2, 2, 2),
            };
            _vbar.normal.background = Theme.Solid(new Color(0.05f, 0.04f, 0.03f, 0.8f));
            _vthumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
            {
                fixedWidth = 10, border = new RectOffset(2, 2, 2, 2),
            };
            _vthumb.normal.background = _vthumb.active.background = _vthumb.hover.background
                = Theme.Frame(new Color(0.45f, 0.32f, 0.17f, 1f), Theme.Bronze, 1);
        }

        /// <summary>
        /// Shared by all the row helpers. These stay null until Styles runs, so every helper relies
        /// on Draw having called Styles first.
        /// </summary>
        static GUIStyle _win, _tabOn, _tabOff, _label, _small, _head, _btn, _btnOn, _val;
        static Texture2D _bg, _row, _gold, _dark;
        /// <summary>
        /// Makes reset a two-click action: the first click arms it and the second runs ResetAll.
        /// </summary>
        static bool _confirmReset;
        static GUIStyle _track, _thumb, _vbar, _vthumb;
        static Texture2D _rule;
        /// <summary>
        /// Built by Row on its own, outside the Styles guard.
        /// </summary>
        static GUIStyle _rowStyle;
        /// <summary>
        /// Recomputed on every Draw and used to convert screen size into layout units.
        /// </summary>
        static float _scale = 1f;

        public static void Draw()
        {
            if (!Open) return;
            Styles();
            // Built for a 1080p screen and scaled to yours.
            _scale = Mathf.Max(0.6f, Screen.height / 1080f);
            // The previous matrix is put back at the end, so GUI drawn after this panel is not
            // scaled.
            var saved = GUI.matrix;
            // At 720 pixels high, the scale is 720 / 1080 ≈ 0.667. At 600 pixels it would be
            // 0.556, but Max raises it to 0.6.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));
            float w = 760f, h = 820f;
            // Screen size in scaled units. At 1280x720 with scale 0.667 this is 1920x1080, the
            // same space as a 1080p screen. There the panel sits at x = (1920 - 760) / 2 = 580 and
            // y = (1080 - 820) / 2 = 130.
            float sw = Screen.width / _scale, sh = Screen.height / _scale;
            // On a short screen the height is cut to sh - 20 and the top is kept at least 10, so
            // the panel fits with a margin.
            var r = new Rect((sw - w) * 0.5f, Mathf.Max(10f, (sh - h) * 0.5f), w, Mathf.Min(h, sh - 20f));
            // 3354 is the window's fixed id. Window draws the contents, inside the scaled matrix.
            GUI.Window(3354, r, Window, "The Allfather", _win);
            GUI.matrix = saved;
        }

        static void Window(int id)
        {
            // Tabs
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Button(Tabs[i], i == _tab ? _tabOn : _tabOff)) { _tab = i; _scroll = Vector2.zero; }
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            // A parchment scrollbar for the page.
            var oldV = GUI.skin.verticalScrollbar; var oldVT = GUI.skin.verticalScrollbarThumb;
            // The skin's scrollbar styles are swapped for the parchment ones only while the scroll
            // view is drawn. They are restored below, so other GUI keeps the skin's own.
            GUI.skin.verticalScrollbar = _vbar; GUI.skin.verticalScrollbarThumb = _vthumb;
            // GUIStyle.none for the horizontal bar hides it; only the vertical bar is drawn.
            _scroll = GUILayout.BeginScrollView(_scroll, false, false,
                GUIStyle.none, _vbar);
            // An exception from a page is shown as a small error label instead of leaving the
            // call. EndScrollView and the footer still run afterwards.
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
            catch (Exception e) { GUILayout.Label("Error: " + e.Message, _small); }
            GUILayout.EndScrollView();
            GUI.skin.verticalScrollbar = oldV; GUI.skin.verticalScrollbarThumb = oldVT;

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            // The close key is read from its config entry each frame, so the hint follows a
            // rebinding.
            GUILayout.Label("Changes apply at once and are saved when you close.  "
                + Plugin.MenuKey.Value + " to close.", _small);
            GUILayout.FlexibleSpace();
            // Shows either the arming button or the confirm and cancel pair, depending on
            // _confirmReset.
            if (!_confirmReset)
            { if (GUILayout.Button("Reset all to defaults", _btn, GUILayout.Width(190))) _confirmReset = true; }
            else
            {
                // Confirming runs ResetAll and then disarms.
                if (GUILayout.Button("Yes, reset everything", _btnOn, GUILayout.Width(190))) { ResetAll(); _confirmReset = false; }
                if (GUILayout.Button("Cancel", _btn, GUILayout.Width(80))) _confirmReset = false;
            }
            // Close goes through Toggle, so closing with the button saves just as the close key
            // does.
            if (GUILayout.Button("Close", _btn, GUILayout.Width(90))) Toggle();
            GUILayout.EndHorizontal();
        }

        // ---------------- tabs ----------------

        static void Survival()
        {
            Note("Everything on this page applies while you are the Allfather.");
            Head("Health");
            // The description under the choice depends on the current Health value, so it changes
            // as soon as another mode is clicked.
            Choice("When you take damage", Plugin.Health, new[] { "Mortal", "Can't die", "Invulnerable" },
                Plugin.Health.Value == HealthMode.Mortal ? "You take damage and can be slain."
                : Plugin.Health.Value == HealthMode.CannotDie ? "You take damage, but it never takes you below 1 health."
                : "Nothing can hurt you.");
            // The damage multiplier only matters when damage can land, so it is hidden in
            // Invulnerable mode.
            if (Plugin.Health.Value != HealthMode.Invulnerable)
                Slider(Plugin.DamageTakenMultiplier, "Damage you take", 0f, 1f, "0", 100, "%");
            Slider(Plugin.GodHealth, "Max health and stamina", 50, 3000, "0");
            // show is 1 here, so the stored number is displayed as is with "%" added: 2.5 shows as
            // "2.5%".
            Slider(Plugin.GodRegen, "Health regen per second", 0f, 25f, "0.#", 1, "%");
            Slider(Plugin.GodArmor, "Bonus armor", 0, 1000, "0");
            Check(Plugin.NoFallDamage, "No fall damage");
            Head("Stamina and eitr");
            Check(Plugin.InfiniteStamina, "Infinite stamina");
            Check(Plugin.InfiniteEitr, "Infinite eitr", "For staffs and magic weapons.");
            Head("Elements");
            Slider(Plugin.ElementalResist, "Fire, cold and poison resistance", 0f, 1f, "0", 100, "%",
                "Above 0 you also never freeze, burn or get poisoned.");
        }

        static void Movement()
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
            // Choice pairs names with enum values by position, so these five names must follow the
            // declaration order of the entry's enum.
            Choice("Flight element", Plugin.FlightFx, new[] { "Lightning", "Fire", "Frost", "Nature", "Shadow" },
                "Colours your aura, contrails and sonic boom, and what bursts out when you take off and land.");
            Slider(Plugin.LandingHold, "Superhero landing pose", 0.5f, 5f, "0.0", 1, " s",
                "How long you stay down on one knee. Moving gets you up early.");
            Check(Plugin.TakeoffBlast, "Lightning blast on take-off", "The thunderclap, flash and knock-back when you leave the ground. Off = a quiet take-off.");
            Check(Plugin.LandingBlast, "Impact on landing", "The shockwave, flash and crater when you dive into the ground. Off = you just land and kneel.");
            Check(Plugin.FlightAura, "Aura and contrails", "The glow, crackle and trails around you while you fly.");
            Check(Plugin.SonicBoom, "Sonic boom at full speed", "A flash and thunderclap once each time you hit top speed.");
        }

        static void Combat()
        {
            Head("Everything");
            Slider(Plugin.PowerDamage, "Damage of all your powers", 0.1f, 10f, "0.0", 1, "x",
                "Multiplies every power, the blast and the Judgement.");
            Slider(Plugin.AttackSpeed, "Weapon swing speed", 1f, 5f, "0.0", 1, "x");
            Slider(Plugin.DivineDamageMultiplier, "Divine Armory weapon damage", 1f, 20f, "0.0", 1, "x");
            Head("Power attack blast (middle mouse)");
            Check(Plugin.PowerBlastOn, "Power attack blast", "Off = middle mouse is just your weapon's normal power attack.");
            Slider(Plugin.PowerBlastRadius, "Blast size", 0f, 50f, "0", 1, " m");
            Slider(Plugin.PowerBlastDamage, "Blast damage", 100f, 10000f, "0");
            Check(Plugin.PowerBlastBuildings, "Blast destroys buildings");
            Slider(Plugin.PowerBlastCrater, "Blast crater", 0f, 20f, "0", 1, " m", "Craters are permanent. 0 = none.");
            Head("Destruction");
            Check(Plugin.BuildingDestruction, "Destruction of buildings",
                "Master switch. Off = your powers, blasts, meteors, landings and divine weapons never damage a building (yours or anyone's). The switches below only matter while this is on.");
            Check(Plugin.DamageBuildings, "Explosive powers break buildings",
                "Storm strikes, fireballs, earthquakes, Mjölnir's slam, Gungnir's impact, hard landings and the Judgement. Trees and rocks always break.");
            Check(Plugin.MeteorBreaksBuildings, "Ragnarök meteor breaks buildings");
            Slider(Plugin.CraterRadius, "Meteor crater size", 0f, 40f, "0", 1, " m", "0 = no crater.");
        }

        static void Powers()
        {
            Head("Lightning");
            Slider(Plugin.LightningDamage, "Lightning damage", 10f, 1000f, "0");
            // Integer entries use IntSlider, which rounds the slider to whole steps.
            IntSlider(Plugin.LightningChains, "Chains to extra enemies", 0, 20);
            Head("Gungnir and Mjölnir");
            Slider(Plugin.GungnirPierce, "Gungnir damage", 50f, 5000f, "0");
            Slider(Plugin.GungnirScale, "Gungnir size", 0.5f, 5f, "0.0", 1, "x");
            Slider(Plugin.MjolnirDamage, "Mjölnir damage", 50f, 5000f, "0");
            IntSlider(Plugin.MjolnirBounces, "Mjölnir ricochets", 0, 15);
            Slider(Plugin.MjolnirSmiteRadius, "Mjölnir slam size", 4f, 40f, "0", 1, " m");
            Slider(Plugin.MjolnirScale, "Mjölnir size", 0.5f, 5f, "0.0", 1, "x");
            Head("The Allfather's Judgement (F)");
            Slider(Plugin.OdinCooldown, "Cooldown", 0f, 600f, "0", 1, " s");
            Slider(Plugin.OdinBlessing, "Blessing length", 0f, 300f, "0", 1, " s");
            Head("Shapes");
            Slider(Plugin.BeastDamage, "Beast attack damage", 0.5f, 10f, "0.0", 1, "x",
                "1 = exactly as hard as the real creature.");
            Head("Huginn & Muninn");
            Slider(Plugin.RavenScoutRange, "Scouting range", 30f, 300f, "0", 1, " m",
                "Creatures exist only in the loaded area around you (about 150 m).");
            Slider(Plugin.RavenScoutTime, "How long marks last", 5f, 180f, "0", 1, " s");
            Head("Draupnir");
            Slider(Plugin.DraupnirAmount, "Treasure per use", 0.2f, 10f, "0.0", 1, "x");
            Head("???");
            Slider(Plugin.ChallengeTime, "How long Odin keeps your power", 10f, 600f, "0", 1, " s",
                "If you are ever foolish enough to challenge him.");
            Head("Valknut Blast");
            Slider(Plugin.ValknutBlastRange, "Reach", 10f, 200f, "0", 1, " m", "Every enemy within this distance falls.");
            Head("Trial of Odin");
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
            Check(Plugin.ValhallaWolves, "Geri & Freki look like Valhalla's warriors", "Off = ordinary wolves.");
        }

        static void Look()
        {
            Head("The Allfather");
            Slider(Plugin.GodScale, "Body size", 0.5f, 3f, "0.00", 1, "x");
            Check(Plugin.EtherealArmor, "Wear god armor (looks only)");
            // The armor options appear only when god armor is on, and the set list only when
            // rotation is on.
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
                        ArmorSets.Advance();
                        var p = Player.m_localPlayer;
                        // After moving to the next set, the local player is refreshed and
                        // recoloured only if one exists. Outside a game there is none.
                        if (p != null) { Ascension.Refresh(p); Ascension.Recolor(p); }
                    }
                    GUILayout.EndHorizontal();
                    Note("Switch off any set that doesn't sit right on you (some armors fit a bigger body badly; a body size of 1.0 helps too).");
                    for (int i = 0; i < ArmorSets.All.Count; i++)
                    {
                        bool on = ArmorSets.IsOn(i);
                        GUILayout.BeginHorizontal(Row());
                        // Capitalises the first letter of the set name for display. An empty name
                        // would throw here, and Window's catch would show that error in place of
                        // the rest of the page.
                        GUILayout.Label(char.ToUpper(ArmorSets.All[i].Name[0]) + ArmorSets.All[i].Name.Substring(1), _label);
                        GUILayout.FlexibleSpace();
                        // The highlighted button shows the set's current state. Each button click
                        // sets it explicitly rather than toggling it.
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
            Head("Performance");
            Check(Plugin.LightEffects, "Lighter effects", "Fewer particles, flashes and spawned effects. Turn on if busy places (swamps, big fights) get slow.");
            Head("Screen");
            Check(Plugin.ShowHud, "Show the current powers at the bottom");
            Slider(Plugin.UiScale, "Wheel size", 0.5f, 2f, "0.0", 1, "x");
            Slider(Plugin.WheelSensitivity, "Wheel mouse sensitivity", 0.5f, 15f, "0.0");
        }

        static void World()
        {
            Head("Building and crafting");
            Note("While you are the Allfather every crafting recipe, building piece and planting recipe is known, and you can craft anything anywhere, no workbench or forge needed.");
            Check(Plugin.FreeBuild, "Free building and crafting", "Nothing costs materials while you are the Allfather.");
            Head("Earthshaping");
            Slider(Plugin.ShapeRadius, "Brush size", 1f, 12f, "0.0", 1, " m");
            Slider(Plugin.ShapeStrength, "Strength", 0.05f, 3f, "0.00", 1, " m");
            Head("Inventory");
            // The slider keeps rows between 4 and 9.
            IntSlider(Plugin.InventoryRows, "Inventory rows", 4, 9, "Rows only ever grow, so nothing is dropped. Applies when you transform.");
        }

        // ---------------- controls ----------------

        static GUIStyle Row()
        {
            // Made on first use with no skin base: just padding, margins and the _row frame, which
            // Styles must already have built.
            if (_rowStyle == null)
            {
                _rowStyle = new GUIStyle
                {
                    padding = new RectOffset(12, 12, 7, 7),
                    margin = new RectOffset(0, 4, 3, 3),
                    border = new RectOffset(3, 3, 3, 3),
                };
                _rowStyle.normal.background = _row;
            }
            return _rowStyle;
        }
        static void Head(string t)
        {
            GUILayout.Space(12);
            GUILayout.Label(t, _head);
            // Reserves a 2-pixel-high strip across the full width and draws the bronze rule into
            // it under the heading.
            var r = GUILayoutUtility.GetRect(1, 2, GUILayout.ExpandWidth(true));
            GUI.DrawTexture(r, _rule);
            GUILayout.Space(4);
        }
        static void Note(string desc)
        {
            // A null or empty description draws nothing, which makes desc optional in every
            // helper.
            if (!string.IsNullOrEmpty(desc)) GUILayout.Label(desc, _small);
        }

        static void Check(ConfigEntry<bool> e, string label, string desc = null)
        {
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label);
            GUILayout.FlexibleSpace();
            // Clicks assign the entry directly. While the panel is open, that change stays in
            // memory until Toggle saves on close.
            if (GUILayout.Button("On", e.Value ? _btnOn : _btn, GUILayout.Width(60))) e.Value = true;
            if (GUILayout.Button("Off", !e.Value ? _btnOn : _btn, GUILayout.Width(60))) e.Value = false;
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();
        }

        static void Choice<T>(string label, ConfigEntry<T> e, string[] names, string desc) where T : struct
        {
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label);
            GUILayout.FlexibleSpace();
            // Enum.GetValues gives the values in order. The loop stops at the shorter of the two
            // arrays, so extra names or extra values are simply not shown.
            var vals = (T[])Enum.GetValues(typeof(T));
            for (int i = 0; i < vals.Length && i < names.Length; i++)
                if (GUILayout.Button(names[i], EqualityComparer<T>.Default.Equals(e.Value, vals[i]) ? _btnOn : _btn,
                        GUILayout.Width(names.Length > 3 ? 84 : 110))) e.Value = vals[i];
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();
        }

        static void Slider(ConfigEntry<float> e, string label, float min, float max, string fmt,
            float show = 1f, string unit = "", string desc = null)
        {
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label, GUILayout.Width(300));
            // The slider gets the value clamped to its range, so an out-of-range config value puts
            // the thumb at one end.
            float v = GUILayout.HorizontalSlider(Mathf.Clamp(e.Value, min, max), min, max, _track, _thumb, GUILayout.Width(280));
            GUILayout.Space(8);
            // The readout shows the real stored value, not the clamped one, scaled by show and
            // given the unit.
            GUILayout.Label((e.Value * show).ToString(fmt) + unit, _val, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();
            // The value is written only when the slider differs from the clamped value, so merely
            // opening a page never changes an out-of-range entry.
            if (Mathf.Abs(v - Mathf.Clamp(e.Value, min, max)) > 1e-5f)
            {
                // Snaps to a power of ten near 1/200 of the range. For 0 to 1, step = 0.005, log10
                // ≈ -2.3, floor -3, so snap = 0.001. For 50 to 3000, step = 14.75, so snap = 10
                // and health moves in tens. Max guards the log when min equals max.
                float step = (max - min) / 200f;
                float snap = Mathf.Pow(10, Mathf.Floor(Mathf.Log10(Mathf.Max(0.0001f, step))));
                v = Mathf.Round(v / snap) * snap;
                e.Value = Mathf.Clamp(v, min, max);
            }
        }

        static void IntSlider(ConfigEntry<int> e, string label, int min, int max, string desc = null)
        {
            GUILayout.BeginVertical(Row());
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label, GUILayout.Width(300));
            // The float slider is rounded to the nearest whole number.
            int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(Mathf.Clamp(e.Value, min, max), min, max, _track, _thumb, GUILayout.Width(280)));
            GUILayout.Space(8);
            GUILayout.Label(e.Value.ToString(), _val, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            Note(desc);
            GUILayout.EndVertical();
            // As with Slider, a write happens only when the rounded position differs from the
            // clamped current value.
            if (v != Mathf.Clamp(e.Value, min, max)) e.Value = v;
        }

        static void ResetAll()
        {
            // Iterates the config file's entries and sets each one back to its default through the
            // untyped BoxedValue. Entries in the "Keys" section and the ArmorSetIndex entry keep
            // their values.
            foreach (var kv in Plugin.Instance.Config)
            {
                if (kv.Key.Section == "Keys" || kv.Key.Key == "ArmorSetIndex") continue;
                kv.Value.BoxedValue = kv.Value.DefaultValue;
            }
            // Saves at once, even though the panel is still open and automatic saving is off.
            Plugin.Instance.Config.Save();
        }
    }
}
