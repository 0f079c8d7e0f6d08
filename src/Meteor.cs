/*
 * Drops a meteor from above and behind the player onto the point they aim at, then applies impact
 * effects, area damage, object smashing and a crater. Call builds the meteor object with an
 * optional copied projectile visual, a trail, a light and fire particles. Update moves it in a
 * straight line each frame until it is close enough to the target, and Impact then runs once,
 * guarded by _done. Crater builds hidden TerrainOp prefabs cached by key and registered in
 * ObjectDB's hash table, then places instances of them. Static state (_prefab, _looked, _ops) is
 * shared by all meteors.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Splatform;
using UnityEngine;

namespace Allfather;

/// <summary>
///     Cataclysm: a burning meteor arcs down and flattens the land.
/// </summary>
public class Meteor : MonoBehaviour
{
    /// <summary>
    /// Holds the first prefab the lookup found. It stays null if no name matched, and then only the
    /// trail, light and particles are shown.
    /// </summary>
    private static GameObject _prefab;
    /// <summary>
    /// Set before the search, so the lookup runs only once even when it finds nothing.
    /// </summary>
    private static bool _looked;
    private Player _owner;
    private Vector3 _target;
    private float _speed;
    private GameObject _visual;
    private ParticleSystem _fire;
    private bool _done;

    public static void Call(Player p)
    {
        Fx.Init();
        if (!_looked)
        {
            _looked = true;
            // The names are tried in order and the first non-null prefab wins.
            foreach (var name in new[] { "projectile_FimbulvinterMeteor", "projectile_meteor", "projectile_ashlandmeteor" })
            {
                _prefab = ZNetScene.instance.GetPrefab(name);
                if (_prefab != null) break;
            }

            Plugin.Log.LogInfo("Meteor: using " + (_prefab != null ? _prefab.name : "own fireball"));
        }

        // aim where the player is looking
        Combat.Aim(p, 200f, out var target, out var hitCol);
        var aimMob = Combat.TargetInCone(p, 200f, 5f);
        // A mob found by the cone search replaces the aim point only when the aim ray hit no
        // collider.
        if (aimMob != null && hitCol == null) target = aimMob.transform.position;
        target = Combat.Ground(target);

        // approach from behind the player over the target
        var dir = p.transform.position - target;
        // Flattening leaves a horizontal direction from the target back toward the player.
        dir.y = 0f;
        // If the player stands within 1 unit of the target horizontally, the direction would be
        // degenerate, so the meteor comes from behind them instead.
        if (dir.sqrMagnitude < 1f) dir = -p.transform.forward;
        dir.Normalize();
        var sideways = Vector3.Cross(dir, Vector3.up) * UnityEngine.Random.Range(-30f, 30f);
        // Ignoring the sideways offset, the path runs 160 up and 70 back, about 175 units. At a
        // speed of 110 that is roughly 1.6 s of flight.
        var start = target + Vector3.up * 160f + dir * 70f + sideways;
        var speed = 110f;

        var go = new GameObject("Allfather_meteor");
        go.transform.position = start;
        var m = go.AddComponent<Meteor>();
        m._owner = p;
        m._target = target;
        m._speed = speed;

        if (_prefab != null)
        {
            var visual = Fx.VisualCopy(_prefab, true);
            visual.transform.SetParent(go.transform, false);
            visual.transform.localPosition = Vector3.zero;
            // The world rotation points the visual along the flight line from start to target.
            visual.transform.rotation = Quaternion.LookRotation(target - start);
            visual.transform.localScale = Vector3.one * Plugin.MeteorScale.Value;
            foreach (var ps in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Hierarchy scaling lets the particles follow the MeteorScale applied to the
                // parent.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            visual.SetActive(true);
            m._visual = visual;
        }

        var trail = go.AddComponent<TrailRenderer>();
        trail.material = Fx.Mat(Color.white);
        trail.time = 1.4f;
        // For example, a MeteorScale of 3 gives a start width of 5.
        trail.startWidth = 5f*Plugin.MeteorScale.Value/3f;
        trail.endWidth = 0.5f;
        trail.startColor = new Color(1f, 0.6f, 0.2f, 0.9f);
        trail.endColor = new Color(0.6f, 0.1f, 0.05f, 0f);

        var light = go.AddComponent<Light>();
        light.color = new Color(1f, 0.55f, 0.2f);
        light.intensity = 6f;
        light.range = 60f;
        light.shadows = LightShadows.None;

        // The fire is parented to the meteor so it travels with it.
        m._fire = Ascension.Particles(Vector3.zero, go.transform, 250f, 2f, 0f, 0.5f, 0.8f, 1.6f,
            new Color(1f, 0.5f, 0.1f), new Color(1f, 0.9f, 0.4f), 0f);

        p.Message(MessageHud.MessageType.Center, "The sky burns");
    }

    private void Update()
    {
        if (_done) return;
        var to = _target - transform.position;
        var step = _speed * Time.deltaTime;
        // Snapping within 1.2 steps stops the meteor overshooting the target. For example, at 110
        // speed and a 0.02 s frame the step is 2.2, so it lands once it is within 2.64.
        if (to.magnitude <= step*1.2f)
        {
            transform.position = _target;
            Impact();
            return;
        }
        transform.position += to.normalized * step;
    }

    private void Impact()
    {
        // Set first, so Update returns early while the object waits for its delayed Destroy.
        _done = true;
        var pos = _target;
        var owner = _owner;

        if (_visual != null)
        {
            _visual.transform.SetParent(null);
            Destroy(_visual);
        }

        Fx.SpawnNamed(Fx.MeteorHitFx, pos);
        Fx.SpawnNamed(Fx.DustFx, pos);
        var boom = Ascension.Particles(pos+Vector3.up, null, 0f, 4f, 0f, 22f, 2.5f, 0.9f,
            new Color(0.28f, 0.22f, 0.17f), new Color(0.45f, 0.38f, 0.3f), 2.5f);
        boom.Emit(700);
        Destroy(boom.gameObject, 4f);
        Fx.SpawnNamed(Fx.MeteorHitFx2, pos);
        Fx.SpawnNamed(Fx.ExplosionSfx, pos);
        Fx.Flash(pos+Vector3.up*3f, new Color(1f, 0.6f, 0.25f), 16f, 70f, 1.2f);
        Fx.Shake(pos, 8f);
        Fx.Ring(pos, Plugin.MeteorRadius.Value*1.6f, new Color(1f, 0.55f, 0.2f), 0.9f, 2f);
        // fireball column
        var col = Ascension.Particles(pos+Vector3.up, null, 2500f, 3f, 0f, 14f, 1.6f, 1.6f,
            new Color(1f, 0.45f, 0.1f), new Color(1f, 0.85f, 0.4f), 0.6f);
        Destroy(col.gameObject, 3f);
        var em = col.emission;
        // With the emission rate at zero, the column shows only the single burst of 900.
        em.rateOverTime = 0f;
        col.Emit(900);

        var r = Plugin.MeteorRadius.Value;
        // Without an owner, damage and smashing are skipped, but the crater is still dug.
        if (owner != null)
        {
            var hits = new List<Character>();
            Character.GetCharactersInRange(pos, r, hits);
            foreach (var c in hits)
            {
                if (!Combat.IsFoe(c, owner)) continue;
                // The falloff runs from 1 at the centre to 0.4 at the edge. At half the radius it
                // gives 0.7.
                var f = 1f - Mathf.Clamp01(Vector3.Distance(c.transform.position, pos)/r)*0.6f;
                var away = c.transform.position - pos;
                away.y = 0f;
                var h = Combat.Hit(owner, c.GetCenterPoint(), away.normalized + Vector3.up*1.2f);
                // Damage is split 60% blunt and 40% fire. A MeteorDamage of 100 at the centre
                // gives 60 blunt and 40 fire.
                h.m_damage.m_blunt = Plugin.MeteorDamage.Value*0.6f*f;
                h.m_damage.m_fire = Plugin.MeteorDamage.Value*0.4f*f;
                h.m_pushForce = 250f;
                h.m_staggerMultiplier = 10f;
                h.m_blockable = false;
                Combat.Damage(c, h);
            }

            // The smash radius is r or 1.2 times the crater radius, whichever is larger, and
            // objects take three times MeteorDamage.
            Combat.SmashObjects(owner, pos, Mathf.Max(r, Plugin.CraterRadius.Value*1.2f),
                Plugin.MeteorDamage.Value*3f, new HashSet<IDestructible>(), Plugin.Destruction);
        }

        Crater(pos, Plugin.CraterRadius.Value, Plugin.CraterDepth.Value);

        if (_fire != null)
        {
            // The fire is detached and only stops emitting, so its remaining particles fade out
            // over 2 s after the meteor root is destroyed at 0.05 s.
            _fire.transform.SetParent(null);
            _fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(_fire.gameObject, 2f);
        }
        Destroy(gameObject, 0.05f);
    }

    // ---- terrain via TerrainOp prefabs (hash-registered at runtime) ----
    private static readonly Dictionary<string, GameObject> _ops = new();

    public static GameObject OpPrefab(string key, Action<TerrainOp.Settings> setup)
    {
        // A cached prefab is registered again on every hit. A destroyed cached prefab fails the
        // null check and is rebuilt under the same key.
        if (_ops.TryGetValue(key, out var p) && p != null) { Register(p); return p; }
        p = new GameObject("Allfather_opc_" + key);
        // The template is kept inactive so its own TerrainOp never runs, and it persists across
        // scene loads.
        p.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(p);
        var top = p.AddComponent<TerrainOp>();
        top.m_settings = new TerrainOp.Settings();
        // The paint falls off linearly from 1 at the centre to 0 at the edge.
        top.m_settings.m_paintCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        top.m_settings.m_square = false;
        top.m_onPlacedEffect = new EffectList();
        setup(top.m_settings);
        _ops[key] = p;
        Register(p);
        return p;
    }

    private static void Register(GameObject p)
    {
        if (ObjectDB.instance == null) return;
        if (ObjectDB.instance.m_terrainOpsByHash == null)
            ObjectDB.instance.m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
        // The entry is keyed by the stable hash of the prefab name, which is why Place keeps
        // instance names equal to it.
        ObjectDB.instance.m_terrainOpsByHash[p.name.GetStableHashCode()] = p.GetComponent<TerrainOp>();
    }

    public static void Place(GameObject pf, Vector3 pos)
    {
        var go = UnityEngine.Object.Instantiate(pf, pos, Quaternion.identity);
        // Instantiate appends "(Clone)" to the name. Restoring the prefab name keeps it matching
        // the registered hash.
        go.name = pf.name;
        go.SetActive(true);
    }

    public static void Crater(Vector3 pos, float radius, float depth)
    {
        // A radius or depth that is zero or negative produces no crater.
        if (radius <= 0f || depth <= 0f) return;
        // With destruction off, the ground is left as it is.
        if (!Plugin.Destruction) return;
        // leave bases alone unless the player has opted in
        if (!Plugin.BuildingDestruction.Value)
        {
            // Any building piece within radius + 2 cancels the whole crater.
            var hits = Physics.OverlapSphere(pos, radius+2f, LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Collide);
            foreach (var h in hits)
                if (h.GetComponentInParent<WearNTear>() != null) return;
        }
        try
        {
            // Keys use the rounded radius and depth × 10. So radii 8.2 and 8.4 share the key 8 and
            // reuse the settings built for whichever came first.
            var ri = Mathf.RoundToInt(radius);
            var di = Mathf.RoundToInt(depth*10f);
            // rim first: raised ring, then bowl, then core + smooth + paint
            var rim = OpPrefab("rim_" + ri + "_" + di, st =>
            {
                st.m_raise = true;
                st.m_raiseRadius = radius*0.32f;
                // The rim height is capped at 2.5. A depth of 5 gives 1.5.
                st.m_raiseDelta = Mathf.Min(2.5f, depth*0.3f);
                st.m_raisePower = 1.5f;
            });
            var bowl = OpPrefab("bowl_" + ri + "_" + di, st =>
            {
                st.m_raise = true;
                st.m_raiseRadius = radius;
                st.m_raiseDelta = -depth;
                st.m_raisePower = 0.5f;
            });
            var core = OpPrefab("core_" + ri + "_" + di, st =>
            {
                st.m_raise = true;
                st.m_raiseRadius = radius*0.45f;
                st.m_raiseDelta = -depth;
                st.m_raisePower = 0.3f;
            });
            var paint = OpPrefab("paint_" + ri, st =>
            {
                st.m_smooth = true;
                st.m_smoothRadius = radius*1.3f;
                st.m_smoothPower = 3f;
                st.m_paintCleared = true;
                st.m_paintType = TerrainModifier.PaintType.Dirt;
                st.m_paintRadius = radius*1.25f;
                st.m_paintStrength = 1f;
                st.m_paintExp = 1f;
                st.m_paintHeightCheck = false;
            });
            // The rim ring has between 10 and 28 raises. A radius of 20 gives 18.
            var count = Mathf.Clamp((int)(radius*0.9f), 10, 28);
            for (var i = 0; i < count; i++)
            {
                var a = (float)i/count*Mathf.PI*2f;
                // Rim raises sit evenly around a circle at 1.05 × radius, each dropped to the
                // ground.
                var p = pos+new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))*(radius*1.05f);
                Place(rim, Combat.Ground(p));
            }
            // Placement order is the rim ring, then the bowl, then the core and the smoothing
            // paint.
            Place(bowl, pos);
            Place(core, pos);
            Place(paint, pos);
        }
        catch (Exception e)
        {
            // Any failure while building or placing is only logged, and the crater is left partly
            // or wholly undone.
            Plugin.Log.LogWarning("Crater: " + e.Message);
        }
    }
}
