/*
 * Gathers the game's registered prefabs once, borrows additive and alpha-blended particle shaders
 * from their materials, and picks effect prefabs by exact name or by a name-pattern fallback,
 * skipping any that carry gameplay components. SpawnNamed and SpawnBrief later clone those
 * prefabs, each with its own cap on how many clones are alive. Bolt, Ring, Valknut and Rainbow
 * build LineRenderer geometry whose material comes from Mat and so from AddShader. Init must run
 * first, because those drawing methods return without drawing while AddShader is null. FadeLines
 * fades the drawn lines and destroys their root object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Allfather
{
// Visual-only effects: borrowed prefabs are checked for damaging components,
// and the drawn geometry is plain lines and lights.
public static class Fx
{
    /// <summary>
    /// Init fills these from the game's particle materials or from Shader.Find fallbacks; either
    /// can stay null if nothing matches.
    /// </summary>
    public static Shader AddShader, BlendShader;
    /// <summary>
    /// Set only after a scene is found, so a call made before the scene exists leaves it false and
    /// a later call still does the scan.
    /// </summary>
    static bool _init;
    /// <summary>
    /// Each effect field stays null when neither a listed name nor the fallback yields a harmless
    /// prefab; SpawnNamed and SpawnBrief return at once on null.
    /// </summary>
    public static GameObject FrostSfx;      // frost field start sound (dverger ice aoe)
    public static GameObject IceBreakSfx;   // ice break sound
    public static GameObject DustFx;        // ground slam dust
    public static GameObject OdinFx;        // odin despawn effect
    public static GameObject MeteorHitFx;   // meteor impact burst
    public static GameObject MeteorHitFx2;  // meteor smash / explosion
    public static GameObject ExplosionSfx;  // heavy detonation
    public static GameObject StrikeFx;      // animated branching bolt
    public static GameObject RedBurstFx;    // red bolt burst
    public static GameObject RedLaunchFx;   // red bolt launch
    public static GameObject RedSfx;        // blood-red thunder cast
    public static GameObject LightningHitFx;
    public static GameObject ThunderSfx;
    public static GameObject FrostFx;       // icy burst
    public static GameObject PoofFx;        // spectral dissolution
    public static GameObject TeleportFx;    // blink flash

    /// <summary>
    /// Count of SpawnNamed clones not yet handled by CleanUp; SpawnNamed raises it after a
    /// successful spawn, and CleanUp lowers it with a floor of zero.
    /// </summary>
    static int _live;

    public static void Init()
    {
        // Returns without touching _init when there is no scene, so the whole method can run again
        // later.
        if (_init || ZNetScene.instance == null) return;
        _init = true;

        // Both prefab lists are merged with null entries dropped, so the name lookups below can
        // read g.name and x.name directly.
        var prefabs = new List<GameObject>();
        prefabs.AddRange(ZNetScene.instance.m_prefabs.Where(g => g != null));
        if (ZNetScene.instance.m_nonNetViewPrefabs != null)
            prefabs.AddRange(ZNetScene.instance.m_nonNetViewPrefabs.Where(g => g != null));
        // Borrow an additive particle shader from the game's own prefabs.
        foreach (var g in prefabs)
        {
            // Inactive children are searched too. The inner break only leaves this prefab's
            // renderers, and the check after the loop ends the search over prefabs.
            foreach (var r in g.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var m = r.sharedMaterial;
                if (m != null && m.shader != null && m.shader.name.Contains("Particles/Additive"))
                {
                    AddShader = m.shader;
                    break;
                }
            }
            if (AddShader != null) break;
        }
        // Likewise an alpha-blended particle shader for smoke.
        foreach (var g in prefabs)
        {
            foreach (var r in g.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var m = r.sharedMaterial;
                if (m == null || m.shader == null) continue;
                // Either shader name is accepted; the first match in prefab order wins.
                if (m.shader.name.Contains("Particles/Alpha Blended") ||
                    m.shader.name.Contains("Particles/Standard Unlit"))
                {
                    BlendShader = m.shader;
                    break;
                }
            }
            if (BlendShader != null) break;
        }
        // Fallback chain: the scanned shader, then a built-in particle shader by name, then
        // Sprites/Default; the log below reports "none" if all three fail.
        if (BlendShader == null) BlendShader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (BlendShader == null) BlendShader = Shader.Find("Sprites/Default");
        Plugin.Log.LogInfo("Fx: smoke shader = " + (BlendShader != null ? BlendShader.name : "none"));

        // If AddShader is still null after both lookups, Bolt, Ring, Valknut and Rainbow draw
        // nothing.
        if (AddShader == null) AddShader = Shader.Find("Legacy Shaders/Particles/Additive");
        if (AddShader == null) AddShader = Shader.Find("Sprites/Default");
        Plugin.Log.LogInfo("Fx: glow shader = " + (AddShader != null ? AddShader.name : "none"));

        // The listed names are tried in order before the pattern, so the pattern is only a last
        // resort when none of them exists or passes Harmless.
        LightningHitFx = Pick(prefabs, new[] { "fx_chainlightning_hit", "fx_Lightning", "fx_lightning_hit", "vfx_lightning_hit", "fx_staff_lightning_hit" },
            n => (n.StartsWith("fx_") || n.StartsWith("vfx_")) && n.ToLower().Contains("lightning"));
        ThunderSfx = Pick(prefabs, new[] { "sfx_staffthunderblood_thunder", "sfx_thunder", "sfx_lightning_hit" },
            n => n.StartsWith("sfx_") && (n.ToLower().Contains("thunder") || n.ToLower().Contains("lightning")));
        FrostFx = Pick(prefabs, new[] { "fx_iceshard_hit", "fx_frostbite_hit" },
            n => (n.StartsWith("fx_") || n.StartsWith("vfx_")) && (n.ToLower().Contains("frost") || n.ToLower().Contains("ice")));
        PoofFx = Pick(prefabs, new[] { "vfx_corpse_destruction_small", "vfx_ghost_death" },
            n => n.StartsWith("vfx_") && n.ToLower().Contains("ghost"));
        // With a predicate that is always false the fallback finds nothing, so these fields are
        // set only from the exact names listed.
        TeleportFx = Pick(prefabs, new[] { "vfx_Potion_eitr_minor", "fx_eikthyr_forwardshockwave" }, n => false);
        StrikeFx = Pick(prefabs, new[] { "fx_Lightning" }, n => false);
        OdinFx = Pick(prefabs, new[] { "vfx_odin_despawn" }, n => false);
        FrostSfx = Pick(prefabs, new[] { "sfx_dverger_ice_aoe_start", "sfx_Frost_Start", "sfx_icestaff_start" }, n => false);
        IceBreakSfx = Pick(prefabs, new[] { "sfx_ice_destroyed", "sfx_malicious_ice_break" }, n => false);
        DustFx = Pick(prefabs, new[] { "vfx_lox_groundslam", "vfx_troll_groundslam", "vfx_bjorn_groundslam", "fx_goblinbrute_groundslam" }, n => false);
        MeteorHitFx = Pick(prefabs, new[] { "fx_fimbulvinter_meteor_hit", "fx_fader_meteor_hit", "fx_goblinking_meteor_hit" }, n => false);
        MeteorHitFx2 = Pick(prefabs, new[] { "fx_fader_meteorsmash", "fx_fireball_staff_explosion", "fx_dynamite_explosion" }, n => false);
        ExplosionSfx = Pick(prefabs, new[] { "sfx_fader_death_explosion", "sfx_bombdynamite_explosion", "sfx_unstablerock_explosion" }, n => false);
        RedBurstFx = Pick(prefabs, new[] { "fx_redlightning_burst", "fx_Lightning_red" }, n => false);
        RedLaunchFx = Pick(prefabs, new[] { "fx_redlightning_launch" }, n => false);
        RedSfx = Pick(prefabs, new[] { "sfx_staffthunderblood_cast" }, n => false);

        Plugin.Log.LogInfo("Fx: strike=" + N(StrikeFx) + " red=" + N(RedBurstFx) + " lightning=" + N(LightningHitFx)
            + " thunder=" + N(ThunderSfx) + " frost=" + N(FrostFx) + " poof=" + N(PoofFx));

        // Writes a sorted, de-duplicated list of every prefab name to the BepInEx config folder;
        // an IO failure is only logged, and all fields are already assigned by then.
        try
        {
            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Allfather_prefabs.txt");
            System.IO.File.WriteAllLines(path, prefabs.Select(g => g.name).Distinct().OrderBy(s => s).ToArray());
        }
        catch (Exception e) { Plugin.Log.LogWarning("Could not write prefab list: " + e.Message); }
    }

    /// <summary>
    /// Null-safe name for the log line above.
    /// </summary>
    static string N(GameObject g) { return g != null ? g.name : "none"; }

    /// <summary>
    /// True only when no Aoe, Projectile, Character or ItemDrop exists on the object or any child,
    /// inactive ones included, so prefabs with such parts are never picked.
    /// </summary>
    static bool Harmless(GameObject g)
    {
        return g.GetComponentInChildren<Aoe>(true) == null
            && g.GetComponentInChildren<Projectile>(true) == null
            && g.GetComponentInChildren<Character>(true) == null
            && g.GetComponentInChildren<ItemDrop>(true) == null;
    }

    /// <summary>
    /// An exact-name match that fails Harmless is skipped and the next name tried. The fallback
    /// takes every predicate match, shortest name first, and returns the first harmless one; for
    /// example "fx_Lightning" (12 characters) is tried before "fx_lightning_hit" (16). OrderBy is
    /// stable, so names of equal length keep list order.
    /// </summary>
    static GameObject Pick(List<GameObject> all, string[] preferred, Func<string, bool> fallback)
    {
        foreach (var name in preferred)
        {
            var g = all.FirstOrDefault(x => x.name == name);
            if (g != null && Harmless(g)) return g;
        }
        return all.Where(x => fallback(x.name)).OrderBy(x => x.name.Length).FirstOrDefault(Harmless);
    }

    // The looks with the dangers scrubbed out: every script, joint, body and
    // collider comes off, and particles too unless asked to keep them.
    public static GameObject VisualCopy(GameObject prefab, bool keepParticles)
    {
        // Deactivating the source makes the clone start inactive, so its components are not
        // enabled before they are stripped; the source's own active state is restored right after.
        bool wasActive = prefab.activeSelf;
        prefab.SetActive(false);   // clone arrives inactive
        var g = UnityEngine.Object.Instantiate(prefab);
        prefab.SetActive(wasActive);
        // Each removal is wrapped on its own, so one behaviour that cannot be destroyed does not
        // stop the rest; the null check skips entries already gone.
        foreach (var mb in g.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
        {
            try { if (mb != null) UnityEngine.Object.DestroyImmediate(mb); } catch { }
        }
        // Joints go before rigidbodies because a Joint requires a Rigidbody on its object, so the
        // body cannot be removed while a joint still uses it.
        foreach (var j in g.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
        foreach (var rb in g.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        foreach (var c in g.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        // With keepParticles false the particle systems are removed too.
        if (!keepParticles)
        {
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) UnityEngine.Object.DestroyImmediate(ps);
        }
        g.name = prefab.name + "_look";
        return g;
    }

    // Spawn a clone of a prefab, then let it burn out and be destroyed
    // (network-aware so it never leaks).
    public static void SpawnNamed(GameObject prefab, Vector3 pos)
    {
        if (prefab == null) return;
        // The cap is 12 live clones with LightEffects on and 30 otherwise; calls over the cap do
        // nothing and log nothing.
        if (_live >= (Plugin.LightEffects.Value ? 12 : 30)) return;
        try
        {
            // The flag is raised only for the Instantiate call; the finally lowers it even if
            // Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
            // Every light in the clone, inactive children included, loses its shadows.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.shadows = LightShadows.None;
            // Counted only after a successful Instantiate; CleanUp lowers the count and destroys
            // the clone after five seconds.
            _live++;
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(CleanUp(go, 5f));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Fx spawn failed: " + e.Message); }
    }

    // Short one-shots (lightning crack); at most eight are alive at once.
    static readonly Queue<GameObject> _brief = new Queue<GameObject>();
    /// <summary>
    /// At most eight clones are held: with eight queued, a ninth call destroys the oldest first,
    /// then enqueues the new one. Each clone also destroys itself after two seconds, so dequeued
    /// entries may already be gone, hence the null check. Failures here are swallowed silently, and
    /// lights keep their shadows, unlike SpawnNamed.
    /// </summary>
    public static void SpawnBrief(GameObject prefab, Vector3 pos)
    {
        if (prefab == null) return;
        while (_brief.Count >= 8)
        {
            var old = _brief.Dequeue();
            if (old != null) UnityEngine.Object.Destroy(old);
        }
        ZNetView.m_forceDisableInit = true;
        try
        {
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            UnityEngine.Object.Destroy(go, 2f);
            _brief.Enqueue(go);
        }
        catch { }
        finally { ZNetView.m_forceDisableInit = false; }
    }

    /// <summary>
    /// The count is lowered even when the clone was already destroyed. A clone with a valid
    /// ZNetView goes through ZNetScene while a scene exists; any other clone gets a plain Destroy.
    /// </summary>
    static IEnumerator CleanUp(GameObject go, float after)
    {
        yield return new WaitForSeconds(after);
        _live = Math.Max(0, _live - 1);
        if (go == null) yield break;
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid() && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(go);
        else UnityEngine.Object.Destroy(go);
    }

    // ---- Drawn geometry --------------------------------------------------

    static readonly Dictionary<Color, Material> _mats = new Dictionary<Color, Material>();

    /// <summary>
    /// One material per colour, rebuilt if the cached one was destroyed. _TintColor is set as well
    /// when the shader has it. The drawing callers check AddShader before reaching here.
    /// </summary>
    public static Material Mat(Color c)
    {
        Material m;
        if (_mats.TryGetValue(c, out m) && m != null) return m;
        m = new Material(AddShader);
        m.color = c;
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
        _mats[c] = m;
        return m;
    }

    public static readonly Color BoltColor = new Color(0.55f, 0.8f, 1f, 1f);
    public static readonly Color SpectralColor = new Color(0.35f, 0.75f, 1f, 1f);
    public static readonly Color FrostColor = new Color(0.75f, 0.95f, 1f, 1f);

    /// <summary>
    /// Does nothing when there is no game camera.
    /// </summary>
    public static void Shake(Vector3 pos, float strength)
    {
        if (GameCamera.instance != null)
            GameCamera.instance.AddShake(pos, 60f, strength, false);
    }

    /// <summary>
    /// Each line gets its own new GameObject with world-space points, so parenting it under another
    /// object later does not move its points.
    /// </summary>
    static LineRenderer NewLine(string name, Color c, float width, int points)
    {
        var go = new GameObject(name);
        var lr = go.AddComponent<LineRenderer>();
        lr.material = Mat(Color.white);   // shader colour multiplies; white = pure colour
        lr.startColor = c; lr.endColor = c;
        lr.startWidth = width; lr.endWidth = width;
        lr.positionCount = points;
        lr.useWorldSpace = true;
        lr.numCapVertices = 2;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    // A jagged lightning bolt with a bright core and a few wandering forks.
    public static void Bolt(Vector3 a, Vector3 b, float width, Color c, float life)
    {
        // Points per bolt are dist/1.2 clamped to 6..60: a 10 m bolt gets 8 points, and a 100 m
        // bolt gets 60 instead of 83. Jitter amplitude is dist*0.04 clamped to 0.3..2.5, so 0.4 at
        // 10 m.
        if (AddShader == null) return;
        float dist = Vector3.Distance(a, b);
        int segs = Mathf.Clamp((int)(dist / 1.2f), 6, 60);
        Vector3 dir = (b - a).normalized;
        // Builds two axes at right angles to the bolt. For a near-vertical bolt the cross with up
        // is almost zero, so world right is used instead.
        Vector3 side = Vector3.Cross(dir, Vector3.up);
        if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(dir, Vector3.right);
        side.Normalize();
        Vector3 side2 = Vector3.Cross(dir, side);
        float amp = Mathf.Clamp(dist * 0.04f, 0.3f, 2.5f);

        var pts = new Vector3[segs];
        for (int i = 0; i < segs; i++)
        {
            // t runs from 0 to 1 inclusive; segs is at least 6, so segs-1 is never zero.
            float t = i / (float)(segs - 1);
            float env = Mathf.Sin(t * Mathf.PI);   // pinned at both ends
            Vector3 off = side * UnityEngine.Random.Range(-1f, 1f) + side2 * UnityEngine.Random.Range(-1f, 1f);
            pts[i] = Vector3.Lerp(a, b, t) + off * amp * env;
        }

        // Outer line and core share the same points. Both the core and the forks are parented
        // under the outer line, so the FadeLines added here fades them together and destroys them
        // all with it.
        var outer = NewLine("Allfather_bolt", c, width, segs);
        outer.SetPositions(pts);
        var core = NewLine("Allfather_bolt_core", Color.white, width * 0.35f, segs);
        core.SetPositions(pts);
        core.transform.SetParent(outer.transform);
        outer.gameObject.AddComponent<FadeLines>().Life = life;

        // Up to two short side forks for a living look.
        for (int k = 0; k < 2 && dist > 6f; k++)
        {
            // Integer Random.Range excludes its maximum, so a fork starts somewhere from the
            // second point to the second-to-last and never at an end. Forks appear only on bolts
            // longer than 6 m, each 10 to 25 percent of the bolt's length.
            int from = UnityEngine.Random.Range(1, segs - 1);
            Vector3 start = pts[from];
            Vector3 forkEnd = start + (dir + side * UnityEngine.Random.Range(-1f, 1f)
                                            + side2 * UnityEngine.Random.Range(-1f, 1f)).normalized * dist * UnityEngine.Random.Range(0.1f, 0.25f);
            // Four points per fork, with the two middle ones pushed half the jitter amplitude in
            // opposite directions for a kink.
            var fork = NewLine("Allfather_branch", c, width * 0.4f, 4);
            fork.SetPositions(new[]
            {
                start,
                Vector3.Lerp(start, forkEnd, 0.33f) + side * amp * 0.5f,
                Vector3.Lerp(start, forkEnd, 0.66f) - side2 * amp * 0.5f,
                forkEnd,
            });
            fork.transform.SetParent(outer.transform);
        }
    }

    /// <summary>
    /// Skipped when FadeLight.Live is at 4 with LightEffects on, or 10 otherwise. No AddShader
    /// check is needed here because a Light uses no material.
    /// </summary>
    public static void Flash(Vector3 pos, Color c, float intensity, float range, float life)
    {
        if (FadeLight.Live >= (Plugin.LightEffects.Value ? 4 : 10)) return;
        var go = new GameObject("Allfather_flash");
        go.transform.position = pos;
        var l = go.AddComponent<Light>();
        l.color = c; l.intensity = intensity; l.range = range;
        l.shadows = LightShadows.None;
        go.AddComponent<FadeLight>().Life = life;
    }

    // A ring on the ground, animated by GrowRing.
    public static void Ring(Vector3 center, float radius, Color c, float life, float width)
    {
        // 73 positions for 72 ring points, with loop off; this method only sizes the line and sets
        // no positions, handing the ring's values to GrowRing.
        if (AddShader == null) return;
        int pts = 72;
        var lr = NewLine("Allfather_ring", c, width, pts + 1);
        lr.loop = false;
        var g = lr.gameObject.AddComponent<GrowRing>();
        g.Color = c; g.Center = center; g.Radius = radius; g.Life = life; g.Points = pts; g.Width = width;
    }

    // Three interlaced triangles, the valknut, facing the camera, with a flash,
    // fading out.
    public static void Valknut(Vector3 center, float size, Color c, float life)
    {
        // Camera right and world up span the plane, so the figure turns with camera yaw but not
        // pitch. Triangle centres sit at 0.45*size around the centre at -90, 30 and 150 degrees,
        // the first directly above. Each triangle has four points, with i%3 repeating the first
        // vertex to close the shape.
        if (AddShader == null) return;
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        Vector3 right = cam != null ? cam.right : Vector3.right;
        Vector3 up = Vector3.up;
        var parent = new GameObject("Allfather_valknut");
        for (int t = 0; t < 3; t++)
        {
            float ang = (-90 + t * 120) * Mathf.Deg2Rad;
            Vector3 ctr = center + (right * Mathf.Cos(ang) + up * -Mathf.Sin(ang)) * size * 0.45f;
            var pts = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                float a = (-90 + (i % 3) * 120) * Mathf.Deg2Rad;
                pts[i] = ctr + (right * Mathf.Cos(a) + up * -Mathf.Sin(a)) * size * 0.6f;
            }
            var lr = NewLine("tri", c, size * 0.08f, 4);
            lr.SetPositions(pts);
            lr.transform.SetParent(parent.transform);
        }
        parent.AddComponent<FadeLines>().Life = life;
        // The flash uses the same life and may be skipped by Flash's own cap.
        Flash(center, c, 6f, 10f, life);
    }

    // A rainbow arc between two points that fades out.
    public static void Rainbow(Vector3 a, Vector3 b, float life)
    {
        // Seven bands are offset sideways by (k-3)*0.22, from -0.66 to 0.66, so the middle band
        // lies on the line. The arc peaks at 15 percent of the distance, for example 3 m above the
        // midpoint for points 20 m apart. A vertical span falls back to world right as the side
        // axis.
        if (AddShader == null) return;
        Color[] bands = new[]
        {
            new Color(1f, 0.15f, 0.15f), new Color(1f, 0.55f, 0.1f), new Color(1f, 0.95f, 0.2f),
            new Color(0.2f, 1f, 0.3f), new Color(0.2f, 0.6f, 1f), new Color(0.35f, 0.25f, 1f), new Color(0.8f, 0.3f, 1f),
        };
        Vector3 dir = (b - a).normalized;
        Vector3 side = Vector3.Cross(dir, Vector3.up);
        if (side.sqrMagnitude < 0.01f) side = Vector3.right;
        side.Normalize();
        var parent = new GameObject("Allfather_bifrost");
        for (int k = 0; k < bands.Length; k++)
        {
            Vector3 off = side * ((k - 3) * 0.22f);
            var lr = NewLine("band", bands[k], 0.25f, 12);
            var p = new Vector3[12];
            for (int i = 0; i < 12; i++)
            {
                float t = i / 11f;
                p[i] = Vector3.Lerp(a, b, t) + off + Vector3.up * Mathf.Sin(t * Mathf.PI) * Vector3.Distance(a, b) * 0.15f;
            }
            lr.SetPositions(p);
            lr.transform.SetParent(parent.transform);
        }
        parent.AddComponent<FadeLines>().Life = life;
    }
}

// Fades a group of lines out, then destroys the whole object.
public class FadeLines : MonoBehaviour
{
    /// <summary>
    /// Callers overwrite this right after AddComponent, before Start runs.
    /// </summary>
    public float Life = 0.3f;
    float _t;
    LineRenderer[] _lines;
    Color[] _start;
    float[] _w;

    /// <summary>
    /// Renderers are gathered once, active ones only. Lines added later are not faded, but they are
    /// destroyed with the object. The three arrays are kept aligned by index.
    /// </summary>
    void Start()
    {
        _lines = GetComponentsInChildren<LineRenderer>();
        _start = _lines.Select(l => l.startColor).ToArray();
        _w = _lines.Select(l => l.startWidth).ToArray();
    }

    /// <summary>
    /// The factor a falls linearly from 1 to 0 over Life. Alpha is scaled by a, and width shrinks
    /// toward 40 percent: at half life a is 0.5 and width is 0.7 of the start. The object and all
    /// its children are destroyed once a reaches zero; a Life of zero makes a negative on the first
    /// frame.
    /// </summary>
    void Update()
    {
        _t += Time.deltaTime;
        float a = 1f - _t / Life;
        if (a <= 0f) { Destroy(gameObject); return; }
        for (int i = 0; i < _lines.Length; i++)
        {
            // A child line destroyed elsewhere is skipped rather than touched.
            if (_lines[i] == null) continue;
            Color c = _start[i]; c.a *= a;
            _lines[i].startColor = c; _lines[i].endColor = c;
            _lines[i].startWidth = _w[i] * (0.4f + 0.6f * a);
            _lines[i].endWidth = _lines[i].startWidth;
        }
    }
}
}
