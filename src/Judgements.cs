/*
 * Implements four judgements that the caster uses on non-player characters: Command tames and
 * binds one aimed target, Valknut and Blast strike with overwhelming unblockable damage, and
 * Decree toggles a freeze on foes around the caster. Target supplies the single victim for Command
 * and Valknut, while Decree and Blast scan every character within range. Decree only sets
 * DecreeOn, and DecreeTick must keep being called to apply the freeze. The _bound map, the two
 * timers and LiftDecree carry the Decree state between calls. Blast hands its foe list to the
 * Strike coroutine, which deals damage over several frames.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

/// <summary>Command, Valknut, Decree and Blast — the judgements.</summary>
public static class Judgements
{
    private static readonly Color Gold = new Color(1f, 0.8f, 0.3f);
    private static readonly Color Doom = new Color(0.45f, 0.1f, 0.6f);

    /// <summary>
    /// Prefers the living non-player under the aim; if there is none, it picks the living
    /// non-player in range whose centre lies within 8 degrees of the camera's forward, and the
    /// smallest angle wins. For example, foes at 3 and 6 degrees give the 3-degree one. Returns
    /// null if nothing qualifies.
    /// </summary>
    private static Character Target(Player p, float range)
    {
        Combat.Aim(p, range, out _, out Collider c);
        var hit = c != null ? c.GetComponentInParent<Character>() : null;
        if (hit != null && !hit.IsPlayer() && !hit.IsDead()) return hit;
        // otherwise: most central foe near the view ray
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
        return Character.GetAllCharacters()
            .Where(x => x != null && !x.IsPlayer() && !x.IsDead()
                        && Vector3.Distance(x.transform.position, p.transform.position) < range
                        && Vector3.Angle(cam.forward, x.GetCenterPoint() - cam.position) < 8f)
            .OrderBy(x => Vector3.Angle(cam.forward, x.GetCenterPoint() - cam.position))
            .FirstOrDefault();
    }

    /// <summary>
    /// COMMAND — tame the target, make it follow the caster and bind it as
    /// a thrall. The steed is never taken.
    /// </summary>
    public static void Command(Player p)
    {
        var t = Target(p, 80f);
        if (t == null) { p.Message(MessageHud.MessageType.Center, "No one there to command"); return; }
        // The current steed is skipped silently, with no message.
        if (t == Steed.Current) return;
        var mon = t.GetComponent<MonsterAI>();
        // A creature with MonsterAI is made tame and set to follow the caster. Any other creature
        // is only flagged as tamed and gets no follow target.
        if (mon != null) mon.MakeTame();
        else t.SetTamed(true);
        if (mon != null) mon.SetFollowTarget(p.gameObject);
        Thrall.Bind(t);
        var tame = t.GetComponent<Tameable>();
        // The private method is called by name through reflection. Any failure is swallowed, so
        // the command still completes.
        if (tame != null) { try { AccessTools.Method(typeof(Tameable), "ResetFeedingTimer").Invoke(tame, null); } catch { } }
        var tp = t.GetCenterPoint();
        Fx.Bolt(Combat.Hand(p), tp, 0.2f, Gold, 0.4f);
        Fx.Flash(tp, Gold, 6f, 12f, 0.5f);
        Fx.Ring(t.transform.position, t.GetRadius() + 2f, Gold, 0.6f, 0.5f);
        var motes = Ascension.Particles(tp, null, 0f, t.GetRadius() + 0.3f, 5f, -0.5f, 1f, 0.25f, Gold, Color.white, -0.6f);
        // The emitter is destroyed after 2 s so that the burst does not leave an object behind.
        motes.Emit(200); Object.Destroy(motes.gameObject, 2f);
        p.Message(MessageHud.MessageType.Center, Localization.instance.Localize(t.m_name) + " kneels before the Allfather");
    }

    public static void Valknut(Player p)
    {
        var t = Target(p, 120f);
        if (t == null) { p.Message(MessageHud.MessageType.Center, "The Valknut finds no one"); return; }
        if (t == Steed.Current) return;
        var center = t.GetCenterPoint();
        // The symbol size is 1.5 times the target's radius, with a floor of 1.2. A radius of 2
        // gives 3, and a radius of 0.5 gives 0.75, which is raised to 1.2.
        float R = Mathf.Max(1.2f, t.GetRadius() * 1.5f);
        // The symbol is raised by the target's height plus R plus 0.5 so that it hangs clear above
        // the head.
        var sky = t.transform.position + Vector3.up * (t.GetHeight() + R + 0.5f);
        Fx.Valknut(sky, R, Gold, 1.2f);
        Fx.Bolt(sky + Vector3.up * 60f, t.transform.position, 1.2f, Doom, 0.5f);
        Fx.Bolt(sky + Vector3.up * 60f, t.transform.position, 0.5f, Color.white, 0.3f);
        Fx.Flash(center, Doom, 10f, 20f, 0.6f);
        Fx.SpawnNamed(Fx.ThunderSfx, center);
        Fx.SpawnNamed(Fx.OdinFx, center);
        var motes = Ascension.Particles(center, null, 0f, t.GetRadius() + 0.3f, 1f, 0.5f, 2.5f, 0.3f,
            Doom, new Color(0.1f, 0.05f, 0.1f), -0.2f);
        motes.Emit(400); Object.Destroy(motes.gameObject, 3f);
        var hit = Combat.Hit(p, center, Vector3.up);
        // The damage is max health × 100 + 1,000,000. For example, max health 500 gives 1,050,000.
        // Blocking, dodging and knockback are all disabled.
        hit.m_damage.m_damage = t.GetMaxHealth() * 100f + 1_000_000f;
        hit.m_blockable = false; hit.m_dodgeable = false; hit.m_pushForce = 0f;
        // Exceptions from Damage are swallowed, so the message below still shows.
        try { t.Damage(hit); } catch { }
        p.Message(MessageHud.MessageType.Center, "The Valknut claims " + Localization.instance.Localize(t.m_name));
    }

    /* ---------------- Decree ---------------- */

    public static bool DecreeOn;
    /// <summary>
    /// Maps each character currently held by the Decree to the particle system attached to it. If a
    /// key is present, that foe has already received its one-time bolt and ring.
    /// </summary>
    private static readonly Dictionary<Character, ParticleSystem> _bound = new Dictionary<Character, ParticleSystem>();

    public static void Decree(Player p)
    {
        var pos = p.transform.position;
        // The configured range is floored at 5.
        float reach = Mathf.Max(5f, Plugin.DecreeRange.Value);
        // A second use while the Decree is active lifts it instead of recasting it.
        if (DecreeOn) { LiftDecree(); Fx.Ring(pos, reach, Color.white, 0.8f, 1.5f); Fx.Flash(pos + Vector3.up * 4f, Gold, 6f, reach, 0.6f); p.Message(MessageHud.MessageType.Center, "The decree is lifted"); return; }
        DecreeOn = true;
        // Resetting the throttle lets the next DecreeTick act at once.
        _nextDecree = 0f;
        Combat.Gesture(p, "challenge");
        Fx.Valknut(pos + Vector3.up * 22f, 7f, Gold, 2f);
        Fx.Ring(pos, reach, Gold, 1.4f, 2.5f);
        Fx.Ring(pos, reach * 0.5f, Color.white, 0.9f, 1.5f);
        Fx.Flash(pos + Vector3.up * 6f, Gold, 10f, reach * 1.5f, 1f);
        Fx.SpawnNamed(Fx.ThunderSfx, pos);
        Fx.Shake(pos, 2f);
        p.Message(MessageHud.MessageType.Center, "Odin's Decree: every enemy around you is held still (use again to lift it)");
    }

    private static float _nextDecree;
    private static float _nextPulse;

    /// <summary>
    /// Does nothing unless DecreeOn is set, and lifts the Decree if the player is gone, dead or
    /// without the Mantle. Work is throttled to one pass every 0.4 s, with a ring pulse every 2.5
    /// s. Each pass refreshes a 1.2 s freeze, which outlasts the 0.4 s interval, so held foes stay
    /// frozen without a gap.
    /// </summary>
    public static void DecreeTick(Player p)
    {
        if (!DecreeOn) return;
        if (p == null || p.IsDead() || !Plugin.Mantle) { LiftDecree(); return; }
        if (Time.time < _nextDecree) return;
        _nextDecree = Time.time + 0.4f;
        var pos = p.transform.position;
        float reach = Mathf.Max(5f, Plugin.DecreeRange.Value);
        if (Time.time > _nextPulse)
        {
            _nextPulse = Time.time + 2.5f;
            Fx.Ring(pos, reach, new Color(Gold.r, Gold.g, Gold.b, 0.5f), 1.2f, 1f);
        }
        // Collects this pass's foes so that the loop below can release anyone who has left the
        // range.
        var seen = new HashSet<Character>();
        foreach (var c in Character.GetAllCharacters())
        {
            if (!Combat.IsFoe(c, p) || c == Steed.Current) continue;
            if (Vector3.Distance(c.transform.position, pos) > reach) continue;
            seen.Add(c);
            Frozen.Freeze(c, 1.2f, Gold, null); // refreshed every tick — gone 1.2s after we stop
            // Foes that are already bound only get the refreshed freeze; the bolt, ring and
            // particles play once per foe.
            if (_bound.ContainsKey(c)) continue;
            Fx.Bolt(pos + Vector3.up * 20f, c.GetCenterPoint(), 0.25f, Gold, 0.35f);
            Fx.Ring(c.transform.position + Vector3.up * 0.1f, c.GetRadius() + 1f, Gold, 0.8f, 0.4f);
            // The particles are parented to the foe at half its height, so they move with it.
            _bound[c] = Ascension.Particles(Vector3.up * c.GetHeight() * 0.5f, c.transform,
                18f, c.GetRadius() + 0.4f, 1.5f, 0f, 1.2f, 0.12f, Gold, Color.white, -0.2f);
        }
        // The keys are copied first, because removing entries while enumerating the dictionary
        // would throw.
        foreach (var c in _bound.Keys.ToList())
        {
            if (c != null && !c.IsDead() && seen.Contains(c)) continue;
            if (_bound[c] != null) Object.Destroy(_bound[c].gameObject);
            _bound.Remove(c);
        }
    }

    private static void LiftDecree()
    {
        DecreeOn = false;
        foreach (var kv in _bound)
        {
            if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            if (kv.Key != null)
            {
                // release sooner than a refresh would expire
                var f = kv.Key.GetComponent<Frozen>();
                // Ending the freeze now releases the foe at once, instead of letting the last 1.2
                // s refresh run out.
                if (f != null) f.Until = Time.time;
            }
        }
        _bound.Clear();
    }

    /// <summary>Every foe before you is judged — all of them, at once.</summary>
    public static void Blast(Player p)
    {
        Combat.Gesture(p, "challenge");
        var home = p.transform.position;
        // The configured blast range is floored at 10.
        float range = Mathf.Max(10f, Plugin.ValknutBlastRange.Value);
        var foes = Character.GetAllCharacters()
            .Where(c => Combat.IsFoe(c, p) && c != Steed.Current && Vector3.Distance(c.transform.position, home) <= range)
            .ToList();
        Fx.Valknut(home + Vector3.up * 30f, 12f, Gold, 2.5f);
        Fx.Flash(home + Vector3.up * 25f, Doom, 14f, range * 2f, 1.5f);
        Fx.Ring(home, range, Doom, 1.2f, 2f);
        Fx.SpawnNamed(Fx.ThunderSfx, home);
        Fx.Shake(home, 4f);
        // The sky effects play even when no foe is found.
        if (foes.Count == 0) { p.Message(MessageHud.MessageType.Center, "The Valknut blazes, but no enemy stands before you"); return; }
        // A static class cannot host coroutines, so Strike runs on the plugin instance.
        Plugin.Instance.StartCoroutine(Strike(p, foes, home));
        p.Message(MessageHud.MessageType.Center, $"The Valknut claims {foes.Count}{(foes.Count == 1 ? " soul" : " souls")}");
    }

    /// <summary>
    /// Waits 0.6 s, then strikes the foes nearest-first from the blast centre and yields a frame
    /// after every fourth strike. For 10 foes, the frame breaks fall after the 4th and the 8th.
    /// </summary>
    private static IEnumerator Strike(Player p, List<Character> foes, Vector3 home)
    {
        yield return new WaitForSeconds(0.6f);
        // Striking follows the roll outward from where the Valknut
        // fell, a few a frame.
        int v = 0;
        foreach (var c in foes.Where(x => x != null).OrderBy(x => Vector3.Distance(x.transform.position, home)))
        {
            // The list was captured at cast time, so foes may have died or been destroyed during
            // the wait.
            if (c == null || c.IsDead() || p == null) continue;
            var at = c.GetCenterPoint();
            Fx.Bolt(home + Vector3.up * 30f, c.transform.position, 0.7f, Doom, 0.4f);
            if (v < 12) // lightning enough to see; the damage is the same for all
            {
                Fx.Valknut(c.transform.position + Vector3.up * (c.GetHeight() + 1.5f), Mathf.Max(1f, c.GetRadius() * 1.3f), Gold, 1f);
                Fx.SpawnNamed(Fx.OdinFx, at);
            }
            var hit = Combat.Hit(p, at, Vector3.up);
            hit.m_damage.m_damage = c.GetMaxHealth() * 100f + 1_000_000f;
            hit.m_blockable = false; hit.m_dodgeable = false; hit.m_pushForce = 0f;
            try { c.Damage(hit); } catch { }
            // v counts only foes actually struck, and skipped foes do not advance it.
            if (++v % 4 == 0) yield return null;
        }
    }
}
