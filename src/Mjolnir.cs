/*
 * Builds and drives a throwable hammer with three uses: a held copy that spins and draws bolts
 * while charging, a thrown copy that ricochets between foes, and a smite copy that falls in an arc
 * and blasts the ground where it lands. Template builds one hidden model, either from an item
 * prefab or from primitives, and caches it with a shared sheen material. NewModel clones that
 * model for the held copy and for each flying instance. Spawn creates the flying MonoBehaviour,
 * and its Update either runs Fall or steers it through free flight. HitAlong, Smack, NextTarget
 * and Thunderclap deal the damage and pick the next leg until the hammer returns to the owner's
 * hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Allfather;

/// <summary>
/// Mjølnir: the hammer itself. Hold it to charge it with crackling bolts, throw it and it
/// ricochets between foes, hurl it down and it falls in an arc and calls the lightning
/// where it lands, and it always comes home to the hand.
///
/// The model is copied from a sledgehammer item (SledgeIron first) if the game has one,
/// with a stormy sheen pass added so it reads as Thor's at a glance.
/// </summary>
public class Mjolnir : MonoBehaviour
{
    /// <summary>
    /// Shared blue colour used by the lights, the trail head, the hit flashes and the outer ring.
    /// </summary>
    public static readonly Color Glow = new(0.45f, 0.75f, 1f, 1f);
    /// <summary>
    /// Built once by Template, kept inactive and across scene loads; every model is cloned from it.
    /// </summary>
    static GameObject? _template;
    /// <summary>
    /// One material appended to every mesh renderer of the template, created only on the first
    /// build.
    /// </summary>
    static Material? _sheen;
    /// <summary>
    /// Fallback prefab names, tried in order after the configured prefab name.
    /// </summary>
    static readonly string[] Models =
    [
        "SledgeIron", "SledgeDemolisher", "SledgeStagbreaker", "Hammer"
    ];

    /// Hold it like a hammer: spinning, humming, dragging bolts down.
    public static void Charging(Player p, float k)
    {
        // Only the first call after StopCharging creates the held copy, so the thunder sound plays
        // once per charge; later calls just move and animate it.
        if (_held == null)
        {
            _held = new GameObject("Mjolnir_held");
            NewModel(_held.transform);
            AddGlow(_held, 2f, 6f);
            Fx.SpawnNamed(Fx.ThunderSfx, p.transform.position);
        }

        // k is the charge level; at k=0 the hammer hovers 0.9 above the hand, at k=1 it hovers 1.2
        // above.
        var pos = Combat.Hand(p) + Vector3.up * (0.9f + 0.3f * k);
        _held.transform.position = pos;
        // Spins about the vertical axis at 500 degrees per second when uncharged and 1400 at k=1,
        // tilted 70 degrees so the head sweeps around.
        _held.transform.rotation = Quaternion.Euler(0f, Time.time * (500f + 900f * k), 0f)
                                 * Quaternion.Euler(70f, 0f, 0f);
        var gl = _held.GetComponent<Light>();
        // Flickers with a fast sine: at k=1 the intensity swings 10±2, and at k=0 it stays a
        // steady 2.
        if (gl != null) gl.intensity = 2f + 8f * k + Mathf.Sin(Time.time * 40f) * 2f * k;

        // bolts dragged down out of the storm
        _heldBolt -= Time.deltaTime;
        // Countdown timer; Lerp clamps k, so bolts come every 0.3 s uncharged and every 0.06 s at
        // full charge.
        if (_heldBolt <= 0f)
        {
            _heldBolt = Mathf.Lerp(0.3f, 0.06f, k);
            // The sky end is 60 m up, within 10 m horizontally, so bolts slant in from around the
            // hammer.
            var sky = pos + new Vector3(Random.Range(-10f, 10f), 60f, Random.Range(-10f, 10f));
            Fx.Bolt(sky, pos, 0.3f + 0.5f * k, Fx.BoltColor, 0.12f);
            // A short white spark out in a random direction, 1.5 m long at k=0 and 4 m long at
            // k=1.
            Fx.Bolt(pos, pos + Random.onUnitSphere * (1.5f + 2.5f * k), 0.1f, Color.white, 0.1f);
            // The chance of thunder per bolt rises from 25% to 65% with charge.
            if (Random.value < 0.25f + 0.4f * k)
                Fx.SpawnNamed(Fx.ThunderSfx, pos);
        }
    }

    /// <summary>
    /// Throw and Smite call this first, so the held copy disappears as the flying one appears; with
    /// nothing held, it only clears the field.
    /// </summary>
    public static void StopCharging()
    {
        if (_held != null) Destroy(_held);
        _held = null;
    }

    /// <summary>
    /// Static, so only one held copy exists at a time, whichever player is charging.
    /// </summary>
    static GameObject? _held;
    static float _heldBolt;

    // ——— model ————————————————————————————————————————————————

    static GameObject Template()
    {
        // Later calls reuse the cached model; everything below runs once.
        if (_template != null) return _template;

        GameObject? src = null;
        if (ObjectDB.instance != null)
        {
            // A configured prefab name takes priority; the loop stops at the first name found, and
            // without an ObjectDB the primitive shape is used.
            if (!string.IsNullOrEmpty(Plugin.MjolnirPrefab.Value))
                src = ObjectDB.instance.GetItemPrefab(Plugin.MjolnirPrefab.Value);
            foreach (var n in Models)
            {
                if (src != null) break;
                src = ObjectDB.instance.GetItemPrefab(n);
            }
        }

        GameObject go;
        if (src != null)
        {
            // Audio sources, lights and particle renderers are removed at once rather than at
            // frame end, so the template holds none when it is cloned.
            go = Fx.VisualCopy(src, false);
            // lightless, quiet, no particles
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
            foreach (var l in go.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(l);
            foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r != null) Object.DestroyImmediate(r);
        }
        else
        {
            // no model at all — a plain hammer shape
            go = new GameObject("Mjolnir_look");
            // Colliders come off the primitives so the model never blocks physics. The head is a
            // 0.5×0.3×0.3 box raised 0.35; the cylinder is 0.07 wide and 0.6 tall, since a unit
            // cylinder is 2 high.
            var head = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(head.GetComponent<Collider>());
            head.transform.SetParent(go.transform, false);
            head.transform.localScale = new Vector3(0.5f, 0.3f, 0.3f);
            head.transform.localPosition = Vector3.up * 0.35f;
            var haft = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.DestroyImmediate(haft.GetComponent<Collider>());
            haft.transform.SetParent(go.transform, false);
            haft.transform.localScale = new Vector3(0.07f, 0.3f, 0.07f);
            go.SetActive(false);
        }

        Plugin.Log.LogInfo($"Mjolnir: model copied from {(src != null ? src.name : "a plain shape")}");

        // an extra sheen pass on every mesh so it reads as Thor's
        if (_sheen == null)
        {
            // Dark blue sheen; _TintColor is set too when the shader uses that property instead of
            // the main colour.
            _sheen = new Material(Fx.AddShader);
            var c = new Color(0.15f, 0.3f, 0.6f, 1f);
            _sheen.color = c;
            if (_sheen.HasProperty("_TintColor")) _sheen.SetColor("_TintColor", c);
        }
        // With one material more than submeshes, Unity draws the last submesh again with the extra
        // material, so the sheen lies over the original look.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer or SkinnedMeshRenderer))
        {
            // Editing sharedMaterials avoids per-renderer material copies; every clone inherits
            // the same array with the sheen.
            var mats = r.sharedMaterials;
            var ext = new Material[mats.Length + 1];
            mats.CopyTo(ext, 0);
            ext[mats.Length] = _sheen;
            r.sharedMaterials = ext;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // settle the model's own bounds onto the parent before the copy spins
        go.transform.position = Vector3.zero;
        // With the root at the origin and unrotated, TransformPoint below yields coordinates
        // relative to the pivot.
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        var bounds = new Bounds();
        bool any = false;
        foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            var b = mf.sharedMesh.bounds;
            // The bits of i choose the sign on each axis; for example, i=5 (binary 101) is the +x,
            // −y, +z corner.
            for (int i = 0; i < 8; i++)
            {
                var p = mf.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                // The first corner seeds the box, because a default Bounds would also enclose the
                // origin.
                if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                else bounds.Encapsulate(p);
            }
        }
        // Direct children shift so the combined box centre sits on the pivot, and the spin turns
        // about the middle of the model.
        if (any)
            foreach (Transform child in go.transform)
                child.localPosition -= bounds.center;

        // Inactive, so the template itself never shows; it survives scene loads.
        go.SetActive(false);
        DontDestroyOnLoad(go);
        _template = go;
        return go;
    }

    static GameObject NewModel(Transform parent)
    {
        // The clone must be activated because the template is inactive; scale comes from
        // configuration.
        var go = Object.Instantiate(Template(), parent);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one * Plugin.MjolnirScale.Value;
        go.SetActive(true);
        return go;
    }

    static Light AddGlow(GameObject go, float intensity, float range)
    {
        var l = go.AddComponent<Light>();
        l.color = Glow;
        l.intensity = intensity;
        l.range = range;
        l.shadows = LightShadows.None;
        return l;
    }

    /// <summary>
    /// A 0.3 s trail tapering from 0.6 wide to nothing, fading to transparent blue.
    /// </summary>
    static void AddTrail(GameObject go)
    {
        var tr = go.AddComponent<TrailRenderer>();
        tr.material = Fx.Mat(Color.white);
        tr.time = 0.3f;
        tr.startWidth = 0.6f;
        tr.endWidth = 0f;
        tr.startColor = Glow;
        tr.endColor = new Color(0.2f, 0.4f, 1f, 0f);
    }

    // ——— behaviour ————————————————————————————————————————————

    enum Mode { Ricochet, Smite }

    /// <summary>
    /// Foes struck since the last return began; each is hit once per outbound trip, and they are
    /// skipped as bounce targets.
    /// </summary>
    readonly HashSet<Character> _hit = new();
    /// <summary>
    /// Objects already damaged, shared with SmashObjects and Blast so nothing is hit twice before
    /// the hammer turns home.
    /// </summary>
    readonly HashSet<IDestructible> _smashed = new();
    Player? _owner;
    Mode _mode;
    Character? _target;
    /// <summary>
    /// Point flown to when there is no living target; in Smite mode it is the landing spot.
    /// </summary>
    Vector3 _aim;
    Vector3 _vel;
    Vector3 _last;
    /// <summary>
    /// Start of the current leg: the throw point, then each bounce point; range is measured from
    /// here.
    /// </summary>
    Vector3 _from;
    float _life;
    float _k;
    /// <summary>
    /// Peak height of the smite arc.
    /// </summary>
    float _arc;
    int _bounces;
    bool _returning;
    GameObject? _model;

    /// <summary>
    /// Fx.Init runs before any effect is used; the new object gets a model, glow and trail and
    /// starts with a flash and thunder.
    /// </summary>
    static Mjolnir Spawn(Player p, Vector3 from, Mode mode)
    {
        Fx.Init();
        var go = new GameObject("Mjolnir");
        go.transform.position = from;
        var m = go.AddComponent<Mjolnir>();
        m._owner = p;
        m._mode = mode;
        m._from = from;
        m._last = from;
        m._model = NewModel(go.transform);
        AddGlow(go, 4f, 9f);
        AddTrail(go);
        Fx.Flash(from, Glow, 6f, 12f, 0.3f);
        Fx.SpawnNamed(Fx.ThunderSfx, from);
        return m;
    }

    public static void Throw(Player p)
    {
        StopCharging();
        var from = Combat.Hand(p) + Vector3.up * 0.3f;

        Combat.Aim(p, Plugin.MjolnirRange.Value, out var spot, out var hit);
        Character? target = null;
        if (hit != null)
        {
            var c = hit.GetComponentInParent<Character>();
            // A character under the aim only becomes the target if it is a foe.
            if (Combat.IsFoe(c, p)) target = c;
        }
        // no foe under the aim: take one in a forward cone
        if (target == null) target = Combat.TargetInCone(p, Plugin.MjolnirRange.Value, 9f);

        var m = Spawn(p, from, Mode.Ricochet);
        m._target = target;
        m._aim = spot;
        m._bounces = Plugin.MjolnirBounces.Value;
        // The starting velocity points straight at the target's centre or the aim spot; Update
        // steers it from then on.
        var dir = ((target != null ? target.GetCenterPoint() : spot) - from).normalized;
        m._vel = dir * Plugin.MjolnirSpeed.Value;
    }

    public static void Smite(Player p, float k)
    {
        StopCharging();
        var from = Combat.Hand(p) + Vector3.up * 1.2f;
        Combat.Aim(p, Plugin.MjolnirRange.Value, out var spot, out var hit);
        var c = hit != null ? hit.GetComponentInParent<Character>() : null;
        // A foe under the aim pulls the landing point to the ground at its feet; otherwise the aim
        // spot is grounded.
        spot = c != null && Combat.IsFoe(c, p) ? Combat.Ground(c.transform.position) : Combat.Ground(spot);

        var m = Spawn(p, from, Mode.Smite);
        m._aim = spot;
        m._k = k;
        // Arc height is 35% of the distance, clamped to 4–18 m: 20 m gives 7, and 8 m gives 2.8,
        // raised to 4.
        m._arc = Mathf.Clamp(Vector3.Distance(from, spot) * 0.35f, 4f, 18f);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        _life += dt;
        // A lost owner or 9 s of life ends the hammer in any state.
        if (_owner == null || _life > 9f) { Destroy(gameObject); return; }
        if (_model != null) _model.transform.Rotate(Vector3.right, 1400f * dt, Space.Self);

        // After landing, Fall sets _returning, so from then on the free-flight code brings it
        // home.
        if (_mode == Mode.Smite && !_returning)
        {
            // falls in an arc and only strikes where it lands
            Fall(dt);
            return;
        }

        // free flight
        float cur = Plugin.MjolnirSpeed.Value * (_returning ? 1.3f : 1f);
        // Returns 30% faster; it heads for the hand when returning, a living target if there is
        // one, otherwise the aim point.
        Vector3 want;
        if (_returning) want = Combat.Hand(_owner);
        else if (_target != null && !_target.IsDead()) want = _target.GetCenterPoint();
        else want = _aim;

        var to = want - transform.position;
        var desired = to.normalized * cur;
        // gentle steering — it carries on rather than snapping
        _vel = Vector3.Lerp(_vel, desired, Mathf.Clamp01((_returning || _target != null ? 14f : 3f) * dt));
        // Below 1 m/s the blend would crawl, so velocity snaps straight to the desired one.
        if (_vel.sqrMagnitude < 1f) _vel = desired;

        var step = _vel * dt;
        transform.position += step;
        if (_vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(_vel);

        // Sweeping from the last position to this one catches characters that a fast frame would
        // step over.
        HitAlong(_last, transform.position);
        Combat.SmashObjects(_owner, transform.position, 1.8f, Plugin.MjolnirObjectDamage.Value, _smashed);
        _last = transform.position;

        if (_returning)
        {
            // to was measured before this frame's move, so the catch tests the distance at the
            // start of the frame.
            if (to.magnitude < 1.3f)
            {
                Fx.Flash(transform.position, Glow, 4f, 8f, 0.25f);
                Fx.SpawnNamed(Fx.LightningHitFx, transform.position);
                Destroy(gameObject);
            }
            return;
        }

        // The arrival radius grows with frame step so fast flight cannot overshoot; a 1.33 m step
        // gives 2 m.
        bool reached = to.magnitude < Mathf.Max(1.5f, step.magnitude * 1.5f);
        // Range is measured from the throw point or the last bounce, not the path length, so
        // bouncing does not use it up.
        bool spent = Vector3.Distance(transform.position, _from) > Plugin.MjolnirRange.Value;
        if (reached || spent)
        {
            // With no living target, a light clap (radius 5, strength 0.4) marks the stop;
            // NextTarget then bounces or turns home.
            if (_target == null || _target.IsDead())
            {
                // no mark to hit: the storm answers where it stops
                Thunderclap(transform.position, 5f, 0.4f);
            }
            NextTarget();
        }
    }

    void Fall(float dt)
    {
        // Flight time is distance over speed times 1.6, clamped to 0.35–1.4 s; 20 m at speed 40
        // takes 0.8 s.
        float dist = Vector3.Distance(_from, _aim);
        float time = Mathf.Clamp(dist / Plugin.MjolnirSpeed.Value * 1.6f, 0.35f, 1.4f);
        _fallT += dt / time;
        float p = Mathf.Clamp01(_fallT);
        // Easing in with p² makes the height term sin(π·p); the peak comes at half time, when only
        // a quarter of the ground distance is covered, so it rises steeply and dives.
        float e = p * p;
        var pos = Vector3.Lerp(_from, _aim, e) + Vector3.up * _arc * Mathf.Sin(Mathf.PI * Mathf.Sqrt(e));
        transform.position = pos;
        var v = pos - _last;
        if (v.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(v);
        if (Random.value < 0.25f)
            Fx.Bolt(pos + new Vector3(Random.Range(-6f, 6f), 50f, Random.Range(-6f, 6f)), pos, 0.35f, Fx.BoltColor, 0.1f);
        _last = pos;

        // Until p reaches 1, it only moves and throws bolts.
        if (p < 1f) return;

        // down
        Thunderclap(_aim, Plugin.MjolnirSmiteRadius.Value * (0.6f + 0.4f * _k), 0.5f + 0.5f * _k);
        // The landing clap spans 60–100% of the smite radius with charge, at strength 0.5–1. The
        // hit sets clear and an upward kick of half speed lets Update's steering lift it toward
        // the hand.
        _returning = true;
        _hit.Clear();
        _smashed.Clear();
        _vel = Vector3.up * Plugin.MjolnirSpeed.Value * 0.5f;
    }

    /// <summary>
    /// Starts at 0 for each instance and only Fall advances it.
    /// </summary>
    float _fallT;

    /// Everything the hammer passed along the way takes the blow.
    void HitAlong(Vector3 a, Vector3 b)
    {
        var seg = b - a;
        float len = seg.magnitude;
        if (len < 0.001f) return;
        // A 1 m sphere swept along the segment; trigger colliders count, so characters with
        // trigger hitboxes are found.
        var hits = Physics.SphereCastAll(a, 1f, seg / len, len, Combat.CharMask,
            QueryTriggerInteraction.Collide);
        foreach (var h in hits)
        {
            var c = h.collider.GetComponentInParent<Character>();
            if (!Combat.IsFoe(c, _owner) || _hit.Contains(c)) continue;
            _hit.Add(c);
            Smack(c, _returning ? 0.6f : 1f);
            // Striking the current target mid-flight picks the next leg at once.
            if (c == _target && !_returning) NextTarget();
        }
    }

    void Smack(Character c, float mult)
    {
        var pt = c.GetCenterPoint();
        // When nearly stopped, the blow is pushed from owner to victim instead of along the
        // flight.
        var dir = _vel.sqrMagnitude > 0.01f ? _vel : c.transform.position - _owner.transform.position;
        var hit = Combat.Hit(_owner, pt, dir);
        // Damage 100 gives 100 blunt and 50 lightning outbound, then 60 and 30 when struck on the
        // way back.
        hit.m_damage.m_blunt = Plugin.MjolnirDamage.Value * mult;
        hit.m_damage.m_lightning = Plugin.MjolnirDamage.Value * 0.5f * mult;
        hit.m_skill = Skills.SkillType.Clubs;
        hit.m_pushForce = 120f;
        hit.m_staggerMultiplier = 6f;
        hit.m_blockable = false;
        Combat.Damage(c, hit);
        Fx.Flash(pt, Glow, 8f, 14f, 0.3f);
        Fx.SpawnNamed(Fx.LightningHitFx, pt);
        Fx.Shake(pt, 1.2f);
        // A follow-up strike at the victim's feet with 40% of the damage in a 3 m radius.
        Powers.Strike(_owner, Combat.Ground(c.transform.position), Plugin.MjolnirDamage.Value * 0.4f * mult, 3f);
    }

    void NextTarget()
    {
        if (_bounces > 0)
        {
            var here = transform.position;
            // The nearest foe within 18 m that has not yet been hit on this trip.
            var next = Character.GetAllCharacters()
                .Where(c => Combat.IsFoe(c, _owner) && !_hit.Contains(c) &&
                            Vector3.Distance(c.transform.position, here) < 18f)
                .OrderBy(c => Vector3.Distance(c.transform.position, here))
                .FirstOrDefault();
            if (next != null)
            {
                _bounces--;
                // Resetting the leg start means each bounce gets the full range again.
                _from = here;
                Fx.Bolt(here, next.GetCenterPoint(), 0.3f, Fx.BoltColor, 0.2f);
                _target = next;
                _vel = (next.GetCenterPoint() - here).normalized * Plugin.MjolnirSpeed.Value;
                return;
            }
        }
        // With no bounces left or no candidate, it turns home; clearing the sets lets the return
        // pass strike everyone again.
        _returning = true;
        _hit.Clear();
        _smashed.Clear();
    }

    /// The storm answers: a bolt down, a shock, a ring.
    void Thunderclap(Vector3 at, float radius, float k)
    {
        var g = Combat.Ground(at);
        Fx.Bolt(g + Vector3.up * 100f, g, 1.6f + 1.4f * k, Color.white, 0.4f);
        Fx.Bolt(g + Vector3.up * 100f, g, 1.0f + k, Fx.BoltColor, 0.5f);
        Fx.Flash(g + Vector3.up * 2f, Color.white, 12f + 10f * k, 30f + 30f * k, 0.6f);
        Fx.Ring(g, radius * 1.6f, Glow, 0.6f, 1f + k);
        Fx.Ring(g, radius, Color.white, 0.4f, 0.6f);
        Fx.SpawnNamed(Fx.StrikeFx ?? Fx.LightningHitFx, g);
        Fx.SpawnNamed(Fx.DustFx, g);
        Fx.SpawnNamed(Fx.ThunderSfx, g);
        Fx.SpawnNamed(Fx.ExplosionSfx, g);
        Fx.Shake(g, 3f + 5f * k);

        // n = 4 + floor(8k): 7 bolts for the ricochet clap at k=0.4, and 12 at k=1, evenly spread
        // at 60–100% of the radius.
        int n = 4 + (int)(8f * k);
        for (int i = 0; i < n; i++)
        {
            float a = i / (float)n * Mathf.PI * 2f;
            var e = g + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * Random.Range(0.6f, 1f);
            Fx.Bolt(g + Vector3.up * 0.3f, Combat.Ground(e) + Vector3.up * 0.2f, 0.3f, Fx.BoltColor, 0.3f);
            // Above k=0.6, every other ring point also gets a strike with no owner and no damage.
            if (k > 0.6f && i % 2 == 0) Powers.Strike(null, Combat.Ground(e), 0f, 0f);
        }

        var hits = new List<Character>();
        Character.GetCharactersInRange(g, radius, hits);
        foreach (var c in hits)
        {
            if (!Combat.IsFoe(c, _owner)) continue;
            // Flattened, so the push goes outward and upward regardless of height.
            var to = c.transform.position - g;
            to.y = 0f;
            var hit = Combat.Hit(_owner, c.GetCenterPoint(), to.normalized + Vector3.up * 1.5f);
            // Full damage at the centre falling to half at the edge; halfway out it is 0.75.
            float fall = 1f - Mathf.Clamp01(to.magnitude / radius) * 0.5f;
            hit.m_damage.m_blunt = Plugin.MjolnirDamage.Value * (1f + 2f * k) * fall;
            hit.m_damage.m_lightning = Plugin.MjolnirDamage.Value * (0.5f + 1.5f * k) * fall;
            hit.m_skill = Skills.SkillType.Clubs;
            hit.m_pushForce = 150f + 250f * k;
            hit.m_staggerMultiplier = 10f;
            hit.m_blockable = false;
            Combat.Damage(c, hit);
        }
        // The object blast reaches 60% of the radius. A smite reaches k ≥ 0.95 only when charged
        // to 0.9 or more, and ricochet claps use 0.4, so only near-full smites leave a crater.
        Combat.Blast(_owner, g, radius * 0.6f, Plugin.MjolnirObjectDamage.Value, _smashed);
        // the full swing leaves a crater behind it
        if (k >= 0.95f && Plugin.MjolnirCrater.Value > 0f)
            Meteor.Crater(g, Plugin.MjolnirCrater.Value, Plugin.MjolnirCrater.Value * 0.3f);
    }
}
