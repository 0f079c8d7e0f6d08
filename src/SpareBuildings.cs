/*
 * Stops building pieces from taking damage from the local player or their tamed creatures while
 * Plugin.Mantle is set and Plugin.Destruction is off. Block makes the decision, and the two
 * prefixes skip WearNTear.Damage and its RPC handler whenever it returns true.
 */
using HarmonyLib;
using UnityEngine;
namespace Allfather
{
    public static class SpareBuildings
    {
        /// <summary>
        /// Holds the Time.time after which the next info line may be logged, limiting the message
        /// to one per 5 seconds.
        /// </summary>
        static float _logged;
        public static bool Block(HitData hit)
        {
            if (hit == null)
                return false;
            if (Plugin.BuildingDestruction == null || Plugin.Destruction || !Plugin.Mantle)
                return false;
            Player me = Player.m_localPlayer;
            if (me == null)
                return false;
            Character attacker = null;
            // A failing attacker lookup is swallowed and left as null, and a null attacker counts
            // as the player's own hit.
            try { attacker = hit.GetAttacker(); } catch { }
            bool own = attacker == null || attacker == me
                || (attacker.IsTamed() && !attacker.IsPlayer());
            if (!own)
                return false;
            // While Plugin.Disguised is set, the player's own hits still damage buildings unless
            // their skill is ElementalMagic.
            if (Plugin.Disguised && attacker == me && hit.m_skill != Skills.SkillType.ElementalMagic)
                return false;
            if (Time.time > _logged)
            {
                _logged = Time.time + 5f;
                Plugin.Log.LogInfo("Spared a building (" + (attacker != null ? attacker.m_name : "no attacker") + ")");
            }
            return true;
        }
    }
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    static class Patch_SpareBuildings
    {
        static bool Prefix(HitData hit) { return !SpareBuildings.Block(hit); }
    }
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    static class Patch_SpareBuildingsRpc
    {
        static bool Prefix(HitData hit) { return !SpareBuildings.Block(hit); }
    }
}
