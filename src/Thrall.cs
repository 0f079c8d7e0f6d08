using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

/// <summary>
/// Keeps a commanded creature fighting for the local player: every half
/// second it picks the closest hostile near the player as its target.
/// The mark is stored on the object so it is re-attached after a reload.
/// </summary>
public class Thrall : MonoBehaviour
{
    /// <summary>
    /// Patch_ThrallRebind reads this same ZDO key to restore the component.
    /// </summary>
    public const string Key = "allfather_thrall";
    private MonsterAI _ai;
    private Character _c;
    private ZNetView _nv;

    private static readonly FieldInfo F_Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly MethodInfo M_Alert = AccessTools.Method(typeof(BaseAI), "SetAlerted");

    public static void Bind(Character c)
    {
        if (c == null || c.IsPlayer()) return;
        var nv = c.GetComponent<ZNetView>();
        // Without a valid net view the component is still added, but the mark is not stored.
        if (nv != null && nv.IsValid()) nv.GetZDO().Set(Key, true);
        if (c.GetComponent<Thrall>() == null) c.gameObject.AddComponent<Thrall>();
    }

    private void Awake()
    {
        _ai = GetComponent<MonsterAI>();
        _c = GetComponent<Character>();
        _nv = GetComponent<ZNetView>();
    }

    private float _next;

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        // Runs at most twice a second. A creature that is no longer tamed stops choosing targets.
        if (_ai == null || _c == null || _c.IsDead() || !_c.IsTamed() || F_Target == null) return;
        if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return; // ownership travels as the host changes
        var me = Player.m_localPlayer;
        if (me == null) return;
        var pos = _c.transform.position;
        var mp = me.transform.position;
        // 6400 is 80 squared.
        if ((pos - mp).sqrMagnitude > 6400f) return; // only while near the local player
        var cur = F_Target.GetValue(_ai) as Character;
        // Keeps the current target while it lives, is an enemy, and is within 50 m (2500 = 50²) of
        // the player.
        if (cur != null && !cur.IsDead() && BaseAI.IsEnemy(_c, cur) && (cur.transform.position - mp).sqrMagnitude < 2500f)
            return;
        // Passive animals only count once they are alerted.
        Character best = null;
        float bestScore = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            // Players and tamed creatures are never chosen.
            if (c == null || c == _c || c.IsDead() || c.IsPlayer() || c.IsTamed() || c == Steed.Current) continue;
            if (!BaseAI.IsEnemy(_c, c)) continue;
            var baseAi = c.GetBaseAI();
            if (c.GetFaction() == Character.Faction.AnimalsVeg && (baseAi == null || !baseAi.IsAlerted())) continue;
            float d = Vector3.Distance(c.transform.position, mp);
            if (d > 35f) continue;
            // Favors foes near the thrall, with distance to the player counted at half weight. For
            // example, 10 m from the thrall and 20 m from the player scores 20.
            float score = Vector3.Distance(c.transform.position, pos) + d * 0.5f;
            if (score < bestScore) { bestScore = score; best = c; }
        }
        if (best == null) return;
        F_Target.SetValue(_ai, best);
        // If SetAlerted fails, the target set above still stands.
        try { M_Alert?.Invoke(_ai, new object[] { true }); } catch { }
    }
}

[HarmonyPatch(typeof(MonsterAI), "Start")]
internal static class Patch_ThrallRebind
{
    private static void Postfix(MonsterAI __instance)
    {
        var nv = __instance.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        // Runs on every MonsterAI start, so a marked creature regains the component after a
        // reload.
        if (!nv.GetZDO().GetBool(Thrall.Key, false)) return;
        if (__instance.GetComponent<Thrall>() == null) __instance.gameObject.AddComponent<Thrall>();
    }
}

/// <summary>
/// With the option on, the local player's tamed creatures count as
/// enemies to the player, unless they are frozen.
/// </summary>
[HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
internal static class Patch_HurtFriendlies
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Only turns a false result into true. It never clears an existing hostility.
        if (__result || !Plugin.Mantle || !Plugin.HurtFriendlies.Value) return;
        if (a == null || b == null || a != Player.m_localPlayer) return;
        if (b.IsPlayer() || !b.IsTamed() || b == Steed.Current) return;
        var nv = b.GetComponent<ZNetView>();
        // A positive "allfather_until" keeps a frozen tamed creature out of reach of the player's
        // attacks.
        if (nv != null && nv.IsValid() && nv.GetZDO().GetFloat("allfather_until", 0f) > 0f) return; // bound in gold
        __result = true;
    }
}
