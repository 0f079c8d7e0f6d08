/*
 * Builds raven visuals and crow sounds from the game's own crow prefabs, then flies a swarm of
 * them at enemies. RavenKit scans those prefabs lazily, on the first MakeBird or Caw call once
 * ZNetScene exists. That scan collects distinct audio clips and a mixer group, and clones a
 * stripped, inactive copy of the crow model as a template. RavenSwarm.Cast spawns the configured
 * number of birds, each with its own target and phase seed. Every frame each bird steers, pecks a
 * nearby target on a cooldown, climbs away after the duration and removes itself three seconds
 * later.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace Allfather;

// A kit of real Valheim sounds — crow calls borrowed straight
// out of the crow prefabs on the client.
public static class RavenKit
{
    private static GameObject _template;
    private static bool _looked;
    private static readonly List<AudioClip> _caws = new();
    private static AudioMixerGroup _mixer;

    private static void Look()
    {
        // The flag is set before the scan, so a scene without crows is never rescanned. While
        // ZNetScene is absent the method returns without setting it and tries again on a later
        // call.
        if (_looked || ZNetScene.instance == null) return;
        _looked = true;
        // AshCrow is the fallback model. If neither prefab exists, _template stays null and
        // MakeBird makes bare objects.
        var crow = ZNetScene.instance.GetPrefab("Crow") ?? ZNetScene.instance.GetPrefab("AshCrow");

        // fish out every clip the crows carry in their ZSFX and SFX effects
        foreach (var name in new[] { "Crow", "AshCrow", "sfx_crow_death", "Seagal" })
        {
            var p = ZNetScene.instance.GetPrefab(name);
            if (p == null) continue;
            foreach (var z in p.GetComponentsInChildren<ZSFX>(true))
                if (z.m_audioClips != null)
                    _caws.AddRange(z.m_audioClips.Where(c => c != null));
            foreach (var s in p.GetComponentsInChildren<AudioSource>(true))
            {
                if (s.clip != null) _caws.Add(s.clip);
                // The mixer group comes from the first AudioSource checked once _mixer is still
                // null; after a non-null group is set, later sources leave it alone.
                if (_mixer == null) _mixer = s.outputAudioMixerGroup;
            }
            // animation effects hide behind EffectList fields
            foreach (var mb in p.GetComponentsInChildren<MonoBehaviour>(true))
                foreach (var f in mb.GetType().GetFields())
                    if (f.FieldType == typeof(EffectList))
                    {
                        var el = f.GetValue(mb) as EffectList;
                        if (el?.m_effectPrefabs == null) continue;
                        foreach (var e in el.m_effectPrefabs)
                            if (e != null && e.m_prefab != null)
                                foreach (var z in e.m_prefab.GetComponentsInChildren<ZSFX>(true))
                                    if (z.m_audioClips != null)
                                        _caws.AddRange(z.m_audioClips.Where(c => c != null));
                    }
        }
        if (_mixer == null)
        {
            var death = ZNetScene.instance.GetPrefab("sfx_crow_death");
            var src = death != null ? death.GetComponentInChildren<AudioSource>(true) : null;
            if (src != null) _mixer = src.outputAudioMixerGroup;
        }
        // The same clip can arrive through several prefabs or effects, so duplicates are removed
        // to give each clip an equal chance in Caw.
        var distinct = _caws.Distinct().ToList();
        _caws.Clear();
        _caws.AddRange(distinct);
        Plugin.Log.LogInfo($"Ravens: model={(crow != null ? crow.name : "none")} caws={_caws.Count}");

        // the model: strip it down to feathers and wings
        if (crow != null)
        {
            var wasActive = crow.activeSelf;
            // The clone is made from the prefab while it is inactive, so the copy starts inactive,
            // and the prefab's own state is restored right after.
            crow.SetActive(false);
            _template = Object.Instantiate(crow);
            crow.SetActive(wasActive);
            // Any component whose removal throws is skipped, so one failure doesn't stop the rest
            // of the stripping.
            foreach (var mb in _template.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
                try { Object.DestroyImmediate(mb); } catch { }
            foreach (var r in _template.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);
            foreach (var c in _template.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            foreach (var s in _template.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(s);
            foreach (var ps in _template.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) Object.DestroyImmediate(ps);
            // The template survives scene loads and stays inactive, so only its clones are ever
            // shown.
            Object.DontDestroyOnLoad(_template);
            _template.name = "Allfather_raven_template";
        }
    }

    // a raven: the crow model (or a bare object) + a trail so it reads as a streak
    public static GameObject MakeBird(Vector3 pos, float scale)
    {
        Look();
        GameObject go;
        if (_template != null)
        {
            // Clones inherit the template's inactive state and must be switched on after scaling.
            go = Object.Instantiate(_template, pos, Quaternion.identity);
            go.transform.localScale = Vector3.one * scale;
            go.SetActive(true);
        }
        else go = new GameObject("raven");
        go.transform.position = pos;
        // The trail width follows the bird's size: scale 0.8 gives 0.16 at the head, tapering to 0
        // over 0.3 seconds.
        var tr = go.AddComponent<TrailRenderer>();
        tr.material = Fx.Mat(Color.white);
        tr.time = 0.3f;
        tr.startWidth = 0.2f * scale;
        tr.endWidth = 0f;
        tr.startColor = new Color(0.35f, 0.25f, 0.6f, 0.7f);
        tr.endColor = new Color(0f, 0f, 0.1f, 0f);
        return go;
    }

    // one borrowed crow call, spatialized at pos
    public static void Caw(Vector3 pos, float volume = 0.9f)
    {
        Look();
        // With no clips collected, the crow-death sound prefab is spawned instead, or null is
        // passed when ZNetScene is missing.
        if (_caws.Count == 0)
        {
            Fx.SpawnNamed(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_crow_death") : null, pos);
            return;
        }
        var go = new GameObject("Allfather_caw");
        go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        src.clip = _caws[Random.Range(0, _caws.Count)];
        src.outputAudioMixerGroup = _mixer;
        src.spatialBlend = 1f;
        src.minDistance = 4f;
        src.maxDistance = 60f;
        src.volume = volume;
        src.pitch = Random.Range(0.8f, 1.15f);
        src.Play();
        // The object outlives the clip at its pitch: a 1.2 s clip at pitch 0.8 lasts 1.5 s, plus
        // 0.2 gives 1.7 s.
        Object.Destroy(go, src.clip.length / Mathf.Max(0.5f, src.pitch) + 0.2f);
    }
}

// A murder of ravens that bursts from the caster and dives at the foes, striping back and forth,
// pecking them to shreds, then lifting off to fly away vanished.
public class RavenSwarm : MonoBehaviour
{
    private Player _owner;
    private Character _target;
    private Vector3 _idle;
    private Vector3 _vel;
    private float _t;
    private float _seed;
    private float _nextPeck;
    private float _nextCaw;

    public static void Cast(Player p)
    {
        Combat.Aim(p, 80f, out Vector3 aim, out var _);
        // Foes within 25 m of the aim point come first, nearest first. Only if there are none are
        // foes within 50 m of the player used.
        var foes = Character.GetAllCharacters().Where(c => Combat.IsFoe(c, p) && Vector3.Distance(c.transform.position, aim) < 25f)
            .OrderBy(c => Vector3.Distance(c.transform.position, aim)).ToList();
        if (foes.Count == 0)
            foes = Character.GetAllCharacters().Where(c => Combat.IsFoe(c, p) && Vector3.Distance(c.transform.position, p.transform.position) < 50f)
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).ToList();
        int n = Plugin.RavenSwarmCount.Value;
        for (int i = 0; i < n; i++)
        {
            Vector3 spawn = p.GetCenterPoint() + Random.insideUnitSphere * 2f + Vector3.up * 1.5f;
            var go = RavenKit.MakeBird(spawn, Random.Range(0.7f, 0.95f));
            var rv = go.AddComponent<RavenSwarm>();
            rv._owner = p;
            // Targets are dealt round-robin: 5 birds and 2 foes give targets 0, 1, 0, 1, 0.
            rv._target = foes.Count > 0 ? foes[i % foes.Count] : null;
            // The aim point is the spot a bird circles when it has no target.
            rv._idle = aim;
            rv._seed = Random.value * 10f;
        }
        RavenKit.Caw(p.GetCenterPoint(), 1f);
        p.Message(MessageHud.MessageType.Center, foes.Count > 0 ? "The ravens descend" : "The ravens circle, hungry");
    }

    void Update()
    {
        float dt = Time.deltaTime;
        _t += dt;
        float dur = Plugin.RavenSwarmDuration.Value;
        // A bird whose owner is gone removes itself at once.
        if (_owner == null)
        {
            Object.Destroy(gameObject);
            return;
        }
        // A dead or missing target is replaced by the nearest foe within 30 m of the bird, which
        // may leave it null.
        if (_target == null || _target.IsDead())
            _target = Character.GetAllCharacters().Where(c => Combat.IsFoe(c, _owner) && Vector3.Distance(c.transform.position, transform.position) < 30f)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        Vector3 steer;
        // After the duration, birds climb 40 m and carry on along their current heading.
        if (_t > dur)
            steer = transform.position + Vector3.up * 40f + _vel.normalized * 20f;
        else if (_target != null)
        {
            Vector3 tp = _target.GetCenterPoint();
            float wave = _t * 3f + _seed;
            // The sine is above 0.2 for about 44% of each 2.5 s cycle, so a bird dives straight at
            // the target for about 1.1 s. The rest of the time it orbits 3 m out, 1.5 to 3.5 m
            // above the target.
            bool stripe = Mathf.Sin(_t * 2.5f + _seed) > 0.2f;
            steer = stripe ? tp : tp + new Vector3(Mathf.Cos(wave) * 3f, 2.5f + Mathf.Sin(wave * 1.3f), Mathf.Sin(wave) * 3f);
        }
        else
            steer = _idle + new Vector3(Mathf.Cos(_t * 2f + _seed) * 6f, 6f, Mathf.Sin(_t * 2f + _seed) * 6f);
        Vector3 d = steer - transform.position;
        float speed = 18f;
        // Desired speed is capped at 18 and drops inside 4.5 m, where d*4 falls under 18, so birds
        // ease in. Velocity blends toward it at dt*5, clamped to at most 1.
        _vel = Vector3.Lerp(_vel, d.normalized * Mathf.Min(speed, d.magnitude * 4f), Mathf.Clamp01(dt * 5f));
        transform.position += _vel * dt;
        // Rotation is skipped at near-zero speed so LookRotation never gets a zero vector.
        if (_vel.sqrMagnitude > 0.1f) transform.rotation = Quaternion.LookRotation(_vel);
        if (_t > dur + 3f)
        {
            Object.Destroy(gameObject);
            return;
        }
        // Pecks happen only during the duration, within 1.8 m, and at most once every 0.35 s per
        // bird.
        if (_t <= dur && _target != null && Time.time > _nextPeck
            && Vector3.Distance(transform.position, _target.GetCenterPoint()) < 1.8f)
        {
            _nextPeck = Time.time + 0.35f;
            var hit = Combat.Hit(_owner, _target.GetCenterPoint(), _vel);
            // A damage setting of 10 gives 10 pierce and 5 spirit per peck.
            hit.m_damage.m_pierce = Plugin.RavenSwarmDamage.Value;
            hit.m_damage.m_spirit = Plugin.RavenSwarmDamage.Value * 0.5f;
            hit.m_pushForce = 2f;
            hit.m_staggerMultiplier = 0.4f;
            Combat.Damage(_target, hit);
        }
        if (Time.time > _nextCaw)
        {
            // The check runs every 6 to 14 s with a 25% chance of sounding, so each bird caws
            // about once every 40 s on average.
            _nextCaw = Time.time + Random.Range(6f, 14f);
            if (Random.value < 0.25f) RavenKit.Caw(transform.position, 0.5f);
        }
    }
}
