/*
 * Harmony patches that change player and character behaviour, most of them only for the local
 * player while the Mantle is on. Prefixes that return false skip the game method and fill __result
 * themselves, as for the guardian power routed to OdinCall.Trigger, the radial check, blocked
 * status effects and Fenrir's interaction. Postfixes raise food, armor and carry values, scale
 * weapon damage, and swap the hover text and HUD power. Flight and the steed replace the debug-fly
 * update and report themselves as flying. The camera patch sets a flag that the scroll-wheel
 * postfix reads to cancel zoom.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Allfather;

[HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
static class Patch_OdinPower
{
    /// <summary>
    /// Skipping the original means the vanilla guardian power never runs for the local player under
    /// the Mantle; Trigger's true becomes the result.
    /// </summary>
    static bool Prefix(Player __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer || !Plugin.Mantle) return true;
        __result = OdinCall.Trigger(__instance);
        return false;
    }
}

// keep the mouse look unchanged while our power wheel is up
[HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
static class Patch_MouseLook
{
    /// <summary>
    /// False skips the vanilla mouse look only for the local player while the wheel is open.
    /// </summary>
    static bool Prefix(Player __instance) =>
        !(Plugin.WheelOpen && __instance == Player.m_localPlayer);
}

[HarmonyPatch(typeof(Player), nameof(Player.CheckKeyboardRadialPressed))]
static class Patch_VanillaRadial
{
    static bool Prefix(ref bool __result)
    {
        if (!Plugin.Mantle) return true;
        // While the wheel key is held or the wheel is open, the vanilla radial check reports not
        // pressed.
        if (ZInput.GetKey(Plugin.WheelKey.Value, false) || Plugin.WheelOpen) { __result = false; return false; }
        return true;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
static class Patch_Controls
{
    /// <summary>
    /// Flags are rewritten by ref before the vanilla method reads them. The checks add up: any
    /// condition can clear a flag and none sets one back.
    /// </summary>
    static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool dodge)
    {
        if (__instance != Player.m_localPlayer || !Plugin.Mantle) return;
        // Records a non-block secondary press from the flags as received, before the wheel check
        // below can clear them.
        if (secondaryAttack && !block && !blockHold) Plugin.LastPowerAttack = Time.time;
        // powers replace combat input: a shot must never swing the axe
        if (Plugin.WheelOpen) { attack = attackHold = secondaryAttack = secondaryAttackHold = false; }
        // Any power other than Normal clears the primary attack but lets secondary attack through.
        if (Plugin.Current != Power.Normal) { attack = attackHold = false; }
        if (Plugin.Flying) { jump = false; crouch = false; dodge = false; }  // flight uses space/ctrl; no roll
        if (ChargedJump.Suppress) jump = false;                              // held to charge
        if (Shapeshift.Active) { attack = attackHold = secondaryAttack = secondaryAttackHold = false; }
    }
}

// flight: the local player counts as flying while it's on
[HarmonyPatch(typeof(Player), nameof(Player.IsDebugFlying))]
static class Patch_IsFlying
{
    static void Postfix(Player __instance, ref bool __result)
    {
        // Only forces true, so vanilla debug flying still reports as before.
        if (Plugin.Flying && __instance == Player.m_localPlayer) __result = true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.IsDebugFlying))]
static class Patch_SteedIsFlying
{
    static void Postfix(Character __instance, ref bool __result)
    {
        if (Steed.Current != null && Steed.Mounted && __instance == Steed.Current) __result = true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateDebugFly))]
static class Patch_Fly
{
    /// <summary>
    /// Looked up once; if the method isn't found it stays null and the ?. below skips the call.
    /// </summary>
    static readonly System.Reflection.MethodInfo EyeRot =
        AccessTools.Method(typeof(Character), "UpdateEyeRotation");
    static bool Prefix(Character __instance, float dt)
    {
        // The steed check comes first, so Steed.Tick drives Fenrir whether or not he is mounted.
        if (Steed.Current != null && __instance == Steed.Current)
        {
            Steed.Tick(__instance, dt);
            return false;
        }
        if (!Plugin.Flying || __instance != Player.m_localPlayer) return true;
        Flight.Tick((Player)__instance, dt);
        // Eye rotation is updated by reflection after Flight.Tick; exceptions are swallowed so
        // flight carries on.
        try { EyeRot?.Invoke(__instance, null); } catch { }
        return false;
    }
}

// damage taken while the Mantle is on: elemental ward, invulnerability and damage scaling
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
static class Patch_Damage
{
    static bool Prefix(Character __instance, HitData hit)
    {
        // This runs before the Mantle check, so Fenrir ignores damage even without the Mantle.
        if (Steed.Current != null && __instance == Steed.Current) return false;    // Fenrir takes no damage
        if (!Plugin.Mantle || __instance != Player.m_localPlayer || hit == null) return true;

        var attacker = hit.GetAttacker();
        if (attacker != null && attacker.GetComponent<TrialSpirit>() != null)
            hit.ApplyModifier(Mathf.Max(.1f, Plugin.TrialStrength.Value));   // the Trial breaks through

        var mul = Plugin.DamageTakenMultiplier.Value;
        // Raiment of the wild — fire, frost and poison are warded
        var ward = 1f - Mathf.Clamp01(Plugin.ElementalResist.Value);
        hit.m_damage.m_fire *= ward;
        hit.m_damage.m_frost *= ward;
        hit.m_damage.m_poison *= ward;
        // Invulnerable mode, or a multiplier of zero or less, drops the hit entirely.
        if (Plugin.Health.Value == HealthMode.Invulnerable || mul <= 0f) return false;
        if (Blink.Invincible) return false;     // brief immunity
        // wearing a beast's shape: being hit by an attacker hurts the form
        if (Shapeshift.Active && hit.GetAttacker() != null) Beast.Hurt((Player)__instance);
        if (hit.m_hitType == HitData.HitType.Fall && Plugin.NoFallDamage.Value) return false;
        // Only reductions apply here; 0.5 halves the hit, and 1 or more leaves it unchanged.
        if (mul < 1f) hit.ApplyModifier(mul);
        return true;
    }
}

// Ethereal Armor — always shows the chosen set (purely cosmetic, stats stay real)
[HarmonyPatch(typeof(Player), nameof(Player.SetupVisEquipment))]
static class Patch_EtherealArmor
{
    static void Postfix(Player __instance, VisEquipment visEq, bool isRagdoll)
    {
        if (isRagdoll || visEq == null || __instance != Player.m_localPlayer || !Plugin.Mantle) return;
        // A disguise takes priority and always skips the ethereal set; with civilian clothes off,
        // the vanilla visuals stay.
        if (Plugin.Disguised)
        {
            if (Plugin.CivilianClothes.Value)                       // civilian clothes
                ArmorSets.Wear(visEq, ArmorSets.Civilian ?? ArmorSets.NewCivilian(), true);
            return;                                                 // a disguise pauses the set too
        }
        if (!Plugin.EtherealArmor.Value) return;
        ArmorSets.Wear(visEq, ArmorSets.Current, false);
    }
}

// the God gorges and the God never tires — apparent stats that carry into combat
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
static class Patch_GodStats
{
    static void Postfix(Player __instance, ref float hp, ref float stamina)
    {
        if (__instance != Player.m_localPlayer || !Plugin.Mantle) return;
        // Both values are floored at the same GodHealth setting; higher real values are kept.
        hp = Mathf.Max(hp, Plugin.GodHealth.Value);
        stamina = Mathf.Max(stamina, Plugin.GodHealth.Value);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
static class Patch_GodArmor
{
    static void Postfix(Player __instance, ref float __result)
    {
        // Flat bonus added on top of the real armor.
        if (__instance == Player.m_localPlayer && Plugin.Mantle) __result += Plugin.GodArmor.Value;
    }
}

// Divine Infusions strike terrible
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new Type[] { typeof(int), typeof(float) })]
static class Patch_DivineDamage
{
    static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        // Divine and blessing bonuses multiply; a divine multiplier of 3 with the blessing gives
        // 6x. The blessing check asks only whether the local player has this item equipped.
        if (Armory.IsDivine(__instance) && !Armory.IsPlain(__instance))  // plain weapons stay plain
            __result.Modify(Plugin.DivineDamageMultiplier.Value);
        if (OdinCall.Blessed && Plugin.Mantle
            && Player.m_localPlayer != null && Player.m_localPlayer.IsItemEquiped(__instance))
            __result.Modify(2f);
    }
}

// no camera zoom while the wheel or the config menu is open
[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
static class Patch_NoZoomInWheel
{
    /// <summary>
    /// True only during UpdateCamera, between prefix and postfix.
    /// </summary>
    public static bool InCamera;
    static void Prefix() => InCamera = true;
    static void Postfix() => InCamera = false;
    // reset the flag even when the camera update throws
    static Exception Finalizer(Exception __exception) { InCamera = false; return __exception; }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
static class Patch_NoScrollForCamera
{
    static void Postfix(ref float __result)
    {
        // Scroll is zeroed only when read from inside UpdateCamera, so other readers still get the
        // value.
        if (Patch_NoZoomInWheel.InCamera && (Plugin.WheelOpen || ConfigMenu.Open)) __result = 0f;
    }
}

// Raiment of the wild — cold, freezing, burning, poison and frost effects never take hold
static class ElementalShield
{
    /// <summary>
    /// Shared by both AddStatusEffect patches. It is true only when the Mantle is on, resist is
    /// positive, the SEMan belongs to the local player and the hash is one of the five listed
    /// effects.
    /// </summary>
    public static bool Blocks(SEMan se, int hash)
    {
        if (!Plugin.Mantle || Plugin.ElementalResist.Value <= 0f) return false;
        // F_Char is a static field, set before Blocks first runs. If the field wasn't found, c is
        // null and nothing is blocked.
        var c = F_Char?.GetValue(se) as Character;
        if (c == null || c != Player.m_localPlayer) return false;       // only the local player
        return hash == SEMan.s_statusEffectCold || hash == SEMan.s_statusEffectFreezing
            || hash == SEMan.s_statusEffectBurning || hash == SEMan.s_statusEffectPoison
            || hash == SEMan.s_statusEffectFrost;
    }
    static readonly System.Reflection.FieldInfo F_Char =
        AccessTools.Field(typeof(SEMan), "m_character");
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
static class Patch_NoColdByHash
{
    static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
    {
        if (!ElementalShield.Blocks(__instance, nameHash)) return true;
        // A blocked effect returns null, as if nothing had been added.
        __result = null; return false;
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
static class Patch_NoColdBySE
{
    static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
    {
        // A null status effect is passed on to vanilla unchanged.
        if (statusEffect == null || !ElementalShield.Blocks(__instance, statusEffect.NameHash())) return true;
        __result = null; return false;
    }
}

// Sprint-leap — jump harder while running (full sprint only, not walking)
[HarmonyPatch(typeof(Character), nameof(Character.Jump))]
static class Patch_SprintJump
{
    /// <summary>
    /// __state holds the original forces only when they were scaled, so the postfix restores them
    /// exactly; force 8 with SprintJump 1.5 jumps at 12, then resets to 8.
    /// </summary>
    static void Prefix(Character __instance, out float[] __state)
    {
        __state = null;
        if (__instance != Player.m_localPlayer || !Plugin.Mantle || Plugin.InForm
            || !__instance.IsRunning()) return;
        __state = new[] { __instance.m_jumpForce, __instance.m_jumpForceForward };
        __instance.m_jumpForce *= Plugin.SprintJump.Value;
        __instance.m_jumpForceForward *= Plugin.SprintJump.Value;
    }
    static void Postfix(Character __instance, float[] __state)
    {
        // Beast.Jumped runs whether or not the forces were scaled.
        if (__instance == Player.m_localPlayer && Shapeshift.Active) Beast.Jumped((Player)__instance);
        if (__state == null) return;
        __instance.m_jumpForce = __state[0];
        __instance.m_jumpForceForward = __state[1];
    }
}

// Fenrir mounting: once he's your steed, E climbs on instead of taming him again
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
static class Patch_RideFenrir
{
    static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        // Only a plain interaction by the local player on the current steed is taken over; hold
        // and alt go to vanilla Interact.
        if (Steed.Current == null || __instance.gameObject != Steed.Current.gameObject
            || user != Player.m_localPlayer || hold || alt) return true;
        // When already mounted, the press is consumed and does nothing.
        if (!Steed.Mounted) Steed.Use((Player)user);
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
static class Patch_FenrirHover
{
    static void Postfix(Tameable __instance, ref string __result)
    {
        // The hover text is replaced outright for the current steed, with or without the Mantle.
        if (Steed.Current != null && __instance.gameObject == Steed.Current.gameObject)
            __result = "Fenrir\n[<color=yellow><b>E</b></color>] Ride";
    }
}

// "The Allfather's Judgement" joins the guardian-power HUD
[HarmonyPatch(typeof(Player), nameof(Player.GetGuardianPowerHUD))]
static class Patch_OdinPowerIcon
{
    /// <summary>
    /// Built once on the first HUD query; its icon is the first one found among the listed items,
    /// and it is not looked up again later.
    /// </summary>
    static StatusEffect _se;
    static void Postfix(Player __instance, ref StatusEffect se, ref float cooldown)
    {
        if (__instance != Player.m_localPlayer || !Plugin.Mantle) return;
        if (_se == null)
        {
            _se = ScriptableObject.CreateInstance<StatusEffect>();
            _se.name = "AllfatherJudgement";
            _se.m_name = "The Allfather's Judgement";
            _se.m_tooltip = "Call Odin himself down upon your foes.";
            foreach (var id in new[] { "HelmetOdin", "CapeOdin", "TrophyEikthyr", "Thunderstone" })
            {
                var pre = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
                var it = pre ? pre.GetComponent<ItemDrop>() : null;
                if (it != null && it.m_itemData.m_shared.m_icons != null && it.m_itemData.m_shared.m_icons.Length > 0)
                { _se.m_icon = it.m_itemData.m_shared.m_icons[0]; break; }
            }
        }
        se = _se;
        // The HUD cooldown shows OdinCall's own timer.
        cooldown = OdinCall.Remaining;
    }
}

// Mantle swings play faster
[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
static class Patch_FastSwingEvents
{
    static readonly FieldInfo F_A = AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");
    static void Postfix(CharacterAnimEvent __instance)
    {
        if (!Plugin.Mantle || __instance != LocalAnim.Get()) return;
        var a = F_A.GetValue(__instance) as Animator;
        if (a != null)
            a.speed = Mathf.Max(a.speed * Plugin.AttackSpeed.Value, Plugin.AttackSpeed.Value * .5f);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
static class Patch_GodCarry
{
    static void Postfix(Player __instance, ref float __result)
    {
        // Floors carry weight at CarryWeight and keeps a higher real value.
        if (__instance == Player.m_localPlayer && Plugin.Mantle) __result = Mathf.Max(__result, Plugin.CarryWeight.Value);
    }
}

[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
static class Patch_FlightPoseLate
{
    static void Postfix(CharacterAnimEvent __instance, float deltaTime)
    {
        var p = Player.m_localPlayer;
        if (p == null || __instance != LocalAnim.Get()) return;
        // Runs after vanilla CustomLateUpdate whenever a local player exists. PosedFrame is set
        // only if both calls succeed, and errors are logged instead of thrown.
        try { FlightPose.Tick(p, deltaTime); FlightPose.Reach(p); FlightPose.PosedFrame = Time.frameCount; }
        catch (Exception e) { Plugin.Log.LogWarning("FlightPose: " + e.Message); }
    }
}
