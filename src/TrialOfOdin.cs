/*
 * Runs an escalating wave-combat challenge and a teleport to and from an island realm, with both
 * kept in static state. Trial.Use toggles the trial and starts the Run coroutine, which spawns
 * each wave through SpawnWave and Spawn, waits until _alive is empty, then counts down to the next
 * wave. Every exit goes through End, which clears Active, removes leftover spawns and restores sky
 * and music, while DrawHud reads the same fields each GUI pass. Valhalla.Use stores a return point
 * in the player's custom data and teleports to Arrival; a second call runs Leave, which reads that
 * point back. Arrive holds _going for the length of a teleport, and Tick, called per frame, pulls
 * players back to Arrival when they fall or stray.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Allfather
{
    // The Trial of Odin. Waves of Valhalla's own spirits come howling around
    // the player; the last is Valhalla's Champion.
    public static class Trial
    {
        /// <summary>
        /// Written as true into the ZDO of every trial spawn, so Cleanup can find them even after
        /// _alive is lost.
        /// </summary>
        public const string Key = "allfather_trial"; // ZDO: a trial spirit

        public static readonly Color Ember = new Color(1f, 0.55f, 0.18f, 1f);

        /// <summary>
        /// Shared stop switch: Run's loops, the countdown and Spawn all check it, so clearing it in
        /// End halts a trial at its next check.
        /// </summary>
        public static bool Active;
        private static int _wave;
        private static int _waves;
        private static Vector3 _center;
        /// <summary>
        /// -1 means no countdown is running; otherwise it is the Time.time when the next wave
        /// starts, which DrawHud turns into seconds left.
        /// </summary>
        private static float _nextWaveAt = -1f;
        private static Coroutine _run;
        private static readonly List<Character> _alive = new List<Character>();
        private static GUIStyle _big;
        private static GUIStyle _small;
        /// <summary>
        /// Holds the forced environment from before the trial so End can put it back.
        /// </summary>
        private static string _oldSky = string.Empty;
        /// <summary>
        /// While non-empty, this text replaces the wave status line on the HUD.
        /// </summary>
        private static string _banner = string.Empty;

        /// <summary>
        /// A call during a running trial abandons it as a loss; otherwise a trial starts, or
        /// nothing happens if the scene or network is not ready.
        /// </summary>
        public static void Use(Player p)
        {
            if (Active) { End(p, false, "You abandon the trial. Odin turns away."); return; }
            if (ZNetScene.instance == null || ZNet.instance == null) return;
            Fx.Init();
            Active = true;
            _wave = 0;
            _waves = Mathf.Clamp(Plugin.TrialWaves.Value, 1, 10);
            // Fixed at the start: the flee check and the opening effects measure from here, not
            // from where the player later moves.
            _center = p.transform.position;
            _run = Plugin.Instance.StartCoroutine(Run(p));
        }

        private static IEnumerator Run(Player p)
        {
            // The weather darkens for the trial: a thunderstorm sky.
            if (EnvMan.instance != null)
            {
                // Saved before the thunderstorm is forced so End can restore the earlier sky.
                _oldSky = Weather.Forced;
                EnvMan.instance.SetForceEnvironment("ThunderStorm");
                Weather.TempOverride = true;
            }
            // Names are in order of preference; Music plays the first one available.
            Music("CombatEventL4", "boss_fader", "boss_queen", "CombatEventL3");
            Fx.Valknut(_center + Vector3.up * 25f, 10f, Ember, 4f);
            Fx.Flash(_center + Vector3.up * 20f, Ember, 10f, 120f, 2f);
            Fx.Ring(_center, Plugin.TrialArena.Value, Ember, 2f, 1.5f);
            Fx.SpawnNamed(Fx.ThunderSfx, _center);
            Fx.Shake(_center, 4f);
            p.Message(MessageHud.MessageType.Center, "The Trial of Odin begins.\nProve yourself worthy of Valhalla.");
            _banner = "The spirits gather...";
            // During this pause the HUD shows the "spirits gather" banner.
            yield return new WaitForSeconds(5f);

            _wave = 1;
            while (_wave <= _waves)
            {
                // Checked once per wave; Fail goes through End like every other exit.
                if (!Active || p == null || p.IsDead()) { Fail(p); yield break; }
                bool last = _wave == _waves;
                p.Message(MessageHud.MessageType.Center, last ? "Final wave: Valhalla's Champion!" : "Wave " + _wave + " of " + _waves);
                // Yielding the nested coroutine waits until the whole wave is spawned, including
                // the champion's extra delay.
                yield return Plugin.Instance.StartCoroutine(SpawnWave(p, _wave, last));

                // Battle: until every spirit of the wave is down
                while (Active)
                {
                    // Dropping destroyed or dead spawns lets the count reach zero; if a wave
                    // spawned nothing, the wave counts as cleared at once.
                    _alive.RemoveAll(c => c == null || c.IsDead());
                    if (p == null || p.IsDead()) { Fail(p); yield break; }
                    // The flee limit is three arena radii from _center: with an arena of 40 this
                    // is 120 m, and going past it ends the trial as a loss.
                    if (Vector3.Distance(p.transform.position, _center) > Plugin.TrialArena.Value * 3f)
                    { End(p, false, "You fled the trial. Odin turns away."); yield break; }
                    if (_alive.Count == 0) break;
                    foreach (Character c in _alive)
                        if (c != null && Vector3.Distance(c.transform.position, p.transform.position) > 70f) Hunt(c);
                    yield return new WaitForSeconds(0.5f);
                }
                // End has already run (for example the trial was abandoned through Use), so
                // Victory must not follow.
                if (!Active) yield break;

                if (!last)
                {
                    Fx.Flash(p.transform.position + Vector3.up * 3f, Ember, 6f, 30f, 0.8f);
                    // A 6 s break, refreshed once a second so the HUD shows 6, 5, ... 1; it is
                    // reset to -1 afterwards so the HUD returns to the wave count.
                    float t = 6f;
                    while (t > 0f && Active)
                    {
                        _nextWaveAt = Time.time + t;
                        yield return new WaitForSeconds(1f);
                        t--;
                    }
                    _nextWaveAt = -1f;
                }
                _wave++;
            }
            if (Active) Victory(p);
        }

        /// <summary>
        /// Keeps only tracks that are enabled and have clips, then triggers the first requested
        /// name among them; if none match, the music is left as it is.
        /// </summary>
        private static void Music(params string[] names)
        {
            if (MusicMan.instance == null) return;
            HashSet<string> avail = new HashSet<string>(MusicMan.instance.m_music
                .Where(m => m != null && m.m_enabled && m.m_clips != null && m.m_clips.Length > 0)
                .Select(m => m.m_name));
            string use = names.FirstOrDefault(avail.Contains);
            if (use != null) MusicMan.instance.TriggerMusic(use);
        }

        private static GameObject Prefab(string name, string fallback)
        {
            // Uses the configured prefab, else the fallback; both can be missing, in which case
            // null is returned and Spawn skips it.
            return ZNetScene.instance.GetPrefab(name) ?? ZNetScene.instance.GetPrefab(fallback);
        }

        private static IEnumerator SpawnWave(Player p, int wave, bool last)
        {
            GameObject warrior = Prefab(Plugin.EinherjarPrefab.Value, "Draugr_Elite");
            GameObject wolf = Prefab(Plugin.WolfPrefab.Value, "Wolf");

            // The wave size grows by one each wave: with TrialSpirits 4, wave 3 has 4 + 3 - 1 = 6
            // spawns.
            int count = Mathf.Max(1, Plugin.TrialSpirits.Value) + wave - 1;
            // Levels rise from 1 on the first wave to 3 on the last by integer division: with 5
            // waves, waves 1 to 5 give 1, 1, 2, 2, 3; a single-wave trial gives 1.
            int stars = Mathf.Clamp(1 + ((wave - 1) * 2) / Mathf.Max(1, _waves - 1), 1, 3);
            for (int i = 0; i < count; i++)
            {
                // When a wolf prefab exists, every third spawn (i = 2, 5, 8...) is a wolf.
                bool isWolf = wolf != null && i % 3 == 2;
                Spawn(p, isWolf ? wolf : warrior, stars, false, i, count);
                yield return new WaitForSeconds(0.35f);
            }
            // Only the final wave adds the champion, and only when the warrior prefab was found.
            if (last && warrior != null)
            {
                yield return new WaitForSeconds(1.5f);
                Spawn(p, warrior, 3, true, 0, 1);
            }
            // Clearing the banner switches the HUD to the remaining-spirit count once the first
            // wave is out.
            _banner = string.Empty;
        }

        private static void Spawn(Player p, GameObject prefab, int level, bool champion, int i, int n)
        {
            if (prefab == null || p == null || !Active) return;
            // Spreads n spawns evenly around the player with ±0.3 rad jitter: for n = 4, i = 1
            // lands near π/2. The champion uses i = 0, n = 1.
            float a = (i / (float)Mathf.Max(1, n)) * Mathf.PI * 2f + Random.Range(-0.3f, 0.3f);
            // The champion appears at 10 m; others between 12 m and the larger of 13 m or 80% of
            // the arena radius, measured from the player.
            float r = champion ? 10f : Random.Range(12f, Mathf.Max(13f, Plugin.TrialArena.Value * 0.8f));
            Vector3 at = Combat.Ground(p.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r) + Vector3.up * 0.3f;
            Vector3 toPlayer = p.transform.position - at;
            toPlayer.y = 0f;
            Powers.Strike(null, at, 0f, 0f);
            if (champion)
            {
                Fx.Valknut(at + Vector3.up * 6f, 4f, Ember, 2f);
                Fx.Flash(at + Vector3.up * 3f, Ember, 14f, 50f, 1.2f);
                Fx.Shake(at, 5f);
            }
            // Faces the player; a near-zero flat offset falls back to forward, because
            // LookRotation cannot use a zero vector.
            GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(toPlayer.sqrMagnitude > 0.01f ? toPlayer : Vector3.forward));
            go.AddComponent<TrialSpirit>();
            Character c = go.GetComponent<Character>();
            // Objects without a Character are removed and never tracked.
            if (c == null) { ZNetScene.instance.Destroy(go); return; }
            c.m_faction = Character.Faction.Boss;
            c.SetLevel(Mathf.Clamp(level, 1, 3));
            // Health is the levelled maximum times toughness (at least 0.1), times 6 for the
            // champion: 200 × 1.5 × 6 = 1800.
            float hp = c.GetMaxHealth() * Mathf.Max(0.1f, Plugin.TrialToughness.Value) * (champion ? 6f : 1f);
            c.SetMaxHealth(hp);
            c.SetHealth(hp);
            // Runs after spawn to restore this health if level scaling lowers it.
            Plugin.Instance.StartCoroutine(Toughen(c, hp));
            c.m_name = champion ? "Valhalla's Champion" : prefab.name.ToLower().Contains("wolf") ? "Wolf of Valhalla" : "Spirit of Valhalla";
            if (champion) c.m_boss = true;
            ZNetView nz = go.GetComponent<ZNetView>();
            if (nz != null && nz.IsValid()) nz.GetZDO().Set(Key, true);
            if (champion && nz != null && nz.IsValid()) nz.SetLocalScale(Vector3.one * 1.3f);
            Summons.Valhalla(go);
            Hunt(c);
            // Tracked for the battle loop, the HUD count and the clean-up in End.
            _alive.Add(c);
        }

        // Spawn-time stat changes can be undone by the game's own per-level
        // scaling; re-apply the trial toughness once, after that has settled.
        private static IEnumerator Toughen(Character c, float hp)
        {
            // One frame plus 0.3 s gives the spawn's own setup time to run first.
            yield return null;
            yield return new WaitForSeconds(0.3f);
            if (c == null || c.IsDead()) yield break;
            // Raised back only when more than 1% below the target; otherwise it is left alone.
            if (c.GetMaxHealth() < hp * 0.99f) { c.SetMaxHealth(hp); c.SetHealth(hp); }
        }

        private static void Hunt(Character c)
        {
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai == null) return;
            // Any exception from the AI calls is swallowed, so a spawn that cannot hunt stays in
            // the wave.
            try { ai.SetHuntPlayer(true); ai.Alert(); } catch { }
        }

        private static void Victory(Player p)
        {
            Vector3 at = p.transform.position;
            Fx.Valknut(at + Vector3.up * 8f, 5f, new Color(1f, 0.85f, 0.4f), 3f);
            Fx.Bolt(at + Vector3.up * 120f, at, 2f, Color.white, 0.6f);
            Fx.Flash(at + Vector3.up * 4f, new Color(1f, 0.9f, 0.6f), 16f, 80f, 2f);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            Fx.Shake(at, 4f);
            // The blessing lasts at least 30 s, whatever the configured value.
            OdinCall.BlessedUntil = Time.time + Mathf.Max(30f, Plugin.OdinBlessing.Value);
            p.Heal(p.GetMaxHealth(), true);
            // The reward drops 2 m in front of the player, before End clears the state.
            if (Plugin.TrialRewards.Value) Reward(at + p.transform.forward * 2f);
            End(p, true, "You are worthy.\nOdin is pleased and blesses you.");
        }

        // Coin and treasure, more for a longer trial.
        private static void Reward(Vector3 at)
        {
            // Scales with the wave count: 5 waves give 750 coins, 7 pearls, 3 rubies, a necklace
            // and a thunderstone.
            Give("Coins", 150 * _waves, at);
            Give("AmberPearl", 2 + _waves, at);
            Give("Ruby", 1 + (_waves / 2), at);
            Give("SilverNecklace", 1, at);
            if (_waves >= 5) Give("Thunderstone", 1, at);
        }

        private static void Give(string item, int count, Vector3 at)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            // Unknown items and non-positive counts drop nothing.
            if (prefab == null || count <= 0) return;
            GameObject go = Object.Instantiate(prefab, Combat.Ground(at) + Vector3.up * 1.2f + Random.insideUnitSphere * 0.5f, Quaternion.identity);
            ItemDrop id = go.GetComponent<ItemDrop>();
            // Only one drop is made, so a count above the item's maximum stack size is cut down to
            // that size.
            if (id != null) id.SetStack(Mathf.Min(count, id.m_itemData.m_shared.m_maxStackSize));
            Fx.Bolt(at + Vector3.up * 30f, go.transform.position, 0.1f, Ember, 0.3f);
        }

        private static void Fail(Player p)
        {
            End(p, false, "You have fallen. The trial is over.");
        }

        private static void End(Player p, bool won, string msg)
        {
            // Clearing Active first makes any running loop stop at its next check even before the
            // coroutine is stopped.
            Active = false;
            _nextWaveAt = -1f;
            _banner = string.Empty;
            if (_run != null && Plugin.Instance != null)
            {
                Plugin.Instance.StopCoroutine(_run);
                _run = null;
            }
            // Each spawn still alive gets a flash and a rising bolt and is destroyed; the list is
            // then emptied.
            foreach (Character c in _alive)
                if (c != null && !c.IsDead())
                {
                    Fx.Flash(c.GetCenterPoint(), Ember, 4f, 8f, 0.5f);
                    Fx.Bolt(c.GetCenterPoint(), c.GetCenterPoint() + Vector3.up * 60f, 0.4f, Ember, 0.3f);
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(c.gameObject);
                }
            _alive.Clear();
            // Puts back the sky saved in Run, using an empty string if none was saved.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(_oldSky ?? string.Empty);
            Weather.TempOverride = false;
            if (MusicMan.instance != null) MusicMan.instance.Reset();
            if (p != null) p.Message(MessageHud.MessageType.Center, msg);
        }

        // Belt and braces: a spirit left behind by a crashed coroutine.
        public static void Cleanup()
        {
            // Only while no trial runs; it destroys only the flagged characters this client owns.
            if (Active || ZNetScene.instance == null) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                ZNetView nz = c.GetComponent<ZNetView>();
                if (nz == null || !nz.IsValid() || !nz.IsOwner()) continue;
                if (nz.GetZDO().GetBool(Key, false))
                    ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        public static void Reset()
        {
            // Passes a null player so the forced end shows no message.
            if (Active) End(null, false, string.Empty);
        }

        public static void DrawHud()
        {
            if (!Active) return;
            // The styles are built on the first draw and then reused; only their font sizes change
            // on later calls.
            if (_big == null)
            {
                _big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
                Theme.Apply(_big, Theme.Title);
                _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
                Theme.Apply(_small, Theme.BodyBold);
            }
            // Sizes scale with screen height against 1080: at 1440 the title is round(34 × 1.333)
            // = 45.
            float s = Screen.height / 1080f;
            _big.fontSize = Mathf.RoundToInt(34f * s);
            _small.fontSize = Mathf.RoundToInt(17f * s);
            int left = _alive.Count(c => c != null && !c.IsDead());
            // The banner comes first, then the countdown, then the status. The countdown names
            // _wave + 1 because _wave is not raised until the break ends.
            string line = _banner != string.Empty ? _banner
                : _nextWaveAt > 0f ? "Wave " + (_wave + 1) + " in " + Mathf.CeilToInt(_nextWaveAt - Time.time)
                : "Wave " + Mathf.Min(_wave, _waves) + " of " + _waves + "   ·   " + left + (left == 1 ? " spirit remains" : " spirits remain");
            float w = Screen.width;
            Label(new Rect(0f, 60f * s, w, 44f * s), "Trial of Odin", _big, Theme.Orange);
            Label(new Rect(0f, 102f * s, w, 26f * s), line, _small, Theme.Text);
        }

        /// <summary>
        /// Draws a black copy 2 px down and right as a shadow, then the text in its colour, and
        /// restores GUI.color afterwards.
        /// </summary>
        private static void Label(Rect r, string t, GUIStyle s, Color c)
        {
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), t, s);
            GUI.color = c;
            GUI.Label(r, t, s);
            GUI.color = old;
        }
    }

    // Valhalla: a realm reached over the Bifröst, and left again for Midgard.
    public static partial class Valhalla
    {
        private const string ReturnKey = "allfather_valhalla_return";
        /// <summary>
        /// True while a transfer is under way; it blocks Use and skips Tick's catch and redirect
        /// checks.
        /// </summary>
        private static bool _going;
        /// <summary>
        /// The ZoneSystem instance for which OldSky.Clean last ran, so the clean runs once per
        /// instance.
        /// </summary>
        private static ZoneSystem _cleanedIn;

        public static bool Active
        {
            get
            {
                Player p = Player.m_localPlayer;
                return p != null && Island.InRealm(p.transform.position);
            }
        }

        /// <summary>
        /// A fixed landing spot at x = Island.CX, z = -70, placed 0.6 m above the island's height
        /// there.
        /// </summary>
        private static Vector3 Arrival
        {
            get
            {
                float x = Island.CX;
                float z = -70f;
                return new Vector3(x, Island.Height(x, z, 0f) + 0.6f, z);
            }
        }

        public static void Use(Player p)
        {
            // Ignored during a transfer, a teleport or while attached.
            if (p == null || _going || p.IsTeleporting() || p.IsAttached()) return;
            if (Plugin.Flying) Flight.Stop(p);
            if (Island.InRealm(p.transform.position)) { Leave(p); return; }
            try
            {
                // Stores "x;y;z;yaw". If storing fails the trip still goes ahead, and Leave falls
                // back to the start temple.
                p.m_customData[ReturnKey] = V2S(p.transform.position) + ";" + p.transform.eulerAngles.y.ToString("R");
            }
            catch { }
            Bridge(p.transform.position);
            p.Message(MessageHud.MessageType.Center, "The Bifröst opens");
            // When the teleport is refused, no Arrive runs and _going stays false, though the
            // bridge effect has already played.
            if (!p.TeleportTo(Arrival, Quaternion.identity, true))
            { p.Message(MessageHud.MessageType.Center, "The Bifröst will not open right now"); return; }
            Plugin.Instance.StartCoroutine(Arrive(p, true));
        }

        private static void Leave(Player p)
        {
            Vector3 back; float yaw;
            if (!ReturnPoint(p, out back, out yaw))
            {
                Vector3 start;
                // Without a return point, the start temple icon is used, or the world origin when
                // there is none, then moved to the ground height there.
                back = ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out start) ? start : Vector3.zero;
                float gy;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(back, out gy)) back.y = gy;
                yaw = 0f;
            }
            // Removed so the next trip stores a fresh point.
            try { p.m_customData.Remove(ReturnKey); } catch { }
            Bridge(p.transform.position);
            p.TeleportTo(back + Vector3.up * 0.4f, Quaternion.Euler(0f, yaw, 0f), true);
            p.Message(MessageHud.MessageType.Center, "You return to Midgard");
            Plugin.Instance.StartCoroutine(Arrive(p, false));
        }

        /// <summary>
        /// Waits one frame for the teleport to begin, then pins the air height each frame while it
        /// runs (up to 40 s), and for 20 more frames after.
        /// </summary>
        private static IEnumerator Arrive(Player p, bool toIsland)
        {
            _going = true;
            float t = 0f;
            yield return null;
            while (p != null && p.IsTeleporting() && t < 40f)
            { t += Time.deltaTime; Flight.SetMaxAirPublic(p, p.transform.position.y); yield return null; }
            // Cleared before the 20 extra frames, so Tick resumes its checks while the pinning
            // goes on.
            _going = false;
            if (p == null) yield break;
            for (int i = 0; i < 20; i++) { Flight.SetMaxAirPublic(p, p.transform.position.y); yield return null; }
            Bridge(p.transform.position);
            if (toIsland)
            {
                // If the biome banner throws, a plain centre message is shown instead.
                try { if (MessageHud.instance != null) MessageHud.instance.ShowBiomeFoundMsg("Valhalla", true); }
                catch { p.Message(MessageHud.MessageType.Center, "Welcome to Valhalla"); }
                p.Message(MessageHud.MessageType.TopLeft, "Welcome to Valhalla. Use the power again to return to Midgard.");
            }
        }

        /// <summary>
        /// "R" round-trips each float; the semicolon keeps fields apart from a comma decimal
        /// separator.
        /// </summary>
        private static string V2S(Vector3 v) { return v.x.ToString("R") + ";" + v.y.ToString("R") + ";" + v.z.ToString("R"); }

        // Reads back the "x;y;z;yaw" that Use stored. False when nothing is stored or it cannot
        // be read, and Leave then goes to the start temple.
        private static bool ReturnPoint(Player p, out Vector3 back, out float yaw)
        {
            back = Vector3.zero; yaw = 0f;
            string s;
            if (p == null || p.m_customData == null || !p.m_customData.TryGetValue(ReturnKey, out s) || s == null) return false;
            string[] v = s.Split(';');
            float x, y, z;
            // Exactly four fields that all parse are needed; anything else counts as no return
            // point.
            if (v.Length != 4 || !float.TryParse(v[0], out x) || !float.TryParse(v[1], out y)
                || !float.TryParse(v[2], out z) || !float.TryParse(v[3], out yaw)) return false;
            back = new Vector3(x, y, z);
            return true;
        }

        public static void Tick(Player p)
        {
            if (p == null) return;
            // These two calls are not wrapped, unlike the four that follow, so an exception from
            // them leaves Tick.
            Island.TickLook(p);
            Island.TickHerds(p);
            // Each subsystem is wrapped so that one failure is logged and the rest still run.
            try { Castle.Tick(p); } catch (System.Exception x) { Plugin.Log.LogWarning("Valhalla hall: " + x.Message); }
            try { Feast.Tick(p); } catch (System.Exception x) { Plugin.Log.LogWarning("Valhalla feast: " + x.Message); }
            try { ValhallaExtras.Tick(p); } catch (System.Exception x) { Plugin.Log.LogWarning("Valhalla extras: " + x.Message); }
            try { OdinVoice.Tick(p); } catch (System.Exception x) { Plugin.Log.LogWarning("Odin's voice: " + x.Message); }
            Vector3 pos = p.transform.position;
            // Runs at most once per world, since Reset does not clear _cleanedIn.
            if (_cleanedIn != ZoneSystem.instance && Island.Contains(pos) && !p.IsTeleporting())
            {
                _cleanedIn = ZoneSystem.instance;
                OldSky.Clean();
            }
            // During a transfer, the catch and redirect checks below are skipped.
            if (_going || p.IsTeleporting()) return;
            if (Island.Contains(pos)) try { Island.Ring(p, Arrival); } catch (System.Exception x) { Plugin.Log.LogWarning("Valhalla: " + x.Message); }
            // Falling below height 5 inside the realm sets _going and returns the player to
            // Arrival.
            if (Island.InRealm(pos) && pos.y < 5f && !(Island.InWater(pos) && pos.y > 10f))
            {
                _going = true;
                p.Message(MessageHud.MessageType.Center, "Valhalla catches you");
                p.TeleportTo(Arrival, Quaternion.identity, true);
                Plugin.Instance.StartCoroutine(Arrive(p, false));
                return;
            }
            // Standing in the older realm areas sends the player to Arrival with the welcome
            // message.
            if (Realm.Contains(pos) || OldHall.Contains(pos) || Island.OnOldPlace(pos))
            {
                _going = true;
                p.TeleportTo(Arrival, Quaternion.identity, true);
                Plugin.Instance.StartCoroutine(Arrive(p, true));
            }
        }

        // A newcomer who is not in the realm, or no player at all, is no part of the saga that
        // brought someone in: the transfer under way is dropped, and the island's mist and water
        // and the feast's people go.
        public static void CheckStranded(Player p)
        {
            if (p != null && Island.InRealm(p.transform.position)) return;
            _going = false;
            Island.TickLook(null);
            Feast.Clear();
        }
        /// <summary>
        /// Clears only the transfer flag; _cleanedIn is kept.
        /// </summary>
        public static void Reset() { _going = false; }

        private static void Bridge(Vector3 at)
        {
            // Six rainbow colours drawn as vertical 160 m bolts, 60° apart and 0.6 m out from the
            // point.
            Color[] rays = {
                new Color(1f, 0.25f, 0.2f), new Color(1f, 0.6f, 0.15f), new Color(1f, 0.95f, 0.3f),
                new Color(0.3f, 1f, 0.4f), new Color(0.3f, 0.6f, 1f), new Color(0.65f, 0.35f, 1f)
            };
            for (int i = 0; i < rays.Length; i++)
            {
                Vector3 off = Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * 0.6f;
                Fx.Bolt(at + off, at + off + Vector3.up * 160f, 0.7f, rays[i], 0.9f);
            }
            Fx.Flash(at + Vector3.up, Color.white, 10f, 25f, 0.6f);
            // A one-off burst of 250 particles, removed after 2.5 s.
            ParticleSystem burst = Ascension.Particles(at + Vector3.up, null, 0f, 1.2f, 3f, 1f, 1.5f, 0.3f, new Color(1f, 0.85f, 0.4f), Color.white, -1.5f);
            burst.Emit(250);
            Object.Destroy(burst.gameObject, 2.5f);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
        }
    }
}
