/*
 * Turns a shapeshifted player into a creature. From a creature prefab and its weapon loadout it
 * learns melee and special attacks, plus alert, idle, hurt, jump and footstep effects, and keeps
 * them all in static fields. Learn must run first: it rebuilds that shared state each time, and
 * every other method reads it. Attack picks an attack, marks the beast busy for the attack's
 * cooldown, fires the animator trigger and start effects, then schedules Land as a coroutine.
 * After the hit delay, Land either launches projectiles toward the aim point or sweeps nearby foes
 * in an arc. Ambient, Roar, Hurt and Jumped play the learned sounds, with timers limiting how
 * often idle, step and hurt sounds repeat.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Allfather;

public static class Beast
{
    /// <summary>
    /// One learned attack. Range, Angle, HitTime and Cooldown keep these defaults unless Learn or
    /// Timing overwrite them. Total is the summed damage, used to rank attacks and to size prop
    /// smashing.
    /// </summary>
    public class Atk
    {
        public string Anim;
        public HitData.DamageTypes Dmg;
        public float Total;
        public float Range = 2f, Angle = 90f, HitTime = 0.4f, Cooldown = 0.9f, ProjVel = 30f;
        public int Projectiles = 1;
        public GameObject Projectile;
        public ItemDrop.ItemData Item;
        public bool Area;
        /// <summary>
        /// Start plays when the attack begins, Trigger when it lands, and Hit once at the first foe
        /// struck in a melee sweep.
        /// </summary>
        public readonly List<EffectList> Start = new(), Trigger = new(), Hit = new();
    }

    /// <summary>
    /// Melee attacks are used in turn via _cycle; special attacks are picked at random.
    /// </summary>
    private static readonly List<Atk> _melee = new();
    private static readonly List<Atk> _special = new();
    /// <summary>
    /// Each entry is one footstep effect's prefab array. After Learn, the walk and run fields may
    /// refer to the same list object.
    /// </summary>
    private static List<GameObject[]> _stepRun = new(), _stepWalk = new();
    private static EffectList _alert, _idle, _hurt, _jump;
    /// <summary>
    /// Each of these is a Time.time deadline compared against the current time.
    /// </summary>
    private static float _busyUntil, _nextIdle, _nextStep, _nextHurt;
    private static int _cycle;
    private static Animator _anim;

    public static bool HasAttacks => _melee.Count + _special.Count > 0;

    /// <summary>
    /// Clears and refills all shared state for a new form. A weapon attack is only used if parms
    /// contains its animation name. Trigger names are consulted only when no loadout attack
    /// qualifies.
    /// </summary>
    public static void Learn(GameObject pf, Animator anim, HashSet<string> parms, List<string> triggers,
        List<GameObject> loadout)
    {
        _melee.Clear();
        _special.Clear();
        _stepRun = new List<GameObject[]>();
        _stepWalk = new List<GameObject[]>();
        _anim = anim;
        _cycle = 0;
        _busyUntil = 0f;

        BaseAI ai = pf.GetComponent<BaseAI>();
        _alert = ai != null ? ai.m_alertedEffects : null;
        _idle = ai != null ? ai.m_idleSound : null;
        Character c = pf.GetComponent<Character>();
        _hurt = c != null ? c.m_hitEffects : null;
        _jump = c != null ? c.m_jumpEffects : null;
        // The first idle sound comes 5 to 10 seconds after learning.
        _nextIdle = Time.time + Random.Range(5f, 10f);

        // ---- footstep sounds ----------------------------------------------------------
        FootStep fs = pf.GetComponentInChildren<FootStep>(true);
        if (fs != null && fs.m_effects != null)
            foreach (FootStep.StepEffect e in fs.m_effects)
            {
                if (e == null || e.m_effectPrefabs == null || e.m_effectPrefabs.Length == 0) continue;
                // Only footsteps flagged for default, grass or generic ground, or for Everything,
                // are kept, so surface-specific variants are skipped.
                bool generic = ((e.m_material & (FootStep.GroundMaterial.Default | FootStep.GroundMaterial.Grass |
                                                 FootStep.GroundMaterial.GenericGround)) != 0)
                               || e.m_material == FootStep.GroundMaterial.Everything;
                if (!generic) continue;
                // One step effect lands in both lists if its motion flags include walk as well as
                // jog or run.
                if ((e.m_motionType & (FootStep.MotionType.Jog | FootStep.MotionType.Run)) != 0) _stepRun.Add(e.m_effectPrefabs);
                if ((e.m_motionType & FootStep.MotionType.Walk) != 0) _stepWalk.Add(e.m_effectPrefabs);
            }

        // If one gait has no sounds it shares the other's list. If both are empty, both stay empty
        // and Ambient plays no steps.
        if (_stepWalk.Count == 0) _stepWalk = _stepRun;
        if (_stepRun.Count == 0) _stepRun = _stepWalk;

        // ---- attacks from the loadout's Attack records ---------------------------------
        AnimationClip[] clips = anim != null && anim.runtimeAnimatorController != null
            ? anim.runtimeAnimatorController.animationClips
            : new AnimationClip[0];
        HashSet<string> seen = new();

        foreach (GameObject item in loadout ?? new List<GameObject>())
        {
            ItemDrop idrop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (idrop == null) continue;
            ItemDrop.ItemData.SharedData sh = idrop.m_itemData.m_shared;

            foreach (Attack src in new[] { sh.m_attack, sh.m_secondaryAttack })
            {
                if (src == null || string.IsNullOrEmpty(src.m_attackAnimation) ||
                    !parms.Contains(src.m_attackAnimation))
                    continue;
                // The key is animation plus projectile name. A primary and secondary attack
                // sharing an animation but firing different projectiles both survive, while exact
                // repeats across loadout items are dropped.
                string key = src.m_attackAnimation + "|" +
                             (src.m_attackProjectile != null ? src.m_attackProjectile.name : string.Empty);
                if (!seen.Add(key)) continue;

                // A range of 0.1 or less falls back to 2, and an angle of 1 or less to 90.
                // Projectile speed is raised to at least 15, and the count is clamped to 1..8, so
                // 0 becomes 1 and 12 becomes 8.
                Atk k = new()
                {
                    Anim = src.m_attackAnimation,
                    Dmg = sh.m_damages,
                    Total = sh.m_damages.GetTotalDamage(),
                    Range = src.m_attackRange > 0.1f ? src.m_attackRange : 2f,
                    Angle = src.m_attackAngle > 1f ? src.m_attackAngle : 90f,
                    Projectile = src.m_attackProjectile,
                    ProjVel = Mathf.Max(15f, src.m_projectileVel),
                    Projectiles = Mathf.Clamp(src.m_projectiles, 1, 8),
                    Area = src.m_attackType == global::Attack.AttackType.Area,
                    Item = idrop.m_itemData.Clone()
                };
                // The cloned item data records the loadout object as its drop prefab; Land passes
                // this item to projectile Setup.
                k.Item.m_dropPrefab = item;

                if (src.m_startEffect != null) k.Start.Add(src.m_startEffect);
                if (sh.m_startEffect != null) k.Start.Add(sh.m_startEffect);
                if (src.m_triggerEffect != null) k.Trigger.Add(src.m_triggerEffect);
                if (sh.m_triggerEffect != null) k.Trigger.Add(sh.m_triggerEffect);
                if (sh.m_hitEffect != null) k.Hit.Add(sh.m_hitEffect);

                Timing(k, clips);
                // Attacks with a projectile or of area type become specials; all others are melee.
                if (k.Projectile != null || k.Area) _special.Add(k);
                else _melee.Add(k);
            }
        }

        // fallbacks for forms with no weapons at all
        if (_melee.Count + _special.Count == 0)
            foreach (string t in triggers)
            {
                // Any trigger whose lowercase name contains one of these attack-like words becomes
                // a melee attack dealing 30 slash and 20 blunt, 50 in total.
                string lt = t.ToLower();
                if (!lt.Contains("attack") && !lt.Contains("bite") && !lt.Contains("claw") &&
                    !lt.Contains("slam") && !lt.Contains("punch") && !lt.Contains("stomp") &&
                    !lt.Contains("swing") && !lt.Contains("smash"))
                    continue;
                Atk k = new() { Anim = t, Total = 50f };
                k.Dmg.m_slash = 30f;
                k.Dmg.m_blunt = 20f;
                Timing(k, clips);
                _melee.Add(k);
            }

        // With no specials but at least two melee attacks, the one with the highest Total also
        // serves as the special, while staying in the melee cycle.
        if (_special.Count == 0 && _melee.Count > 1)
            _special.Add(_melee.OrderByDescending(m => m.Total).First());
        // A form with only specials uses them for ordinary attacks too.
        if (_melee.Count == 0 && _special.Count > 0) _melee.AddRange(_special);

        Plugin.Log.LogInfo("Beast " + pf.name + ": attacks=" +
                           string.Join(", ", _melee.Select(m => m.Anim + "@" + m.HitTime.ToString("0.00") + "s")
                               .ToArray()) +
                           " special=" +
                           string.Join(", ", _special.Select(m =>
                               m.Anim + (m.Projectile != null ? "(" + m.Projectile.name + ")" :
                                   m.Area ? "(area)" : string.Empty)).ToArray()) +
                           " steps=" + _stepRun.Count +
                           " sounds=" + (_alert != null && _alert.HasEffects()) + "/" +
                           (_idle != null && _idle.HasEffects()) + "/" + (_hurt != null && _hurt.HasEffects()));
    }

    /// <summary>
    /// Matches the trigger name to a clip, ignoring case and underscores, and prefers a clip name
    /// that ends with the key over one that merely contains it. For example, trigger Attack_Bite
    /// gives key attackbite, which matches a clip named Wolf_attack_bite. With no matching clip,
    /// HitTime and Cooldown keep their current values.
    /// </summary>
    private static void Timing(Atk k, AnimationClip[] clips)
    {
        string key = k.Anim.ToLower().Replace("_", string.Empty);
        AnimationClip clip = clips.FirstOrDefault(c =>
                                 c != null && c.name.ToLower().Replace("_", string.Empty).EndsWith(key)) ??
                             clips.FirstOrDefault(c =>
                                 c != null && c.name.ToLower().Replace("_", string.Empty).Contains(key));
        if (clip == null) return;
        AnimationEvent ev = clip.events.FirstOrDefault(e =>
            e.functionName == "OnAttackTrigger" || e.functionName == "Hit");
        if (ev != null) k.HitTime = Mathf.Clamp(ev.time, 0.1f, 2f);
        // Cooldown is 85% of the clip length clamped to 0.35..3 seconds, so a 1.2 s clip gives
        // 1.02 s.
        k.Cooldown = Mathf.Clamp(clip.length * 0.85f, 0.35f, 3f);
    }

    /// <summary>
    /// Sets ZNetView.m_forceDisableInit only for the duration of Create, and the finally clears it
    /// even if Create throws. Exceptions are swallowed, so a failing effect does not interrupt the
    /// caller.
    /// </summary>
    private static void Play(EffectList fx, Vector3 at, Transform parent)
    {
        if (fx == null || !fx.HasEffects()) return;
        ZNetView.m_forceDisableInit = true;
        try
        {
            fx.Create(at, parent != null ? parent.rotation : Quaternion.identity, parent);
        }
        catch
        {
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
    }

    private static void PlayAll(List<EffectList> list, Vector3 at, Transform parent)
    {
        foreach (EffectList fx in list) Play(fx, at, parent);
    }

    public static void Roar(Player p)
    {
        if (p != null) Play(_alert, p.transform.position + Vector3.up, p.transform);
    }

    public static void Hurt(Player p)
    {
        // Limits hurt sounds to one per half second, however often hits arrive.
        if (p == null || Time.time <= _nextHurt) return;
        _nextHurt = Time.time + 0.5f;
        Play(_hurt, p.GetCenterPoint(), null);
    }

    public static void Jumped(Player p)
    {
        if (p != null) Play(_jump, p.transform.position, null);
    }

    /// <summary>
    /// Does nothing while Hide.Invisible is set. The idle sound repeats every 8 to 18 seconds.
    /// Footsteps play only on the ground at a horizontal speed of at least 0.8, and the run pool is
    /// used above 5.
    /// </summary>
    public static void Ambient(Player p, Vector3 vel, bool ground, float scale)
    {
        if (Hide.Invisible) return;
        if (Time.time > _nextIdle)
        {
            _nextIdle = Time.time + Random.Range(8f, 18f);
            Play(_idle, p.transform.position + Vector3.up, p.transform);
        }

        float h = new Vector2(vel.x, vel.z).magnitude;
        if (!ground || h < 0.8f || Time.time < _nextStep) return;
        bool run = h > 5f;
        List<GameObject[]> pool = run ? _stepRun : _stepWalk;
        if (pool.Count == 0) return;
        // At scale 1 the stride is 1.1 × 1.2 = 1.32. At speed 4 that gives 0.33 s between steps;
        // at speed 1 it gives 1.32 s, capped to 1.2.
        float stride = 1.1f * Mathf.Max(0.6f, scale * 1.2f);
        _nextStep = Time.time + Mathf.Clamp(Mathf.Clamp(stride, 0.6f, 4f) / h, 0.18f, 1.2f);
        GameObject[] chosen = pool[Random.Range(0, pool.Count)];
        // Every prefab in the chosen array is spawned at the player's position.
        foreach (GameObject fx in chosen) Fx.SpawnBrief(fx, p.transform.position);
    }

    public static bool Busy => Time.time < _busyUntil;

    /// <summary>
    /// Ignored while the previous attack's cooldown runs. A special request falls back to the melee
    /// pool when there are no specials.
    /// </summary>
    public static void Attack(Player p, bool special, FormDef form)
    {
        if (p == null || Busy) return;
        List<Atk> pool = special && _special.Count > 0 ? _special : _melee;
        if (pool.Count == 0) return;
        Atk k = ReferenceEquals(pool, _melee)
            ? pool[_cycle++ % pool.Count]
            : pool[Random.Range(0, pool.Count)];
        // Speed is max(1, AttackSpeed × 0.6). A setting of 2.5 gives 1.5, which divides both the
        // cooldown and the hit delay; any setting below about 1.67 leaves speed at 1.
        float speed = Mathf.Max(1f, Plugin.AttackSpeed.Value * 0.6f);

        _busyUntil = Time.time + k.Cooldown / speed;
        if (_anim != null && !string.IsNullOrEmpty(k.Anim))
        {
            // The animator runs at attack speed until Land resets it to 1 after the hit delay.
            _anim.speed = speed;
            _anim.SetTrigger(k.Anim);
        }

        PlayAll(k.Start, p.transform.position + Vector3.up, p.transform);
        Plugin.Instance.StartCoroutine(Land(p, k, special, form, k.HitTime / speed));
    }

    /// <summary>
    /// Waits for the scaled hit time, then stops if the player is gone or no longer shapeshifted.
    /// The damage multiplier is max(0.1, BeastDamage), times 1.5 for specials.
    /// </summary>
    private static IEnumerator Land(Player p, Atk k, bool special, FormDef form, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (p == null || !Shapeshift.Active) yield break;
        if (_anim != null) _anim.speed = 1f;

        float sc = Mathf.Max(0.4f, form.Scale);
        Vector3 fwd = p.transform.forward;
        PlayAll(k.Trigger, p.transform.position + fwd * sc + Vector3.up, null);
        float mult = Mathf.Max(0.1f, Plugin.BeastDamage.Value) * (special ? 1.5f : 1f);

        // Each projectile starts just ahead of the chest and flies toward the aim point. When
        // several are fired, each gets a random spread of up to 4 degrees of pitch and 8 of yaw.
        if (k.Projectile != null)
        {
            Combat.Aim(p, 80f, out Vector3 aim, out _);
            Vector3 origin = p.GetCenterPoint() + fwd * (0.8f + sc * 0.6f) + Vector3.up * 0.4f * sc;
            for (int i = 0; i < k.Projectiles; i++)
            {
                Vector3 dir = (aim - origin).normalized;
                if (k.Projectiles > 1)
                    dir = Quaternion.Euler(Random.Range(-4f, 4f), Random.Range(-8f, 8f), 0f) * dir;
                HitData hit = Combat.Hit(p, origin, dir);
                hit.m_damage = k.Dmg;
                hit.m_damage.Modify(mult);
                // On top of the beast multiplier, damage is doubled while blessed and then scaled
                // by PowerDamage, floored at 0.
                if (OdinCall.Blessed) hit.ApplyModifier(2f);
                hit.ApplyModifier(Mathf.Max(0f, Plugin.PowerDamage.Value));
                GameObject go = Object.Instantiate(k.Projectile, origin, Quaternion.LookRotation(dir));
                if (go.GetComponent<IProjectile>() is IProjectile ip)
                    ip.Setup(p, dir * k.ProjVel, 10f, hit, k.Item, null);
            }

            yield break;
        }

        // melee sweep
        float reach = k.Range * sc + 1.2f;
        // Special and area attacks hit all around. Other attacks are at least 70 degrees wide, and
        // a foe counts if it lies within half that angle of facing.
        float arc = k.Area || special ? 360f : Mathf.Max(70f, k.Angle);
        Vector3 sweepFrom = p.transform.position + Vector3.up * Mathf.Min(1.2f, 0.6f * sc + 0.4f);
        List<Character> near = new();
        Character.GetCharactersInRange(sweepFrom, reach + 4f, near);
        bool landed = false;

        foreach (Character c in near)
        {
            if (!Combat.IsFoe(c, p)) continue;
            Vector3 to = c.transform.position - p.transform.position;
            to.y = 0f;
            float d = Mathf.Max(0f, to.magnitude - c.GetRadius());
            if (d > reach) continue;
            // A foe almost on top of the beast skips the angle test and is hit along the beast's
            // facing instead.
            if (arc < 360f && to.sqrMagnitude > 0.01f && Vector3.Angle(fwd, to) > arc * 0.5f) continue;

            HitData h = Combat.Hit(p, c.GetCenterPoint(), to.sqrMagnitude > 0.01f ? to : fwd);
            h.m_damage = k.Dmg;
            h.m_damage.Modify(mult);
            h.m_pushForce = 40f * (special ? 2f : 1f);
            h.m_staggerMultiplier = special ? 4f : 1.5f;
            h.m_skill = Skills.SkillType.Unarmed;
            h.m_blockable = true;
            Combat.Damage(c, h);
            // Hit effects play once per swing, at the first foe damaged.
            if (!landed)
            {
                landed = true;
                PlayAll(k.Hit, c.GetCenterPoint(), null);
            }
        }

        if (special)
        {
            // area attacks and heavy forms slam the ground
            if (k.Area || form.Damage >= 3f)
            {
                Fx.SpawnNamed(Fx.DustFx, p.transform.position + fwd * sc);
                Fx.Shake(p.transform.position, 1.5f + sc);
                Fx.Ring(p.transform.position, reach, new Color(0.6f, 0.5f, 0.35f), 0.4f, 0.4f);
            }
        }

        // smash props in front of the beast
        Combat.SmashObjects(p, p.transform.position + fwd * reach * 0.6f + Vector3.up,
            Mathf.Max(1f, reach * 0.5f), k.Total * mult * 0.5f);
    }
}
