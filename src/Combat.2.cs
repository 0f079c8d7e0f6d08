using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    // Shared primitives for every combat power: aiming, targeting, damage, object smashing
    // and casting gestures.
    public static class Combat
    {
        /// <summary>
        /// -1 marks a mask not yet built. Each mask is resolved from layer names once, on first
        /// use.
        /// </summary>
        static int _aimMask = -1, _charMask = -1, _solidMask = -1;
        public static int AimMask { get { if (_aimMask == -1) _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
            "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"); return _aimMask; } }
        public static int CharMask { get { if (_charMask == -1) _charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv"); return _charMask; } }
        public static int SolidMask { get { if (_solidMask == -1) _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle"); return _solidMask; } }

        public static bool IsFoe(Character c, Player p)
        {
            return c != null && c != p && !c.IsDead() && !c.IsPlayer() && !c.IsTamed();
        }

        // Camera-forward ray starting just short of the player (so the player's own body
        // never eats the hit), walked past the player and allies until a real surface within `range`.
        public static bool Aim(Player p, float range, out Vector3 point, out Collider col)
        {
            col = null;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) { point = p.transform.position + p.transform.forward * range; return false; }
            // The ray starts at the player's depth along the camera axis, minus 0.3, and never
            // behind the camera. For example, with the player 4 units in front of the camera, the
            // ray starts 3.7 units out. This keeps geometry between the camera and the player from
            // ending the aim.
            float lead = Mathf.Max(0f, Vector3.Dot(p.GetCenterPoint() - cam.position, cam.forward) - 0.3f);
            Ray ray = new Ray(cam.position + cam.forward * lead, cam.forward);
            // Range is checked from the player, not from the camera, so the ray reaches 30 units
            // further and the real limit is applied below.
            RaycastHit[] hits = Physics.RaycastAll(ray, range + 30f, AimMask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, and the walk below depends on
            // nearest-first.
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in hits)
            {
                if (h.collider.GetComponentInParent<Player>() == p) continue;
                Character hc = h.collider.GetComponentInParent<Character>();
                if (hc != null && (hc.IsTamed() || hc == Steed.Current)) continue;   // allies are not the mark
                // Hits are sorted, so the first surface past range from the player means every
                // later one is past range too.
                if (Vector3.Distance(h.point, p.transform.position) > range) break;
                point = h.point; col = h.collider; return true;
            }
            point = cam.position + cam.forward * range;
            return false;
        }

        // The foe nearest the crosshair within a narrow cone of camera-forward and within range of the player.
        public static Character TargetInCone(Player p, float range, float coneDeg)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam == null) return null;
            Character best = null; float bestScore = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsFoe(c, p)) continue;
                Vector3 to = c.GetCenterPoint() - cam.position;
                float d = to.magnitude;
                // This is a cheap pre-filter on camera distance with 10 units of slack. The exact
                // range check is against the player's position on the next line.
                if (d > range + 10f) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
                float ang = Vector3.Angle(cam.forward, to);
                // The cone is capped at 4 degrees whatever the caller asks for. PointThen passes 6
                // and still gets 4.
                if (ang > Mathf.Min(coneDeg, 4f)) continue;
                // The angle dominates and distance only breaks near-ties. A foe at 2 degrees and
                // 50 units scores 3.0, which beats one at 3 degrees and 10 units, scoring 3.2.
                float score = ang + d * 0.02f;
                if (score < bestScore) { bestScore = score; best = c; }
            }
            return best;
        }

        // The right hand's attach point, else a spot beside and above the chest.
        public static Vector3 Hand(Player p)
        {
            try
            {
                var ve = Traverse.Create(p).Field("m_visEquipment").GetValue<VisEquipment>();
                if (ve != null && ve.m_rightHand != null) return ve.m_rightHand.position;
            }
            catch { }
            return p.GetCenterPoint() + p.transform.right * 0.3f + Vector3.up * 0.4f;
        }

        public static HitData Hit(Player p, Vector3 point, Vector3 dir)
        {
            HitData h = new HitData();
            h.m_point = point;
            // A near-zero direction cannot be normalized, so a fixed forward is used instead.
            h.m_dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            h.SetAttacker(p);
            h.m_toolTier = 100;
            h.m_skill = Skills.SkillType.ElementalMagic;
            h.m_ranged = true;
            h.m_blockable = true;
            h.m_dodgeable = false;
            return h;
        }

        public static void Damage(Character c, HitData hit)
        {
            // The modifiers multiply. For example, blessed (2) times a setting of 1.5 times a form
            // multiplier of 1.2 gives 3.6 times the damage.
            if (OdinCall.Blessed) hit.ApplyModifier(2f);        // the blessing doubles the hit
            // A setting within 0.001 of 1 is skipped. Negative settings are clamped to 0, which
            // zeroes the hit.
            if (Mathf.Abs(Plugin.PowerDamage.Value - 1f) > 0.001f) hit.ApplyModifier(Mathf.Max(0, Plugin.PowerDamage.Value));
            if (Shapeshift.Active) hit.ApplyModifier(Shapeshift.DamageMult);     // the form's damage multiplier
            try { c.Damage(hit); }
            catch (Exception e) { Plugin.Log.LogDebug("Damage failed: " + e.Message); }
        }

        // Everything destructible in a sphere (not creatures, not players) takes a hit,
        // nearest first: a few right away, the rest spread over later frames.
        public static void SmashObjects(Player p, Vector3 center, float radius, float dmg) { SmashObjects(p, center, radius, dmg, new HashSet<IDestructible>()); }
        public static void SmashObjects(Player p, Vector3 center, float radius, float dmg, HashSet<IDestructible> seen) { SmashObjects(p, center, radius, dmg, seen, false); }
        // Blast(): an area attack. When building damage is on it also hits built pieces
        // within the radius.
        public static void Blast(Player p, Vector3 center, float radius, float dmg)
        {
            SmashObjects(p, center, radius, dmg, new HashSet<IDestructible>(), Plugin.DamageBuildings.Value);
        }

        public static void Blast(Player p, Vector3 center, float radius, float dmg, HashSet<IDestructible> seen)
        {
            SmashObjects(p, center, radius, dmg, seen, Plugin.DamageBuildings.Value);
        }

        public static void SmashObjects(Player p, Vector3 center, float radius, float dmg, HashSet<IDestructible> seen, bool buildings)
        {
            List<KeyValuePair<IDestructible, Collider>> found = new List<KeyValuePair<IDestructible, Collider>>();
            foreach (Collider col in Physics.OverlapSphere(center, radius, SolidMask, QueryTriggerInteraction.Ignore))
            {
                IDestructible d = col.GetComponentInParent<IDestructible>();
                // The `seen` set is filled across calls that share it, so each object is hit at
                // most once per chain of blasts. Several colliders of one object also count once.
                if (d == null || seen.Contains(d)) continue;
                if (d is Character) continue;                       // creatures are not smashed here
                Component comp = d as Component;
                // Anything belonging to a player, including the caster, is left alone.
                if (comp != null && comp.GetComponentInParent<Player>() != null) continue;
                // Built pieces carry WearNTear and are only hit when `buildings` is true.
                if (!buildings && comp != null && comp.GetComponentInParent<WearNTear>() != null) continue;
                seen.Add(d); found.Add(new KeyValuePair<IDestructible, Collider>(d, col));
            }
            if (found.Count == 0) return;
            // Objects are ordered by distance from the center to the collider's transform, not to
            // the nearest surface point.
            found.Sort((x, y) => { Vector3 a = x.Value.transform.position - center, b = y.Value.transform.position - center; return a.sqrMagnitude.CompareTo(b.sqrMagnitude); });
            // At most 12 objects are hit in this frame. The rest go to SmashRest.
            int now = Mathf.Min(found.Count, 12);
            for (int i = 0; i < now; i++) Hit1(p, found[i].Key, found[i].Value, center, dmg);
            if (found.Count > now && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(SmashRest(p, found, now, center, dmg));
        }

        static IEnumerator SmashRest(Player p, List<KeyValuePair<IDestructible, Collider>> list, int from, Vector3 center, float dmg)
        {
            // No more than 300 objects in total are ever hit by one call. Anything beyond that is
            // dropped.
            int end = Mathf.Min(list.Count, 300);
            for (int i = from; i < end; i++)
            {
                // The work stops if the caster is gone.
                if (p == null) yield break;
                // A collider destroyed since the scan is skipped, so objects broken in earlier
                // frames are not hit again.
                if (list[i].Value != null) Hit1(p, list[i].Key, list[i].Value, center, dmg);
                // The loop pauses a frame after every 20 hits. Starting from 12, the first pause
                // comes after index 31.
                if ((i - from) % 20 == 19) yield return null;
            }
        }

        static void Hit1(Player p, IDestructible d, Collider col, Vector3 center, float dmg)
        {
            // The Component cast uses Unity's null test, which also catches objects destroyed
            // while the hits were queued.
            if (d == null || col == null || !(d as Component)) return;
            var h = Hit(p, col.ClosestPoint(center), col.transform.position - center);
            // Each kind of damage is set so that trees, rocks and pieces all respond. Lightning
            // takes half and fire a quarter of `dmg`.
            h.m_damage.m_chop = dmg; h.m_damage.m_pickaxe = dmg; h.m_damage.m_lightning = dmg * 0.5f; h.m_damage.m_blunt = dmg; h.m_damage.m_fire = dmg * 0.25f;
            try { d.Damage(h); } catch { }
        }

        // --- The ground, for a tap of power: down from above the spot, else the zone heightmap.
        public static Vector3 Ground(Vector3 pos)
        {
            // Casting from 60 units above across 200 units finds ground from 60 above the spot to
            // 140 below it.
            if (Physics.Raycast(pos + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 200f, SolidMask, QueryTriggerInteraction.Ignore))
                return hit.point;
            // When no collider is found, the zone heightmap is used. If that also fails, the spot
            // is returned unchanged.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h))
                return new Vector3(pos.x, h, pos.z);
            return pos;
        }

        // --- The pose: play a casting emote when the body is free to.
        public static void Gesture(Player p, string emote)
        {
            // Emotes are skipped in any state where the body is already busy or locked.
            if (p == null || Plugin.Flying || Plugin.InForm || p.InAttack() || p.IsSwimming() || p.IsAttached() || p.IsDead()) return;
            try { p.StartEmote(emote, true); } catch { }
        }

        public static void FaceAim(Player p)
        {
            if (p == null || Plugin.Flying || p.IsAttached() || p.InAttack() || p.IsSwimming()) return;
            try { p.FaceLookDirection(); } catch { }
        }

        // Point at what you cast at (the foe nearest the crosshair, else the aimed spot),
        // then cast after a short beat.
        public static void PointThen(Player p, float range, Action then)
        {
            if (p == null) return;
            Vector3 at; Collider col; Aim(p, range, out at, out col);
            Character foe = TargetInCone(p, range, 6f);
            // The cone target replaces the aim point only when the aim ray did not already land on
            // a character.
            if (foe != null && (col == null || col.GetComponentInParent<Character>() == null)) at = foe.GetCenterPoint();  // named foe
            FaceAim(p);   // the body and the eyes point together
            FlightPose.PointAt(p, at, 0.4f);
            // Mid-swing, or already in a form: fire now instead of waiting for the pose.
            if (Plugin.Instance == null || p.InAttack() || Plugin.InForm) { then(); return; }
            // The short delay lets the pointing pose show before the spell fires.
            Plugin.Instance.StartCoroutine(After(0.12f, p, then));
        }

        // Keep pointing at the aimed spot while a cast is held.
        public static void HoldPoint(Player p, float range) { Vector3 at; Collider col; Aim(p, range, out at, out col); FaceAim(p); FlightPose.PointAt(p, at, 0.2f); }
        public static void ReachThen(Player p, float hold, Action then)
        {
            if (p == null) return;
            FlightPose.ReachUp(hold);
            if (Plugin.Instance == null || p.InAttack() || Plugin.InForm) { then(); return; }
            Plugin.Instance.StartCoroutine(After(0.2f, p, then));
        }

        static IEnumerator After(float s, Player p, Action then)
        {
            yield return new WaitForSeconds(s);
            // The action is dropped if the player died or was removed during the wait. Its
            // exceptions are logged and not rethrown.
            if (p != null && !p.IsDead()) { try { then(); } catch (Exception e) { Plugin.Log.LogWarning("Power: " + e.Message); } }
        }

        // Optional swing clip (ZSyncAnimation trigger), for anyone wiring real animations in.
        public static void Anim(Player p, string trigger)
        {
            // An empty trigger means no clip, so nothing is sent.
            if (string.IsNullOrEmpty(trigger)) return;
            try { ZSyncAnimation za = p.GetComponent<ZSyncAnimation>(); if (za != null) za.SetTrigger(trigger); }
            catch { }
        }

    }   // Combat
}
