/*
 * Replaces the local player's dodge with a short teleport by means of a Harmony prefix on
 * Player.Dodge. Blink.Use picks a flat direction, shortens the jump before walls, snaps to the
 * floor, and plays departure effects. It then moves both the transform and the rigidbody, grants
 * 0.35 s of invulnerability reported by Invincible, and plays arrival effects. Its return value
 * tells the prefix whether to skip the game's own dodge.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

public static class Blink
{
    private static readonly Color Light = new(0.65f, 0.85f, 1f, 1f);
    /// <summary>
    /// Reads Character's private m_body field by reflection so the rigidbody can be moved directly.
    /// </summary>
    private static readonly FieldInfo F_Body = AccessTools.Field(typeof(Character), "m_body");
    private static float _invincibleUntil;
    private static float _next;
    public static bool Invincible => Time.time < _invincibleUntil;

    /// <summary>
    /// Returns true when the blink happens or when called inside the 0.25 s cooldown. It returns
    /// false only when a wall leaves less than 0.8 m of room, so the normal roll runs.
    /// </summary>
    public static bool Use(Player p, Vector3 dodgeDir)
    {
        if (Time.time < _next) return true; // eaten by the prefix; the button is honoured, just not doubled
        _next = Time.time + 0.25f;

        Vector3 dir = dodgeDir;
        dir.y = 0f;
        // With no input direction, the blink goes backward.
        if (dir.sqrMagnitude < 0.01f)
        {
            dir = -p.transform.forward;
            dir.y = 0f;
        }
        dir.Normalize();

        Vector3 from = p.transform.position;
        Vector3 origin = from + Vector3.up * 1f;
        float dist = Mathf.Max(2f, Plugin.BlinkDistance.Value);

        // A sphere of radius 0.4 is cast from 1 m up, and a hit stops the blink 0.5 m short. With
        // distance 6 and a wall at 3, the blink covers 2.5; a wall at 1.2 leaves 0.7, which is
        // under 0.8, so Use returns false.
        if (Physics.SphereCast(origin, 0.4f, dir, out RaycastHit wall, dist, Combat.SolidMask,
                QueryTriggerInteraction.Ignore))
            dist = Mathf.Max(0f, wall.distance - 0.5f);
        if (dist < 0.8f) return false; // wall behind; roll it is

        Vector3 to = from + dir * dist;
        // Probes 8 m down from 2.5 m above the target. If no floor is found, the target keeps the
        // starting height.
        if (Physics.Raycast(to + Vector3.up * 2.5f, Vector3.down, out RaycastHit floor, 8f, Combat.SolidMask,
                QueryTriggerInteraction.Ignore))
            to.y = floor.point.y + 0.05f;

        try
        {
            if (p.m_dodgeEffects != null)
            {
                ZNetView.m_forceDisableInit = true;
                try
                {
                    p.m_dodgeEffects.Create(from, p.transform.rotation, null);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = false;
                }
            }
        }
        catch
        {
        }

        Fx.SpawnNamed(Fx.LightningHitFx, from + Vector3.up);
        Burst(from + Vector3.up, 160, 2.5f);
        Fx.Bolt(origin, to + Vector3.up, 0.12f, Light, 0.12f);
        Fx.Flash(from + Vector3.up, Light, 3f, 8f, 0.25f);
        Fx.SpawnNamed(Fx.TeleportFx ?? Fx.PoofFx, from + Vector3.up);

        Rigidbody rb = F_Body.GetValue(p) as Rigidbody;
        Vector3 vel = rb != null ? rb.linearVelocity : Vector3.zero;
        p.transform.position = to;
        if (rb != null)
        {
            rb.position = to;
            // Horizontal velocity carries over, while any downward speed is zeroed.
            rb.linearVelocity = new Vector3(vel.x, Mathf.Max(0f, vel.y), vel.z); // keep your momentum, lose your fall
        }

        _invincibleUntil = Time.time + 0.35f;

        // in: the shade gathers where it arrives
        Burst(to + Vector3.up, 120, -2f);
        Fx.Flash(to + Vector3.up, Light, 3f, 8f, 0.25f);
        return true;
    }

    private static void Burst(Vector3 at, int count, float radial)
    {
        // A negative radial value draws particles inward over a wider 1.6 radius; otherwise they
        // burst out from 0.5. The LightEffects setting emits a third as many, for example 53
        // instead of 160.
        ParticleSystem ps = Ascension.Particles(at, null, 0f, 0.6f, 0f, radial, 0.45f, 0.18f, Light,
            Color.white, -0.1f);
        ParticleSystem.ShapeModule s = ps.shape;
        s.radius = radial < 0f ? 1.6f : 0.5f;
        ps.Emit(Plugin.LightEffects.Value ? count / 3 : count);
        Object.Destroy(ps.gameObject, 1.2f);
    }
}

[HarmonyPatch(typeof(Player), "Dodge")]
internal static class Patch_Blink
{
    /// <summary>
    /// Acts only for the local player wearing the Mantle, not in form or flying, with blink
    /// enabled, and not encumbered, in water or attached. Returning false skips the game's Dodge.
    /// Any exception is logged and falls back to the normal dodge.
    /// </summary>
    private static bool Prefix(Player __instance, Vector3 dodgeDir)
    {
        if (__instance != Player.m_localPlayer || !Plugin.Mantle || Plugin.InForm || Plugin.Flying ||
            !Plugin.BlinkOn.Value)
            return true;
        if (__instance.IsEncumbered() || __instance.InWater() || __instance.IsAttached()) return true;
        try
        {
            return !Blink.Use(__instance, dodgeDir);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Blink: " + e.Message);
            return true;
        }
    }
}
