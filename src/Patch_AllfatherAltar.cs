/*
 * Lets the local player summon an altar's boss without an offering while Plugin.Mantle is set. The
 * prefix lets the game's own Interact run whenever the call is a hold, the user is someone else, a
 * reflected private method is missing, or an exception is thrown. Otherwise it first checks for a
 * spawn already queued. If there is none, it plays lightning, valknut, thunder and shake effects
 * at the altar. It then shows a random summoning line and calls the game's spawn routine at the
 * position the game picks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace Allfather
{
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.Interact))]
    static class Patch_AllfatherAltar
    {
        /// <summary>
        /// Each is looked up once by name and may be null if OfferingBowl has no method of that
        /// name, which the prefix checks before any Invoke.
        /// </summary>
        static readonly MethodInfo M_Queued =
            AccessTools.Method(typeof(OfferingBowl), "IsBossSpawnQueued");
        static readonly MethodInfo M_Pos =
            AccessTools.Method(typeof(OfferingBowl), "GetSpawnPosition");
        static readonly MethodInfo M_Spawn =
            AccessTools.Method(typeof(OfferingBowl), "InitiateSpawnBoss");

        static readonly string[] Lines = {
            "The Allfather needs no offering. {0}, come forth!",
            "By Odin's will alone: {0} rises.",
            "No tribute. No sacrifice. Only a god's command. {0}, answer!",
            "The altar trembles at your touch. {0} is called."
        };

        static bool Prefix(OfferingBowl __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (hold || !Plugin.Mantle || user == null || user != Player.m_localPlayer
                || __instance.m_bossPrefab == null)
                return true;
            if (M_Queued == null || M_Pos == null || M_Spawn == null)
                return true;
            try
            {
                // A spawn already in progress ends the interaction as failed instead of letting
                // the original run and start another.
                if ((bool)M_Queued.Invoke(__instance, null))
                {
                    __result = false;
                    return false;
                }
                var boss = __instance.m_bossPrefab.GetComponent<Character>();
                // Uses the boss's localized display name, or the prefab's object name when the
                // prefab has no Character component.
                string name = boss != null
                    ? Localization.instance.Localize(boss.m_name)
                    : __instance.m_bossPrefab.name;
                Vector3 p = __instance.transform.position;
                Fx.Init();
                Fx.Bolt(p + Vector3.up * 100f, p, 1.5f, Color.white, 0.5f);
                Fx.Bolt(p + Vector3.up * 100f, p, 0.9f, Fx.BoltColor, 0.6f);
                Fx.Valknut(p + Vector3.up * 4f, 2.5f, new Color(1f, 0.8f, 0.4f), 2f);
                Fx.SpawnNamed(Fx.ThunderSfx, p);
                Fx.Shake(p, 3f);
                ((Player)user).Message(MessageHud.MessageType.Center,
                    string.Format(Lines[UnityEngine.Random.Range(0, Lines.Length)], name), 0, null, false);
                // The position comes from the game's own routine and is handed straight to
                // InitiateSpawnBoss together with false.
                Vector3 sp = (Vector3)M_Pos.Invoke(__instance, null);
                M_Spawn.Invoke(__instance, new object[] { sp, false });
                __result = true;
                // Returning false means the original Interact never runs for this press.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Altar: " + e.Message);
                return true;
            }
        }
    }
}
