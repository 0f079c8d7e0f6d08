/*
 * Runs the scripted punishment when the player challenges Odin, then tracks how long the Allfather
 * power stays withheld. Begin starts the Run coroutine, which forces a thunderstorm and raises a
 * scaled copy of Odin's model out of the ground in front of the player. Run then scolds the
 * player, strikes them, strips the mantle, sets the deadline in Until and pushes them back.
 * Finally it sinks the model and restores the weather through Done. Until and _running are the
 * shared state: Tick, BlockToggle and DrawHud read the deadline, and Reset clears both fields.
 */
namespace Allfather;

using System.Collections;
using HarmonyLib; using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using Splatform;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

/// <summary>Odin appears when challenged, scolds the player, and takes the Allfather power for a while.</summary>
public static class ChallengeOdin
{
    /// <summary>
    /// Absolute Time.time at which the humbling ends; -1 means no deadline is pending, and Tick
    /// sets it back to -1 once the deadline has passed.
    /// </summary>
    public static float Until = -1f;
    /// <summary>
    /// True only while a positive deadline lies in the future; between expiry and the next Tick,
    /// Until is still positive but this is already false.
    /// </summary>
    public static bool Humbled => Until > 0f && Time.time < Until;

    private static readonly string[] Retorts =
    {
        "You? Challenge ME? I have a raven older than your bloodline.",
        "I gave an eye for wisdom. You, it seems, gave both.",
        "Bold. Very bold. Also very, very mortal.",
        "I hung nine nights on a tree for this power. You pressed a button.",
        "Kneel, little god, and think about what you have done.",
        "You borrowed my power. Did you think I would not notice?",
    };

    private static readonly string[] Farewells =
    {
        "I'll be taking that back. Try to survive the next while.",
        "Come back when you've grown a beard worth fearing.",
        "Huginn will be telling this story for centuries.",
        "Do not worry. I am merciful. Mostly.",
        "Valhalla has a seat for you. Not yet. Probably.",
    };

    /// <summary>
    /// Stops a second Run from overlapping the first; it is cleared only by Done or Reset.
    /// </summary>
    private static bool _running;

    public static void Begin(Player p)
    {
        // A new challenge is refused while a sequence is playing or while the power is still
        // withheld.
        if (_running || Humbled || p == null) return;
        Plugin.Instance.StartCoroutine(Run(p));
    }

    private static IEnumerator Run(Player p)
    {
        _running = true;
        Fx.Init();
        // The weather override stays on for the whole sequence; Done clears it on every exit path
        // of Run.
        Weather.TempOverride = true;
        if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("ThunderStorm");

        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You challenge the Allfather...", 0, null);
        Fx.SpawnNamed(Fx.ThunderSfx, p.transform.position);
        yield return new WaitForSeconds(1.2f);
        // Each wait is followed by a null check because the player object can be destroyed during
        // the yield, and every early exit still calls Done to release _running and the weather.
        if (p == null) { Done(); yield break; }

        Vector3 toP = p.transform.position;
        Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        // The spawn point is 14 m ahead of the player along a flattened forward vector, so looking
        // up or down does not tilt it; Combat.Ground then adjusts the point.
        Vector3 at = Combat.Ground(toP + fwd * 14f);
        // The scale has a floor: an OdinScale of 2 gives max(3, 2) * 2.2 = 6.6, and an OdinScale
        // of 5 gives 11.
        float scale = Mathf.Max(3f, Plugin.OdinScale.Value) * 2.2f;

        GameObject odin = null;
        GameObject look = OdinCall.OdinLook();
        if (look != null)
        {
            // The copy starts 6 * scale below the spot, which is 39.6 m at scale 6.6, and faces
            // back toward the player.
            odin = UnityEngine.Object.Instantiate(look, at - Vector3.up * 6f * scale, Quaternion.LookRotation(-fwd));
            odin.transform.localScale = Vector3.one * scale;
            odin.SetActive(true);
        }
        Fx.Bolt(at + Vector3.up * 150f, at, 3f, Color.white, 0.7f);
        Fx.Flash(at + Vector3.up * 10f, new Color(0.75f, 0.85f, 1f), 12f, 80f, 1.5f);
        Fx.SpawnNamed(Fx.OdinFx, at + Vector3.up * 3f);
        Fx.SpawnNamed(Fx.ThunderSfx, at);
        Fx.Shake(at, 8f);

        float t = 0f;
        // Over 1.8 s the depth 6 * scale * (1 - SmoothStep) eases from full to zero; at t = 0.9 it
        // is half. With no model the loop ends at once, so there is no rise delay.
        while (t < 1.8f && odin != null)
        {
            t += Time.deltaTime;
            odin.transform.position = at - Vector3.up * 6f * scale * (1f - Mathf.SmoothStep(0f, 1f, t / 1.8f));
            yield return null;
        }

        if (p == null) { Sink(odin, at, scale); Done(); yield break; }

        string retort = Retorts[UnityEngine.Random.Range(0, Retorts.Length)];
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, retort, 0, null);
        yield return new WaitForSeconds(2.5f);

        if (p == null) { Sink(odin, at, scale); Done(); yield break; }

        // Take it away
        Vector3 me = p.GetCenterPoint();
        // Both bolts start 5 * scale above the spot, near the model's head height, and end at the
        // player's center.
        Fx.Bolt(at + Vector3.up * 5f * scale, me, 1.2f, Color.white, 0.4f);
        Fx.Bolt(at + Vector3.up * 5f * scale, me, 0.7f, Fx.BoltColor, 0.5f);
        Fx.Flash(me, Color.white, 12f, 30f, 0.6f);
        Fx.SpawnNamed(Fx.ThunderSfx, me);
        Fx.Shake(me, 6f);
        // Flight is stopped before the mantle is removed.
        if (Plugin.Flying) Flight.Stop(p);
        Plugin.SetMantle(p, false);
        // The duration has a 5 s floor: a ChallengeTime of 2 yields 5 s.
        Until = Time.time + Mathf.Max(5f, Plugin.ChallengeTime.Value);

        // Boost the player away from Odin
        var body = AccessTools.Field(typeof(Character), "m_body").GetValue(p) as Rigidbody;
        // m_body is read by reflection. The velocity is set directly: 16 along -fwd, away from
        // Odin, plus 9 upward.
        if (body != null) body.linearVelocity = (-fwd) * 16f + Vector3.up * 9f;

        yield return new WaitForSeconds(1.5f);
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
            Farewells[UnityEngine.Random.Range(0, Farewells.Length)], 0, null);
        if (p != null) p.Message(MessageHud.MessageType.TopLeft,
            "Odin has taken back his power for " + Mathf.RoundToInt(Plugin.ChallengeTime.Value) + " seconds.");
        yield return new WaitForSeconds(2.5f);

        // Sink starts its own coroutine, so Done restores the weather right away while the model
        // is still sinking.
        Sink(odin, at, scale);
        Done();
    }

    private static void Sink(GameObject odin, Vector3 at, float scale)
    {
        if (odin != null) Plugin.Instance.StartCoroutine(SinkRun(odin, at, scale));
    }

    private static IEnumerator SinkRun(GameObject odin, Vector3 at, float scale)
    {
        Fx.SpawnNamed(Fx.OdinFx, at + Vector3.up * 3f);
        float t = 0f;
        while (t < 1.6f && odin != null)
        {
            t += Time.deltaTime;
            // This mirrors the rise: the depth eases from 0 to 6 * scale over 1.6 s, and then the
            // model is destroyed.
            odin.transform.position = at - Vector3.up * 6f * scale * Mathf.SmoothStep(0f, 1f, t / 1.6f);
            yield return null;
        }
        if (odin != null) UnityEngine.Object.Destroy(odin);
    }

    private static void Done()
    {
        _running = false;
        Weather.TempOverride = false;
        // Hands back Weather.Forced, or an empty string when that is null.
        if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(Weather.Forced ?? string.Empty);
    }

    /// <summary>Give the mantle back when Odin's influence wears off.</summary>
    public static void Tick(Player p)
    {
        // Does nothing while no deadline is set or while it has not yet passed.
        if (Until < 0f || Time.time < Until) return;
        // The deadline is cleared before the player check. If the player is null or dead at that
        // moment, this path never restores the mantle.
        Until = -1f;
        if (p == null || p.IsDead()) return;
        // The mantle is only switched on if it is currently off, although the message shows either
        // way.
        if (!Plugin.Mantle) Plugin.SetMantle(p, true);
        p.Message(MessageHud.MessageType.Center, "Odin returns your power. You can still hear him laughing.");
    }

    public static bool BlockToggle(Player p)
    {
        // A true result tells the caller to refuse the toggle. Remaining time rounds up, so 4.2 s
        // left reads "5 s".
        if (!Humbled) return false;
        p.Message(MessageHud.MessageType.Center,
            "Odin still holds your power: " + Mathf.CeilToInt(Until - Time.time) + " s");
        return true;
    }

    public static void Reset()
    {
        Until = -1f; _running = false;
    }

    private static GUIStyle _s;
    /// <summary>Shows how long Odin is keeping your power.</summary>
    public static void DrawHud()
    {
        if (!Humbled) return;
        // The style is built on the first draw and then reused.
        if (_s == null) { _s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter }; Theme.Apply(_s, Theme.BodyBold); }
        // Sizes scale from a 1080-pixel-high screen: at 1440 pixels high, k is about 1.33 and the
        // font is 24.
        float k = Screen.height / 1080f;
        _s.fontSize = Mathf.RoundToInt(18 * k);
        int rem = Mathf.CeilToInt(Until - Time.time);
        // Shown as minutes and seconds, so 125 s reads "2:05".
        string txt = "Humbled by Odin  ·  " + rem / 60 + ":" + (rem % 60).ToString("00");
        var r = new Rect(0f, 24 * k, Screen.width, 28 * k);
        Color c = GUI.color;
        // A dark copy offset by 2 pixels acts as a shadow under the orange text, and the previous
        // GUI color is restored afterwards.
        GUI.color = new Color(0f, 0f, 0f, 0.85f); GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), txt, _s);
        GUI.color = Theme.Orange; GUI.Label(r, txt, _s);
        GUI.color = c;
    }
}
