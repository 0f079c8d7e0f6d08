/*
 * Turns what the player is aiming at into a target for two powers, Command and Valknut, plus an
 * area blast. Target first uses the collider hit by Combat.Aim. If that gives no live non-player,
 * it falls back to the character closest to the camera's line of sight. Command tames the target
 * and makes it follow the player. Valknut kills the target with an overwhelming unblockable hit.
 * Blast snapshots every foe in range, plays its effects at once and hands the list to the Strike
 * coroutine, which kills them nearest first across several frames. The current steed is excluded
 * everywhere.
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

/// <summary>Command and Valknut — isekai-style control over what you look at.</summary>
public static class Judgements
{
    private static readonly Color Gold = new Color(1f, 0.8f, 0.3f);
    private static readonly Color Doom = new Color(0.45f, 0.1f, 0.6f);

    /// <summary>
    /// Returns null when neither the direct hit nor the fallback cone finds a live character that
    /// is not a player.
    /// </summary>
    private static Character Target(Player p, float range)
    {
        Combat.Aim(p, range, out _, out var col);
        Character c = col != null ? col.GetComponentInParent<Character>() : null;
        if (c != null && !c.IsPlayer() && !c.IsDead()) return c;
        // The cone follows the camera when one exists; otherwise it uses the player's transform.
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
        // Distance is measured from the player, but the angle from the camera, and the smallest
        // angle under 8° wins; with candidates at 3° and 6°, the 3° one is chosen.
        return Character.GetAllCharacters()
            .Where(x => x != null && !x.IsPlayer() && !x.IsDead() &&
                        Vector3.Distance(x.transform.position, p.transform.position) < range &&
                        Vector3.Angle(cam.forward, x.GetCenterPoint() - cam.position) < 8f)
            .OrderBy(x => Vector3.Angle(cam.forward, x.GetCenterPoint() - cam.position))
            .FirstOrDefault();
    }

    // ---------------------------------------------------- Command

    public static void Command(Player p)
    {
        Character t = Target(p, 80f);
        if (t == null) { p.Message(MessageHud.MessageType.Center, "No one there to command"); return; }
        // The current steed is ignored silently.
        if (t == Steed.Current) return;

        // Tamed characters follow the player only if they have a MonsterAI component.
        t.SetTamed(true);
        var ai = t.GetComponent<MonsterAI>();
        if (ai != null) ai.SetFollowTarget(p.gameObject);
        var tm = t.GetComponent<Tameable>();
        // ResetFeedingTimer is invoked by reflection, and any failure there is swallowed so that
        // the effects and message still happen.
        if (tm != null) try { AccessTools.Method(typeof(Tameable), "ResetFeedingTimer").Invoke(tm, null); } catch { }

        Vector3 at = t.GetCenterPoint();
        Fx.Bolt(Combat.Hand(p), at, 0.2f, Gold, 0.4f);
        Fx.Flash(at, Gold, 6f, 12f, 0.5f);
        Fx.Ring(t.transform.position, t.GetRadius() + 2f, Gold, 0.6f, 0.5f);
        var sparks = Ascension.Particles(at, null, 0f, t.GetRadius() + 0.3f, 5f, -0.5f, 1f, 0.25f,
            Gold, Color.white, -0.6f);
        // One burst of 200 particles, with the emitter destroyed after 2 s.
        sparks.Emit(200);
        UnityEngine.Object.Destroy(sparks.gameObject, 2f);
        p.Message(MessageHud.MessageType.Center, Localization.instance.Localize(t.m_name) + " kneels before the Allfather");
    }

    // ---------------------------------------------------- Valknut

    public static void Valknut(Player p)
    {
        Character t = Target(p, 120f);
        if (t == null) { p.Message(MessageHud.MessageType.Center, "The Valknut finds no one"); return; }
        if (t == Steed.Current) return;

        Vector3 at = t.GetCenterPoint();
        // The mark's radius has a floor: a radius of 0.5 gives 0.75, raised to 1.2, and a radius
        // of 2 gives 3.
        float r = Mathf.Max(1.2f, t.GetRadius() * 1.5f);
        // Puts the mark above the head, clear by its own radius plus 0.5.
        Vector3 mark = t.transform.position + Vector3.up * (t.GetHeight() + r + 0.5f);
        Fx.Valknut(mark, r, Gold, 1.2f);

        Fx.Bolt(mark + Vector3.up * 60f, t.transform.position, 1.2f, Doom, 0.5f);
        Fx.Bolt(mark + Vector3.up * 60f, t.transform.position, 0.5f, Color.white, 0.3f);
        Fx.Flash(at, Doom, 10f, 20f, 0.6f);
        Fx.SpawnNamed(Fx.ThunderSfx, at);
        Fx.SpawnNamed(Fx.OdinFx, at);
        var boom = Ascension.Particles(at, null, 0f, t.GetRadius() + 0.3f, 1f, 0.5f, 2.5f, 0.3f,
            Doom, new Color(0.1f, 0.05f, 0.1f), -0.2f);
        boom.Emit(400);
        UnityEngine.Object.Destroy(boom.gameObject, 3f);

        HitData hit = Combat.Hit(p, at, Vector3.up);
        // The damage far exceeds the target's health: 500 max health gives 1,050,000. It cannot be
        // blocked or dodged and causes no knockback.
        hit.m_damage.m_damage = t.GetMaxHealth() * 100f + 1000000f;
        hit.m_blockable = false;
        hit.m_dodgeable = false;
        hit.m_pushForce = 0f;
        // Exceptions from Damage are swallowed, and the claim message is shown regardless.
        try { t.Damage(hit); } catch { }
        p.Message(MessageHud.MessageType.Center, "The Valknut claims " + Localization.instance.Localize(t.m_name));
    }

    /// <summary>
    /// Valknut Blast: finds every foe within range and strikes them down in turn, nearest first;
    /// the nearest dozen are each marked with a Valknut as they fall.
    /// </summary>
    public static void Blast(Player p)
    {
        Combat.Gesture(p, "challenge");
        Vector3 home = p.transform.position;
        // The range has a floor of 10 m.
        float range = Mathf.Max(10f, Plugin.ValknutBlastRange.Value);
        // Foes are snapshotted at cast time, measured from the player's position then.
        var foes = Character.GetAllCharacters()
            .Where(c => Combat.IsFoe(c, p) && c != Steed.Current && Vector3.Distance(c.transform.position, home) <= range)
            .ToList();

        // The blaze gathers above the Allfather even if no foe lands on it.
        Fx.Valknut(home + Vector3.up * 30f, 12f, Gold, 2.5f);
        Fx.Flash(home + Vector3.up * 25f, Doom, 14f, range * 2f, 1.5f);
        Fx.Ring(home, range, Doom, 1.2f, 2.0f);
        Fx.SpawnNamed(Fx.ThunderSfx, home);
        Fx.Shake(home, 4f);

        // The overhead effects have already played even when nothing is in range.
        if (foes.Count == 0)
        {
            p.Message(MessageHud.MessageType.Center, "The Valknut blazes, but no enemy stands before you");
            return;
        }
        Plugin.Instance.StartCoroutine(Strike(p, foes, home));
        // The count is the snapshot size and is shown before any strike lands.
        p.Message(MessageHud.MessageType.Center, "The Valknut claims " + foes.Count + (foes.Count == 1 ? " soul" : " souls"));
    }

    private static IEnumerator Strike(Player p, List<Character> foes, Vector3 home)
    {
        yield return new WaitForSeconds(0.6f);
        int n = 0;
        // Sorting is by distance from the cast point, not from where the player stands now;
        // destroyed entries are filtered out first.
        foreach (Character c in foes.Where(x => x != null).OrderBy(x => Vector3.Distance(x.transform.position, home)))
        {
            // Dead or destroyed foes are skipped without advancing n. Once the player is gone,
            // every remaining foe is skipped.
            if (c == null || c.IsDead() || p == null) continue;
            Vector3 at = c.GetCenterPoint();
            Fx.Bolt(home + Vector3.up * 30f, c.transform.position, 0.7f, Doom, 0.4f);
            // Only the nearest dozen get their own Valknut and Odin flash.
            if (n < 12)
            {
                Fx.Valknut(c.transform.position + Vector3.up * (c.GetHeight() + 1.5f),
                    Mathf.Max(1f, c.GetRadius() * 1.3f), Gold, 1.0f);
                Fx.SpawnNamed(Fx.OdinFx, at);
            }
            HitData hit = Combat.Hit(p, at, Vector3.up);
            hit.m_damage.m_damage = c.GetMaxHealth() * 100f + 1000000f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_pushForce = 0f;
            try { c.Damage(hit); } catch { }
            // Pauses one frame after every fourth kill, so 10 foes are struck over three frames:
            // 4, then 4, then 2.
            if (++n % 4 == 0) yield return null;
        }
    }
}
