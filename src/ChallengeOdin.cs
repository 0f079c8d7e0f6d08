/*
 * Runs a scripted confrontation in which Odin rises from the ground before the player, strikes
 * them and takes their power for a timed window. Begin starts the Run coroutine on the plugin's
 * MonoBehaviour. Run forces a storm and animates Odin up. It then knocks the player back, turns
 * the mantle off and sets Until, hands Odin to SinkRun, and calls Done to release the weather.
 * Until is shared state read by Humbled, Tick, BlockToggle and DrawHud, and Tick ends the window.
 * _running keeps a second sequence from overlapping the first.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    public static class ChallengeOdin
    {
        /// <summary>
        /// Game time (Time.time) at which the humbling ends; -1 means no window is pending. Tick
        /// puts it back to -1 once that time has passed.
        /// </summary>
        public static float Until = -1f;
        /// <summary>
        /// True from the start of Run until Done, so Begin ignores calls while a sequence is
        /// playing.
        /// </summary>
        private static bool _running;

        /// <summary>
        /// One line is picked at random after Odin finishes rising; integer Random.Range excludes
        /// the upper bound, so every index can be chosen.
        /// </summary>
        private static readonly string[] Retorts = new string[]
        {
            "You? Challenge ME? I have a raven older than your bloodline.",
            "I gave an eye for wisdom. You, it seems, gave both.",
            "Bold. Very bold. Also very, very mortal.",
            "I hung nine nights on a tree for this power. You pressed a button.",
            "Kneel, little god, and think about what you have done.",
            "You borrowed my power. Did you think I would not notice?"
        };

        private static readonly string[] Farewells = new string[]
        {
            "I'll be taking that back. Try to survive the next while.",
            "Come back when you've grown a beard worth fearing.",
            "Huginn will be telling this story for centuries.",
            "Do not worry. I am merciful. Mostly.",
            "Valhalla has a seat for you. Not yet. Probably."
        };

        /// <summary>
        /// Requires Until &gt; 0 so the -1 sentinel never counts as an active window.
        /// </summary>
        public static bool Humbled { get { return Until > 0f && Time.time < Until; } }

        public static void Begin(Player p)
        {
            // Ignored while a sequence runs or while already humbled, so challenging again cannot
            // extend Until.
            if (_running || Humbled || p == null) return;
            Plugin.Instance.StartCoroutine(Run(p));
        }

        private static IEnumerator Run(Player p)
        {
            _running = true;
            Fx.Init();
            Weather.TempOverride = true;
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("ThunderStorm");
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You challenge the Allfather...", 0, null, false, true);
            Fx.SpawnNamed(Fx.ThunderSfx, p.transform.position);
            yield return new WaitForSeconds(1.2f);
            // Each wait is followed by a null check. On early exit Done must still run, or
            // _running would stay true and block every later Begin.
            if (p == null) { Done(); yield break; }

            // Flattening the facing keeps Odin upright and the spawn point level even when the
            // player looks up or down.
            Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 at = Combat.Ground(p.transform.position + fwd * 14f);
            // An OdinScale of 2 is raised to the floor of 3, giving 3 * 2.2 = 6.6. The model then
            // starts 6 * 6.6 = 39.6 units below the ground point.
            float scale = Mathf.Max(3f, Plugin.OdinScale.Value) * 2.2f;
            GameObject odin = null;
            var look = OdinCall.OdinLook();
            if (look != null)
            {
                // Faces back toward the player, since fwd points from the player to the spawn
                // point.
                odin = UnityEngine.Object.Instantiate(look, at - Vector3.up * (6f * scale), Quaternion.LookRotation(-fwd));
                odin.transform.localScale = Vector3.one * scale;
                odin.SetActive(true);
            }
            Fx.Bolt(at + Vector3.up * 150f, at, 3f, Color.white, 0.7f);
            Fx.Flash(at + Vector3.up * 10f, new Color(0.75f, 0.85f, 1f), 12f, 80f, 1.5f);
            Fx.SpawnNamed(Fx.OdinFx, at + Vector3.up * 3f);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            Fx.Shake(at, 8f);

            float t = 0f;
            // Rises over 1.8 s with eased motion: at t = 0.9, SmoothStep gives 0.5, so Odin is
            // halfway up. The loop is skipped when no model was created.
            while (t < 1.8f && odin != null)
            {
                t += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, t / 1.8f);
                odin.transform.position = at - Vector3.up * (6f * scale) * (1f - k);
                yield return null;
            }
            if (p == null) { Sink(odin, at, scale); Done(); yield break; }

            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Retorts[UnityEngine.Random.Range(0, Retorts.Length)], 0, null, false, true);
            yield return new WaitForSeconds(2.5f);
            if (p == null) { Sink(odin, at, scale); Done(); yield break; }

            Vector3 me = p.GetCenterPoint();
            Fx.Bolt(at + Vector3.up * (5f * scale), me, 1.2f, Color.white, 0.4f);
            Fx.Bolt(at + Vector3.up * (5f * scale), me, 0.7f, Fx.BoltColor, 0.5f);
            Fx.Flash(me, Color.white, 12f, 30f, 0.6f);
            Fx.SpawnNamed(Fx.ThunderSfx, me);
            Fx.Shake(me, 6f);

            if (Plugin.Flying) Flight.Stop(p);
            Plugin.SetMantle(p, false);
            // The window lasts at least 5 seconds whatever ChallengeTime holds.
            Until = Time.time + Mathf.Max(5f, Plugin.ChallengeTime.Value);
            // The body is read by reflection from Character's m_body field. When it resolves, the
            // player is thrown 16 units/s away from Odin and 9 upward.
            var body = AccessTools.Field(typeof(Character), "m_body").GetValue(p) as Rigidbody;
            if (body != null) body.linearVelocity = -fwd * 16f + Vector3.up * 9f;

            yield return new WaitForSeconds(1.5f);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Farewells[UnityEngine.Random.Range(0, Farewells.Length)], 0, null, false, true);
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, "Odin has taken back his power for " + Mathf.RoundToInt(Plugin.ChallengeTime.Value) + " seconds.");
            yield return new WaitForSeconds(2.5f);
            // Sink starts its own coroutine, so Done below releases the weather without waiting
            // for Odin's descent.
            Sink(odin, at, scale);
            Done();
        }

        private static void Sink(GameObject odin, Vector3 at, float scale)
        {
            if (odin != null) Plugin.Instance.StartCoroutine(SinkRun(odin, at, scale));
        }

        /// <summary>
        /// Mirror of the rise: over 1.6 s the offset eases from 0 to 6 * scale below the ground
        /// point, then the model is destroyed.
        /// </summary>
        private static IEnumerator SinkRun(GameObject odin, Vector3 at, float scale)
        {
            Fx.SpawnNamed(Fx.OdinFx, at + Vector3.up * 3f);
            float t = 0f;
            while (t < 1.6f && odin != null)
            {
                t += Time.deltaTime;
                odin.transform.position = at - Vector3.up * (6f * scale) * Mathf.SmoothStep(0f, 1f, t / 1.6f);
                yield return null;
            }
            if (odin != null) UnityEngine.Object.Destroy(odin);
        }

        private static void Done()
        {
            _running = false;
            Weather.TempOverride = false;
            // Hands the forced environment back to Weather.Forced, passing an empty string when it
            // is null.
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(Weather.Forced ?? string.Empty);
        }

        /// <summary>
        /// The timer is cleared before the null and death checks, so a player who is absent or dead
        /// at that moment does not get the mantle back here. The mantle is switched on only if it
        /// is currently off.
        /// </summary>
        public static void Tick(Player p)
        {
            if (Until < 0f) return;
            if (Time.time < Until) return;
            Until = -1f;
            if (p == null || p.IsDead()) return;
            if (!Plugin.Mantle) Plugin.SetMantle(p, true);
            p.Message(MessageHud.MessageType.Center, "Odin returns your power. You can still hear him laughing.");
        }

        public static bool BlockToggle(Player p)
        {
            // Returns true to tell the caller to block the toggle. The remaining time is rounded
            // up, so 12.3 s left shows as 13 s.
            if (!Humbled) return false;
            p.Message(MessageHud.MessageType.Center, "Odin still holds your power: " + Mathf.CeilToInt(Until - Time.time) + " s");
            return true;
        }

        /// <summary>
        /// Clears the timer and the running flag without touching the weather or any spawned Odin.
        /// </summary>
        public static void Reset() { Until = -1f; _running = false; }

        private static GUIStyle _s;
        public static void DrawHud()
        {
            if (!Humbled) return;
            // Built once on first draw, since GUI.skin is only usable inside OnGUI.
            if (_s == null)
            {
                _s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
                Theme.Apply(_s, Theme.BodyBold);
            }
            // Scales against a 1080-pixel-high screen: at 1440 the factor is 1.33 and the font
            // becomes 24.
            float a = (float)Screen.height / 1080f;
            _s.fontSize = Mathf.RoundToInt(18f * a);
            int left = Mathf.CeilToInt(Until - Time.time);
            // Minutes and zero-padded seconds: 125 s left reads 2:05.
            string text = "Humbled by Odin  ·  " + (left / 60) + ":" + (left % 60).ToString("00");
            Rect r = new Rect(0f, 24f * a, Screen.width, 28f * a);
            Color prev = GUI.color;
            // A black copy offset by 2 pixels is drawn first as a shadow, then the orange text.
            // GUI.color is restored afterwards so later GUI drawing is unaffected.
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, _s);
            GUI.color = Theme.Orange;
            GUI.Label(r, text, _s);
            GUI.color = prev;
        }
    }
}
