/*
 * Shows a message and a spectral flash when the local player, with Plugin.Mantle set, uses a door
 * that has a key item. The prefix makes the decision and stores it in __state. Harmony passes that
 * value to the postfix after Door.Interact has run.
 */
using HarmonyLib;
using UnityEngine;
namespace Allfather
{
    [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
    static class Patch_AllfatherDoorWords
    {
        /// <summary>
        /// Holds the Time.time until which the message is muted. The postfix sets it 4 seconds
        /// ahead, so presses inside that window stay silent.
        /// </summary>
        static float _said;
        static void Prefix(Door __instance, Humanoid character, bool hold, out bool __state)
        {
            __state = false;
            if (hold || !Plugin.Mantle || character == null || character != Player.m_localPlayer
                || __instance.m_keyItem == null)
                return;
            if (Time.time < _said)
                return;
            var nview = __instance.GetComponent<ZNetView>();
            // A door without a valid ZNetView always qualifies. Otherwise it qualifies only while
            // the state stored in its ZDO is 0.
            __state = nview == null || !nview.IsValid()
                || nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0;
        }
        static void Postfix(Door __instance, bool __state)
        {
            if (!__state)
                return;
            _said = Time.time + 4f;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                "No door is locked for the Allfather", 0, null, false, true);
            Vector3 p = __instance.transform.position + Vector3.up * 1.5f;
            Fx.Init();
            Fx.Flash(p, Fx.SpectralColor, 6f, 10f, 0.6f);
            Fx.Valknut(p, 0.8f, new Color(1f, 0.8f, 0.4f), 1f);
        }
    }
}
