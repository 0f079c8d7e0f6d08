using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    // A bolt's light: flashes, then fades away over its life.
    public class FadeLight : MonoBehaviour
    {
        public static int Live;
        public float Life = 0.3f;
        private float _t, _i0;
        private Light _l;
        private void Awake() { Live++; }
        /// <summary>
        /// Clamped so a destroy that was never matched by an Awake cannot push the count below
        /// zero.
        /// </summary>
        private void OnDestroy() { Live = Mathf.Max(0, Live - 1); }
        private void Start() { _l = GetComponent<Light>(); _i0 = _l.intensity; }
        private void Update()
        {
            _t += Time.deltaTime;
            float a = 1f - _t / Life;
            // The light stays until its life runs out and fades with the square of the time left.
            // With Life 0.3, at 0.15 s it is at a quarter of its starting intensity.
            if (a <= 0f) { Destroy(gameObject); return; }
            _l.intensity = _i0 * a * a;
        }
    }

    // A shockwave: an expanding ring that fades as it grows.
    public class GrowRing : MonoBehaviour
    {
        public Color Color = Fx.FrostColor;
        public Vector3 Center;
        public float Radius, Life, Width;
        public int Points;
        private float _t;
        private LineRenderer _lr;
        private void Start() { _lr = GetComponent<LineRenderer>(); }
        private void Update()
        {
            _t += Time.deltaTime;
            float a = _t / Life;
            if (a >= 1f) { Destroy(gameObject); return; }
            // Ease-out growth: at half its life the ring has covered three quarters of the way
            // from 0.5 to Radius.
            float r = Mathf.Lerp(0.5f, Radius, 1f - (1f - a) * (1f - a));
            // Writes indices 0..Points, so the line renderer needs Points + 1 positions. The last
            // point repeats the first and closes the ring.
            for (int i = 0; i <= Points; i++)
            {
                float ang = (float)i / Points * Mathf.PI * 2f;
                _lr.SetPosition(i, Center + new Vector3(Mathf.Cos(ang) * r, 0.4f, Mathf.Sin(ang) * r));
            }
            Color c = Color; c.a = 1f - a;
            _lr.startColor = c; _lr.endColor = c;
            // The width narrows to half by the end of its life.
            _lr.endWidth = _lr.startWidth = Width * (1f - a * 0.5f);
        }
    }

    public static class Cataclysm
    {
        static float _next;

        public static void Blast(Player p)
        {
            if (Time.time < _next || p == null) return;
            // The cooldown is set before the radius check, so a blast cancelled by a zero radius
            // still uses up the half second.
            _next = Time.time + 0.5f;
            Fx.Init();

            // Flattened so looking up or down does not lift or sink the target. If the player
            // faces straight up or down, Normalize gives zero and the blast lands at the player's
            // feet.
            Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 at = Combat.Ground(p.transform.position + fwd * 3.5f);
            float r = Plugin.PowerBlastRadius.Value; if (r <= 0f) return;

            // The sky tears open - two forks from the sky.
            Fx.Bolt(at + Vector3.up * 120f, at, 2.5f, Color.white, 0.5f);
            Fx.Bolt(at + Vector3.up * 120f, at, 1.6f, Fx.BoltColor, 0.6f);
            Fx.Flash(at + Vector3.up * 3f, new Color(1f, 0.8f, 0.5f), 25f, r * 4f, 1f);
            // Expanding rings under the blast.
            Fx.Ring(at, r * 1.3f, new Color(1f, 0.6f, 0.25f), 0.9f, 2.5f);
            Fx.Ring(at, r, Color.white, 0.6f, 1.2f);
            Fx.Ring(at, r * 0.6f, Fx.BoltColor, 0.5f, 1f);
            Fx.SpawnNamed(Fx.MeteorHitFx, at);
            Fx.SpawnNamed(Fx.MeteorHitFx2, at);
            Fx.SpawnNamed(Fx.StrikeFx ?? Fx.LightningHitFx, at);
            Fx.SpawnNamed(Fx.DustFx, at);
            Fx.SpawnNamed(Fx.ExplosionSfx, at);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            Fx.Shake(at, 10f);
            for (int i = 0; i < 14; i++)
            {
                float ang = (float)i / 14f * Mathf.PI * 2f;
                // Fourteen evenly spaced forks, each reaching a random 0.6 to 1.1 of the radius
                // and snapped to the ground.
                Vector3 end = Combat.Ground(at + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r * UnityEngine.Random.Range(0.6f, 1.1f));
                Fx.Bolt(at + Vector3.up * 0.5f, end + Vector3.up * 0.3f, 0.5f, i % 2 == 0 ? Fx.BoltColor : new Color(1f, 0.55f, 0.2f), 0.4f);
            }
            var burst = Ascension.Particles(at, null, 0f, 3f, 0f, 6f, 2.2f, 2.2f,
                new Color(1f, 0.55f, 0.15f), new Color(1f, 0.9f, 0.5f), -0.6f);
            burst.Emit(900);
            UnityEngine.Object.Destroy(burst.gameObject, 4f);
            // ...and great clouds of earth rolling along the ground after it.
            var dust = Ascension.Particles(at + Vector3.up * 0.5f, null, 0f, 2f, 0f, r * 0.9f, 1.6f, 0.9f,
                new Color(0.35f, 0.28f, 0.2f), new Color(0.55f, 0.48f, 0.38f), 1.2f);
            dust.Emit(700);
            UnityEngine.Object.Destroy(dust.gameObject, 3f);

            var hits = new List<Character>();
            Character.GetCharactersInRange(at, r, hits);
            foreach (var c in hits)
            {
                if (!Combat.IsFoe(c, p)) continue;
                Vector3 dir = c.transform.position - at; dir.y = 0f;
                // Damage falls off linearly from full at the centre to 0.4 at the edge. At half
                // the radius it is 0.7.
                float falloff = 1f - Mathf.Clamp01(dir.magnitude / r) * 0.6f;
                var hit = Combat.Hit(p, c.GetCenterPoint(), dir.normalized + Vector3.up * 1.2f);
                // Blunt takes the full damage, and fire and lightning half each, so a foe at the
                // centre takes twice the configured value in all.
                hit.m_damage.m_blunt     = Plugin.PowerBlastDamage.Value * falloff;
                hit.m_damage.m_fire      = Plugin.PowerBlastDamage.Value * 0.5f * falloff;
                hit.m_damage.m_lightning = Plugin.PowerBlastDamage.Value * 0.5f * falloff;
                hit.m_pushForce = 400f; hit.m_staggerMultiplier = 20f; hit.m_blockable = false;
                Combat.Damage(c, hit);
            }

            // Wreck what stands within the blast, then leave a crater if one is wanted.
            Plugin.Instance.StartCoroutine(Level(p, at, r));
            if (Plugin.PowerBlastCrater.Value > 0f)
                Meteor.Crater(at, Plugin.PowerBlastCrater.Value, Plugin.PowerBlastCrater.Value * 0.35f);
        }

        // Places destroyed over a few frames, so an enormous radius cannot hang the game.
        static IEnumerator Level(Player p, Vector3 at, float radius)
        {
            var seen = new HashSet<IDestructible>();
            var targets = new List<KeyValuePair<IDestructible, Collider>>();
            bool buildings = Plugin.Destruction;
            foreach (var c in Physics.OverlapSphere(at, radius, Combat.SolidMask, QueryTriggerInteraction.Ignore))
            {
                var d = c.GetComponentInParent<IDestructible>();
                // One object can own several colliders; the seen set makes sure each is struck
                // once.
                if (d == null || d is Character || seen.Contains(d)) continue;
                var comp = d as Component;
                // Nothing that belongs to a player is struck, so the caster and their gear are
                // spared.
                if (comp == null || comp.GetComponentInParent<Player>() != null) continue;
                if (!buildings && comp.GetComponentInParent<WearNTear>() != null) continue;  // someone's base
                seen.Add(d);
                targets.Add(new KeyValuePair<IDestructible, Collider>(d, c));
            }
            // Nearest first, capped at 400, so when the cap bites it is the closest things that
            // fall. Colliders without a position sort first.
            targets = targets.OrderBy(kv => kv.Value != null ? (kv.Value.transform.position - at).sqrMagnitude : 0f).Take(400).ToList();
            float dmg = Plugin.PowerBlastDamage.Value * 4f;
            int n = 0;
            foreach (var kv in targets)
            {
                if (p == null) break;
                var comp = kv.Key as Component;
                // Checked again on every pass because an earlier hit or another frame may have
                // destroyed the object.
                if (comp == null || kv.Value == null) continue;
                Vector3 pt = kv.Value.ClosestPointOnBounds(at);
                var hit = Combat.Hit(p, pt, (pt - at) + Vector3.up);
                hit.m_damage.m_chop = hit.m_damage.m_pickaxe = hit.m_damage.m_blunt = dmg;
                hit.m_damage.m_fire = dmg * 0.25f;
                hit.m_pushForce = 200f;
                // One object failing is swallowed so the rest of the pass still runs.
                try { kv.Key.Damage(hit); } catch { }
                // Twenty-five hits per frame, so the full 400 spread over 16 frames.
                if (++n % 25 == 0) yield return null;  // keep the frame rate up
            }
        }
    }

    // -------------------------------------------------------------------
    // The height of power: a secondary attack is a levelling blast.

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    static class Patch_PowerAttackBlast
    {
        static readonly FieldInfo F_Char = AccessTools.Field(typeof(Attack), "m_character");
        static readonly FieldInfo F_Second = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
        static readonly FieldInfo F_Weapon = AccessTools.Field(typeof(Attack), "m_weapon");

        static void Postfix(Attack __instance)
        {
            try
            {
                if (!Plugin.Mantle || Plugin.InForm || !Plugin.PowerBlastOn.Value || Plugin.PowerBlastRadius.Value <= 0f) return;
                var p = F_Char.GetValue(__instance) as Player;
                if (p == null || p != Player.m_localPlayer) return;
                if (!(bool)F_Second.GetValue(p)) return;                       // a secondary attack
                // Only a swing within 1.5 s of the last recorded power attack counts.
                if (Time.time - Plugin.LastPowerAttack > 1.5f || p.IsBlocking()) return;
                var weapon = F_Weapon.GetValue(__instance) as ItemDrop.ItemData;
                var sec = weapon != null ? weapon.m_shared.m_secondaryAttack : null;
                if (sec == null || string.IsNullOrEmpty(sec.m_attackAnimation) || sec.m_attackAnimation != __instance.m_attackAnimation) return;
                // A secondary that shares the primary attack's animation is no power attack of its own.
                if (weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_attackAnimation == sec.m_attackAnimation) return;
                // Pushing the time far into the past makes a second trigger in the same swing fail
                // the 1.5 s test above.
                Plugin.LastPowerAttack = -10f;                                 // once per swing
                Cataclysm.Blast(p);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Blast: " + e.Message); }
        }
    }

    // -------------------------------------------------------------------
    // Every recipe and build piece in the game is unlocked while the mantle is
    // worn, and building can be free. The known recipes themselves are only lent
    // out, so with the mantle off you know only the blueprints you earned.

    public static class AllKnowing
    {
        static readonly FieldInfo F_NoCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
        static readonly FieldInfo F_Known = AccessTools.Field(typeof(Player), "m_knownRecipes");
        static readonly MethodInfo M_Update = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

        static bool _active, _setCost;
        static HashSet<string> _everything;

        public static bool Active { get { return _active; } }

        // The name of every construction in the game: every recipe, and every build piece of every hammer.
        public static HashSet<string> Everything()
        {
            // An empty result is not cached, so a call made before ObjectDB is ready is tried
            // again later.
            if (_everything != null && _everything.Count > 0) return _everything;
            _everything = new HashSet<string>();
            if (ObjectDB.instance == null) return _everything;
            foreach (var rec in ObjectDB.instance.m_recipes)
                if (rec != null && rec.m_item != null) _everything.Add(rec.m_item.m_itemData.m_shared.m_name);
            foreach (var it in ObjectDB.instance.m_items)
            {
                var item = it != null ? it.GetComponent<ItemDrop>() : null;
                var pieces = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
                if (pieces == null || pieces.m_pieces == null) continue;
                foreach (var pg in pieces.m_pieces)
                {
                    var piece = pg != null ? pg.GetComponent<Piece>() : null;
                    if (piece != null) _everything.Add(piece.m_name);
                }
            }
            return _everything;
        }

        public static void Sync(Player p)
        {
            bool want = Plugin.Mantle && p != null;
            bool cost = want && Plugin.FreeBuild.Value;
            // Nothing is done unless the mantle state or the free-build wish has changed since the
            // last sync.
            if (want == _active && cost == _setCost) return;

            // Building for free has its own switch.
            if (p != null)
            {
                try
                {
                    bool cur = (bool)F_NoCost.GetValue(p);
                    // _setCost is only set when this code turned the flag on. A no-cost flag the
                    // game already had is therefore never cleared below.
                    if (cost && !cur && !_setCost) { F_NoCost.SetValue(p, true); _setCost = true; M_Update.Invoke(p, null); }
                    if (!cost && _setCost)         { F_NoCost.SetValue(p, false); _setCost = false; M_Update.Invoke(p, null); }
                }
                catch { }
            }

            // The piece list was already refreshed above if only the cost changed.
            if (want == _active) return;
            _active = want;
            try { if (p != null) M_Update.Invoke(p, null); }
            catch { }
        }

        /// <summary>
        /// Only the remembered state is cleared; the player's fields are left as they are.
        /// </summary>
        public static void Reset(Player p) { _active = false; _setCost = false; }

        public static HashSet<string> KnownOf(Player p) { return F_Known.GetValue(p) as HashSet<string>; }
        public static void SetKnown(Player p, HashSet<string> s) { F_Known.SetValue(p, s); }
    }

    // ----- the construction may use anything in the world ------------------

    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    static class Patch_AllPieces
    {
        // Union every piece in the game into the build menu's known-names set.
        static void Prefix(ref HashSet<string> knownRecipies, Player player)
        {
            if (!AllKnowing.Active || player == null || player != Player.m_localPlayer) return;
            // A copy is used so the player's own earned set is never added to.
            var set = new HashSet<string>(knownRecipies);
            set.UnionWith(AllKnowing.Everything());
            knownRecipies = set;
        }
    }

    // Lend GetAvailableRecipes the unlocked set while it runs, then put the earned one back.
    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    static class Patch_AllRecipes
    {
        static void Prefix(Player __instance, out HashSet<string> __state)
        {
            __state = null;
            if (!AllKnowing.Active || __instance != Player.m_localPlayer) return;
            var known = AllKnowing.KnownOf(__instance);
            if (known == null) return;
            var all = new HashSet<string>(known);
            all.UnionWith(AllKnowing.Everything());
            __state = known;
            // The unlocked set is swapped in only for the length of the call; Postfix or Finalizer
            // puts the earned set back.
            AllKnowing.SetKnown(__instance, all);
        }
        static void Postfix(Player __instance, HashSet<string> __state)
        {
            if (__state != null) AllKnowing.SetKnown(__instance, __state);
        }
        static Exception Finalizer(Player __instance, HashSet<string> __state, Exception __exception)
        {
            // Also runs when the original threw, so the earned set is restored even then.
            // Restoring twice after a normal return sets the same value again and is harmless.
            if (__state != null) AllKnowing.SetKnown(__instance, __state);
            return __exception;
        }
    }


    // ZNetScene.RemoveObjects can throw a NullReferenceException when an entry in its
    // instance dictionary has lost its view. Left alone, the sweep logs the error again
    // every time and floods the console. This clears the dead entries and swallows that
    // error; any other failure is passed on untouched.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    static class Patch_StaleObjects
    {
        static readonly System.Reflection.FieldInfo F_Inst = AccessTools.Field(typeof(ZNetScene), "m_instances");
        static int _fixed;
        // Runs after the original even when it threw, so the exception can be suppressed and the
        // dead entries can be cleaned up.
        static Exception Finalizer(ZNetScene __instance, Exception __exception)
        {
            if (!(__exception is NullReferenceException) || F_Inst == null) return __exception;
            try
            {
                var inst = F_Inst.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
                if (inst == null) return __exception;
                var bad = new List<ZDO>();
                // Collected first and removed afterwards, because removing from a dictionary while
                // enumerating it throws.
                foreach (var kv in inst) if (kv.Value == null || kv.Key == null) bad.Add(kv.Key);
                foreach (var z in bad) if (z != null) inst.Remove(z);
                // No dead entry was found, so the error came from something else and is passed on
                // to be logged.
                if (bad.Count == 0) return __exception;        // it was something else - let it log
                _fixed += bad.Count;
                Plugin.Log.LogWarning("Cleared " + bad.Count + " broken world object(s) that were spamming errors (total " + _fixed + ").");
                return null;                                   // suppressed
            }
            catch { return __exception; }
        }
    }

    // While the mantle is worn, no crafting station is required.
    [HarmonyPatch(typeof(Player), "RequiredCraftingStation")]
    static class Patch_NoStation
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // Only turns a refusal into an approval for the local player; a true result is never
            // changed.
            if (!__result && Plugin.Mantle && __instance == Player.m_localPlayer) __result = true;
        }
    }
}
