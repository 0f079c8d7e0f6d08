/*
 * Casts a frost burst around the player: it plays flashes, rings, shake, sounds and particles,
 * starts two coroutines on the plugin instance, then hits and freezes every foe within FrostRadius
 * of the cast point. Each foe takes half FrostDamage as frost with no push. It is then frozen for
 * FrostFreezeTime, and when it thaws alive the callback shatters it outward from the original cast
 * point. The cast point c0 and the player are captured in that callback, so the thaw hit still
 * pushes away from where the spell landed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Allfather;

/// <summary>
/// Frost action. A frozen creature stops entirely - animation speed 0, movement zeroed
/// every FixedUpdate (Frozen.cs). Works on everything: boss, pet, minion.
/// </summary>
public static class Frost
{
    public static void Cast(Player p)
    {
        Vector3 c0 = p.transform.position;
        float R = Plugin.FrostRadius.Value;

        Fx.Flash(c0 + Vector3.up, Fx.FrostColor, 10f, R * 2f, 1.2f);
        Fx.Ring(c0, R, Fx.FrostColor, 0.7f, 1.4f);
        Fx.Ring(c0, R * 0.6f, Color.white, 0.5f, 0.6f);
        Fx.Shake(c0, 3f);
        Fx.SpawnNamed(Fx.FrostSfx, c0);
        Fx.SpawnNamed(Fx.FrostFx, c0);

        // the shatter, once, when it burst:
        ParticleSystem shatter = Ascension.Particles(c0 + Vector3.up, null, 0f, 1f, 3f, 18f, 1.6f, 0.5f,
            new Color(0.8f, 0.95f, 1f), Color.white, 0.2f);
        shatter.Emit(1500);
        Object.Destroy(shatter.gameObject, 3f);

        // the living signature: cold mist rolling off the frozen circle
        ParticleSystem mist = Ascension.Particles(c0 + Vector3.up * 0.5f, null, 500f, R * 0.6f, 6f, 1f, 1.5f, 0.3f,
            new Color(0.7f, 0.9f, 1f), Color.white, -0.1f);
        Object.Destroy(mist.gameObject, 4f);
        // Emission stops at 1.6s, but the object lives until 4s, so particles already emitted can
        // finish rather than vanish.
        Plugin.Instance.StartCoroutine(StopLater(mist, 1.6f));

        Plugin.Instance.StartCoroutine(Spikes(c0, R));

        List<Character> list = new List<Character>();
        Character.GetCharactersInRange(c0, R, list);
        foreach (Character ch in list)
        {
            if (!Combat.IsFoe(ch, p)) continue;

            HitData hit = Combat.Hit(p, ch.GetCenterPoint(), ch.transform.position - c0);
            // With FrostDamage 40, this first hit deals 20 frost; the thaw later deals 40 frost
            // plus 20 blunt.
            hit.m_damage.m_frost =Plugin.FrostDamage.Value * 0.5f;
            hit.m_pushForce = 0f;
            Combat.Damage(ch, hit);

            // freeze: animation speed 0 + movement zeroed. When it thaws it shatters outward.
            Frozen.Freeze(ch, Plugin.FrostFreezeTime.Value, Fx.FrostColor, (Character d) =>
            {
                Vector3 cp = d.GetCenterPoint();
                Fx.SpawnNamed(Fx.FrostFx, cp);
                Fx.SpawnNamed(Fx.IceBreakSfx, cp);
                Fx.Flash(cp, Fx.FrostColor, 5f, 8f, 0.3f);
                ParticleSystem sh = Ascension.Particles(cp, null, 0f, 0.5f, 0f, 8f, 0.8f, 0.25f,
                    Fx.FrostColor, Color.white, 1.2f);
                sh.Emit(120);
                Object.Destroy(sh.gameObject, 2f);
                // If the caster is gone by thaw time, only the visual shatter plays and no damage
                // is dealt.
                if (p == null) return;
                HitData h = Combat.Hit(p, cp, d.transform.position - c0);
                h.m_damage.m_frost = Plugin.FrostDamage.Value;
                h.m_damage.m_blunt = Plugin.FrostDamage.Value * 0.5f;
                h.m_pushForce = Plugin.FrostPush.Value;
                h.m_staggerMultiplier = 5f;
                Combat.Damage(d, h);
            });
        }
    }

    static IEnumerator StopLater(ParticleSystem ps, float t)
    {
        yield return new WaitForSeconds(t);
        // The null check covers the particle system having been destroyed before the delay ends.
        if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    /// <summary>
    /// Rings of spike objects rising out of the ground, wave after wave outward, each
    /// leaning away from the center.
    /// </summary>
    static IEnumerator Spikes(Vector3 c0, float r)
    {
        const int waves = 5;
        for (int w = 1; w <= waves; w++)
        {
            float rad = r * w / waves;
            // Outer waves get more spikes: 11 at w=1 up to 31 at w=5, so 105 in total, spaced
            // 0.07s apart.
            int n = 6 + w * 5;
            for (int i = 0; i < n; i++)
            {
                // The angle is jittered by up to half a slot, so spikes in one ring never swap
                // order.
                float a = (i + Random.value * 0.5f) / n * Mathf.PI * 2f;
                Vector3 pos = Combat.Ground(c0 + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a))
                    * (rad + Random.Range(-1f, 1f)));
                // The size factor shrinks outward, from 1.12 at w=1 to 0.8 at w=5.
                IceSpike.Make(pos, (pos - c0).normalized, Random.Range(1.2f, 2.2f) * (1.2f - w * 0.08f));
            }
            yield return new WaitForSeconds(0.07f);
        }
    }
}
