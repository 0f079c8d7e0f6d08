/*
 * Lets the player, with the Mantle on and the large map open, hold the configured key and
 * left-click a map point to teleport there. Tick turns the cursor into a world point through
 * Minimap's private ScreenToWorldPoint. Go plays the departure effects, drops the point to the
 * ground, resets the map's drag state, shrinks the map and starts the teleport. Arrive waits for
 * the teleport to finish before playing the arrival effects. DrawHint prints the usage line and
 * uses GUI.Label, which only draws during Unity's OnGUI pass.
 */
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

/// <summary>
/// Bifröst: with the Mantle on and the map open, hold the key and click a
/// place — you cross there, the rainbow drawing the way between.
/// <para>
/// The map's drag state is cleared and mouse input ignored for a few
/// frames, so the map itself does not act on the click.
/// </para>
/// </summary>
public static class MapTeleport
{
    private static bool MapOpen => Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large;

    /// <summary>
    /// The private members are looked up once by name. Tick checks the method for null, and Go
    /// checks each field before using it.
    /// </summary>
    private static readonly MethodInfo M_ToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
    private static readonly FieldInfo F_Drag = AccessTools.Field(typeof(Minimap), "m_dragView");
    private static readonly FieldInfo F_LeftDown = AccessTools.Field(typeof(Minimap), "m_leftDownTime");

    public static void Tick(Player p)
    {
        if (!Plugin.Mantle || p == null || !MapOpen || M_ToWorld == null) return;
        if (!ZInput.GetKey(Plugin.MapTeleportKey.Value, false)) return;
        // GetMouseButtonDown is true only on the frame of the click, so one click gives one
        // teleport.
        if (!ZInput.GetMouseButtonDown(0)) return;

        Vector3 world;
        try { world = (Vector3)M_ToWorld.Invoke(Minimap.instance, new object[] { ZInput.pointerPosition }); }
        catch { return; }
        Go(p, world);
    }

    private static void Go(Player p, Vector3 world)
    {
        Vector3 from = p.transform.position;
        if (Plugin.Flying) Flight.Stop(p);

        Fx.Rainbow(from, from + Vector3.up * 120f, 1.5f);
        Fx.Bolt(from + Vector3.up * 120f, from, 1f, Fx.BoltColor, 0.4f);
        Fx.Flash(from + Vector3.up, Color.white, 10f, 30f, 0.6f);
        Fx.SpawnNamed(Fx.ThunderSfx, from);

        float ground = 0f;
        // If there is no ZoneSystem or the height lookup fails, the destination height stays at 0.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(world, out float g)) ground = g;
        Vector3 dest = new Vector3(world.x, ground, world.z);
        Vector3 fwd = dest - from; fwd.y = 0f;

        // Clear the map's drag state so the click does not carry over.
        try
        {
            if (F_Drag != null) F_Drag.SetValue(Minimap.instance, false);
            if (F_LeftDown != null) F_LeftDown.SetValue(Minimap.instance, 0f);
        }
        catch { }
        // Shrinking the map and ignoring the mouse for 5 frames keeps the click from also acting
        // on the map.
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        ZInput.IgnoreMouseInputForFrames(5);
        // If the horizontal offset is 1 m or less, the player keeps their current facing rather
        // than aiming at a near-zero direction.
        p.TeleportTo(dest, Quaternion.LookRotation(fwd.sqrMagnitude > 1f ? fwd : p.transform.forward), true);
        Plugin.Instance.StartCoroutine(Arrive(p));
    }

    private static IEnumerator Arrive(Player p)
    {
        float t = 0f;
        // Waits while the teleport runs, up to 20 s of frame time, then 0.2 s more. The effects
        // then play at the position actually reached.
        while (p != null && p.IsTeleporting() && t < 20f) { t += Time.deltaTime; yield return null; }
        yield return new WaitForSeconds(0.2f);
        if (p == null) yield break;
        Vector3 at = p.transform.position;
        Fx.Rainbow(at + Vector3.up * 120f, at, 1.5f);
        Fx.Bolt(at + Vector3.up * 120f, at, 1.2f, Fx.BoltColor, 0.4f);
        Fx.Flash(at + Vector3.up, Color.white, 10f, 30f, 0.6f);
        Fx.SpawnNamed(Fx.ThunderSfx, at);
        Fx.SpawnNamed(Fx.DustFx, at);
        Fx.Shake(at, 2f);
    }

    private static GUIStyle _hint;

    public static void DrawHint()
    {
        if (!Plugin.Mantle || !MapOpen) return;
        // The style is built once on first draw, copying the skin's label and applying the theme
        // font.
        if (_hint == null)
        {
            _hint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            Theme.Apply(_hint, Theme.BodyBold);
        }
        // Scales to a 1080-pixel-high screen. At a height of 2160, the font is 36 and the line
        // sits 140 px from the bottom.
        float s = Screen.height / 1080f;
        _hint.fontSize = Mathf.RoundToInt(18f * s);
        var r = new Rect(0, Screen.height - 70f * s, Screen.width, 30f * s);
        var prev = GUI.color;
        // A black copy drawn 2 px offset acts as a shadow under the orange text. GUI.color is
        // restored afterwards.
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), $"Bifröst:  hold {Plugin.MapTeleportKey.Value} and click anywhere on the map to go there", _hint);
        GUI.color = Theme.Orange;
        GUI.Label(r, $"Bifröst:  hold {Plugin.MapTeleportKey.Value} and click anywhere on the map to go there", _hint);
        GUI.color = prev;
    }
}
