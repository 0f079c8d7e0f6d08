/*
 * Lets the player, while holding the mantle, teleport by holding a hotkey and left-clicking the
 * large map. Tick converts the pointer position to a world point through Minimap's private
 * ScreenToWorldPoint, called by reflection. Go plays the departure effects and sets the height
 * from ZoneSystem. It then resets the map's drag fields, shrinks the map and calls TeleportTo.
 * Arrive waits until the teleport ends and plays the arrival effects. DrawHint shows the
 * instructions whenever the large map is open and the mantle is held.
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
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

/// <summary>
/// Bifröst on the map: holding the hotkey while the map is open and clicking anywhere sends the
/// Allfather there. The ground height is taken from ZoneSystem.
/// </summary>
public static class MapTeleport
{
    /// <summary>
    /// The reflection handles are looked up once; a missing handle is checked before use rather
    /// than throwing.
    /// </summary>
    private static readonly System.Reflection.MethodInfo M_ToWorld =
        AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
    private static readonly System.Reflection.FieldInfo F_Drag = AccessTools.Field(typeof(Minimap), "m_dragView");
    private static readonly System.Reflection.FieldInfo F_LeftDown = AccessTools.Field(typeof(Minimap), "m_leftDownTime");
    private static GUIStyle _hint;

    private static bool MapOpen =>
        Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large;

    public static void Tick(Player p)
    {
        // Exits early unless the mantle is held, a player exists, the large map is open and the
        // conversion method was found.
        if (!Plugin.Mantle || p == null || !MapOpen || M_ToWorld == null) return;
        // Fires only on the frame the left button goes down while the hotkey is held.
        if (!ZInput.GetKey(Plugin.MapTeleportKey.Value, false) || !ZInput.GetMouseButtonDown(0)) return;

        Vector3 world;
        // Any failure in the conversion cancels the teleport.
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

        // The height falls back to 0 when ZoneSystem is missing or has no height for that point.
        float ground = 0f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(world, out var h))
            ground = h;
        Vector3 dest = new Vector3(world.x, ground, world.z);
        // The facing direction is flattened so the player arrives upright.
        Vector3 fwd = dest - from; fwd.y = 0f;

        // Release the map's drag state so it does not keep dragging after it closes.
        try
        {
            if (F_Drag != null) F_Drag.SetValue(Minimap.instance, false);
            if (F_LeftDown != null) F_LeftDown.SetValue(Minimap.instance, 0f);
        }
        catch { }
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        ZInput.IgnoreMouseInputForFrames(5);                 // eat the click that sent us
        // The player faces the direction of travel unless the destination is within 1 m
        // horizontally, in which case the current facing is kept and no zero vector reaches
        // LookRotation.
        p.TeleportTo(dest, Quaternion.LookRotation(fwd.sqrMagnitude > 1f ? fwd : p.transform.forward), true);
        Plugin.Instance.StartCoroutine(Arrive(p));
    }

    private static IEnumerator Arrive(Player p)
    {
        float t = 0f;
        // Waits while the teleport is in progress, for at most 20 s, then 0.2 s more, so the
        // effects appear where the player actually lands.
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

    /// <summary>Shows how to use the Bifröst while the map is open.</summary>
    public static void DrawHint()
    {
        if (!Plugin.Mantle || !MapOpen) return;
        if (_hint == null) { _hint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter }; Theme.Apply(_hint, Theme.BodyBold); }
        float k = Screen.height / 1080f;
        _hint.fontSize = Mathf.RoundToInt(18 * k);
        // The hint sits 70 * k above the bottom edge, using the same 1080-pixel scaling as the
        // font size.
        var r = new Rect(0f, Screen.height - 70 * k, Screen.width, 30 * k);
        Color c = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        // A dark copy drawn 2 pixels offset acts as a shadow before the orange text is drawn on
        // top.
        GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height),
            "Bifröst:  hold " + Plugin.MapTeleportKey.Value + " and click anywhere on the map to go there", _hint);
        GUI.color = Theme.Orange;
        GUI.Label(r, "Bifröst:  hold " + Plugin.MapTeleportKey.Value + " and click anywhere on the map to go there", _hint);
        GUI.color = c;
    }
}
