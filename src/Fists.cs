/*
 * Harmony prefixes strengthen the local player's bare-handed hits before the game applies them.
 * Mine decides whether a hit counts: the player must be the attacker, the skill must be Unarmed,
 * Mantle must be on, the player must not be disguised or shapeshifted, and both hand slots must be
 * empty. OnCharacter scales hits on creatures and adds lightning, plus spirit under Supreme, and
 * heavy push and stagger. OnWorld, when Destruction is on, replaces chop, pickaxe and blunt damage
 * on trees, logs, destructibles and rocks. Both paths call Show, whose effects share one static
 * throttle.
 */
using System.Reflection;
using UnityEngine;

namespace Allfather
{
    public static class Fists
    {
        /// <summary>
        /// These private slots are read through reflection. Null in both means nothing is held.
        /// </summary>
        private static readonly FieldInfo F_Right = HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo F_Left = HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static float _nextFx;

        private static bool Mine(HitData hit, out Player p)
        {
            p = Player.m_localPlayer;
            if (hit == null || !p || !Plugin.Mantle || Plugin.Disguised || Shapeshift.Active) return false;
            if (hit.m_skill != Skills.SkillType.Unarmed) return false;
            Character a = null;
            // If GetAttacker throws, a stays null and the hit is not counted as the player's.
            try { a = hit.GetAttacker(); } catch { }
            if (a != p) return false;
            return F_Right.GetValue(p) == null && F_Left.GetValue(p) == null;
        }

        private static float Mult
        {
            get
            {
                // Each factor is at least 1. FistDamage 3, Supreme with SupremeFistDamage 2, and
                // Usurp done give 3 × 2 × 2 = 12.
                return Mathf.Max(1f, Plugin.FistDamage.Value)
                    * (Supreme.Active ? Mathf.Max(1f, Plugin.SupremeFistDamage.Value) : 1f)
                    * (Usurp.Done ? 2f : 1f);
            }
        }

        public static void OnCharacter(Character target, HitData hit)
        {
            Player p;
            if (!target || !Mine(hit, out p) || target == p) return;
            float m = Mult;
            // The total is taken before ApplyModifier, so the extra lightning is t × m × 0.5: a
            // total of 20 with m 4 adds 40.
            float t = hit.GetTotalDamage();
            hit.ApplyModifier(m);
            hit.m_damage.m_lightning += t * m * 0.5f;
            if (Supreme.Active) hit.m_damage.m_spirit += t * m * 0.5f;
            // The push is raised to at least 1 first, so a push of 0 becomes 4, or 12 under
            // Supreme.
            hit.m_pushForce = Mathf.Max(hit.m_pushForce, 1f) * (Supreme.Active ? 12f : 4f);
            hit.m_staggerMultiplier = Mathf.Max(hit.m_staggerMultiplier, 1f) * (Supreme.Active ? 10f : 4f);
            Show(p, hit.m_point);
        }

        public static void OnWorld(HitData hit)
        {
            Player p;
            if (!Mine(hit, out p) || !Plugin.Destruction) return;
            float m = Mult;
            // The floor of 10 means weak punches still count. A total of 3 with m 2 sets chop,
            // pickaxe and blunt to 20 each.
            float d = Mathf.Max(10f, hit.GetTotalDamage());
            hit.m_damage.m_chop = d * m;
            hit.m_damage.m_pickaxe = d * m;
            hit.m_damage.m_blunt = d * m;
            // Tier 100 also marks the hit for the MineRock5 prefix below.
            hit.m_toolTier = 100;
            Show(p, hit.m_point);
        }

        private static void Show(Player p, Vector3 at)
        {
            // _nextFx is shared by creature and world hits, so effects appear at most every 0.08
            // seconds.
            if (Time.time < _nextFx) return;
            _nextFx = Time.time + 0.08f;
            Vector3 a = Combat.Hand(p);
            if (Supreme.Active)
            {
                Fx.Flash(at, new Color(1f, 0.92f, 0.7f), 8f, 14f, 0.3f);
                Fx.Ring(at, 3.5f, new Color(1f, 0.85f, 0.5f), 0.4f, 0.5f);
                var ps = Ascension.Particles(at, null, 0f, 0.4f, 0f, 9f, 0.7f, 0.25f, new Color(1f, 0.92f, 0.7f), Color.white, 0f);
                // LightEffects cuts the burst from 140 particles to 50.
                ps.Emit(Plugin.LightEffects.Value ? 50 : 140);
                Object.Destroy(ps.gameObject, 1.5f);
                Fx.Shake(at, 2f);
            }
            else
            {
                Fx.Bolt(a, at, 0.2f, Fx.BoltColor, 0.15f);
                Fx.Flash(at, Fx.BoltColor, 3f, 8f, 0.2f);
                Fx.Shake(at, 0.8f);
            }
            Fx.SpawnBrief(Fx.LightningHitFx, at);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Patch_GodFists
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Exceptions are swallowed so the game's own Damage still runs.
            try { Fists.OnCharacter(__instance, hit); } catch { }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    internal static class Patch_FistTree
    {
        private static void Prefix(HitData hit) { Fists.OnWorld(hit); }
    }

    [HarmonyLib.HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
    internal static class Patch_FistLog
    {
        private static void Prefix(HitData hit) { Fists.OnWorld(hit); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    internal static class Patch_FistDestructible
    {
        private static void Prefix(HitData hit) { Fists.OnWorld(hit); }
    }

    [HarmonyLib.HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
    internal static class Patch_FistMineRock
    {
        private static void Prefix(HitData hit) { Fists.OnWorld(hit); }
    }

    [HarmonyLib.HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    internal static class Patch_FistMineRock5
    {
        private static void Prefix(MineRock5 __instance, HitData hit)
        {
            Fists.OnWorld(hit);
            // Only a hit that OnWorld rewrote has tier 100 and Unarmed skill.
            if (hit == null || hit.m_toolTier < 100 || hit.m_skill != Skills.SkillType.Unarmed) return;
            if (!Plugin.Destruction || !Plugin.Mantle) return;
            // The bounds start with zero size at the rock's position and grow to cover every child
            // collider. The hit point moves to their centre, and the radius becomes the
            // half-diagonal plus 1, so the hit reaches the whole rock.
            Bounds b = new Bounds(__instance.transform.position, Vector3.zero);
            foreach (var col in __instance.GetComponentsInChildren<Collider>())
                if (col) b.Encapsulate(col.bounds);
            hit.m_point = b.center;
            hit.m_radius = b.extents.magnitude + 1f;
        }
    }
}
