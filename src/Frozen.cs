using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace Allfather;

/// <summary>
/// Frost action. While frozen, a creature stops entirely: animation speed 0, movement zeroed
/// every FixedUpdate. The Character.UpdateMotion prefix catches the movement, and the
/// CharacterAnimEvent postfix below locks the animator - without that, frozen creatures walk
/// in place. Works on every creature in the game: boss, pet, minion, anyone.
/// A frost-tinted additive material is appended to the creature's own meshes as a shell over
/// its body - that IS the "crystal form".
/// </summary>
public class Frozen : MonoBehaviour
{
    /// <summary>
    /// Count of live Frozen components; IsFrozen and the animator postfix skip all lookups when it
    /// is zero, so every Count++ must be matched by exactly one decrement in Thaw.
    /// </summary>
    public static int Count;

    public float Until;
    public Color Tint = Fx.FrostColor;

    readonly List<Renderer> _tinted = new List<Renderer>();
    public System.Action<Character> OnThaw;

    private static readonly System.Reflection.FieldInfo F_Anim =
        AccessTools.Field(typeof(Character), "m_animator");
    private static readonly System.Reflection.FieldInfo F_Body =
        AccessTools.Field(typeof(Character), "m_body");

    Character _c;
    Animator _a;
    Rigidbody _b;
    Material _mat;

    /// <summary>
    /// False when nothing is frozen anywhere, without a GetComponent call; a disabled Frozen does
    /// not count.
    /// </summary>
    public static bool IsFrozen(Character c)
    {
        if (Count <= 0 || c == null) return false;
        Frozen f = c.GetComponent<Frozen>();
        return f != null && f.enabled;
    }

    /// <summary>
    /// Refreezing an already frozen creature only extends Until to the later end time; the tint of
    /// the first freeze is kept and Count is not raised again. Returns null for a null or dead
    /// creature.
    /// </summary>
    public static Frozen Freeze(Character c, float seconds, Color tint, Action<Character> onThaw = null)
    {
        if (c == null || c.IsDead()) return null;
        Frozen f = c.GetComponent<Frozen>();
        if (f == null)
        {
            f = c.gameObject.AddComponent<Frozen>();
            f.Tint = tint;
            f.Init(c);
            Count++;
        }
        // Max keeps a shorter second freeze from cutting a longer one short: frozen until 10,
        // refrozen at 8 for 1 second stays until 10.
        f.Until = Mathf.Max(f.Until, Time.time + seconds);
        // A new callback replaces the old one; passing null keeps the one already set.
        if (onThaw != null) f.OnThaw = onThaw;
        return f;
    }

    void Init(Character c)
    {
        _c = c;
        _a = F_Anim.GetValue(c) as Animator;
        _b = F_Body.GetValue(c) as Rigidbody;

        // the crystal form: append a frost additive shell to every mesh of the creature.
        _mat = new Material(Fx.AddShader);
        // Scaled to 45% so the additive shell brightens the body without washing it out.
        Color c0 = new Color(Tint.r * 0.45f, Tint.g * 0.45f, Tint.b * 0.45f, 1f);
        _mat.color = c0;
        if (_mat.HasProperty("_TintColor")) _mat.SetColor("_TintColor", c0);
        GameObject vis = c.GetVisual();
        if (vis != null)
            foreach (Renderer r in vis.GetComponentsInChildren<Renderer>())
            {
                // Only mesh renderers get the shell; particle, line and trail renderers are
                // skipped.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                Material[] old = r.sharedMaterials;
                Material[] nm = new Material[old.Length + 1];
                old.CopyTo(nm, 0);
                nm[old.Length] = _mat;
                // The shell is appended after the creature's own materials so they stay in place;
                // Thaw removes it by reference.
                r.sharedMaterials = nm;
                _tinted.Add(r);
            }
    }

    /// <summary>
    /// Called from both Update and FixedUpdate so that neither the animator nor the physics step
    /// can move the creature for a frame.
    /// </summary>
    void Hold()
    {
        if (_a != null) _a.speed = 0f;
        // Kinematic bodies are skipped, as velocity is not set on them.
        if (_b != null && !_b.isKinematic)
        {
            _b.linearVelocity = Vector3.zero;
            _b.angularVelocity = Vector3.zero;
        }
    }

    void Update()
    {
        // A dead or missing creature thaws at once, which removes the shell and releases the
        // count.
        if (Time.time > Until || _c == null || _c.IsDead())
        {
            Thaw();
            return;
        }
        Hold();
    }

    void FixedUpdate()
    {
        Hold();
    }

    void Thaw()
    {
        if (_a != null) _a.speed = 1f;
        foreach (Renderer r in _tinted)
        {
            if (r == null) continue;
            Material[] cur = r.sharedMaterials;
            List<Material> keep = new List<Material>();
            foreach (Material m in cur) if (m != _mat) keep.Add(m);
            r.sharedMaterials = keep.ToArray();
        }
        _tinted.Clear();
        // The callback is taken and cleared before Destroy so it runs only once, even if Thaw is
        // reached again.
        Action<Character> cb = OnThaw;
        OnThaw = null;
        Count = Mathf.Max(0, Count - 1);
        Destroy(this);
        // Runs only for a creature that is still alive, so a victim that died while frozen does
        // not shatter.
        if (cb != null && _c != null && !_c.IsDead()) cb(_c);
    }
}

/// <summary>Frozen creatures skip their movement update.</summary>
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class Patch_FrozenMotion
{
    static bool Prefix(Character __instance)
    {
        return !Frozen.IsFrozen(__instance);
    }
}

/// <summary>
/// Locks the animator of frozen creatures; with the mantle on, the local player's attacks
/// play at least at the configured attack speed.
/// </summary>
[HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
internal static class Patch_FrozenAnim
{
    private static readonly System.Reflection.FieldInfo F_C =
        AccessTools.Field(typeof(CharacterAnimEvent), "m_character");
    private static readonly System.Reflection.FieldInfo F_A =
        AccessTools.Field(typeof(CharacterAnimEvent), "m_animator");

    static void Postfix(CharacterAnimEvent __instance)
    {
        // Returns early unless something is frozen or the mantle is on; with only the mantle on,
        // only the local player's animator is looked at.
        if (Frozen.Count <= 0 && !Plugin.Mantle) return;
        if (Frozen.Count <= 0 && __instance != LocalAnim.Get()) return;
        Character ch = F_C.GetValue(__instance) as Character;
        if (ch == null) return;
        Animator anim = F_A.GetValue(__instance) as Animator;
        if (anim == null) return;
        if (Frozen.IsFrozen(ch))
        {
            // Reset each fixed step because the game's own code can restore the animator speed.
            anim.speed = 0f;
            return;
        }
        if (Plugin.Mantle && ch == Player.m_localPlayer && ch.InAttack())
            anim.speed = Mathf.Max(anim.speed, Plugin.AttackSpeed.Value);
    }
}
