/*
 * Scans around a player for hostile creatures, other players, ore rocks and unopened treasure
 * chests, and records each as a Mark in one shared list. Scan clears the earlier marks, sets the
 * expiry time _until and adds new marks; Riches adds ore and chest marks through the same AddMark
 * path, which creates a light beam and a map pin for each. Tick has to run every frame to animate
 * the beams, move the pins and clear everything once _until passes. DrawHud uses immediate-mode
 * GUI to draw diamonds and labels for the same list. Clear and Drop handle all cleanup of beam
 * objects and pins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Splatform;

namespace Allfather {
    // Huginn and Muninn survey the reach for enemies, vikings and riches:
    // beams of light, screen markers and map pins last for the configured time.
    public static class Scout {
        public static readonly Color Foe    = new Color(1f, 0.25f, 0.15f, 1f);
        public static readonly Color Boss   = new Color(1f, 0.78f, 0.25f, 1f);
        public static readonly Color Viking = new Color(0.40f, 0.75f, 1f, 1f);

        /// <summary>
        /// One marked target; C is set only for creatures and players, Thing only for ores and
        /// chests, and Big only for bosses.
        /// </summary>
        class Mark {
            public Character C;
            public Transform T;   // the thing itself
            public bool Big;
            public bool Thing;    // ore or treasure
            public Color Col;
            public string Name;
            public Minimap.PinData Pin;
            public LineRenderer Beam;
            /// <summary>
            /// A mark counts as gone when its transform was destroyed, its character died, or a
            /// thing's object was deactivated; Tick then drops it and DrawHud skips it.
            /// </summary>
            public bool Gone { get { return T == null || (C != null && C.IsDead()) || (Thing && !T.gameObject.activeInHierarchy); } }
            public Vector3 Pos { get { return T.position; } }
            // just above a living thing, just above anything else
            public Vector3 Top { get { return C != null ? C.GetTopPoint() + Vector3.up * 0.6f : T.position + Vector3.up * 1.5f; } }
        }

        /// <summary>
        /// Shared by Scan, Tick, DrawHud and Clear; every entry may own a beam GameObject and a
        /// minimap pin that must be released through Drop.
        /// </summary>
        static readonly List<Mark> _marks = new List<Mark>();
        /// <summary>
        /// _until is the moment all marks expire; _nextPin throttles pin moves to twice per second.
        /// </summary>
        static float _until, _nextPin;
        static Texture2D _dot;
        static GUIStyle _label;
        /// <summary>
        /// Reflection handle on ZNetScene's private instance table, which Riches walks to find
        /// every networked object.
        /// </summary>
        static readonly FieldInfo F_Inst = AccessTools.Field(typeof(ZNetScene), "m_instances");

        /// <summary>
        /// Both conditions are needed because Tick empties the list only on the first frame after
        /// _until.
        /// </summary>
        public static bool Active { get { return _marks.Count > 0 && Time.time < _until; } }

        public static void Scan(Player p) {
            // Clearing first destroys the previous scan's beams and pins, so a repeated scan never
            // stacks markers.
            Clear();
            Vector3 home = p.transform.position;
            // Range and duration have floors of 30 m and 5 s, so a config value of 0 still gives a
            // usable scan.
            float range = Mathf.Max(30f, Plugin.RavenScoutRange.Value);
            var hostiles = new List<Character>(); var vikings = new List<Character>();
            foreach (Character c in Character.GetAllCharacters()) {
                if (c == null || c == p || c.IsDead() || Vector3.Distance(c.transform.position, home) > range) continue;
                if (c.IsPlayer()) vikings.Add(c); else if (Combat.IsFoe(c, p) && c != Steed.Current) hostiles.Add(c);
            }
            _until = Time.time + Mathf.Max(5f, Plugin.RavenScoutTime.Value);
            // Only the nearest 60 hostiles get marks, but the message counts below use all of
            // them.
            foreach (Character c in hostiles.OrderBy(c => Vector3.Distance(c.transform.position, home)).Take(60))
                Add(c, c.IsBoss() ? Boss : Foe);
            foreach (Character v in vikings) Add(v, Viking);

            int bosses = hostiles.Count(c => c.IsBoss());
            string msg = "Huginn and Muninn return: " + hostiles.Count + (hostiles.Count == 1 ? " enemy" : " enemies")
                + (vikings.Count > 0 ? ", " + vikings.Count + (vikings.Count == 1 ? " viking" : " vikings") : string.Empty) + " within " + Mathf.RoundToInt(range) + " m"
                + (bosses > 0 ? ", and something mighty" : string.Empty);
            p.Message(MessageHud.MessageType.Center, msg);
            if (hostiles.Count > 0) {
                // Groups by localized name and keeps the six largest groups, e.g. "5 Greyling, 2
                // Neck"; the "..." is added when more than six distinct raw names exist.
                var groups = hostiles.GroupBy(c => Localization.instance.Localize(c.m_name)).OrderByDescending(g => g.Count()).Select(g => g.Count() + " " + g.Key).Take(6).ToArray();
                p.Message(MessageHud.MessageType.TopLeft, "Enemies: " + string.Join(", ", groups) + (hostiles.Select(c => c.m_name).Distinct().Count() > 6 ? ", ..." : string.Empty));
            }
            if (vikings.Count > 0) p.Message(MessageHud.MessageType.TopLeft, "Vikings: " + string.Join(", ", vikings.Select(v => ((Player)v).GetPlayerName()).ToArray()));
            Riches(p, home, range);
            // Sent only if any mark was placed, which includes ore and chest marks from Riches.
            if (_marks.Count > 0) p.Message(MessageHud.MessageType.TopLeft, "They are marked for " + Mathf.RoundToInt(Plugin.RavenScoutTime.Value) + " s: light pillars, screen markers and map pins.");
        }

        // map object-name keywords to a colour; order matters (silver before iron scrap)
        static readonly string[][] Ores = {
            new[]{ "copper", "Copper" }, new[]{ "tin", "Tin" }, new[]{ "silver", "Silver" },
            new[]{ "mudpile", "Iron (muddy scrap)" }, new[]{ "obsidian", "Obsidian" },
            new[]{ "meteorite", "Flametal" }, new[]{ "flametal", "Flametal" }, new[]{ "ironscrap", "Iron (scrap)" }
        };
        public static readonly Color Treasure = new Color(1f, 0.85f, 0.2f);

        /// <summary>
        /// Unknown names, which covers both iron rows, fall to the default green.
        /// </summary>
        static Color OreColor(string n) {
            switch (n) {
                case "Copper": return new Color(1f, 0.55f, 0.25f);
                case "Tin": return new Color(0.85f, 0.85f, 0.9f);
                case "Silver": return new Color(0.75f, 0.9f, 1f);
                case "Obsidian": return new Color(0.65f, 0.35f, 0.95f);
                case "Flametal": return new Color(1f, 0.35f, 0.10f);
                default: return new Color(0.55f, 0.75f, 0.45f);
            }
        }

        // ore rocks and unopened treasure chests within reach, found by object name.
        static void Riches(Player p, Vector3 home, float range) {
            // If the field or the scene is missing, the scan quietly finds no riches.
            var inst = F_Inst != null && ZNetScene.instance != null ? F_Inst.GetValue(ZNetScene.instance) as System.Collections.IDictionary : null;
            if (inst == null) return;
            var ores = new List<KeyValuePair<string, Transform>>();
            var chests = new List<Transform>();
            foreach (object v in inst.Values) {
                var z = v as ZNetView;
                if (z == null) continue;
                GameObject o = z.gameObject;
                Vector3 pos = o.transform.position;
                // Compares squared distances, so no square root is needed for each object.
                if ((pos - home).sqrMagnitude > range * range) continue;
                // skip items and living things
                if (o.GetComponent<ItemDrop>() != null || o.GetComponent<Character>() != null) continue;
                string n = o.name.ToLower();
                var cont = o.GetComponent<Container>();
                // A container is never checked as an ore. It counts as treasure only when no
                // player built it, its name holds "treasure" or "chest", and it holds at least one
                // item.
                if (cont != null) {
                    var p2 = o.GetComponent<Piece>();
                    bool player = p2 != null && p2.GetCreator() != 0L;
                    if (!player && (n.Contains("treasure") || n.Contains("chest")) && cont.GetInventory() != null && cont.GetInventory().NrOfItems() > 0)
                        chests.Add(o.transform);
                    continue;
                }
                // Only mineable or destructible objects are checked against the keyword table; the
                // first matching row wins, which is why row order matters.
                if (o.GetComponent<MineRock5>() == null && o.GetComponent<MineRock>() == null && o.GetComponent<Destructible>() == null) continue;
                foreach (var row in Ores) if (n.Contains(row[0])) { ores.Add(new KeyValuePair<string, Transform>(row[1], o.transform)); break; }
            }
            // thin out ores so one vein is not a wall of light: skip any within 6 m of a kept one of the same kind
            var shown = new List<KeyValuePair<string, Transform>>();
            // Nearest first, capped at 40. For example, two copper rocks 4 m apart keep only the
            // nearer one, while a tin rock 4 m from that copper rock is still kept.
            foreach (var kv in ores.OrderBy(k => (k.Value.position - home).sqrMagnitude)) {
                if (shown.Count >= 40) break;
                if (shown.Any(k => k.Key == kv.Key && (k.Value.position - kv.Value.position).sqrMagnitude < 6f * 6f)) continue;
                shown.Add(kv);
            }
            foreach (var kv in shown) AddMark(new Mark { T = kv.Value, Thing = true, Col = OreColor(kv.Key), Name = kv.Key }, Minimap.PinType.Icon2);
            // Chest marks are capped at the nearest 20, which matches the Min(20, ...) count in
            // the message.
            foreach (Transform t in chests.OrderBy(t => (t.position - home).sqrMagnitude).Take(20)) AddMark(new Mark { T = t, Thing = true, Col = Treasure, Name = "Treasure" }, Minimap.PinType.Icon4);
            if (shown.Count + chests.Count > 0) {
                var parts = shown.GroupBy(k => k.Key).Select(g => g.Count() + " " + g.Key).ToList();
                if (chests.Count > 0) parts.Add(Mathf.Min(20, chests.Count) + (chests.Count == 1 ? " treasure" : " treasures"));
                p.Message(MessageHud.MessageType.TopLeft, "Riches: " + string.Join(", ", parts.ToArray()));
            }
        }

        static void Add(Character c, Color col) {
            // Players are labelled with their player name; everything else with its localized
            // creature name.
            var m = new Mark { C = c, T = c.transform, Big = c.IsBoss(), Col = col, Name = c.IsPlayer() ? ((Player)c).GetPlayerName() : Localization.instance.Localize(c.m_name) };
            // Bosses get the Boss pin type and taller beams through Big; other characters use
            // Icon3.
            AddMark(m, c.IsBoss() ? Minimap.PinType.Boss : Minimap.PinType.Icon3);
        }

        // a pillar of light over the target
        static void AddMark(Mark m, Minimap.PinType pinType) {
            var go = new GameObject("Allfather_scoutbeam");
            var lr = go.AddComponent<LineRenderer>();
            // A white material lets the per-vertex start and end colours carry the tint; the end
            // alpha of 0 makes the beam fade out toward its top.
            lr.material = Fx.Mat(Color.white);
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.numCapVertices = 0;
            lr.startWidth = 0.35f; lr.endWidth = 0.05f;
            lr.startColor = new Color(m.Col.r, m.Col.g, m.Col.b, 0.9f);
            lr.endColor = new Color(m.Col.r, m.Col.g, m.Col.b, 0f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m.Beam = lr;
            // A failed pin insert leaves Pin null, and Tick and Drop then skip the pin, so the
            // beam still works alone.
            try {
                if (Minimap.instance != null)
                    m.Pin = Minimap.instance.AddPin(m.Pos, pinType, m.Name, false, false, 0L, PlatformUserID.None);
            } catch { }
            _marks.Add(m);
        }

        public static void Clear() {
            foreach (Mark m in _marks) Drop(m);
            _marks.Clear();
        }

        /// <summary>
        /// Nulling both references makes a second Drop on the same mark harmless.
        /// </summary>
        static void Drop(Mark m) {
            if (m.Beam != null) UnityEngine.Object.Destroy(m.Beam.gameObject);
            if (m.Pin != null && Minimap.instance != null) { try { Minimap.instance.RemovePin(m.Pin); } catch { } }
            m.Beam = null; m.Pin = null;
        }

        public static void Tick() {
            if (_marks.Count == 0) return;
            if (Time.time > _until) { Clear(); return; }
            // Pins follow moving targets only every 0.5 s, while beams are updated every frame.
            bool movePins = Time.time > _nextPin;
            if (movePins) _nextPin = Time.time + 0.5f;
            // Alpha ramps down over the last 3 s; with 1.5 s left, fade is 0.5.
            float fade = Mathf.Clamp01((_until - Time.time) / 3f);
            // Walks backwards so RemoveAt does not skip the mark that slides into the freed slot.
            for (int i = _marks.Count - 1; i >= 0; i--) {
                var m = _marks[i];
                if (m.Gone) { Drop(m); _marks.RemoveAt(i); continue; }
                Vector3 at = m.Pos;
                if (m.Beam != null) {
                    // The beam is 80 m for bosses, 25 m for ores and chests, and 40 m for
                    // everything else.
                    float height = m.Big ? 80f : (m.Thing ? 25f : 40f);
                    m.Beam.SetPosition(0, at);
                    m.Beam.SetPosition(1, at + Vector3.up * height);
                    // Pulse swings between 0.3 and 1.0; adding i offsets the phase so the beams do
                    // not flash in step.
                    float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 4f + i);
                    m.Beam.startColor = new Color(m.Col.r, m.Col.g, m.Col.b, 0.9f * pulse * fade);
                }
                if (movePins && m.Pin != null) m.Pin.m_pos = at;
            }
        }

        // screen-space diamonds over the marked things
        public static void DrawHud() {
            if (!Active) return;
            Camera cam = Camera.main;
            Player p = Player.m_localPlayer;
            if (cam == null || p == null) return;
            // GUI.skin can only be read while GUI code runs, so the style is built lazily on the
            // first draw.
            if (_dot == null) _dot = Theme.Solid(Color.white);
            if (_label == null) {
                _label = new GUIStyle(GUI.skin.label);
                _label.alignment = TextAnchor.UpperCenter;
                _label.wordWrap = false;
                _label.clipping = TextClipping.Overflow;
                Theme.Apply(_label, Theme.BodyBold);
            }
            // Scales against a 1080-pixel reference; at 2160 pixels high the scale is 2 and the
            // font is 26.
            float scale = Screen.height / 1080f;
            _label.fontSize = Mathf.RoundToInt(13f * scale);
            float fade = Mathf.Clamp01((_until - Time.time) / 3f);
            Matrix4x4 m0 = GUI.matrix;
            Color c0 = GUI.color;
            foreach (Mark m in _marks) {
                if (m.Gone) continue;
                Vector3 wp = m.Top;
                Vector3 sp = cam.WorldToScreenPoint(wp);
                if (sp.z < 0.5f) continue; // behind the camera
                // Screen points count from the bottom, while GUI rects count from the top, so y is
                // flipped.
                float x = sp.x, y = Screen.height - sp.y;
                if (x < -50f || x > Screen.width + 50 || y < -50f || y > Screen.height + 50) continue; // off screen
                float dist = Vector3.Distance(p.transform.position, m.Pos);
                // Marker size shrinks from 16 to 9 pixels over 0 to 120 m; at 60 m it is 12.5
                // pixels before scaling.
                float s = Mathf.Lerp(16f, 9f, Mathf.Clamp01(dist / 120f)) * scale;
                var rb = new Rect(x - s * 0.5f, y - s * 0.5f, s, s);
                // The matrix is reset before every rotation so the 45 degree turns do not add up
                // across marks.
                GUI.matrix = m0;
                GUIUtility.RotateAroundPivot(45f, new Vector2(x, y));
                GUI.color = new Color(0f, 0f, 0f, 0.8f * fade);
                // A black square 2 px larger on each side, drawn first, outlines the coloured
                // diamond.
                GUI.DrawTexture(new Rect(rb.x - 2f, rb.y - 2f, rb.width + 4f, rb.height + 4f), _dot);
                GUI.color = new Color(m.Col.r, m.Col.g, m.Col.b, fade);
                GUI.DrawTexture(rb, _dot);
                GUI.matrix = m0;
                // Labels show only within 90 m, or for bosses and players at any distance.
                if (dist < 90f || m.Big || (m.C != null && m.C.IsPlayer())) {
                    string text = m.Name + "  " + Mathf.RoundToInt(dist) + " m";
                    var lr = new Rect(x - 150f, y + s * 0.8f, 300f, 20f * scale);
                    GUI.color = new Color(0f, 0f, 0f, 0.85f * fade);
                    // The same text is drawn one pixel offset in black as a shadow, then in the
                    // mark colour lightened 40 percent toward white.
                    GUI.Label(new Rect(lr.x + 1f, lr.y + 1f, lr.width, lr.height), text, _label);
                    GUI.color = new Color(Mathf.Lerp(m.Col.r, 1f, 0.4f), Mathf.Lerp(m.Col.g, 1f, 0.4f), Mathf.Lerp(m.Col.b, 1f, 0.4f), fade);
                    GUI.Label(lr, text, _label);
                }
            }
            // Restores the matrix and colour so later GUI drawing is not rotated or tinted.
            GUI.matrix = m0;
            GUI.color = c0;
        }
    }
}
