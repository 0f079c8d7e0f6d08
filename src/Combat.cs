using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    // Shared combat plumbing for the powers: aiming, target acquisition and damage helpers.
    public static class Combat
    {
        /// <summary>
        /// When set, smashing runs even with destruction off, the visual-only shatter is skipped,
        /// and hits use the Pickaxes skill with blast-centre strikes on large rocks.
        /// </summary>
        public static bool Mining;

        /// <summary>
        /// -1 marks a mask that hasn't been built yet; each mask is resolved from layer names on
        /// first read and then cached.
        /// </summary>
        static int _aimMask = -1, _charMask = -1, _solidMask = -1;
        public static int AimMask
        {
            get
            {
                if (_aimMask == -1) _aimMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                return _aimMask;
            }
        }
        public static int CharMask
        {
            get { if (_charMask == -1) _charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv"); return _charMask; }
        }
        public static int SolidMask
        {
            get { if (_solidMask == -1) _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); return _solidMask; }
        }

        public static bool IsFoe(Character c, Player p)
        {
            // Only live, untamed non-players count, and never the caster itself; a null character
            // is not a foe.
            return c != null && c != p && !c.IsDead() && !c.IsPlayer() && !c.IsTamed();
        }

        // A 3-D aim ray from the camera: returns the world point the player is looking at and the
        // collider struck (if any). Falls back to a point `range` metres along the camera ray.
        public static bool Aim(Player p, float range, out Vector3 point, out Collider col)
        {
            col = null;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) { point = p.transform.position + p.transform.forward * range; return false; }
            // Start the ray past the player's own body — otherwise a player standing inside a wall
            // (or across any solid) aims at themselves and "strikes empty air".
            float skip = Mathf.Max(0f, Vector3.Dot(p.GetCenterPoint() - cam.position, cam.forward) - 0.3f);
            var ray = new Ray(cam.position + cam.forward * skip, cam.forward);
            // The ray runs 30 m past `range` because the cut-off below is measured from the
            // player, who stands ahead of the camera.
            RaycastHit[] hits = Physics.RaycastAll(ray, range + 30f, AimMask, QueryTriggerInteraction.Ignore);
            // Sort by distance so we test the *nearest* collider first, then reject anything not
            // worth hitting (the player, a tamed creature, your own mount) and keep walking outward —
            // so a wall a metre behind the cow you're patting still stops shots *and* smash blasts.
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (RaycastHit h in hits)
            {
                if (h.collider.GetComponentInParent<Player>() == p) continue;
                Character other = h.collider.GetComponentInParent<Character>();
                if (other != null && (other.IsTamed() || other == Steed.Current)) continue;
                // Hits are sorted, so once one lies beyond `range` from the player, every later
                // one is farther along the ray.
                if (Vector3.Distance(h.point, p.transform.position) > range) break;
                point = h.point; col = h.collider; return true;
            }
            // This fallback is measured from the camera itself, not from the skipped start point.
            point = cam.position + cam.forward * range;
            return false;
        }

        // Picks the foe nearest the reticle within a narrow cone (half-angle capped at 4°),
        // limited to `range` from the player.
        public static Character TargetInCone(Player p, float range, float coneDeg)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return null;
            Character best = null; float bestScore = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsFoe(c, p)) continue;
                Vector3 to = c.GetCenterPoint() - cam.position;
                float dist = to.magnitude;
                // A little grace past the aim distance from the camera, but still *range-capped*
                // from the player so a target well past the aim point doesn't qualify.
                if (dist > range + 10f || Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
                float ang = Vector3.Angle(cam.forward, to);
                // The cone never exceeds 4° even when a wider one is passed; a request for 6°
                // still tests at 4°.
                if (ang > Mathf.Min(coneDeg, 4f)) continue;
                // Prefer the target closest to the reticle ray, nudged toward whoever is nearest.
                float score = ang + dist * 0.02f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }

        public static Vector3 Hand(Player p)
        {
            try
            {
                // Reads a private field through Harmony; any failure falls through to an estimated
                // hand position.
                VisEquipment ve = Traverse.Create(p).Field("m_visEquipment").GetValue<VisEquipment>();
                if (ve != null && ve.m_rightHand != null) return ve.m_rightHand.position;
            }
            catch { }
            return p.GetCenterPoint() + p.transform.right * 0.3f + Vector3.up * 0.4f;
        }

        // ---------------- damage ----------------

        public static HitData Hit(Player p, Vector3 point, Vector3 dir)
        {
            var hit = new HitData();
            hit.m_point = point;
            // A near-zero direction can't be normalised meaningfully, so it falls back to world
            // forward.
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            hit.SetAttacker(p);
            hit.m_toolTier = 100;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_ranged = true;
            hit.m_blockable = true;
            hit.m_dodgeable = false;
            return hit;
        }

        public static void Damage(Character c, HitData hit)
        {
            // The modifiers stack multiplicatively. Blessed plus Usurp gives 4x, and a config
            // value of 1.5 makes that 6x. A negative config value is clamped to 0.
            if (OdinCall.Blessed) hit.ApplyModifier(2.0f);
            if (Usurp.Done)       hit.ApplyModifier(2.0f);
            if (Mathf.Abs(Plugin.PowerDamage.Value - 1f) > 0.001f)
                hit.ApplyModifier(Mathf.Max(0f, Plugin.PowerDamage.Value));
            if (Shapeshift.Active) hit.ApplyModifier(Shapeshift.DamageMult);
            // Failures are only logged, so one bad target doesn't abort a caller looping over
            // several.
            try { c.Damage(hit); }
            catch (Exception e) { Plugin.Log.LogDebug("Damage failed: " + e.Message); }
        }

        public static void SmashObjects(Player p, Vector3 center, float radius, float dmg)
        {
            // A fresh set means no de-duplication across calls; pass a shared set so an object is
            // hit once across several blasts.
            SmashObjects(p, center, radius, dmg, new HashSet<IDestructible>());
        }

        public static void SmashObjects(Player p, Vector3 center, float radius, float dmg, HashSet<IDestructible> seen)
        {
            // This path never includes building pieces.
            SmashObjects(p, center, radius, dmg, seen, false);
        }

        // For things the player explicitly *wants* used up — buildings included, provided
        // building destruction is on at all.
        public static void Blast(Player p, Vector3 center, float radius, float dmg)
        {
            SmashObjects(p, center, radius, dmg, new HashSet<IDestructible>(), Plugin.Destruction);
        }

        public static void Blast(Player p, Vector3 center, float radius, float dmg, HashSet<IDestructible> seen)
        {
            SmashObjects(p, center, radius, dmg, seen, Plugin.Destruction);
        }

        // Damage every destructible object (boulders, trees, ores, logs, house pieces) inside the sphere,
        // skipping ones already added to `seen` elsewhere in the batch.
        // Nearest-first, few per frame, hard-capped.
        public static void SmashObjects(Player p, Vector3 center, float radius, float dmg, HashSet<IDestructible> seen, bool buildings)
        {
            if (!Plugin.Destruction && !Mining) return;
            var list = new List<KeyValuePair<IDestructible, Collider>>();
            int visualOnly = 0;
            Collider[] cols = Physics.OverlapSphere(center, radius, SolidMask, QueryTriggerInteraction.Ignore);
            foreach (Collider col in cols)
            {
                // One destructible can own many colliders. The `seen` set makes sure it is queued
                // only once, through the first collider found.
                IDestructible d = col.GetComponentInParent<IDestructible>();
                if (d == null)
                {
                    // Solids that can't be destroyed only get a visual shatter — a few at most,
                    // never terrain or creatures, and not while mining.
                    if (!Mining && visualOnly < 3
                        && col.GetComponentInParent<Heightmap>() == null
                        && col.GetComponentInParent<Character>() == null)
                    {
                        visualOnly++;
                        Flight.Shatter(col, center);
                    }
                    continue;
                }
                if (seen.Contains(d)) continue;
                if (d is Character) continue;
                Component c = d as Component;
                if (c != null && c.GetComponentInParent<Player>() != null) continue;
                // Spare building pieces unless buildings were explicitly asked for.
                if (!buildings && c != null && c.GetComponentInParent<WearNTear>() != null) continue;
                // The object is marked seen when queued, even if the 300 cap later drops it unhit.
                seen.Add(d);
                list.Add(new KeyValuePair<IDestructible, Collider>(d, col));
            }
            if (list.Count == 0) return;
            // Sorts by each collider's transform position, not by its closest surface point.
            list.Sort((x, y) => (x.Value.transform.position - center).sqrMagnitude
                .CompareTo((y.Value.transform.position - center).sqrMagnitude));
            // 12 objects are hit at once and the rest 20 per frame. For 100 objects that is 12
            // now, then 20, 20, 20, 20 and 8 over five frames.
            int now = Mathf.Min(list.Count, 12);
            for (int i = 0; i < now; i++) Hit1(p, list[i].Key, list[i].Value, center, dmg, radius);
            // Without a coroutine host, everything past the first 12 is skipped.
            if (list.Count > now && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(SmashRest(p, list, now, center, dmg, radius));
        }

        static System.Collections.IEnumerator SmashRest(Player p, List<KeyValuePair<IDestructible, Collider>> list,
            int from, Vector3 center, float dmg, float radius)
        {
            // Objects past index 299 are never hit.
            int end = Mathf.Min(list.Count, 300);
            for (int i = from; i < end; i++)
            {
                if (p == null) yield break;
                // The collider may have been destroyed during an earlier frame.
                if (list[i].Value != null) Hit1(p, list[i].Key, list[i].Value, center, dmg, radius);
                if ((i - from) % 20 == 19) yield return null;
            }
        }

        public static void Hit1(Player p, IDestructible d, Collider col, Vector3 center, float dmg, float radius)
        {
            // The cast uses Unity's null check, which catches destroyed objects whose interface
            // reference is still non-null.
            if (d == null || col == null || (d as Component) == null) return;
            HitData h = Hit(p, Closest(col, center), col.transform.position - center);
            h.m_hitCollider = col;
            if (Mining) h.m_skill = Skills.SkillType.Pickaxes;
            // Large rocks: when mining, strike at the blast centre with the blast radius; otherwise
            // strike the rock's whole bounds so it breaks in one go.
            if (d is MineRock5 rock)
            {
                if (Mining)
                {
                    h.m_point = center;
                    h.m_radius = Mathf.Max(1f, radius);
                }
                else
                {
                    // The bounds start at this collider's centre and grow to cover every child
                    // collider. With extents (3, 4, 0) the radius becomes at least 6.
                    var bb = new Bounds(col.bounds.center, Vector3.zero);
                    foreach (Collider c in rock.GetComponentsInChildren<Collider>())
                        if (c != null) bb.Encapsulate(c.bounds);
                    h.m_point = bb.center;
                    h.m_radius = Mathf.Max(radius, bb.extents.magnitude + 1f);
                }
            }
            // For dmg 100 this gives chop 100, pickaxe 100, lightning 50, blunt 100 and fire 25.
            h.m_damage.m_chop = dmg;
            h.m_damage.m_pickaxe = dmg;
            h.m_damage.m_lightning = dmg * 0.5f;
            h.m_damage.m_blunt = dmg; // a crushing power should clear a wreckage pile, not just nick it
            h.m_damage.m_fire = dmg * 0.25f;
            try { d.Damage(h); } catch { }
        }

        public static Vector3 Closest(Collider col, Vector3 p)
        {
            // Unity's ClosestPoint only supports convex mesh colliders, so a non-convex mesh uses
            // its bounding box instead.
            if (col is MeshCollider mc && !mc.convex) return col.bounds.ClosestPoint(p);
            return col.ClosestPoint(p);
        }

        public static Vector3 Ground(Vector3 pos)
        {
            // Casts from 60 m above down 200 m, so it finds ground up to 140 m below `pos`. If
            // that misses, it tries the zone height and then the position unchanged.
            if (Physics.Raycast(pos + Vector3.up * 60f, Vector3.down, out RaycastHit h, 200f, SolidMask, QueryTriggerInteraction.Ignore))
                return h.point;
            float gh;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out gh))
                return new Vector3(pos.x, gh, pos.z);
            return pos;
        }

        public static void Gesture(Player p, string emote)
        {
            if (p == null || Plugin.Flying || Plugin.InForm || p.InAttack() || p.IsSwimming() || p.IsAttached() || p.IsDead()) return;
            try { p.StartEmote(emote, true); } catch { }
        }

        public static void FaceAim(Player p)
        {
            if (p == null || Plugin.Flying || p.IsAttached() || p.InAttack() || p.IsSwimming()) return;
            try { p.FaceLookDirection(); } catch { }
        }

        public static void PointThen(Player p, float range, Action then)
        {
            if (p == null) return;
            Vector3 aim; Collider col;
            Aim(p, range, out aim, out col);
            // A cone target beats the aim ray's first surface, unless that surface already is a creature.
            Character cone = TargetInCone(p, range, 6f);
            if (cone != null && (col == null || col.GetComponentInParent<Character>() == null))
                aim = cone.GetCenterPoint();
            FaceAim(p);
            FlightPose.PointAt(p, aim, 0.4f);
            // Runs the action at once when nothing can host the delay or a pose can't play;
            // otherwise it waits 0.12 s so the point shows first.
            if (Plugin.Instance == null || p.InAttack() || Plugin.InForm) { then(); return; }
            Plugin.Instance.StartCoroutine(After(FlightPose.PointRise, p, then));
        }

        public static void HoldPoint(Player p, float range)
        {
            Vector3 aim; Collider col;
            Aim(p, range, out aim, out col);
            FaceAim(p);
            FlightPose.PointAt(p, aim, 0.2f);
        }

        public static void ReachThen(Player p, float hold, Action then)
        {
            if (p == null) return;
            FlightPose.ReachUp(hold);
            if (Plugin.Instance == null || p.InAttack() || Plugin.InForm) { then(); return; }
            Plugin.Instance.StartCoroutine(After(FlightPose.ReachRise, p, then));
        }

        static System.Collections.IEnumerator After(float s, Player p, Action then)
        {
            yield return new WaitForSeconds(s);
            // The action is dropped if the player is gone or dead when the delay ends; its
            // exceptions are only logged.
            if (p != null && !p.IsDead())
            {
                try { then(); } catch (Exception e) { Plugin.Log.LogWarning("Power: " + e.Message); }
            }
        }

        public static void Anim(Player p, string trigger)
        {
            if (string.IsNullOrEmpty(trigger)) return;
            try
            {
                ZSyncAnimation z = p.GetComponent<ZSyncAnimation>();
                if (z != null) z.SetTrigger(trigger);
            }
            catch { }
        }
    }
}
