/*
 * Runs a timed guardian-power sequence. Trigger keeps its own cooldown in _ready and, when ready,
 * starts the Judgement coroutine. The coroutine forces a storm environment and raises a scaled
 * copy of the cached odin prefab behind the player. It sends two orbiting ravens, then for five
 * seconds throws spears at nearby foes and strikes a widening spiral of ground points. At the end
 * it hits every foe in range, sets BlessedUntil and heals the player, then tears down its effects.
 * Six seconds later it may restore the environment, and it clears Weather.TempOverride. Remaining
 * and Blessed expose both timers to other code.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Allfather;

// "The Allfather's Judgement" — guardian "Summon" power on Odin's Mantle.
public static class OdinCall
{
    /// <summary>
    /// Time.time at which the power may fire again; it starts at zero, so the first call always
    /// passes.
    /// </summary>
    static float _ready;
    /// <summary>
    /// Set at the end of Judgement and read through Blessed; until then it stays zero, so Blessed
    /// is false.
    /// </summary>
    public static float BlessedUntil;
    static GameObject _odinLook;

    /// <summary>
    /// Seconds left on the cooldown, clamped at zero; for example, _ready 130 at Time.time 100
    /// gives 30.
    /// </summary>
    public static float Remaining => Mathf.Max(0f, _ready - Time.time);
    public static bool Blessed    => Time.time < BlessedUntil;

    /// <summary>
    /// Returns true whether or not Odin comes; while resting it only shows the remaining seconds
    /// rounded up, so 4.2 left shows 5s.
    /// </summary>
    public static bool Trigger(Player p)
    {
        if (Time.time < _ready)
        {
            p.Message(MessageHud.MessageType.Center, "Odin rests (" + Mathf.CeilToInt(_ready - Time.time) + "s)");
            return true;
        }
        // The cooldown is set before the coroutine starts, so a second call in the same frame
        // already sees Odin resting.
        _ready = Time.time + Plugin.OdinCooldown.Value;
        // The coroutine runs on the plugin instance rather than on the player, and it checks p for
        // null itself.
        Plugin.Instance.StartCoroutine(Judgement(p));
        return true;              // consume power cooldown
    }

    // Odin himself — a visual copy of the "odin" prefab, cached once.
    public static GameObject OdinLook()
    {
        // Unity's bool test treats a destroyed copy as missing, so a lost cache is rebuilt here.
        if (_odinLook) return _odinLook;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("odin") : null;
        if (prefab == null) return null;                                     // no scene yet: caller skips
        _odinLook = Fx.VisualCopy(prefab, true);
        // The template survives scene loads; Judgement instantiates from it and never uses it
        // directly.
        Object.DontDestroyOnLoad(_odinLook);
        return _odinLook;
    }

    static System.Collections.IEnumerator Judgement(Player p)
    {
        Fx.Init();
        var home = p.transform.position;
        // TempOverride stays set for the whole sequence and is cleared only after the final
        // six-second wait.
        Weather.TempOverride = true;
        if (EnvMan.instance) EnvMan.instance.SetForceEnvironment("ThunderStorm");
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "THE ALLFATHER COMES");
        Fx.SpawnNamed(Fx.ThunderSfx, home);
        yield return new WaitForSeconds(.6f);

        // Zeroing y before Normalize keeps a full nine-metre horizontal offset even when the
        // player looks up or down.
        var behind = -p.transform.forward;
        behind.y = 0f; behind.Normalize();
        var at = Combat.Ground(home + behind * 9f);

        // Odin himself rises up behind the player.
        var look = OdinLook();
        GameObject odin = null;
        var scale = Plugin.OdinScale.Value;
        if (look != null)
        {
            // Odin starts six metres times scale below the ground point, facing the player's side,
            // and the loop below raises him.
            odin = Object.Instantiate(look, at - Vector3.up * 6f * scale, Quaternion.LookRotation(-behind));
            odin.transform.localScale = Vector3.one * scale;
            odin.SetActive(true);
        }

        // divine light gathers at Odin's form
        var glow = new GameObject("Odin_glow");
        glow.transform.position = at + Vector3.up * 3f * scale;
        var gl = glow.AddComponent<Light>();
        gl.color = new Color(.75f, .85f, 1f); gl.intensity = 6f; gl.range = 40f; gl.shadows = LightShadows.None;
        var mist = Ascension.Particles(at + Vector3.up, null, 300f, 2.5f * scale * .5f, 1.5f, .3f, 2.5f, .8f,
            new Color(.5f, .6f, .8f), Color.white, -.3f);

        Fx.SpawnNamed(Fx.OdinFx, at + Vector3.up * 2f);
        Fx.Bolt(at + Vector3.up * 120f, at, 2f, Color.white, .6f);
        Fx.Bolt(at + Vector3.up * 120f, at, 1.2f, Fx.BoltColor, .8f);
        Fx.Shake(at, 6f);

        // he rises out of his own appearance effect
        var t = 0f;
        // SmoothStep eases k from 0 to 1 over 1.2 s; at t 0.6, k is 0.5 and Odin sits 3*scale
        // below at. Without a copy the loop is skipped.
        while (t < 1.2f && odin != null)
        {
            t += Time.deltaTime;
            var k = Mathf.SmoothStep(0f, 1f, t / 1.2f);
            odin.transform.position = at - Vector3.up * 6f * scale * (1f - k);
            yield return null;
        }

        // Huginn & Muninn circle Odin while the judgement is delivered
        var head = at + Vector3.up * 1.9f * scale;
        for (var n = 0; n < 2; n++)
        {
            // Birds keep size 0.9 up to scale 2 and grow beyond that; scale 4 gives 1.8.
            var bird = RavenKit.MakeBird(head + Vector3.up * 2f, .9f * Mathf.Max(1f, scale * .5f));
            var ob = bird.AddComponent<Orbit>();
            ob.Center = head + Vector3.up * 1.5f;
            ob.Radius = 4f * scale * .6f;
            // Opposite speeds send the two ravens round in opposite directions, and each Orbit
            // removes its bird after nine seconds.
            ob.Speed = n == 0 ? 1.6f : -1.6f;
            ob.Life = 9f;
            RavenKit.Caw(head, 1f);
        }

        // the judgement rains down from Odin himself — Gungnir spears and lightning
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Odin judges your foes");
        var range = Plugin.OdinRange.Value;
        // Foes are chosen once here, so later arrivals are not added; dead or destroyed ones are
        // pruned each frame below.
        var foes = Character.GetAllCharacters().Where(c => Combat.IsFoe(c, p) && Vector3.Distance(c.transform.position, home) < range).ToList();
        var dur = 5f; t = 0f;
        var nextSpear = 0f; var nextStrike = 0f;
        var spiral = 0;
        // The loop ends early if the player is lost, and that also skips the finale.
        while (t < dur && p != null)
        {
            t += Time.deltaTime;
            foes.RemoveAll(c => !c || c.IsDead());
            if (t >= nextSpear)
            {
                // One spear at most per frame, about every 0.18 s, so low frame rates throw fewer.
                nextSpear = t + .18f;
                var target = foes.Count > 0 ? foes[Random.Range(0, foes.Count)] : null;
                // With no foes left, the spear goes toward a random point within 30 m of home.
                var tp = target ? target.GetCenterPoint() : home + Random.insideUnitSphere * 30f;
                Gungnir.ThrowFrom(p, head + Random.insideUnitSphere * 1.5f, target, tp, false);
                if (Random.value < .4f)
                    Fx.Bolt(head, head + Random.onUnitSphere * 6f, .3f, Fx.BoltColor, .15f);
            }
            if (t >= nextStrike)
            {
                nextStrike = t + .09f;
                spiral++;
                // Each strike advances 0.55 rad and 1.1 m. With range 30 the radius first passes
                // 30 at step 22 (30.2), so that strike lands at 6 m and the spiral restarts.
                var a = spiral * .55f;
                var rad = 6f + spiral * 1.1f;
                if (rad > range) { spiral = 0; rad = 6f; }
                var pt = Combat.Ground(home + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rad);
                // Spiral strikes deal 70 percent of StormDamage.
                Powers.Strike(p, pt, Plugin.StormDamage.Value * .7f, 5f);
            }
            // Odin hangs over the scene, bobbing gently
            if (odin != null)
                odin.transform.position = at + Vector3.up * Mathf.Sin(t * 1.5f) * .3f;
            yield return null;
        }

        if (p != null)
        {
            // the *Judgement* — Odin's verdict resolves
            Fx.Flash(home + Vector3.up * 10f, Color.white, 20f, 150f, 1.5f);
            for (var n = 0; n < 6; n++)
                Fx.Bolt(home + Vector3.up * 150f + Random.insideUnitSphere * 10f,
                        home + Random.insideUnitSphere * 3f, 2.5f, n % 2 == 0 ? Color.white : Fx.BoltColor, .7f);
            Fx.Ring(home, range, Color.white, 1.2f, 3f);
            Fx.Ring(home, range * .6f, Fx.BoltColor, 1f, 2f);
            Fx.SpawnNamed(Fx.StrikeFx ?? Fx.LightningHitFx, home);
            Fx.SpawnNamed(Fx.ExplosionSfx, home);
            Fx.SpawnNamed(Fx.ThunderSfx, home);
            Fx.Shake(home, 10f);
            // Foes are gathered again here, so anything that entered range during the barrage is
            // hit too. The push is horizontal away from home plus upward.
            foreach (var c in Character.GetAllCharacters().Where(x => Combat.IsFoe(x, p) && Vector3.Distance(x.transform.position, home) < range).ToList())
            {
                var dir = c.transform.position - home; dir.y = 0;
                var h = Combat.Hit(p, c.GetCenterPoint(), dir.normalized + Vector3.up);
                // OdinDamage 200 gives 200 lightning and 100 spirit.
                h.m_damage.m_lightning = Plugin.OdinDamage.Value;
                h.m_damage.m_spirit = Plugin.OdinDamage.Value * .5f;
                h.m_pushForce = 300f;
                h.m_staggerMultiplier = 20f;
                h.m_blockable = false;
                Combat.Damage(c, h);
            }

            // Odin's grace — a timed blessing and a full heal
            BlessedUntil = Time.time + Plugin.OdinBlessing.Value;
            p.Heal(p.GetMaxHealth(), true);
            var bless = Ascension.Particles(new Vector3(0, 1, 0), p.transform, 70f, .8f, 2f, .2f, 1.2f, .25f,
                new Color(1f, .85f, .40f), Color.white, -.4f);
            // The particles and their light vanish when the blessing expires, in step with
            // BlessedUntil.
            Object.Destroy(bless.gameObject, Plugin.OdinBlessing.Value);
            var bl = bless.gameObject.AddComponent<Light>();
            bl.color = new Color(1f, .85f, .45f); bl.intensity = 2.5f; bl.range = 7f;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Odin's blessing is upon you");
        }

        if (odin != null)
        {
            Fx.SpawnNamed(Fx.OdinFx, odin.transform.position + Vector3.up * 2f * scale);
            Fx.Flash(head, Color.white, 10f, 40f, .8f);
            Object.Destroy(odin);
        }
        // Cleanup runs even when the player was lost.
        Object.Destroy(glow);
        mist.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        Object.Destroy(mist.gameObject, 3f);

        // If Weather.OdinStorm is set, the forced environment is left alone; otherwise
        // Weather.Forced, or an empty string, is applied.
        yield return new WaitForSeconds(6f);
        if (EnvMan.instance && !Weather.OdinStorm)
            EnvMan.instance.SetForceEnvironment(Weather.Forced ?? string.Empty);
        Weather.TempOverride = false;
    }
}

// a raven flying a circle round Odin while the judgement lands
public class Orbit : MonoBehaviour
{
    public Vector3 Center;
    public float Radius = 4;
    public float Speed = 1.5f;
    public float Life = 8;
    float _t;
    /// <summary>
    /// Moves the object on a horizontal circle around Center, faces along its motion and destroys
    /// itself once _t passes Life.
    /// </summary>
    void Update()
    {
        _t += Time.deltaTime;
        if (_t > Life) { Destroy(gameObject); return; }
        var old = transform.position;
        var a = _t * Speed;
        // The 0.8 m vertical bob does not depend on Speed; Sin(_t*2) repeats every pi seconds.
        transform.position = Center + new Vector3(Mathf.Cos(a) * Radius, Mathf.Sin(_t * 2f) * .8f, Mathf.Sin(a) * Radius);
        var dir = transform.position - old;
        // Tiny steps are skipped so LookRotation never gets a near-zero direction.
        if (dir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(dir);
    }
}
