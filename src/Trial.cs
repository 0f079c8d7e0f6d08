/*
 * Runs a wave-based arena challenge centred where the player used it. Use starts the Run
 * coroutine, which forces storm weather and combat music, spawns each wave through SpawnWave and
 * Spawn, and then polls every half second until every character in _alive is dead or gone. It
 * pauses between waves and ends in Victory. All state is static and shared, so one trial exists at
 * a time, and End is the routine that clears Active, stops Run, removes survivors and restores sky
 * and music. DrawHud reads the same fields each GUI frame, and spawned characters carry a ZDO flag
 * under Key so Cleanup can find leftovers later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Allfather
{
    public static class Trial
    {
        /// <summary>
        /// ZDO bool key set on every spawned trial character; Cleanup looks it up to find
        /// characters left over after a trial is no longer running.
        /// </summary>
        public const string Key = "allfather_trial";

        /// <summary>
        /// Checked by every loop in Run and by Spawn, so clearing it in End halts spawning and
        /// polling at their next check.
        /// </summary>
        public static bool Active;
        private static int _wave;
        private static int _waves;
        private static Vector3 _center;
        /// <summary>
        /// -1 means no countdown is running; a positive value is the Time.time at which the break
        /// ends, which DrawHud turns into seconds left.
        /// </summary>
        private static float _nextWaveAt = -1f;
        /// <summary>
        /// Characters spawned for the current wave; pruned of dead or destroyed entries during
        /// polling, and an empty list means the wave is cleared.
        /// </summary>
        private static readonly List<Character> _alive = new List<Character>();
        private static Coroutine _run;
        /// <summary>
        /// Forced environment captured before the storm is forced, so End can put it back.
        /// </summary>
        private static string _oldSky = string.Empty;
        private static GUIStyle _big, _small;
        /// <summary>
        /// When non-empty, DrawHud shows this text instead of the wave status line.
        /// </summary>
        private static string _banner = string.Empty;

        public static readonly Color Ember = new Color(1f, 0.55f, 0.18f, 1f);

        public static void Use(Player p)
        {
            // A second use while a trial runs ends it as a loss rather than starting another.
            if (Active) { End(p, false, "You abandon the trial. Odin turns away."); return; }
            if (ZNetScene.instance == null || ZNet.instance == null) return;
            Fx.Init();
            // Clamped to 1..10, so a configured 0 still gives one wave and 50 gives ten.
            Active = true; _wave = 0; _waves = Mathf.Clamp(Plugin.TrialWaves.Value, 1, 10);
            // Fixed at the use position; the flee distance and the opening effects are measured
            // from here.
            _center = p.transform.position;
            // Handle kept so End can stop this coroutine from outside it.
            _run = Plugin.Instance.StartCoroutine(Run(p));
        }

        private static IEnumerator Run(Player p)
        {
            // The current forced weather is saved before the override so End can restore it;
            // Weather.TempOverride stays raised until End lowers it.
            if (EnvMan.instance != null) { _oldSky = Weather.Forced; EnvMan.instance.SetForceEnvironment("ThunderStorm"); Weather.TempOverride = true; }
            // Music plays the first of these names that is enabled and has clips, so later names
            // are fallbacks.
            Music("CombatEventL4", "boss_fader", "boss_queen", "CombatEventL3");
            Fx.Valknut(_center + Vector3.up * 25f, 10f, Ember, 4f);
            Fx.Flash(_center + Vector3.up * 20f, Ember, 10f, 120f, 2f);
            Fx.Ring(_center, Plugin.TrialArena.Value, Ember, 2f, 1.5f);
            Fx.SpawnNamed(Fx.ThunderSfx, _center);
            Fx.Shake(_center, 4f);

            p.Message(MessageHud.MessageType.Center, "The Trial of Odin begins.\nProve yourself worthy of Valhalla.");
            _banner = "The spirits gather...";
            // Five-second lead-in, during which the HUD shows the banner text.
            yield return new WaitForSeconds(5f);

            _wave = 1;
            while (_wave <= _waves)
            {
                // Checked before each wave starts; a dead or missing player, or a trial already
                // ended, exits through Fail.
                if (!Active || p == null || p.IsDead()) { Fail(p); yield break; }
                bool last = _wave == _waves;
                p.Message(MessageHud.MessageType.Center, last ? "Final wave: Valhalla's Champion!" : $"Wave {_wave} of {_waves}");

                // Waiting on the nested coroutine means polling starts only after the whole wave,
                // including the champion's delay, has spawned.
                yield return Plugin.Instance.StartCoroutine(SpawnWave(p, _wave, last));

                while (Active)
                {
                    // Unity's null check also catches destroyed objects, so spirits removed by
                    // other code drop out of the count.
                    _alive.RemoveAll(c => c == null || c.IsDead());
                    if (p == null || p.IsDead()) { Fail(p); yield break; }
                    // The flee limit is three times the arena radius from the centre, for example
                    // 90 m with an arena of 30.
                    if (Vector3.Distance(p.transform.position, _center) > Plugin.TrialArena.Value * 3f) { End(p, false, "You fled the trial. Odin turns away."); yield break; }
                    if (_alive.Count == 0) break;

                    // keep them hunting / closing in
                    foreach (var a in _alive)
                    {
                        if (a == null) continue;
                        // Spirits more than 70 m from the player are re-alerted so stragglers keep
                        // closing in.
                        if (Vector3.Distance(a.transform.position, p.transform.position) > 70f) Hunt(a);
                    }
                    yield return new WaitForSeconds(0.5f);
                }
                // Reached when End ran while polling (for example through Use), so no break or
                // victory follows.
                if (!Active) yield break;

                if (!last)
                {
                    // short, predictable in-between break with a quiet flare so they can catch their breath
                    Fx.Flash(p.transform.position + Vector3.up * 3f, Ember, 6f, 30f, 0.8f);
                    float need = 6f;
                    // Counts down six one-second steps, refreshing _nextWaveAt each step so the
                    // HUD shows 6 down to 1; ending mid-break stops the loop early.
                    while (need > 0f && Active) { _nextWaveAt = Time.time + need; yield return new WaitForSeconds(1f); need -= 1f; }
                    _nextWaveAt = -1f;
                }
                _wave++;
            }

            // Victory is granted only if nothing ended the trial during the last wave.
            if (Active) Victory(p);
        }

        /* -------------------- music -------------------- */

        private static void Music(params string[] names)
        {
            if (MusicMan.instance == null) return;
            // Names of music entries that are enabled and have at least one clip.
            var ok = new HashSet<string>(MusicMan.instance.m_music.Where(m => m != null && m.m_enabled && m.m_clips != null && m.m_clips.Length > 0).Select(m => m.m_name));
            // The first requested name in that set wins; if none is available, no music is
            // triggered.
            string pick = names.FirstOrDefault(ok.Contains);
            if (pick != null) MusicMan.instance.TriggerMusic(pick);
        }

        /* -------------------- waves -------------------- */

        private static GameObject Prefab(string name, string fallback)
        {
            // Falls back to the built-in prefab when the configured name is unknown; if both are
            // missing the result is null and Spawn skips it.
            return ZNetScene.instance.GetPrefab(name) ?? ZNetScene.instance.GetPrefab(fallback);
        }

        private static IEnumerator SpawnWave(Player p, int wave, bool last)
        {
            GameObject warrior = Prefab(Plugin.EinherjarPrefab.Value, "Draugr_Elite");
            GameObject wolf = Prefab(Plugin.WolfPrefab.Value, "Wolf");
            // Wave size grows by one each wave: a base of 5 gives 5, 6, 7… and a base of 0 or less
            // is treated as 1.
            int count = Mathf.Max(1, Plugin.TrialSpirits.Value) + (wave - 1);
            // Integer division: with 5 waves, waves 1 to 5 get 1, 1, 2, 2 and 3 stars; with a
            // single wave the divisor is 1 and the result is 1.
            int stars = Mathf.Clamp(1 + ((wave - 1) * 2) / Mathf.Max(1, _waves - 1), 1, 3); // 1-star early climbing to 3-star late

            for (int i = 0; i < count; i++)
            {
                // Every third slot (i = 2, 5, 8…) is a wolf when a wolf prefab exists; otherwise
                // all slots are warriors.
                bool isWolf = wolf != null && i % 3 == 2;
                Spawn(p, isWolf ? wolf : warrior, stars, false, i, count);
                yield return new WaitForSeconds(0.35f);
            }

            // The final wave has Valhalla's own champion leading it.
            if (last && warrior != null)
            {
                yield return new WaitForSeconds(1.5f);
                Spawn(p, warrior, 3, true, 0, 1);
            }
            // The banner is cleared only here, so "The spirits gather..." stays up through the
            // first wave's spawning.
            _banner = string.Empty;
        }

        private static void Spawn(Player p, GameObject prefab, int level, bool champion, int i, int n)
        {
            // Stops spawning the rest of a wave once the trial has ended.
            if (prefab == null || p == null || !Active) return;
            // Slots are spread evenly around a circle with ±0.3 rad of jitter; slot 2 of 6 sits
            // near 2.09 rad.
            float a = i / (float)Mathf.Max(1, n) * Mathf.PI * 2f + UnityEngine.Random.Range(-0.3f, 0.3f);
            // Regular spirits land 12 m out up to 80% of the arena radius, at least 13 m; an arena
            // of 30 gives 12 to 24 m, while the champion lands at 10 m.
            float dist = champion ? 10f : UnityEngine.Random.Range(12f, Mathf.Max(13f, Plugin.TrialArena.Value * 0.8f));
            Vector3 spot = Combat.Ground(p.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist) + Vector3.up * 0.3f;
            // A horizontal facing toward the player; when it is nearly zero, Instantiate falls
            // back to Vector3.forward.
            Vector3 face = p.transform.position - spot; face.y = 0;

            Powers.Strike(null, spot, 0f, 0f); // lightning on the ground where they appear
            if (champion) { Fx.Valknut(spot + Vector3.up * 6f, 4f, Ember, 2f); Fx.Flash(spot + Vector3.up * 3f, Ember, 14f, 50f, 1.2f); Fx.Shake(spot, 5f); }

            GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.forward));
            go.AddComponent<TrialSpirit>();

            Character c = go.GetComponent<Character>();
            // Prefabs without a Character are destroyed and never tracked.
            if (c == null) { ZNetScene.instance.Destroy(go); return; }
            c.m_faction = Character.Faction.Boss;
            // The level is set before max health is read, so the toughness multiplier builds on
            // the levelled value.
            c.SetLevel(Mathf.Clamp(level, 1, 3));
            // Toughness has a floor of 0.1 and the champion gets six times more: base 100 at
            // toughness 2 gives 200, or 1200 for the champion.
            float hp = c.GetMaxHealth() * Mathf.Max(0.1f, Plugin.TrialToughness.Value) * (champion ? 6f : 1f);
            c.SetMaxHealth(hp); c.SetHealth(hp);
            // Reapplies the same health shortly afterwards.
            Plugin.Instance.StartCoroutine(Toughen(c, hp));
            c.m_name = champion ? "Valhalla's Champion" : prefab.name.ToLower().Contains("wolf") ? "Wolf of Valhalla" : "Spirit of Valhalla";
            if (champion) c.m_boss = true;

            var z = go.GetComponent<ZNetView>();
            // Marks the character for Cleanup.
            if (z != null && z.IsValid()) z.GetZDO().Set(Key, true);
            if (champion && z != null && z.IsValid()) z.SetLocalScale(Vector3.one * 1.3f);

            Summons.Valhalla(go);
            Hunt(c);
            _alive.Add(c);
        }

        private static IEnumerator Toughen(Character c, float hp)
        {
            // Waits one frame plus 0.3 s, then restores the target health if max health has
            // dropped below 99% of it.
            yield return null; yield return new WaitForSeconds(0.3f);
            if (c == null || c.IsDead()) yield break;
            if (c.GetMaxHealth() < hp * 0.99f) { c.SetMaxHealth(hp); c.SetHealth(hp); }
        }

        private static void Hunt(Character c)
        {
            var ai = c.GetComponent<BaseAI>();
            if (ai == null) return;
            // Exceptions from the AI calls are swallowed so one failing character does not abort
            // the wave.
            try { ai.SetHuntPlayer(true); ai.Alert(); } catch { }
        }

        /* -------------------- end states -------------------- */

        private static void Victory(Player p)
        {
            Vector3 at = p.transform.position;
            Fx.Valknut(at + Vector3.up * 8f, 5f, new Color(1f, 0.85f, 0.4f), 3f);
            Fx.Bolt(at + Vector3.up * 120f, at, 2f, Color.white, 0.6f);
            Fx.Flash(at + Vector3.up * 4f, new Color(1f, 0.9f, 0.6f), 16f, 80f, 2f);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            Fx.Shake(at, 4f);

            // The blessing lasts at least 30 seconds, whatever the configured value.
            OdinCall.BlessedUntil = Time.time + Mathf.Max(30f, Plugin.OdinBlessing.Value);
            p.Heal(p.GetMaxHealth(), true);

            // Loot lands 2 m in front of the player.
            if (Plugin.TrialRewards.Value) Reward(at + p.transform.forward * 2f);
            End(p, true, "You are worthy.\nOdin is pleased and blesses you.");
        }

        private static void Reward(Vector3 at)
        {
            // Rewards scale with the wave count: 5 waves give 750 coins, 7 pearls, 3 rubies and a
            // thunderstone.
            Give("Coins", 150 * _waves, at);
            Give("AmberPearl", 2 + _waves, at);
            Give("Ruby", 1 + _waves / 2, at);
            Give("SilverNecklace", 1, at);
            if (_waves >= 5) Give("Thunderstone", 1, at);
        }

        private static void Give(string item, int count, Vector3 at)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            // Nothing drops when ObjectDB is missing, the item is unknown, or the count is zero or
            // less.
            if (prefab == null || count <= 0) return;
            var go = UnityEngine.Object.Instantiate(prefab, Combat.Ground(at) + Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            // The stack is capped at the item's maximum stack size; any excess is not dropped.
            if (drop != null) drop.SetStack(Mathf.Min(count, drop.m_itemData.m_shared.m_maxStackSize));
            Fx.Bolt(at + Vector3.up * 30f, go.transform.position, 0.1f, Ember, 0.3f);
        }

        private static void Fail(Player p)
        {
            End(p, false, "You have fallen. The trial is over.");
        }

        private static void End(Player p, bool won, string msg)
        {
            // Cleared first so loops in Run and Spawn exit at their next check.
            Active = false;
            _nextWaveAt = -1f; _banner = string.Empty;
            // Stops Run when End is called from outside it; when Run itself calls End, it breaks
            // straight after.
            if (_run != null && Plugin.Instance != null) { Plugin.Instance.StopCoroutine(_run); _run = null; }
            foreach (var a in _alive)
                if (a != null && !a.IsDead())
                {
                    Fx.Flash(a.GetCenterPoint(), Ember, 4f, 8f, 0.5f);
                    Fx.Bolt(a.GetCenterPoint(), a.GetCenterPoint() + Vector3.up * 60f, 0.4f, Ember, 0.3f);
                    // Survivors are destroyed with a flash and an upward bolt.
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(a.gameObject);
                }
            _alive.Clear();
            // A null saved sky is replaced with the empty string.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(_oldSky ?? string.Empty);
            Weather.TempOverride = false;
            if (MusicMan.instance != null) MusicMan.instance.Reset();
            // No message is sent when there is no player, as with Reset.
            if (p != null) p.Message(MessageHud.MessageType.Center, msg);
        }

        /// <summary>Removes any spirit the trial spawned that this client owns, while no trial is running.</summary>
        public static void Cleanup()
        {
            // Runs only while no trial is active and the scene exists.
            if (Active || ZNetScene.instance == null) return;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null) continue;
                var z = c.GetComponent<ZNetView>();
                // Only network objects this client owns are destroyed.
                if (z == null || !z.IsValid() || !z.IsOwner()) continue;
                if (z.GetZDO().GetBool(Key)) ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Ends a running trial silently, with no player to message.
        /// </summary>
        public static void Reset() { if (Active) End(null, false, string.Empty); }

        /* -------------------- hud -------------------- */

        public static void DrawHud()
        {
            if (!Active) return;
            // Styles are built lazily on the first draw, since GUI.skin is only usable inside
            // OnGUI.
            if (_big == null)
            {
                _big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
                Theme.Apply(_big, Theme.Title);
                _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
                Theme.Apply(_small, Theme.BodyBold);
            }
            // Scales from a 1080-pixel reference: a 1440-high screen gives 1.33, so the title is
            // 45 px.
            float s = Screen.height / 1080f;
            _big.fontSize = Mathf.RoundToInt(34f * s); _small.fontSize = Mathf.RoundToInt(17f * s);

            int alive = _alive.Count(c => c != null && !c.IsDead());
            // The banner takes priority, then the break countdown, then wave status; Min keeps the
            // wave number at or below the total.
            string line = _banner != string.Empty ? _banner
                : (_nextWaveAt > 0f ? $"Wave {_wave + 1} in {Mathf.CeilToInt(_nextWaveAt - Time.time)}" : $"Wave {Mathf.Min(_wave, _waves)} of {_waves}   ·   {alive}{(alive == 1 ? " spirit remains" : " spirits remain")}");
            float y = 60f * s, w = Screen.width;
            Label(new Rect(0f, y, w, 44f * s), "Trial of Odin", _big, Theme.Orange);
            Label(new Rect(0f, y + 42f * s, w, 26f * s), line, _small, Theme.Text);
        }

        private static void Label(Rect r, string t, GUIStyle s, Color c)
        {
            var prev = GUI.color;
            // A dark copy offset by 2 px acts as a drop shadow, then the coloured text goes on top
            // and GUI.color is restored.
            GUI.color = new Color(0f, 0f, 0f, 0.85f); GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), t, s);
            GUI.color = c; GUI.Label(r, t, s);
            GUI.color = prev;
        }
    }
}
