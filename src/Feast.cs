/*
 * Builds a feast scene around the castle while the player is on the Island and the ValhallaFeast
 * setting is on, and keeps a chosen music track playing anywhere in the realm. Tick is the entry
 * point. It calls Music every frame, tears the scene down through Clear when the player leaves,
 * and otherwise calls Gather at most every three seconds until a build succeeds. Gather scans
 * networked instances near the castle for a throne, chairs, maypoles, fires and tables. It places
 * Odin, spawns dressed bodies through Viking and Person, and sets food out through Lay and Dish,
 * all under one root object. Static fields carry this state between ticks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    /// The feast in Valhalla's castle: Odin by his throne, vikings in the chairs, around the
    /// maypoles and the fires, and food on the tables.
    public static class Feast
    {
        /// <summary>
        /// Root of everything spawned. While it is null no feast exists, and Tick gathers instead
        /// of playing sounds.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Earliest time Gather may run again, so a failed gather is retried at most every three
        /// seconds.
        /// </summary>
        private static float _next;
        private static float _nextSound;
        private static float _nextMusic;
        /// <summary>
        /// Point that sound distance is measured from: the throne if one was found, else the castle
        /// middle.
        /// </summary>
        private static Vector3 _at;

        /// <summary>
        /// Every reveler Viking created. It is emptied only by Clear, so an entry can outlive its
        /// object.
        /// </summary>
        private static readonly List<Reveler> _folk = new List<Reveler>();

        /// The song chosen for Valhalla, once it has been worked out.
        private static string _song;
        /// <summary>
        /// Makes the game's track list get logged once, on the first full run of Song.
        /// </summary>
        private static bool _listed;

        /// <summary>
        /// Item prefabs resolved from Dishes on the first Lay and reused for every later table.
        /// Names ObjectDB lacks are left out.
        /// </summary>
        private static List<GameObject> _dishes;
        /// <summary>
        /// Stable hashes of the hair and beard items Looks found. Null until Looks has run.
        /// </summary>
        private static List<int> _hair;
        private static List<int> _beards;
        /// <summary>
        /// When true, Person strips VisEquipment along with the other behaviours.
        /// </summary>
        private static bool _veBroken;

        /// <summary>
        /// Reads ZNetScene's m_instances dictionary by reflection. If the field is not found this
        /// is null and Gather does nothing.
        /// </summary>
        private static readonly FieldInfo F_Inst = AccessTools.Field(typeof(ZNetScene), "m_instances");

        /// <summary>
        /// Effect prefab names picked uniformly by index. The two haldor names appear twice, so
        /// each comes up 2 times in 7.
        /// </summary>
        private static readonly string[] Voices =
        {
            "sfx_haldor_yea", "sfx_haldor_laugh", "sfx_drink", "sfx_MeadBurp", "sfx_eat",
            "sfx_haldor_yea", "sfx_haldor_laugh"
        };

        // What is set out on the tables.
        private static readonly string[] Dishes =
        {
            "CookedMeat", "CookedDeerMeat", "CookedLoxMeat", "CookedWolfMeat", "CookedChickenMeat",
            "CookedHareMeat", "Bread", "LoxPie", "FishAndBread", "MeatPlatter", "HoneyGlazedChicken",
            "MisthareSupreme", "Sausages", "SerpentStew", "TurnipStew", "CarrotSoup", "QueensJam",
            "FishCooked", "MushroomOmelette", "Honey", "Raspberry", "Blueberries", "Cloudberry",
            "Carrot", "Turnip", "Onion", "Mushroom", "MushroomYellow", "MeadTasty",
            "MeadHealthMedium", "MeadStaminaMedium", "Eitr",
        };

        // What they are wearing: chest, legs, helmet, cape.
        private static readonly string[][] Kits =
        {
            new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeDeerHide" },
            new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeWolf" },
            new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "", "CapeDeerHide" },
            new[] { "ArmorWolfChest", "ArmorWolfLegs", "", "CapeWolf" },
            new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeTrollHide" },
            new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "", "CapeTrollHide" },
            new[] { "ArmorRootChest", "ArmorRootLegs", "", "" },
            new[] { "ArmorFenringChest", "ArmorFenringLegs", "", "CapeWolf" },
            new[] { "ArmorIronChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide" },
            new[] { "ArmorBronzeChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "" },
            new[] { "ArmorRagsChest", "ArmorRagsLegs", "", "" },
        };

        // ----- Feast lifecycle -----------------------------------------------

        public static void Tick(Player p)
        {
            // Music runs before the feast checks, so the track is kept wherever Island.InRealm
            // holds, even with the feast off.
            if (p == null) return;
            Music(p);

            // Leaving the island or turning the setting off destroys the feast. Coming back builds
            // a new one with fresh random vikings.
            bool inValhalla = Plugin.ValhallaFeast.Value && Island.Contains(p.transform.position);
            if (!inValhalla)
            {
                if (_root != null) Clear();
                return;
            }

            if (_root == null)
            {
                // A gather that finds no throne and no chairs leaves _root null, so it is tried
                // again three seconds later.
                if (Time.time < _next) return;
                _next = Time.time + 3f;
                Gather(p);
                return;
            }

            // Bring the tables to life.
            float near = Vector3.Distance(p.transform.position, _at);
            // Sounds play only within 70 units of _at, at random gaps of 1.5 to 4 seconds, from a
            // random reveler about head height up.
            if (near < 70f && Time.time > _nextSound && _folk.Count > 0)
            {
                _nextSound = Time.time + UnityEngine.Random.Range(1.5f, 4f);
                Reveler who = _folk[UnityEngine.Random.Range(0, _folk.Count)];
                // A reveler whose object was destroyed compares equal to null under Unity's
                // equality and is skipped.
                if (who != null) Voice(who.transform.position + Vector3.up * 1.5f);
            }
        }

        /// <summary>The song the game is playing, by name, whatever the game calls it.</summary>
        private static string Song()
        {
            // Once a full run has set _song, even to an empty string, that value is returned from
            // then on, so changing ValhallaMusic later has no effect. With no MusicMan it returns
            // null.
            if (_song != null || MusicMan.instance == null) return _song;

            // Only enabled entries with at least one clip are candidates, in the game's own order.
            var names = MusicMan.instance.m_music
                .Where(m => m != null && m.m_enabled && m.m_clips != null && m.m_clips.Length > 0)
                .Select(m => m.m_name).ToList();
            if (!_listed)
            {
                _listed = true;
                Plugin.Log.LogInfo("Valhalla: the game's music: " + string.Join(", ", names));
            }

            string want = Plugin.ValhallaMusic.Value;
            // A named track matches the game's spelling case-insensitively. If nothing matches,
            // the configured text is used as given.
            if (!string.IsNullOrEmpty(want) && want != "auto")
            {
                // The player named the track they want, exactly as the game knows it.
                _song = names.FirstOrDefault(n => n.Equals(want, StringComparison.OrdinalIgnoreCase)) ?? want;
                return _song;
            }

            // Valheim has no 'cozy inn' track, so pick the nearest thing it does have.
            string[] prefs = { "haldor", "trader", "vendor", "hildir", "bogwitch", "home", "morning" };
            foreach (string key in prefs)
            {
                string hit = names.FirstOrDefault(x => x.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
                if (hit != null) { _song = hit; break; }
            }
            // The empty result is cached as well, so Music never passes it to LocationMusic.
            if (_song == null) _song = string.Empty; // nothing matched, so leave it to the game
            Plugin.Log.LogInfo("Valhalla: playing \"" + _song + "\" in Valhalla");
            return _song;
        }

        /// <summary>
        /// Keep the Valhalla track playing while the player is in the realm.
        /// </summary>
        private static void Music(Player p)
        {
            if (MusicMan.instance == null || Time.time < _nextMusic) return;
            // An empty setting leaves the music entirely to the game. "auto" and named tracks go
            // on to Song.
            if (string.IsNullOrEmpty(Plugin.ValhallaMusic.Value)) return;          // game decides
            if (!Island.InRealm(p.transform.position)) return;

            // The two-second timer is set only after the checks pass, so entering the realm
            // asserts the track on the very next tick.
            _nextMusic = Time.time + 2f;

            // Played through the game's own music system.
            string song = Song();
            if (!string.IsNullOrEmpty(song))
            {
                // A failure here is swallowed so that Tick can still go on to build the feast.
                try { MusicMan.instance.LocationMusic(song); }
                catch { }
            }
        }

        private static void Voice(Vector3 at)
        {
            if (ZNetScene.instance == null) return;
            // The chosen name must be a prefab registered in ZNetScene, or nothing plays.
            var prefab = ZNetScene.instance.GetPrefab(Voices[UnityEngine.Random.Range(0, Voices.Length)]);
            if (prefab != null) Fx.SpawnNamed(prefab, at);
        }

        internal static void Clear()
        {
            // Destroying the root takes Odin, the vikings and the dishes with it. _root is nulled
            // at once, so Tick treats the feast as gone this frame.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // Emptying the list stops Tick from picking voices from the old feast.
            _folk.Clear();
        }

        // ----- Gathering the castle ------------------------------------------

        private static void Gather(Player p)
        {
            // Values that are not ZNetView are skipped below, so anything else in the dictionary
            // is ignored.
            var dict = F_Inst != null && ZNetScene.instance != null
                ? F_Inst.GetValue(ZNetScene.instance) as IDictionary : null;
            if (dict == null) return;

            Transform throne = null;
            var chairs = new List<Chair>();
            var maypoles = new List<Transform>();
            var hearths = new List<Transform>();
            var tables = new List<Transform>();

            Vector3 castle = Castle.Middle;
            // Search radius is at least 60, or the box half-diagonal plus 30 if that is larger.
            // For extents of (40, 20, 40) the magnitude is 60, giving 90. Squared distances are
            // compared, which avoids a square root per object.
            float guard = Mathf.Max(60f, Castle.Box.extents.magnitude + 30f);

            foreach (object val in dict.Values)
            {
                var nv = val as ZNetView;
                if (nv == null) continue;
                GameObject obj = nv.gameObject;
                if ((obj.transform.position - castle).sqrMagnitude > guard * guard) continue;

                string name = obj.name;
                var chair = obj.GetComponentInChildren<Chair>();

                // Thrones are tested before chairs, so a throne with a Chair is never used as a
                // seat. Only the first throne found is used, and any others are skipped.
                if (name.StartsWith("piece_moose_throne") || name.StartsWith("piece_throne") ||
                    (chair != null && name.ToLower().Contains("throne")))
                {
                    if (throne == null) throne = obj.transform;
                    continue;
                }

                // Seats on ships are left out. Every Chair under the object is added, so a bench
                // with several seats gives several vikings.
                if (chair != null && !chair.m_inShip && obj.GetComponent<Piece>() != null)
                {
                    foreach (var c in obj.GetComponentsInChildren<Chair>()) chairs.Add(c);
                    continue;
                }

                if (name.StartsWith("piece_maypole"))
                {
                    maypoles.Add(obj.transform);
                    continue;
                }

                if (name.StartsWith("hearth") || name.StartsWith("fire_pit") || name.StartsWith("piece_brazierfloor"))
                {
                    hearths.Add(obj.transform);
                    continue;
                }

                string low = name.ToLower();
                // Matches "table" in any case. Pieces that hold a crafting station, and
                // cartography tables, are left out.
                if (low.Contains("table") && !low.Contains("cartography") &&
                    obj.GetComponent<Piece>() != null &&
                    obj.GetComponentInChildren<CraftingStation>() == null)
                {
                    tables.Add(obj.transform);
                }
            }

            // Without a throne or a chair nothing is built, even if maypoles or fires were found,
            // and _root stays null.
            if (throne == null && chairs.Count == 0) return;

            _root = new GameObject("Allfather_feast");
            _at = throne != null ? throne.position : castle;

            // Must run before any Viking call, because the dressing lambda reads the hair and
            // beard lists.
            Looks();

            // One budget is shared by chairs, then maypoles, then fires, so seats fill first. Odin
            // does not count against it.
            int budget = Plugin.LightEffects.Value ? 24 : 44;
            int seated = 0;

            if (throne != null)
            {
                var tc = throne.GetComponentInChildren<Chair>();
                // Facing comes from the chair's attach point, flattened onto the ground. If that
                // is nearly vertical, the throne's own forward is used.
                Transform seat = tc != null && tc.m_attachPoint != null ? tc.m_attachPoint : throne;
                Vector3 forward = seat.forward;
                forward.y = 0;
                if (forward.sqrMagnitude < 0.01f) forward = throne.forward;
                forward.Normalize();
                // Cross(up, forward) gives the horizontal direction to the right of forward, so
                // the first candidate spot is on the throne's right.
                Vector3 side = Vector3.Cross(Vector3.up, forward);

                // Somewhere he can actually stand: beside the throne, then a little further
                // out to either side, then out in front. If every one of them is blocked
                // he stands out in front anyway.
                Vector3 spot = Vector3.zero;
                bool found = false;
                foreach (var o in new[] { side * 1.5f + forward * 0.3f, -side * 1.5f + forward * 0.3f,
                                          side * 1.2f + forward * 1.2f, -side * 1.2f + forward * 1.2f, forward * 2f })
                {
                    // Each candidate is dropped onto the floor below it, and the first one with
                    // room for a body is taken.
                    spot = Floor(throne.position + o, throne.position.y);
                    if (!Blocked(spot)) { found = true; break; }
                }
                if (!found) spot = Floor(throne.position + forward * 2f, throne.position.y);
                // Odin faces the same way as the throne's seat.
                OdinNpc.Make(_root.transform, spot, Quaternion.LookRotation(forward));
            }

            // Everyone who can, sits.
            foreach (var chair in chairs)
            {
                // Only spawns that succeed count against the budget, so a body that fails to build
                // costs nothing.
                if (seated >= budget) break;
                if (chair == null || chair.m_attachPoint == null) continue;
                var r = Viking(chair.m_attachPoint.position, chair.m_attachPoint.rotation, Reveler.Mode.Seated, null);
                if (r != null)
                {
                    // The sit animation comes from the chair, with "attach_chair" used when it has
                    // none.
                    r.SitAnim = string.IsNullOrEmpty(chair.m_attachAnimation) ? "attach_chair" : chair.m_attachAnimation;
                    seated++;
                }
            }

            // Around the maypole.
            foreach (var pole in maypoles)
            {
                // Eight dancers per maypole, 45 degrees apart on a radius of 3.4, facing it. For
                // example, i = 2 gives a = π/2, a point 3.4 along +z. Unlike fires, these spots
                // are not checked with Blocked.
                const int n = 8;
                for (int i = 0; i < n && seated < budget; i++)
                {
                    float a = i / (float)n * Mathf.PI * 2f;
                    Vector3 at = Floor(pole.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.4f, pole.position.y);
                    var r = Viking(at, Quaternion.LookRotation(pole.position - at), Reveler.Mode.Dancer, null);
                    if (r != null) { r.Center = pole.position; r.Orbit = 22f; seated++; }
                }
            }

            // Standing around the fires.
            foreach (var fire in hearths)
            {
                // A hearth gets three vikings at 2.4, other fires two at 1.9. They are spaced
                // evenly from a random start angle, with ±0.3 radians of jitter.
                int n = fire.name.StartsWith("hearth") ? 3 : 2;
                float offset = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                for (int i = 0; i < n && seated < budget; i++)
                {
                    float a = offset + i * Mathf.PI * 2f / n + UnityEngine.Random.Range(-0.3f, 0.3f);
                    float radius = fire.name.StartsWith("hearth") ? 2.4f : 1.9f;
                    Vector3 at = Floor(fire.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius, fire.position.y);
                    // A blocked spot is skipped and not retried, so a fire can end up with fewer
                    // vikings.
                    if (Blocked(at)) continue;
                    // Height is dropped from the facing so a viking stands upright even when the
                    // floor is below the fire's pivot.
                    Vector3 face = fire.position - at; face.y = 0;
                    var r = Viking(at, Quaternion.LookRotation(face), Reveler.Mode.Standing, null);
                    if (r != null) seated++;
                }
            }

            int dishes = 0;
            // Tables are filled regardless of the viking budget.
            foreach (var t in tables) dishes += Lay(t);

            Plugin.Log.LogInfo("Valhalla: the feast begins (" + seated + " vikings" +
                (throne != null ? " and Odin" : "") + ", " + dishes + " dishes on " + tables.Count + " tables)");
        }

        // ----- Setting the tables --------------------------------------------

        /// Sets dishes out on the top of a table and says how many it managed.
        private static int Lay(Transform table)
        {
            if (ObjectDB.instance == null) return 0;

            // Resolved once per session. If no dish exists, the empty list is kept and every later
            // table gets nothing.
            if (_dishes == null)
            {
                _dishes = new List<GameObject>();
                foreach (string d in Dishes)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(d);
                    if (prefab != null) _dishes.Add(prefab);
                }
            }
            if (_dishes.Count == 0) return 0;

            // The table's extent is the union of its enabled, solid colliders.
            var cols = table.GetComponentsInChildren<Collider>().Where(c => c != null && c.enabled && !c.isTrigger).ToList();
            if (cols.Count == 0) return 0;
            Bounds b = cols[0].bounds;
            foreach (var c in cols) b.Encapsulate(c.bounds);

            // Roughly one dish per 0.8 square units of top, kept between 2 and 9. A 2.4 × 1 top
            // gives 3, and a 4 × 3 top gives 15, clamped to 9.
            int want = Mathf.Clamp(Mathf.RoundToInt(b.size.x * b.size.z / 0.8f), 2, 9);
            int placedCount = 0;
            var spots = new List<Vector3>();
            // Up to eight random tries per wanted dish. Three wanted dishes give at most 24 tries.
            for (int tries = 0; tries < want * 8 && placedCount < want; tries++)
            {
                // Rays start 0.4 above the top and 0.2 in from its edges, and reach 1.2 down.
                Vector3 high = new Vector3(
                    UnityEngine.Random.Range(b.min.x + 0.2f, b.max.x - 0.2f), b.max.y + 0.4f,
                    UnityEngine.Random.Range(b.min.z + 0.2f, b.max.z - 0.2f));
                RaycastHit hit;
                if (!Physics.Raycast(high, Vector3.down, out hit, 1.2f, ~0, QueryTriggerInteraction.Ignore)) continue;
                // The ray must hit the table itself, on a surface within about 26 degrees of flat
                // and within 0.2 of the top. That rejects legs, shelves and anything already lying
                // on it.
                if (hit.collider == null || !hit.collider.transform.IsChildOf(table)) continue;
                if (hit.normal.y < 0.9f || hit.point.y < b.max.y - 0.2f) continue;

                // A plate is about a foot across, so spread the food out rather than
                // choosing two spots half a foot apart and calling them a table.
                if (spots.Any(s => (s - hit.point).sqrMagnitude < 0.45f * 0.45f)) continue;
                // The spot is recorded before the dish is tried, so a spot whose dish fails still
                // keeps neighbours away.
                spots.Add(hit.point);

                if (Dish(_dishes[UnityEngine.Random.Range(0, _dishes.Count)], hit.point)) placedCount++;
            }

            return placedCount;
        }

        /// <summary>A copy of the item's looks, turned at random and set down on the spot.</summary>
        private static bool Dish(GameObject pf, Vector3 at)
        {
            try
            {
                GameObject g = Fx.VisualCopy(pf, false);
                g.transform.SetParent(_root.transform, false);
                // The random turn is about the vertical axis, applied on top of the prefab's own
                // rotation, so items keep their resting pose.
                g.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * pf.transform.rotation;
                g.transform.position = at;
                g.SetActive(true);

                // Particle renderers are left out of the bounds so that effects don't inflate the
                // item's size.
                var rends = g.GetComponentsInChildren<Renderer>()
                    .Where(r => r != null && r.enabled && !(r is ParticleSystemRenderer)).ToList();
                if (rends.Count == 0) { UnityEngine.Object.Destroy(g); return false; }
                Bounds b = rends[0].bounds;
                foreach (var r in rends) b.Encapsulate(r.bounds);

                // Items whose bounds diagonal exceeds 1.5 are thrown away, and Lay tries another
                // spot.
                if (b.size.magnitude > 1.5f) { UnityEngine.Object.Destroy(g); return false; }

                // Rest its bottom on the table, centred over the spot.
                g.transform.position += new Vector3(at.x - b.center.x, at.y + 0.005f - b.min.y, at.z - b.center.z);
                return true;
            }
            catch { return false; }
        }

        // ----- Helpers --------------------------------------------------------

        private static Vector3 Floor(Vector3 at, float fallback)
        {
            RaycastHit hit;
            // Looks for ground from 2 above the point to 3 below it. If nothing is hit, the
            // fallback height is used.
            if (Physics.Raycast(at + Vector3.up * 2.0f, Vector3.down, out hit, 5f, Combat.SolidMask, QueryTriggerInteraction.Ignore))
                at.y = hit.point.y;
            else
                at.y = fallback;
            return at;
        }

        /// <summary>Whether putting someone here would put them in a wall.</summary>
        private static bool Blocked(Vector3 at)
        {
            // The capsule's lowest point is 0.2 above the spot, so the floor under the feet does
            // not count as blocking. Its top reaches 1.9.
            return Physics.CheckCapsule(at + Vector3.up * 0.5f, at + Vector3.up * 1.6f, 0.3f,
                LayerMask.GetMask("piece", "Default", "static_solid"), QueryTriggerInteraction.Ignore);
        }

        private static int H(string s)
        {
            // An empty kit slot gives 0, and Viking skips those slots anyway.
            return string.IsNullOrEmpty(s) ? 0 : s.GetStableHashCode();
        }

        private static void Looks()
        {
            // Runs once. It probes Hair1 to Hair40 and Beard1 to Beard40, keeping whichever exist
            // even with gaps, as hashes ready for VisEquipment.
            if (_hair != null || ObjectDB.instance == null) return;
            _hair = new List<int>();
            _beards = new List<int>();
            for (int i = 1; i <= 40; i++)
            {
                if (ObjectDB.instance.GetItemPrefab("Hair" + i) != null) _hair.Add(("Hair" + i).GetStableHashCode());
                if (ObjectDB.instance.GetItemPrefab("Beard" + i) != null) _beards.Add(("Beard" + i).GetStableHashCode());
            }
        }

        /// <summary>
        /// A player body with no player in it — no camera, no input, no saving — that someone
        /// can dress however they like.
        /// </summary>
        public static GameObject Person(Transform parent, Vector3 pos, Quaternion rot, Action<VisEquipment> dress)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            if (prefab == null) return null;

            // The prefab is made inactive so the copy is born inactive and none of its Awake calls
            // run before stripping. The finally restores the prefab even if instantiation throws.
            bool was = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, parent); }
            finally { prefab.SetActive(was); }

            go.transform.position = pos;
            // Only the yaw of the given rotation is kept, so bodies always stand upright.
            go.transform.rotation = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);

            // Every behaviour but the net view and the equipment goes, last one first.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
            {
                if (mb == null || mb is ZNetView || (mb is VisEquipment && !_veBroken)) continue;
                // Failures are swallowed so that one component that resists removal does not stop
                // the rest.
                try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
            }
            // Joints go before rigidbodies because a Joint requires a Rigidbody on the same
            // object.
            foreach (var j in go.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
            foreach (var l in go.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);

            VisEquipment ve = go.GetComponent<VisEquipment>();
            // The flag is raised only around activation and cleared in a finally, so it cannot
            // stay set if activation throws.
            ZNetView.m_forceDisableInit = true;
            try { go.SetActive(true); }
            finally { ZNetView.m_forceDisableInit = false; }

            if (ve != null)
            {
                try
                {
                    // The dressing is applied with one immediate update. A failure is logged, and
                    // the undressed body is still returned.
                    dress(ve);
                    ve.CustomUpdate(0.02f, Time.time);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Valhalla: could not dress someone (" + e.Message + ")"); }
            }

            foreach (var a in go.GetComponentsInChildren<Animator>(true))
            {
                // With root motion off, animations cannot move the body. Events are off since
                // their receivers were stripped, and off-screen bodies skip transform updates.
                a.applyRootMotion = false;
                a.fireEvents = false;
                a.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }

            // Something to talk to, on a layer that blocks nothing.
            CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
            cc.center = new Vector3(0, 1.0f, 0);
            cc.height = 2.0f;
            cc.radius = 0.4f;
            // As a trigger on the non-solid layer, the capsule can be found by interaction checks
            // without pushing the player or blocking placement.
            cc.isTrigger = true;
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            return go;
        }

        private static Reveler Viking(Vector3 pos, Quaternion rot, Reveler.Mode mode, string tool)
        {
            // Only usable while a feast root exists, that is, during Gather.
            if (_root == null) return null;

            GameObject go = Person(_root.transform, pos, rot, ve =>
            {
                // Kits are picked uniformly. About 40% of bodies are female, and only males get
                // beards.
                string[] kit = Kits[UnityEngine.Random.Range(0, Kits.Length)];

                bool female = UnityEngine.Random.value < 0.4f;
                ve.SetModel(female ? 1 : 0);
                if (_hair.Count > 0) ve.SetHairItem(_hair[UnityEngine.Random.Range(0, _hair.Count)]);
                if (!female && _beards.Count > 0) ve.SetBeardItem(_beards[UnityEngine.Random.Range(0, _beards.Count)]);
                float skin = UnityEngine.Random.Range(0.55f, 1.0f);
                // Green and blue are scaled down from red for a warm tone. Skin 0.8 gives about
                // (0.8, 0.72, 0.66). Hair hue stays between 0.04 and 0.12, the browns through
                // blonds.
                ve.SetSkinColor(new Vector3(skin, skin * UnityEngine.Random.Range(0.85f, 0.95f), skin * UnityEngine.Random.Range(0.75f, 0.9f)));
                Color hair = Color.HSVToRGB(UnityEngine.Random.Range(0.04f, 0.12f), UnityEngine.Random.Range(0.3f, 0.8f), UnityEngine.Random.Range(0.15f, 0.9f));
                ve.SetHairColor(new Vector3(hair.r, hair.g, hair.b));

                ve.SetChestItem(H(kit[0]));
                ve.SetLegItem(H(kit[1]));
                // A helmet is worn half the time when the kit has one, and a cape whenever it has
                // one.
                if (kit[2] != string.Empty && UnityEngine.Random.value < 0.5f) ve.SetHelmetItem(H(kit[2]));
                if (kit[3] != string.Empty) ve.SetShoulderItem(H(kit[3]), 0, 1);

                if (!string.IsNullOrEmpty(tool))
                {
                    ve.SetRightItem(H(tool), 1);
                }
                else if (mode == Reveler.Mode.Seated || mode == Reveler.Mode.Standing)
                {
                    // Seated and standing vikings hold a tankard three times in four, each kind
                    // equally likely. Dancers are empty-handed.
                    if (UnityEngine.Random.value < 0.75f)
                        ve.SetRightItem(H(UnityEngine.Random.value < 0.5f ? "TankardOdin" : "Tankard"), 1);
                }
            });

            if (go == null) return null;

            go.name = "Valhalla_viking";
            // VikingTalk and Reveler are added after dressing. The reveler is registered in _folk
            // so Tick can voice it.
            go.AddComponent<VikingTalk>();
            var r = go.AddComponent<Reveler>();
            r.M = mode;
            _folk.Add(r);
            return r;
        }
    }
}
