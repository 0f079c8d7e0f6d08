/*
 * Fires the blood thunder staff's projectile from the player's hand toward the aim point,
 * borrowing the staff's projectile prefab, speed, attack animation and item data. Look gathers
 * these once ObjectDB exists. Fire builds a hit with the configured lightning damage, or, with no
 * projectile prefab, draws a red bolt and strikes the target directly.
 */
using HarmonyLib;
using UnityEngine;

namespace Allfather
                {
    /// Thunderblood: fires the blood thunder staff's red projectile, or a red bolt when it is missing.
    public static class Thunderblood
    {
        static GameObject _projectile;
        static ItemDrop.ItemData _staff;
        static string _anim;
        static bool _looked;
        static void Look()
        {
            // If ObjectDB is not ready, this returns before setting the flag, so the lookup is
            // tried again on the next Fire.
            if (_looked || ObjectDB.instance == null) return;
            _looked = true;
            // The staff item provides its projectile, speed and animation
            var staffPrefab = ObjectDB.instance.GetItemPrefab("StaffThunderBlood");
            if (staffPrefab != null)
            {
                var drop = staffPrefab.GetComponent<ItemDrop>();
                // The cloned item data is passed to the projectile as the weapon that fired it.
                _staff = drop.m_itemData.Clone();
                _staff.m_dropPrefab = staffPrefab;
                var att = drop.m_itemData.m_shared.m_attack;
                if (att != null)
                {
                    _projectile = att.m_attackProjectile;
                    // The staff's speed is used only when it is above 1, and never below 45; for
                    // example 30 becomes 45. Otherwise the default of 60 stays.
                    if (att.m_projectileVel > 1f) _vel = Mathf.Max(att.m_projectileVel, 45f);
                    _anim = att.m_attackAnimation;
                }
            }
            if (_projectile == null && ZNetScene.instance != null)
                _projectile = ZNetScene.instance.GetPrefab("staff_thunderblood_projectile");
            Plugin.Log.LogInfo("Thunderblood: projectile=" + (_projectile != null ? _projectile.name : "none") + " speed=" + _vel + " anim=" + _anim);
        }
        static float _vel = 60f;
        public static void Fire(Player p, bool first)
        {
            Look(); Fx.Init();
            // The animation and the launch sound play only when first is true.
            if (first) Combat.Anim(p, _anim);
            var origin = Combat.Hand(p) + Vector3.up * 0.2f;
            Combat.Aim(p, 120f, out var target, out var aimed);
            var foe = Combat.TargetInCone(p, 120f, 5f);
            // aiming at the sky: target the foe in the cone instead
            if (foe != null && aimed == null) target = foe.GetCenterPoint();
            var dir = (target - origin).normalized;
            Fx.SpawnNamed(Fx.RedLaunchFx, origin);
            if (first) Fx.SpawnNamed(Fx.RedSfx, origin);

            if (_projectile != null)
            {
                var go = Object.Instantiate(_projectile, origin, Quaternion.LookRotation(dir));
                var proj = go.GetComponent<IProjectile>();
                var hit = Combat.Hit(p, origin, dir);
                hit.m_damage.m_lightning = Plugin.ThunderbloodDamage.Value;
                // Pierce is 30% of the lightning damage; for example 100 gives 30.
                hit.m_damage.m_pierce = Plugin.ThunderbloodDamage.Value * 0.3f;
                hit.m_pushForce = 40; hit.m_staggerMultiplier = 2f;
                // A prefab without an IProjectile component is still spawned, but it is never set
                // up.
                if (proj != null) proj.Setup(p, dir * _vel, 10f, hit, _staff, null);
            }
            else
            {
                // fallback: our own red bolt
                Fx.Bolt(origin, target, 0.5f, new Color(1f, 0.15f, 0.15f), 0.18f);
                Powers.Strike(p, target, Plugin.ThunderbloodDamage.Value, 3f);
            }
        }
    }
}
