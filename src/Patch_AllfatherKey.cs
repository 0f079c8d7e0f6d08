/*
 * Makes Door.HaveKey report true for the local player while Plugin.Mantle is set; other callers
 * keep the game's result.
 */
using HarmonyLib;
namespace Allfather
{
    [HarmonyPatch(typeof(Door), nameof(Door.HaveKey))]
    static class Patch_AllfatherKey
    {
        static void Postfix(Humanoid player, ref bool __result)
        {
            if (__result || !Plugin.Mantle)
                return;
            if (player != null && player == Player.m_localPlayer)
                __result = true;
        }
    }
}
