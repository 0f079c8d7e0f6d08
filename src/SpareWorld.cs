/*
 * Shields trees, logs, destructibles and mine rocks from the local player's ElementalMagic hits
 * while Plugin.Mantle is set, unless Plugin.Destruction or Combat.Mining is on. Each prefix
 * returns the negation of Block, so a true result skips that object type's Damage method entirely.
 */
using HarmonyLib;
namespace Allfather
{
    public static class SpareWorld
    {
        public static bool Block(HitData hit)
        {
            if (hit == null)
                return false;
            // A null Plugin.BuildingDestruction turns the protection off, just as it does in
            // SpareBuildings.
            if (Plugin.BuildingDestruction == null || Plugin.Destruction || !Plugin.Mantle || Combat.Mining)
                return false;
            if (hit.m_skill != Skills.SkillType.ElementalMagic)
                return false;
            Player me = Player.m_localPlayer;
            Character attacker = null;
            try { attacker = hit.GetAttacker(); } catch { }
            // Unlike SpareBuildings, a missing attacker or a tamed creature is not spared here. A
            // hit is blocked only when it is credited to the local player, for example a player's
            // ElementalMagic strike on a tree.
            return me != null && attacker == me;
        }
    }
    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    static class Patch_SpareTree
    {
        static bool Prefix(HitData hit) { return !SpareWorld.Block(hit); }
    }
    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
    static class Patch_SpareLog
    {
        static bool Prefix(HitData hit) { return !SpareWorld.Block(hit); }
    }
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    static class Patch_SpareDestructible
    {
        static bool Prefix(HitData hit) { return !SpareWorld.Block(hit); }
    }
    [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
    static class Patch_SpareMineRock
    {
        static bool Prefix(HitData hit) { return !SpareWorld.Block(hit); }
    }
    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    static class Patch_SpareMineRock5
    {
        static bool Prefix(HitData hit) { return !SpareWorld.Block(hit); }
    }
}
