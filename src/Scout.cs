/*
 * Marks creatures, players, ore veins, filled chests and world places near a player with light
 * pillars, screen markers and map pins for a limited time. Scan and Structures collect targets and
 * turn each into a Mark in one shared static list, with a LineRenderer pillar and, for most, a
 * minimap pin. Scan first clears that list, then sets the expiry time that the rest reads. Tick
 * must run each frame to move pillars and pins with their targets, fade them over the last three
 * seconds, and drop marks whose target is gone or whose time has run out. DrawHud uses GUI calls
 * over the same list, so it belongs in an OnGUI pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// Mark every foe and player within range of the scouting player with a lit pillar, a screen marker
    /// with name and distance, and a map pin, until the seal fades. Ore veins and filled chests nearby are
    /// marked the same way. Boss altars, dungeons and trader camps get map pins, and pillars when near.
    /// </summary>
    public static class Scout
    {
        /// <summary>
        /// Colours for pins, pillars and screen markers of ordinary foes, bosses and other players.
        /// </summary>
        public static readonly Color Foe = new Color(1f, 0.25f, 0.15f, 1f);
        public static readonly Color Boss = new Color(1f, 0.78f, 0.25f, 1f);
        public static readonly Color Viking = new Color(0.4f, 0.75f, 1f, 1f);

        /// <summary>
        /// One marked target, holding its pillar and an optional map pin; Drop releases what it
        /// holds.
        /// </summary>
        private sealed class Mark
        {
            public Character C;         // null for places and treasure
            public Transform T;
            public bool Big;            // boss-tier: drawn large
            public bool Thing;          // a place, ore or chest - not a character
            public bool Own;            // the marker itself is ours to destroy
            public Color Col;
            public string Name;
            public Minimap.PinData Pin;
            public LineRenderer Beam;
            /// <summary>
            /// A mark is gone once its transform is destroyed or its character dies; for places and
            /// treasure, it is also gone once its object is inactive in the hierarchy. Tick and
            /// DrawHud check this before touching T.
            /// </summary>
            public bool Gone => T == null || (C != null && C.IsDead()) || (Thing && !T.gameObject.activeInHierarchy);
            public Vector3 Pos => T.position;
            /// <summary>
            /// Anchor of the screen marker: 0.6 m above a character's top point, or 1.5 m above a
            /// place or item.
            /// </summary>
            public Vector3 Top => C != null ? C.GetTopPoint() + Vector3.up * 0.6f : T.position + Vector3.up * 1.5f;
        }

        /// <summary>
        /// Shared by Scan, Structures, Tick, DrawHud and Clear; each entry owns a pillar object
        /// that is destroyed through Drop.
        /// </summary>
        private static readonly List<Mark> _marks = new List<Mark>();
        /// <summary>
        /// Game time at which all marks expire; only Scan sets it.
        /// </summary>
        private static float _until;
        /// <summary>
        /// Earliest time Tick may move map pins again, so pins update at most every half second.
        /// </summary>
        private static float _nextPin;
        /// <summary>
        /// Cached texture and label style for DrawHud, built on its first draw.
        /// </summary>
        private static Texture2D _dot;
        private static GUIStyle _label;

        /// <summary>
        /// True only while marks exist and the scan time has not run out; DrawHud draws nothing
        /// otherwise.
        /// </summary>
        public static bool Active => _marks.Count > 0 && Time.time < _until;

        public static void Scan(Player p)
        {
            // Drops the previous marks first, so a new scan never stacks pillars on top of the
            // last one's.
            Clear();
            Vector3 home = p.transform.position;
            // With a floor of 30 m.
            float range = Mathf.Max(30f, Plugin.RavenScoutRange.Value);
            var foes = new List<Character>();
            var vikings = new List<Character>();
            // Skips null and dead characters, the scout and anything beyond range. Players go to
            // vikings; only characters that Combat.IsFoe reports as hostile go to foes, and the
            // current steed is left out.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || Vector3.Distance(c.transform.position, home) > range) continue;
                if (c.IsPlayer()) vikings.Add(c);
                else if (Combat.IsFoe(c, p) && c != Steed.Current) foes.Add(c);
            }

            // The expiry is set before any Add, so Tick does not clear the new marks at once; the
            // duration has a floor of 5 s.
            _until = Time.time + Mathf.Max(5f, Plugin.RavenScoutTime.Value);
            // Only the 60 nearest foes get marks, but the counts in the messages use every foe in
            // range: 75 foes report "75 enemies" while 60 pillars show.
            foreach (Character c in foes.OrderBy(c => Vector3.Distance(c.transform.position, home)).Take(60))
                Add(c, c.IsBoss() ? Boss : Foe);
            foreach (Character v in vikings) Add(v, Viking);

            int bosses = foes.Count(c => c.IsBoss());
            string num = foes.Count + (foes.Count == 1 ? " enemy" : " enemies")
                       + (vikings.Count > 0 ? ", " + vikings.Count + (vikings.Count == 1 ? " viking" : " vikings") : string.Empty);
            // For 3 foes, 1 player and a 50 m range, the middle reads "3 enemies, 1 viking within
            // 50 m".
            string msg = "Huginn and Muninn return: " + num + " within " + Mathf.RoundToInt(range) + " m";
            if (bosses > 0) msg += ", and something mighty";
            p.Message(MessageHud.MessageType.Center, msg, 0, null);

            if (foes.Count > 0)
            {
                // Groups foes by localized name, most numerous first, and keeps at most six
                // entries such as "4 X". The trailing ", ..." appears when the foes have more than
                // six distinct raw names.
                string[] names = foes.GroupBy(c => Localization.instance.Localize(c.m_name))
                    .OrderByDescending(g => g.Count()).Select(g => g.Count() + " " + g.Key).Take(6).ToArray();
                p.Message(MessageHud.MessageType.TopLeft, "Enemies: " + string.Join(", ", names)
                    + (foes.Select(c => c.m_name).Distinct().Count() > 6 ? ", ..." : string.Empty), 0, null);
            }
            if (vikings.Count > 0)
                p.Message(MessageHud.MessageType.TopLeft, "Vikings: " + string.Join(", ",
                    vikings.Select(v => ((Player)v).GetPlayerName()).ToArray()), 0, null);

            // Ore and treasure use the same range and join the same marks list, so the closing
            // message below also fires when only riches were found.
            Riches(p, home, range);

            if (_marks.Count > 0)
                p.Message(MessageHud.MessageType.TopLeft, "They are marked for " + Mathf.RoundToInt(Plugin.RavenScoutTime.Value)
                    + " s: light pillars, screen markers and map pins.", 0, null);
        }

        public static readonly Color Treasure = new Color(1f, 0.85f, 0.2f);

        /// <summary>
        /// Reflection handle on the scene's private instance table; Riches enumerates every
        /// networked object in it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo F_Inst = AccessTools.Field(typeof(ZNetScene), "m_instances");
        /// <summary>
        /// Lower-case name fragments, matched against the lower-cased object name and paired with
        /// display names. The first matching row wins, so row order matters when a name holds two
        /// fragments.
        /// </summary>
        private static readonly string[][] Ores = new[]
        {
            new[] { "copper", "Copper" }, new[] { "tin", "Tin" }, new[] { "silver", "Silver" },
            new[] { "mudpile", "Iron (muddy scrap)" }, new[] { "obsidian", "Obsidian" },
            new[] { "meteorite", "Flametal" }, new[] { "flametal", "Flametal" }, new[] { "ironscrap", "Iron (scrap)" },
        };

        /// <summary>
        /// Pillar and pin colour for each ore display name; names not listed, such as the iron
        /// kinds, fall to the green default.
        /// </summary>
        private static Color OreColor(string n)
        {
            switch (n)
            {
                case "Copper": return new Color(1f, 0.55f, 0.25f);
                case "Tin": return new Color(0.85f, 0.85f, 0.9f);
                case "Silver": return new Color(0.75f, 0.9f, 1f);
                case "Obsidian": return new Color(0.65f, 0.35f, 0.95f);
                case "Flametal": return new Color(1f, 0.35f, 0.1f);
                default: return new Color(0.55f, 0.75f, 0.45f);
            }
        }

        /// <summary>The riches of the world around the scout - ore veins and filled chests - marked for
        /// as long as the seal holds, nearest first.</summary>
        private static void Riches(Player p, Vector3 home, float range)
        {
            // If the field lookup failed or no scene exists, Riches marks nothing.
            var insts = F_Inst != null && ZNetScene.instance != null ? F_Inst.GetValue(ZNetScene.instance) as System.Collections.IDictionary : null;
            if (insts == null) return;
            var veins = new List<KeyValuePair<string, Transform>>();
            var chests = new List<Transform>();
            foreach (object val in insts.Values)
            {
                // The pattern check skips entries that are not views; the == null test also skips
                // views Unity has already destroyed.
                if (!(val is ZNetView zn) || zn == null) continue;
                GameObject go = zn.gameObject;
                Vector3 pos = go.transform.position;
                // Squared distances are compared to avoid a square root per object.
                if ((pos - home).sqrMagnitude > range * range) continue;
                // Dropped items and creatures are not riches; Scan marks creatures itself.
                if (go.GetComponent<ItemDrop>() != null || go.GetComponent<Character>() != null) continue;
                string n = go.name.ToLower();
                Container cont = go.GetComponent<Container>();
                if (cont != null)
                {
                    Piece pc = go.GetComponent<Piece>();
                    if (pc != null && pc.GetCreator() != 0L) continue; // a player's own chests are not findings
                    // A container counts only if its name holds "treasure" or "chest" and it holds
                    // at least one item. Every container leaves the loop here, so none is taken
                    // for ore.
                    if ((n.Contains("treasure") || n.Contains("chest")) && cont.GetInventory() != null && cont.GetInventory().NrOfItems() > 0)
                        chests.Add(go.transform);
                    continue;
                }
                // Only mineable or destructible objects can be ore; for example, a destructible
                // whose name contains "copper" is listed as Copper.
                bool rock = go.GetComponent<MineRock5>() != null || go.GetComponent<MineRock>() != null || go.GetComponent<Destructible>() != null;
                if (!rock) continue;
                foreach (string[] o in Ores)
                    if (n.Contains(o[0])) { veins.Add(new KeyValuePair<string, Transform>(o[1], go.transform)); break; }
            }
            // One pillar per vein: a dozen ledges of one seam would be a forest of light.
            var mine = new List<KeyValuePair<string, Transform>>();
            // Walking nearest first keeps the nearest ledge of each cluster. A vein is skipped
            // when a kept vein of the same ore lies within 6 m, and at most 40 are kept.
            foreach (var kv in veins.OrderBy(k => (k.Value.position - home).sqrMagnitude))
            {
                if (mine.Count >= 40) break;
                bool near = mine.Any(k => k.Key == kv.Key && (k.Value.position - kv.Value.position).sqrMagnitude < 6f * 6f);
                if (!near) mine.Add(kv);
            }
            // Ore takes the Icon2 pin and treasure Icon4; only the 20 nearest chests are marked.
            foreach (var kv in mine)
                AddMark(new Mark { T = kv.Value, Thing = true, Col = OreColor(kv.Key), Name = kv.Key }, Minimap.PinType.Icon2);
            foreach (Transform t in chests.OrderBy(t => (t.position - home).sqrMagnitude).Take(20))
                AddMark(new Mark { T = t, Thing = true, Col = Treasure, Name = "Treasure" }, Minimap.PinType.Icon4);

            if (mine.Count + chests.Count == 0) return;
            var lines = mine.GroupBy(k => k.Key).Select(g => g.Count() + " " + g.Key).ToList();
            // The chest count is reported as at most 20, matching the marks placed.
            if (chests.Count > 0) lines.Add(Mathf.Min(20, chests.Count) + (chests.Count == 1 ? " treasure" : " treasures"));
            p.Message(MessageHud.MessageType.TopLeft, "Riches: " + string.Join(", ", lines.ToArray()), 0, null);
        }

        /// <summary>
        /// Prefixes of location prefab names paired with display names; Match reads these tables
        /// for bosses, dungeons and traders.
        /// </summary>
        private static readonly string[][] Bosses = new[]
        {
            new[] { "Eikthyrnir", "Eikthyr" }, new[] { "GDKing", "The Elder" }, new[] { "Bonemass", "Bonemass" },
            new[] { "Dragonqueen", "Moder" }, new[] { "GoblinKing", "Yagluth" }, new[] { "Mistlands_DvergrBossEntrance", "The Queen" },
            new[] { "FaderLocation", "Fader" },
        };
        private static readonly string[][] Dungeons = new[]
        {
            new[] { "SunkenCrypt", "Sunken Crypt" }, new[] { "Hildir_crypt", "Smouldering Tomb (Hildir)" },
            new[] { "Hildir_cave", "Howling Cavern (Hildir)" }, new[] { "Hildir_plainsfortress", "Sealed Tower (Hildir)" },
            new[] { "Crypt", "Burial Chambers" }, new[] { "TrollCave", "Troll Cave" }, new[] { "MountainCave", "Frost Cave" },
            new[] { "Mistlands_DvergrTownEntrance", "Infested Mine" }, new[] { "MorgenHole", "Morgen Hole" }, new[] { "CharredFortress", "Charred Fortress" },
        };
        private static readonly string[][] Traders = new[]
        {
            new[] { "Vendor_BlackForest", "Haldor" }, new[] { "Hildir_camp", "Hildir" }, new[] { "BogWitch_Camp", "Bog Witch" },
        };

        public static readonly Color BossAltar = new Color(1f, 0.78f, 0.25f);
        public static readonly Color Dungeon = new Color(0.75f, 0.45f, 1f);
        public static readonly Color Trader = new Color(0.4f, 1f, 0.6f);

        /// <summary>
        /// Returns the display name of the first row whose key begins the prefab name, ignoring
        /// case, or null. A name beginning with "TrollCave" yields "Troll Cave".
        /// </summary>
        private static string Match(string prefab, string[][] table)
        {
            foreach (string[] pair in table)
                if (prefab.StartsWith(pair[0], StringComparison.OrdinalIgnoreCase)) return pair[1];
            return null;
        }

        /// <summary>
        /// Bearing is measured clockwise from +z, as north, toward +x, as east, and rounded to one
        /// of eight points. d = (1, 0, 1) gives 45° and "north-east"; 350° gives 7.78, which rounds
        /// to 8 and wraps to "north".
        /// </summary>
        private static string Compass(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float deg = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (deg < 0f) deg += 360f;
            string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            return points[Mathf.RoundToInt(deg / 45f) % 8];
        }

        /// <summary>
        /// 1234 m gives "1.2 km"; 456.4 m gives "456 m".
        /// </summary>
        private static string Dist(float m) => m >= 1000f ? (m / 1000f).ToString("0.0") + " km" : Mathf.RoundToInt(m) + " m";

        /// <summary>
        /// Private Minimap methods fetched by reflection; Pin skips each one whose lookup returned
        /// null.
        /// </summary>
        private static readonly MethodInfo M_Similar = AccessTools.Method(typeof(Minimap), "HaveSimilarPin");
        private static readonly MethodInfo M_Explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });

        /// <summary>
        /// Pins known boss altars, dungeons and trader camps from the world's location list and
        /// reports each with its distance and compass point. Unlike Scan, it neither clears marks
        /// nor sets the expiry time.
        /// </summary>
        public static void Structures(Player p)
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return;
            var boss = new List<KeyValuePair<string, Vector3>>();
            var dungeon = new List<KeyValuePair<string, Vector3>>();
            var trader = new List<KeyValuePair<string, Vector3>>();
            try
            {
                // Each location goes to the first table it matches, bosses before dungeons before
                // traders. A read failure is logged, and whatever was collected before it is still
                // used.
                foreach (ZoneSystem.LocationInstance li in zs.GetLocationList())
                {
                    if (li.m_location == null) continue;
                    string key = li.m_location.m_prefabName ?? li.m_location.m_name ?? string.Empty;
                    string name;
                    if ((name = Match(key, Bosses)) != null) boss.Add(new KeyValuePair<string, Vector3>(name, li.m_position));
                    else if ((name = Match(key, Dungeons)) != null) dungeon.Add(new KeyValuePair<string, Vector3>(name, li.m_position));
                    else if ((name = Match(key, Traders)) != null) trader.Add(new KeyValuePair<string, Vector3>(name, li.m_position));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ravens: could not read the world's places: " + e.Message);
            }

            Vector3 home = p.transform.position;
            // An empty result is taken to mean this client holds no location data, as the message
            // says.
            if (boss.Count + dungeon.Count + trader.Count == 0)
            {
                p.Message(MessageHud.MessageType.TopLeft, "The ravens could not see the world's dungeons from here (only the host's ravens can).", 0, null);
                return;
            }
            // range limits which dungeons and traders are listed, with a floor of 200 m. shown is
            // the distance within which Pin also raises a pillar, with a floor of 300 m.
            float range = Mathf.Max(200f, Plugin.RavenStructureRange.Value);
            float shown = Mathf.Max(Plugin.RavenScoutRange.Value, 300f);

            // The nearest altar of each boss: one is enough to mark each.
            var bossNear = boss.GroupBy(k => k.Key)
                .Select(g => g.OrderBy(k => (k.Value - home).sqrMagnitude).First()).ToList();
            var bossLines = new List<string>();
            foreach (var kv in bossNear.OrderBy(k => (k.Value - home).sqrMagnitude))
            {
                Pin(kv.Value, Minimap.PinType.Boss, kv.Key, shown, home, BossAltar);
                bossLines.Add(kv.Key + " " + Dist(Vector3.Distance(home, kv.Value)) + " " + Compass(home, kv.Value));
            }
            // Only dungeons and traders within range are pinned; dungeons are capped at the 40
            // nearest.
            var near = dungeon.Where(k => (k.Value - home).sqrMagnitude < range * range)
                              .OrderBy(k => (k.Value - home).sqrMagnitude).Take(40).ToList();
            foreach (var kv in near)
                Pin(kv.Value, Minimap.PinType.Icon4, kv.Key, shown, home, Dungeon);
            var traders = trader.Where(k => (k.Value - home).sqrMagnitude < range * range).OrderBy(k => (k.Value - home).sqrMagnitude).ToList();
            foreach (var kv in traders)
                Pin(kv.Value, Minimap.PinType.Icon1, kv.Key, shown, home, Trader);

            if (bossLines.Count > 0)
                p.Message(MessageHud.MessageType.TopLeft, "Boss altars: " + string.Join(", ", bossLines.ToArray()), 0, null);
            if (near.Count > 0)
            {
                // near is already sorted by distance, so this picks its first entry.
                var kv0 = near.OrderBy(k => (k.Value - home).sqrMagnitude).First();
                p.Message(MessageHud.MessageType.TopLeft, "Dungeons within " + Dist(range) + ": " + string.Join(", ",
                    near.GroupBy(k => k.Key).Select(g => g.Count() + " " + g.Key).ToArray())
                    + "; nearest: " + kv0.Key + " " + Dist(Vector3.Distance(home, kv0.Value)) + " " + Compass(home, kv0.Value), 0, null);
            }
            else p.Message(MessageHud.MessageType.TopLeft, "No dungeons within " + Dist(range), 0, null);
            if (traders.Count > 0)
                p.Message(MessageHud.MessageType.TopLeft, "Traders: " + string.Join(", ", traders.Select(t =>
                    t.Key + " " + Dist(Vector3.Distance(home, t.Value)) + " " + Compass(home, t.Value)).ToArray()), 0, null);
        }

        /// <summary>Drop a lasting pin at a place and, if it lies near, a light pillar above it for as long as the seal holds.</summary>
        private static void Pin(Vector3 pos, Minimap.PinType type, string name, float near, Vector3 home, Color col)
        {
            Minimap map = Minimap.instance;
            if (map != null)
            {
                try
                {
                    // The reflected call checks for an existing matching pin, so repeated calls do
                    // not stack duplicates. The new pin is added with its save flag true. The mark
                    // built below never records it, so Drop and Clear leave it on the map.
                    bool similar = M_Similar != null && (bool)M_Similar.Invoke(map, new object[] { pos, type, name, true });
                    if (!similar) map.AddPin(pos, type, name, true, false, 0L, Splatform.PlatformUserID.None);
                    // Reveals the map in a 60 m radius around the place.
                    if (M_Explore != null) M_Explore.Invoke(map, new object[] { pos, 60f });
                }
                catch
                {
                }
            }
            // Pillars are raised only for places within near metres of the scout.
            if ((pos - home).sqrMagnitude < near * near)
            {
                // A marker of our own at the spot - structures hold still, so it stays true for as long as the
                // seal holds - with the pillar rising above it. The ground is checked, so a place the land hides is not marked floating in the air.
                var go = new GameObject("Allfather_scoutplace");
                // If the ground height cannot be read, the location's own height is kept.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float gy)) pos.y = gy;
                go.transform.position = pos;
                // Own makes Drop destroy this marker object; Big gives it an 80 m pillar and a
                // label at any distance.
                var m = new Mark { T = go.transform, Thing = true, Own = true, Big = true, Col = col, Name = name };
                // Same pillar as in AddMark but with a wider 0.6 m base, and the mark gets no map
                // pin.
                var lr = new GameObject("Allfather_scoutbeam").AddComponent<LineRenderer>();
                lr.material = Fx.Mat(Color.white);
                lr.positionCount = 2;
                lr.useWorldSpace = true;
                lr.numCapVertices = 0;
                lr.startWidth = 0.6f;
                lr.endWidth = 0.08f;
                lr.startColor = new Color(col.r, col.g, col.b, 0.9f);
                lr.endColor = new Color(col.r, col.g, col.b, 0f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                m.Beam = lr;
                // These marks run out with whatever _until holds now; Tick clears them once it has
                // passed.
                _marks.Add(m);
            }
        }

        private static void Add(Character c, Color col)
        {
            // Players are named by their player name and others by localized name; bosses get the
            // Boss pin and the large drawing.
            var m = new Mark { C = c, T = c.transform, Big = c.IsBoss(), Col = col,
                Name = c.IsPlayer() ? ((Player)c).GetPlayerName() : Localization.instance.Localize(c.m_name) };
            AddMark(m, c.IsBoss() ? Minimap.PinType.Boss : Minimap.PinType.Icon3);
        }

        /// <summary>Add the light pillar and map pin for one scouted mark.</summary>
        private static void AddMark(Mark m, Minimap.PinType pinType)
        {
            // The pillar fades from 90% alpha at its base to clear at its top; Tick sets its end
            // points every frame.
            var go = new GameObject("Allfather_scoutbeam");
            var lr = go.AddComponent<LineRenderer>();
            lr.material = Fx.Mat(Color.white);
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.numCapVertices = 0;
            lr.startWidth = 0.35f;
            lr.endWidth = 0.05f;
            lr.startColor = new Color(m.Col.r, m.Col.g, m.Col.b, 0.9f);
            lr.endColor = new Color(m.Col.r, m.Col.g, m.Col.b, 0f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m.Beam = lr;
            try
            {
                // The pin is added with save false and kept on the mark, so Tick can move it and
                // Drop can remove it. Without a minimap, the mark has no pin.
                if (Minimap.instance != null) m.Pin = Minimap.instance.AddPin(m.Pos, pinType, m.Name, false, false, 0L, Splatform.PlatformUserID.None);
            }
            catch
            {
            }
            _marks.Add(m);
        }

        public static void Clear()
        {
            foreach (Mark m in _marks) Drop(m);
            _marks.Clear();
        }

        /// <summary>
        /// Destroys the pillar, any marker object the mark owns, and its map pin. The fields are
        /// nulled, so a second Drop does nothing more.
        /// </summary>
        private static void Drop(Mark m)
        {
            if (m.Beam != null) UnityEngine.Object.Destroy(m.Beam.gameObject);
            if (m.Own && m.T != null) UnityEngine.Object.Destroy(m.T.gameObject);
            if (m.Pin != null && Minimap.instance != null) { try { Minimap.instance.RemovePin(m.Pin); } catch { } }
            m.Beam = null;
            m.Pin = null;
        }

        /// <summary>Update the beams and move our pins to where the foes now stand.</summary>
        public static void Tick()
        {
            if (_marks.Count == 0) return;
            // On expiry, every mark is cleared at once.
            if (Time.time > _until) { Clear(); return; }
            bool movePins = Time.time > _nextPin;
            if (movePins) _nextPin = Time.time + 0.5f;
            // fade stays at 1 until the last 3 s, then falls linearly: with 1.5 s left it is 0.5.
            float fade = Mathf.Clamp01((_until - Time.time) / 3f);
            // Iterates backwards so RemoveAt does not skip the next mark.
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                Mark m = _marks[i];
                if (m.Gone) { Drop(m); _marks.RemoveAt(i); continue; }
                Vector3 pos = m.Pos;
                if (m.Beam != null)
                {
                    // Pillar height is 80 m for big marks, 25 m for places and riches, and 40 m
                    // for other characters.
                    float h = m.Big ? 80f : (m.Thing ? 25f : 40f);
                    m.Beam.SetPosition(0, pos);
                    m.Beam.SetPosition(1, pos + Vector3.up * h);
                    // Pulses between 0.3 and 1.0, offset by index so the pillars do not beat
                    // together. Only the base colour changes; the top stays clear.
                    float a = 0.65f + 0.35f * Mathf.Sin(Time.time * 4f + i);
                    m.Beam.startColor = new Color(m.Col.r, m.Col.g, m.Col.b, 0.9f * a * fade);
                }
                // Pins follow moving targets, at most every half second.
                if (movePins && m.Pin != null) m.Pin.m_pos = pos;
            }
        }

        public static void DrawHud()
        {
            if (!Active) return;
            var cam = Camera.main;
            var p = Player.m_localPlayer;
            if (cam == null || p == null) return;
            if (_dot == null) _dot = Theme.Solid(Color.white);
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = false, clipping = TextClipping.Overflow };
                Theme.Apply(_label, Theme.BodyBold);
            }
            // Sizes scale to a 1080-pixel-tall screen: at 2160 px, s is 2 and labels are 26 px.
            float s = Screen.height / 1080f;
            _label.fontSize = Mathf.RoundToInt(13f * s);
            float fade = Mathf.Clamp01((_until - Time.time) / 3f);

            Matrix4x4 keep = GUI.matrix;
            Color keepCol = GUI.color;
            foreach (Mark m in _marks)
            {
                if (m.Gone) continue;
                Vector3 sp = cam.WorldToScreenPoint(m.Top);
                // Points behind the camera or very close to it (z below 0.5) get no marker.
                if (sp.z < 0.5f) continue;
                float x = sp.x;
                // GUI y runs downward while screen y runs upward.
                float y = Screen.height - sp.y;
                // A 50 px margin off screen is allowed, so markers near the edge do not pop in and
                // out.
                if (x < -50 || x > Screen.width + 50 || y < -50 || y > Screen.height + 50) continue;
                float d = Vector3.Distance(p.transform.position, m.Pos);
                // Size shrinks from 16 px up close to 9 px at 120 m and beyond; at 60 m it is 12.5
                // px before scaling.
                float size = Mathf.Lerp(16f, 9f, Mathf.Clamp01(d / 120f)) * s;
                GUI.matrix = keep;
                // Rotating 45° about the marker centre draws the square as a diamond; a black copy
                // 4 px larger underneath forms its outline.
                GUIUtility.RotateAroundPivot(45f, new Vector2(x, y));
                GUI.color = new Color(0f, 0f, 0f, 0.8f * fade);
                GUI.DrawTexture(new Rect(x - size * 0.5f - 2f, y - size * 0.5f - 2f, size + 4f, size + 4f), _dot);
                GUI.color = new Color(m.Col.r, m.Col.g, m.Col.b, fade);
                GUI.DrawTexture(new Rect(x - size * 0.5f, y - size * 0.5f, size, size), _dot);
                // The matrix is restored before the label, so the text is not rotated.
                GUI.matrix = keep;
                // Name and distance show for marks within 90 m, for big marks and for players.
                if (d < 90f || m.Big || (m.C != null && m.C.IsPlayer()))
                {
                    string text = m.Name + "  " + Mathf.RoundToInt(d) + " m";
                    var r = new Rect(x - 150f, y + size * 0.8f, 300f, 20f * s);
                    GUI.color = new Color(0f, 0f, 0f, 0.85f * fade);
                    GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, _label);
                    // The text colour is lightened 40% toward white and drawn over a black shadow
                    // offset by 1 px.
                    GUI.color = new Color(Mathf.Lerp(m.Col.r, 1f, 0.4f), Mathf.Lerp(m.Col.g, 1f, 0.4f), Mathf.Lerp(m.Col.b, 1f, 0.4f), fade);
                    GUI.Label(r, text, _label);
                }
            }
            // Restores the GUI matrix and colour for whatever draws after this in the same pass.
            GUI.matrix = keep;
            GUI.color = keepCol;
        }
    }
}
