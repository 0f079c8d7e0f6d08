using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace Allfather
{
    /// <summary>
    /// Fires on the island burn forever: whenever a fire there is updated by
    /// its owner, its fuel is topped up to the maximum. Fires elsewhere in the
    /// world still use wood as usual.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    internal static class Patch_EternalFires
    {
        /// <summary>
        /// If the field is not found, the patch does nothing and fuel works as usual.
        /// </summary>
        private static readonly FieldInfo F_View =
            AccessTools.Field(typeof(Fireplace), "m_nview");

        private static void Prefix(Fireplace __instance)
        {
            if (__instance == null || F_View == null)
                return;

            ZNetView view = F_View.GetValue(__instance) as ZNetView;
            // Only the owner writes fuel, so clients do not write it against each other.
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;

            if (!Island.Contains(__instance.transform.position))
                return;

            // This runs before UpdateFireplace, so that update sees full fuel. It writes only when
            // fuel is below the maximum.
            ZDO zdo = view.GetZDO();
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel)
                zdo.Set(ZDOVars.s_fuel, __instance.m_maxFuel);
        }
    }
}
