/*
 * Runs a player's free flight and its landings from one set of static state. Start or Rocket turns
 * Plugin.Flying on and seeds the shared velocity _vel. Tick steers _vel from camera-relative input
 * and writes it into the character's rigidbody and private fields through reflection. Effects
 * keeps visuals in step with speed, and when not flying it watches falls for an impact landing.
 * Flight ends through Stop, a steep dive caught in Tick, or a hard fall seen by Effects, and Land
 * then snaps the player down and scales a blast by arrival speed. Above RamSpeed, Ram hits what
 * lies ahead, and PassThrough/ReleaseThrough time collision ignores through _through.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

public static class Flight
{
    /// <summary>
    /// Reflection handles on Character's private members; every read and override of rigidbody,
    /// velocity, fall-altitude and ground-touch state in this class goes through them.
    /// </summary>
    static readonly System.Reflection.FieldInfo F_Body = AccessTools.Field(typeof(Character), "m_body");
    static readonly System.Reflection.FieldInfo F_CurrentVel = AccessTools.Field(typeof(Character), "m_currentVel");
    static readonly System.Reflection.FieldInfo F_MaxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
    static readonly System.Reflection.FieldInfo F_LastGround = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
    static readonly System.Reflection.FieldInfo F_Zanim = AccessTools.Field(typeof(Character), "m_zanim");
    static readonly System.Reflection.MethodInfo StopEmote = AccessTools.Method(typeof(Player), "StopEmote");
    /// <summary>
    /// Animator parameter hashes, resolved once, that Tick forces to neutral values while flying.
    /// </summary>
    static readonly int H_InWater = ZSyncAnimation.GetHash("inWater");
    static readonly int H_OnGround = ZSyncAnimation.GetHash("onGround");
    static readonly int H_Fwd = ZSyncAnimation.GetHash("forward_speed");
    static readonly int H_Side = ZSyncAnimation.GetHash("sideway_speed");
    static readonly int H_Turn = ZSyncAnimation.GetHash("turn_speed");

    static Rigidbody Body(Character c) => (Rigidbody)F_Body.GetValue(c);
    static void SetMaxAir(Character c, float v) => F_MaxAir.SetValue(c, v);
    /// <summary>
    /// Any exception from the reflected write is swallowed, so outside callers never see a failure
    /// here.
    /// </summary>
    public static void SetMaxAirPublic(Character c, float v) { try { SetMaxAir(c, v); } catch { } }

    /// <summary>
    /// Shared flight velocity: seeded by Start/Rocket, eased each frame by Tick, read by Effects
    /// and Ram, and zeroed by Warp and Land.
    /// </summary>
    static Vector3 _vel;
    static ParticleSystem _aura, _wake;
    static readonly List<TrailRenderer> _trails = new();
    /// <summary>
    /// _crackle counts down to the next aura spark, _boomReady is the earliest time a sonic boom
    /// may fire, and _fallSpeed is the peak downward speed seen while not flying.
    /// </summary>
    static float _crackle, _boomReady, _fallSpeed;
    /// <summary>
    /// Remaining upward launch speed from Rocket; Tick decays it to zero, then steering takes the
    /// vertical back.
    /// </summary>
    static float _boost;
    /// <summary>
    /// _divebomb makes the next ground touch land with impact even at modest fall speeds;
    /// _boomArmed is cleared by a boom and set again once speed drops.
    /// </summary>
    static bool _divebomb, _boomArmed = true;
    /// <summary>
    /// Resolved lazily on first use in Tick; 0 means not resolved yet.
    /// </summary>
    static int _terrainMask;
    public static Vector3 Vel => _vel;

    /// <summary>
    /// Starts flight quietly, so there is no takeoff blast or message, then replaces the vertical
    /// with the launch speed. Example: _vel (10,0,5) with speed 40 becomes (3,40,1.5) and _boost
    /// 40.
    /// </summary>
    public static void Rocket(Player p, float speed)
    {
        Start(p, true);
        _vel = new Vector3(_vel.x * 0.3f, speed, _vel.z * 0.3f);
        _boost = speed;
        var rb = Body(p);
        if (rb != null)
        {
            rb.useGravity = false;
            rb.linearVelocity = _vel;
            // The body is lifted 0.3 and the transform synced to it, so both agree on the new
            // position.
            rb.position += Vector3.up * 0.3f;
            p.transform.position = rb.position;
        }
        // Zeroing the last-ground-touch value matches what Tick writes every flying frame.
        F_LastGround.SetValue(p, 0f);
    }

    public static void Start(Player p) => Start(p, false);

    public static void Start(Player p, bool quiet)
    {
        Plugin.Flying = true;
        _boost = 0f;
        var rb = Body(p);
        var at = p.transform.position;
        _vel = rb.linearVelocity;
        // Vertical speed is raised to at least 16, so a takeoff from standing gives (0,16,0) and
        // always climbs.
        _vel.y = Mathf.Max(_vel.y, 16f);
        // A half-second delay keeps the speed check in Effects from firing a sonic boom right at
        // takeoff.
        _boomReady = Time.time + 0.5f;
        // In a form, flight starts with only a message: no blast and no aura or trails.
        if (Plugin.InForm)
        {
            p.Message(MessageHud.MessageType.Center, "Flying: camera steers. Space up, Ctrl down, Shift for speed.");
            return;
        }
        // A quiet start, or one with the takeoff blast turned off, still builds the aura and
        // trails; only a non-quiet start shows the message.
        if (quiet || !Plugin.TakeoffBlast.Value)
        {
            BuildEffects(p);
            if (!quiet)
                p.Message(MessageHud.MessageType.Center, "Flying: camera steers. Space up, Ctrl down, Shift for full speed. Dive into the ground to land, or double-tap Space.");
            return;
        }
        // Takeoff: lightning from the sky, or a burst of mist in the dark look.
        if (FlightLook.Dark)
            FlightLook.MistBurst(at + Vector3.up * 0.3f, 9f, 120, 7f);
        else
        {
            Fx.Bolt(at + Vector3.up * 80f, at, 1.2f, FlightLook.Main, 0.35f);
            Fx.Bolt(at + Vector3.up * 80f, at, 0.6f, FlightLook.Soft, 0.25f);
            Fx.Flash(at + Vector3.up, FlightLook.Main, 10f, 25f, 0.5f);
            Fx.Ring(at, 10f, FlightLook.Main, 0.5f, 0.8f);
        }
        Fx.SpawnNamed(Fx.DustFx, at);
        Fx.SpawnNamed(FlightLook.Impact, at);
        Fx.SpawnNamed(FlightLook.Sound, at);
        Fx.Shake(at, 3f);
        // Foes within 8 take 60 blunt plus 30 lightning with push 80.
        Shockwave(p, at, 8f, 60f, 80f);
        BuildEffects(p);
        p.Message(MessageHud.MessageType.Center, "Flying: camera steers. Space up, Ctrl down, Shift for full speed. Dive into the ground to land, or double-tap Space.");
    }

    public static void Stop(Player p)
    {
        Plugin.Flying = false;
        _boost = 0f;
        ClearEffects();
        // Effects are torn down even with no player; the physics resets below need one.
        if (p == null) return;
        var rb = Body(p);
        if (rb != null) rb.useGravity = true;
        SetMaxAir(p, p.transform.position.y); // no fall damage for what just happened
        // The moment you stop flying, gravity takes you, and the next ground
        // touch lands with impact.
        _divebomb = true;
    }

    /// <summary>Arms a landing on the next ground touch.</summary>
    public static void ArmLanding() => _divebomb = true;

    /// <summary>
    /// Teleports by moving both transform and body and zeroing both velocities, so flight resumes
    /// from rest at dest, and resets max air altitude to dest.y so the jump counts as no fall.
    /// </summary>
    public static void Warp(Player p, Vector3 dest)
    {
        var rb = Body(p);
        p.transform.position = dest;
        if (rb != null) { rb.position = dest; rb.linearVelocity = Vector3.zero; }
        _vel = Vector3.zero;
        SetMaxAir(p, dest.y);
    }

    /// <summary>
    /// Clears first, so repeated calls never stack auras or trails. The dark look uses mist, the
    /// other look coloured particles, and contrails go on up to four hand and foot bones.
    /// </summary>
    static void BuildEffects(Player p)
    {
        ClearEffects();
        if (!Plugin.FlightAura.Value) return;
        bool dark = FlightLook.Dark;
        if (dark)
        {
            _aura = FlightLook.Mist(new Vector3(0f, 1f, 0f), p.transform, 14f, 0.7f, 0.25f, 1.4f, 1.4f, -0.02f);
            _wake = FlightLook.Mist(new Vector3(0f, 1f, 0f), p.transform, 0f, 0.6f, 0.3f, 2.4f, 2.2f, -0.03f);
        }
        else
        {
            _aura = Ascension.Particles(new Vector3(0f, 1f, 0f), p.transform, 60f, 0.8f, 2f, 0.3f, 0.6f, 0.25f, FlightLook.Main, FlightLook.Soft, 0f);
            _wake = Ascension.Particles(new Vector3(0f, 1f, 0f), p.transform, 0f, 0.5f, 0f, -0.5f, 0.9f, 0.5f, FlightLook.Main, FlightLook.Soft, 0f);
        }
        var vis = p.GetVisual();
        if (vis == null) return;
        foreach (var tn in new[] { "LeftHand", "RightHand", "LeftFoot", "RightFoot" })
        {
            Transform bone = null;
            // The first transform whose name equals or ends with the bone name wins; a missing
            // bone is skipped.
            foreach (var t in vis.GetComponentsInChildren<Transform>())
                if (t.name == tn || t.name.EndsWith(tn)) { bone = t; break; }
            if (bone == null) continue;
            var go = new GameObject("Allfather_contrail");
            go.transform.SetParent(bone, false);
            var tr = go.AddComponent<TrailRenderer>();
            if (dark)
            {
                tr.material = FlightLook.SmokeMat;
                tr.time = 1.1f; tr.startWidth = 0.35f; tr.endWidth = 1.4f;
                tr.minVertexDistance = 0.3f; tr.textureMode = LineTextureMode.Stretch;
                tr.startColor = new Color(0.02f, 0.02f, 0.03f, 0.75f);
                tr.endColor = new Color(0.1f, 0.09f, 0.12f, 0f);
            }
            else
            {
                tr.material = Fx.Mat(Color.white);
                tr.time = 0.5f; tr.startWidth = 0.18f; tr.endWidth = 0f;
                tr.minVertexDistance = 0.2f;
                tr.startColor = new Color(FlightLook.Soft.r, FlightLook.Soft.g, FlightLook.Soft.b, 0.8f);
                tr.endColor = new Color(FlightLook.Main.r, FlightLook.Main.g, FlightLook.Main.b, 0f);
            }
            // Trails start silent; Effects turns them on above speed 8.
            tr.emitting = false;
            _trails.Add(tr);
        }
    }

    static void ClearEffects()
    {
        // Each system is unparented, stopped and cleared at once, then destroyed after a delay, so
        // it no longer follows the player.
        if (_aura != null) { _aura.transform.SetParent(null); _aura.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); Object.Destroy(_aura.gameObject, 2f); }
        if (_wake != null) { _wake.transform.SetParent(null); _wake.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); Object.Destroy(_wake.gameObject, 2f); }
        foreach (var tr in _trails)
            if (tr != null) { tr.transform.SetParent(null); tr.emitting = false; Object.Destroy(tr.gameObject, 1f); }
        _trails.Clear();
        // Nulling these lets the null checks in Effects see that no effects exist.
        _wake = null; _aura = null;
    }

    static void Shockwave(Player p, Vector3 at, float radius, float dmg, float push)
    {
        var list = new List<Character>();
        Character.GetCharactersInRange(at, radius, list);
        foreach (var c in list)
        {
            if (!Combat.IsFoe(c, p)) continue;
            // The push direction is horizontal from the blast centre plus 0.7 up. A foe exactly at
            // the centre gets a zero horizontal part, since a zero vector normalizes to zero, so
            // it is pushed straight up.
            var d = c.transform.position - at; d.y = 0;
            var hit = Combat.Hit(p, c.GetCenterPoint(), d.normalized + Vector3.up * 0.7f);
            // Damage is blunt plus half as much lightning, with a heavy stagger.
            hit.m_damage.m_blunt = dmg;
            hit.m_damage.m_lightning = dmg * 0.5f;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = 6f;
            Combat.Damage(c, hit);
        }
    }

    /// <summary>
    /// Minimum flight speed for Ram to act; _nextRam is the cooldown time between hits.
    /// </summary>
    const float RamSpeed = 18f;
    static float _nextRam;

    /// <summary>
    /// A lowercased object name must contain a Rocky word and no Keep word. "rock_large" shatters;
    /// a name with "runestone" contains "stone" but is kept.
    /// </summary>
    static readonly string[] Rocky = { "rock", "stone", "boulder", "cliff", "pillar", "marble", "basalt", "lava", "crystal", "ice" };
    static readonly string[] Keep = { "runestone", "vegvisir", "bossstone", "altar", "offering", "portal", "spawner", "statue", "giant" };

    public static void Shatter(Collider col, Vector3 at)
    {
        // Only a valid networked object is destroyed. Building pieces, anything holding a
        // character and damageable objects are skipped, along with the components listed next.
        if (!Plugin.Destruction || col == null) return;
        var nv = col.GetComponentInParent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        if (ZNetScene.instance == null) return;
        var go = nv.gameObject;
        if (go.GetComponent<Piece>() != null || go.GetComponentInChildren<Character>() != null || go.GetComponent<IDestructible>() != null) return;
        // Their stuff isn't rubble.
        if (go.GetComponent<Container>() != null || go.GetComponent<ItemDrop>() != null || go.GetComponent<Ship>() != null || go.GetComponent<Vagon>() != null) return;
        var name = go.name.ToLower();
        if (!Rocky.Any(r => name.Contains(r)) || Keep.Any(r => name.Contains(r))) return;
        try
        {
            // The bounds start at the root position with zero size, so the root point is always
            // inside them.
            var b = new Bounds(go.transform.position, Vector3.zero);
            foreach (var c in go.GetComponentsInChildren<Collider>()) b.Encapsulate(c.bounds);
            foreach (var vfx in new[] { "vfx_RockDestroyed_large", "vfx_RockDestroyed", "sfx_rock_destroyed" })
            {
                var pre = ZNetScene.instance.GetPrefab(vfx);
                if (pre != null) Object.Instantiate(pre, b.center, Quaternion.identity);
            }
            var stone = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Stone") : null;
            if (stone != null)
                for (int i = 0, n = Mathf.Clamp(Mathf.RoundToInt(b.size.magnitude), 3, 15); i < n; i++)
                    Object.Instantiate(stone, b.center + Random.insideUnitSphere * Mathf.Min(3f, b.extents.magnitude * 0.5f), Random.rotation);
            // Only the owner's destroy survives a sync, so claim it first.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
        catch (System.Exception e) { Plugin.Log.LogDebug("Shatter: " + e.Message); }
    }

    // The struck object's colliders are ignored for a moment so the flyer
    // carries on through it.
    static void PassThrough(Player p, Collider hit)
    {
        // The struck object's root is its networked view if it has one, else the top of its
        // hierarchy.
        if (hit == null) return;
        var nv = hit.GetComponentInParent<ZNetView>();
        var root = nv != null ? nv.transform : hit.transform.root;
        // Only the player's solid, non-trigger colliders are paired with the object's colliders.
        var mine = p.GetComponentsInChildren<Collider>().Where(c => c != null && !c.isTrigger).ToArray();
        int n = 0;
        foreach (var c in root.GetComponentsInChildren<Collider>())
        {
            // Terrain colliders are never ignored, so passing through a rock can't drop the flyer
            // through the ground.
            if (c == null || c.isTrigger || c.GetComponentInParent<Heightmap>() != null) continue;
            foreach (var m in mine) Physics.IgnoreCollision(m, c);
            _through[c] = Time.time + 2.5f;
            // The check follows the increment, so at most 61 colliders are handled per object.
            if (++n > 60) break;
        }
        // The struck collider is always ignored, even when the cap or the filters above skipped
        // it.
        if (!_through.ContainsKey(hit)) { foreach (var m in mine) Physics.IgnoreCollision(m, hit); _through[hit] = Time.time + 2.5f; }
    }

    /// <summary>
    /// Restores collisions whose 2.5 s has run out, or all of them when all is true; Effects passes
    /// false every frame.
    /// </summary>
    static void ReleaseThrough(Player p, bool all)
    {
        if (_through.Count == 0) return;
        Collider[] mine = null;
        // The loop runs over a copy because entries are removed while looping.
        foreach (var kv in _through.ToList())
        {
            if (!all && Time.time < kv.Value) continue;
            _through.Remove(kv.Key);
            // Destroyed colliders, or a missing player, are dropped from the map without restoring
            // anything.
            if (kv.Key == null || p == null) continue;
            // The player's colliders are fetched once, and only if something needs restoring.
            mine ??= p.GetComponentsInChildren<Collider>().Where(c => c != null && !c.isTrigger).ToArray();
            foreach (var m in mine) if (m != null) Physics.IgnoreCollision(m, kv.Key, false);
        }
    }

    /// <summary>
    /// Maps each ignored collider to the time its ignore expires; Ram skips any collider found
    /// here.
    /// </summary>
    static readonly Dictionary<Collider, float> _through = new();
    static readonly List<Cloth> _stilled = new();
    /// <summary>
    /// _cloths is a cache of the player's cloths, inactive ones included, refreshed at most every
    /// 0.5 s by _clothScan; _stilled holds the ones this class disabled.
    /// </summary>
    static List<Cloth> _cloths = new();
    static float _clothScan;

    // Cape cloth inherits the flyer's whole velocity and whips around at cruise
    // speed: disable it while flying, then re-enable it and clear its motion
    // once back on the ground.
    static void Cape(Player p)
    {
        if (Plugin.Flying)
        {
            if (Time.time > _clothScan) { _clothScan = Time.time + 0.5f; _cloths = p.GetComponentsInChildren<Cloth>(true).ToList(); }
            foreach (var c in _cloths)
            {
                if (c == null || !c.enabled) continue;
                c.enabled = false;
                // Only cloths that were enabled are recorded, so landing never turns on one that
                // was already off.
                if (!_stilled.Contains(c)) _stilled.Add(c);
            }
        }
        else if (_stilled.Count > 0)
        {
            foreach (var c in _stilled)
            {
                if (c == null) continue;
                c.enabled = true;
                // Clearing motion stops the cloth from snapping through the distance travelled
                // while it was off.
                try { c.ClearTransformMotion(); } catch { }
            }
            _stilled.Clear();
        }
    }

    /// <summary>Ground arrival, two ways: falling impact or diving until the
    /// ground check fires. The blast scales with the arrival speed.</summary>
    static void Land(Player p, float speed)
    {
        var rb = Body(p);
        // Looks from 1.5 above down to 4.5 below the feet and snaps onto solid ground found there;
        // with none in reach the player stays put.
        if (Physics.Raycast(p.transform.position + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, Combat.SolidMask, QueryTriggerInteraction.Ignore))
        {
            p.transform.position = hit.point;
            if (rb != null) rb.position = hit.point;
        }
        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.useGravity = true; }
        _vel = Vector3.zero;
        SetMaxAir(p, p.transform.position.y);
        FlightPose.Reset(p);
        // Snap upright and hold on the ground for a beat.
        _landLock = Time.time + Mathf.Max(0.3f, Plugin.LandingHold.Value);
        _landStart = Time.time;
        if (!Plugin.InForm)
            try { p.StartEmote("kneel", true); } catch { }

        var at = p.transform.position;
        // Arrival speed maps to strength 0..1 over 0..50. Speed 40 gives 0.8, which is enough for
        // the crater (above 0.7, so above speed 35) and the extra blast (above 0.5, so above speed
        // 25).
        float strength = Mathf.Clamp01(speed / 50f);
        if (Plugin.InForm)
        {
            // In a form, arrival doesn't crater.
            Fx.SpawnNamed(Fx.DustFx, at);
            _landLock = Time.time + 0.3f; // a form doesn't need the long hold
            return;
        }
        if (!Plugin.LandingBlast.Value)
        {
            Fx.SpawnNamed(Fx.DustFx, at);
            return;
        }
        if (strength > 0.7f && Plugin.FlightCrater.Value > 0f) Meteor.Crater(at, Plugin.FlightCrater.Value, Plugin.FlightCrater.Value * 0.23f);
        FlightLook.LandingExtra(at, strength);
        if (!FlightLook.Dark)
        {
            Fx.Ring(at, 8f + 14f * strength, FlightLook.Main, 0.6f, 1.2f);
            Fx.Flash(at + Vector3.up, FlightLook.Main, 8f + 8f * strength, 30f, 0.5f);
        }
        Fx.SpawnNamed(Fx.DustFx, at);
        Fx.SpawnNamed(FlightLook.Impact, at);
        Fx.SpawnNamed(FlightLook.Sound, at);
        Fx.Shake(at, 3f + 5f * strength);
        if (!FlightLook.Dark)
            for (int i = 0; i < 6; i++)
                Fx.Bolt(at + Vector3.up * 0.3f, at + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.1f, UnityEngine.Random.Range(-1f, 1f)).normalized * (6f + 8f * strength), 0.25f, FlightLook.Main, 0.25f);
        // At strength 0.8 the shockwave has radius 14, 280 damage and push 176; the blast below
        // has radius 7.2 and 240 damage.
        Shockwave(p, at, 6f + 10f * strength, 80f + 250f * strength, 80f + 120f * strength);
        if (strength > 0.5f)
            Combat.Blast(p, at, 4f + 4f * strength, 300f * strength);
    }

    // After touching down the player is held briefly; moving releases the hold.
    static float _landLock, _landStart;
    public static void Effects(Player p, float dt)
    {
        // Collision releases and cape handling run every call, flying or not, before the rigidbody
        // check.
        ReleaseThrough(p, false);
        Cape(p);
        var rb = Body(p);
        if (rb == null) return;
        if (!Plugin.Flying)
        {
            // Hold after landing; after a short moment any movement key or
            // jump releases it.
            if (_landLock > 0f)
            {
                // For the first 0.8 s the hold ignores input; after that any move or jump key
                // releases it early.
                bool walk = Time.time - _landStart > 0.8f && (ZInput.GetButton("Forward") || ZInput.GetButton("Backward")
                    || ZInput.GetButton("Left") || ZInput.GetButton("Right") || ZInput.GetButton("Jump"));
                if (Time.time < _landLock && !walk)
                {
                    var lv = rb.linearVelocity;
                    // Horizontal and upward motion are zeroed but falling is kept, so the player
                    // settles onto the ground.
                    rb.linearVelocity = new Vector3(0, Mathf.Min(0f, lv.y), 0);
                    return;
                }
                _landLock = 0f; // released: stand up with your walk, not after it
                // The kneel from Land is stopped through the reflected StopEmote.
                try { if (p.InEmote() && StopEmote != null) StopEmote.Invoke(p, null); } catch { }
            }
            // A hard fall, or an armed one, lands with impact.
            var vy = rb.linearVelocity.y;
            // Only falls faster than 14 are tracked, keeping the peak speed.
            if (vy < -14f) _fallSpeed = Mathf.Max(_fallSpeed, -vy);
            if (_fallSpeed > 14f && p.IsOnGround())
            {
                // A fall that peaked at 18 lands with impact only if armed by Stop or ArmLanding;
                // past 20 it always does. Either way the tracking resets on touch.
                if (_divebomb || _fallSpeed > 20f) Land(p, _fallSpeed);
                _fallSpeed = 0f; _divebomb = false;
            }
            // Any ground contact clears tracking and the arm, so a soft touch disarms a pending
            // impact.
            if (p.IsOnGround()) { _fallSpeed = 0f; _divebomb = false; }
            return;
        }
        if (Plugin.InForm)
        {
            foreach (var tr in _trails) if (tr != null) tr.emitting = false;
            // Effects are cleared only while any remain, so this runs once per form flight.
            if (_aura != null || _wake != null || _trails.Count > 0) ClearEffects();
            return;
        }
        float spd = _vel.magnitude;
        // k is speed as a fraction of fast speed; the floor of 1 avoids dividing by zero. With
        // fast speed 60 and speed 45, k is 0.75.
        float k = Mathf.Clamp01(spd / Mathf.Max(1f, Plugin.FlyFastSpeed.Value));
        if (_wake != null)
        {
            bool dark = FlightLook.Dark;
            var em = _wake.emission;
            // Wake emission grows with speed under a cap. At speed 30 the light look emits
            // min(120, 240) = 120 per second, or 80 with light effects on.
            em.rateOverTime = dark
                ? Mathf.Min(spd * 1.2f, Plugin.LightEffects.Value ? 20f : 45f)
                : Mathf.Min(spd * 4f, Plugin.LightEffects.Value ? 80f : 240f);
            var vol = _wake.velocityOverLifetime;
            vol.space = ParticleSystemSimulationSpace.World;
            float drag = dark ? 0.05f : 0.15f;
            // In world space the particles drift against travel at a fraction of the velocity, so
            // they stream behind the flyer.
            vol.x = -_vel.x * drag; vol.y = -_vel.y * drag; vol.z = -_vel.z * drag;
        }
        foreach (var tr in _trails)
            if (tr != null) tr.emitting = spd > 8f;
        _crackle -= dt;
        if (_crackle <= 0f)
        {
            // Spark interval runs from 0.35 s at rest down to 0.06 s at full speed; at k 0.5 it is
            // 0.205 s.
            _crackle = Mathf.Lerp(0.35f, 0.06f, k);
            var at = p.GetCenterPoint();
            if (Plugin.FlightAura.Value)
            {
                // The dark look puffs 1 to 3 aura particles; the other look draws a short bolt
                // swept back along travel.
                if (FlightLook.Dark) { if (_aura != null) _aura.Emit(1 + (int)(2f * k)); }
                else Fx.Bolt(at + Random.insideUnitSphere * 0.6f, at + Random.insideUnitSphere * 2.5f - _vel.normalized * 2f * k, 0.1f + 0.1f * k, FlightLook.Main, 0.12f);
            }
        }
        // Sonic boom: flat-out passing, once per pass, with air ripping off as you go.
        if (Plugin.SonicBoom.Value && k > 0.85f && _boomArmed && Time.time > _boomReady)
        {
            // Disarming plus a 3 s cooldown gives one boom per pass.
            _boomArmed = false;
            _boomReady = Time.time + 3f;
            var at = p.GetCenterPoint();
            Fx.SpawnNamed(FlightLook.Sound, at);
            Fx.Shake(at, 2.5f);
            if (FlightLook.Dark)
            {
                var b = FlightLook.Mist(at, null, 0f, 1.5f, 9f, 1.8f, 2.4f, 0f);
                var sh = b.shape;
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = 1.5f;
                // k above 0.85 guarantees a nonzero _vel, so LookRotation always gets a valid
                // direction here.
                b.transform.rotation = Quaternion.LookRotation(_vel) * Quaternion.Euler(90, 0, 0);
                b.Emit(Plugin.LightEffects.Value ? 40 : 110);
                Object.Destroy(b.gameObject, 3f);
            }
            else
            {
                Fx.Flash(at, Color.white, 10f, 30f, 0.4f);
                var ring = Ascension.Particles(at, null, 0f, 0.4f, 0f, 14f, 0.5f, 0.6f, Color.white, FlightLook.Soft, 0f);
                var sh = ring.shape;
                sh.shapeType = ParticleSystemShapeType.Circle;
                sh.radius = 1.5f;
                ring.transform.rotation = Quaternion.LookRotation(_vel) * Quaternion.Euler(90, 0, 0);
                ring.Emit(Plugin.LightEffects.Value ? 150 : 400);
                Object.Destroy(ring.gameObject, 1.5f);
                for (int i = 0; i < 8; i++)
                {
                    // Eight bolts 45° apart around the travel axis, each swept 3 back along
                    // travel.
                    var side = Quaternion.LookRotation(_vel) * (Quaternion.Euler(0, 0, i * 45f) * Vector3.right);
                    Fx.Bolt(at, at + side * 6f - _vel.normalized * 3f, 0.2f, FlightLook.Main, 0.25f);
                }
            }
        }
        // Dropping below 40% speed re-arms and pulls the cooldown in to 0.2 s. A boom at t=10 sets
        // ready to 13; slowing at t=11 moves it to 11.2.
        if (k < 0.4f) { _boomArmed = true; _boomReady = Mathf.Min(_boomReady, Time.time + 0.2f); }
    }

    public static void Tick(Player p, float dt)
    {
        var rb = Body(p);
        // With no game camera the player's own transform steers.
        var cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
        // No steering while a UI or the wheel is open.
        var dir = Vector3.zero;
        if (!Plugin.UiBlocking() && !Plugin.WheelOpen)
        {
            // Forward and back follow the camera's full direction, pitch included, so looking up
            // climbs; strafing is flattened to the horizontal.
            if (ZInput.GetButton("Forward")) dir += cam.forward;
            if (ZInput.GetButton("Backward")) dir -= cam.forward;
            var r = cam.right; r.y = 0; r.Normalize();
            if (ZInput.GetButton("Right")) dir += r;
            if (ZInput.GetButton("Left")) dir -= r;
            if (ZInput.GetButton("Jump")) dir += Vector3.up;  // Space
            if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetButton("Crouch")) dir -= Vector3.up;
        }
        // Combined inputs are scaled to length 1, so diagonals are no faster; opposite keys cancel
        // to zero.
        if (dir.sqrMagnitude > 1f) dir.Normalize();

        bool fast = ZInput.GetButton("Run") || ZInput.GetKey(KeyCode.LeftShift);
        float target = fast ? Plugin.FlyFastSpeed.Value : Plugin.FlySpeed.Value;
        var want = dir * target;
        // With no input the flyer eases off more slowly than it steers.
        float rate = dir == Vector3.zero ? Plugin.FlyAccel.Value * 0.6f : Plugin.FlyAccel.Value;
        if (_boost > 0f)
        {
            // Ground launch: the boost owns the vertical for a moment so a flat
            // camera can't chop it, and the decay is felt on the way down.
            _boost = Mathf.Max(0f, _boost - Mathf.Max(30f, _boost * 1.2f) * dt);
            var h = Vector3.Lerp(new Vector3(_vel.x, 0, _vel.z), new Vector3(want.x, 0, want.z), Mathf.Clamp01(rate * 0.5f * dt));
            // Vertical speed is the larger of boost and steering, while horizontal speed eases
            // toward input at half the normal rate.
            _vel = new Vector3(h.x, Mathf.Max(_boost, want.y), h.z);
            // Below 3 the boost is dropped, handing over to the normal easing.
            if (_boost < 3f) _boost = 0f;
        }
        else
        {
            // Each frame closes rate×dt of the gap; with accel 5 and dt 0.02, 10% of the way to
            // the target.
            _vel = Vector3.Lerp(_vel, want, Mathf.Clamp01(rate * dt));
        }
        // A held hover bobs gently instead of sitting perfectly still.
        if (dir == Vector3.zero)
            _vel += Vector3.up * Mathf.Sin(Time.time * 2f) * 0.03f;

        // A steep, fast dive onto terrain below lands.
        if (_terrainMask == 0) _terrainMask = LayerMask.GetMask("terrain");
        // A dive counts when falling faster than 12 with the drop over 55% of speed. (20,-15,0)
        // has speed 25 and 15 > 13.75, so it qualifies. The terrain ray reaches 1.2 plus two
        // frames of drop, and only terrain triggers it.
        if (_vel.y < -12f && -_vel.y > 0.55f * _vel.magnitude &&
            Physics.Raycast(p.transform.position + Vector3.up * 0.5f, Vector3.down, out var gnd, 1.2f + -_vel.y * dt * 2f, _terrainMask, QueryTriggerInteraction.Ignore))
        {
            // Speed is captured before zeroing because Land scales its blast by it.
            float sp = _vel.magnitude;
            Plugin.Flying = false;
            ClearEffects();
            rb.useGravity = true;
            rb.linearVelocity = Vector3.zero;
            _vel = Vector3.zero;
            SetMaxAir(p, p.transform.position.y);
            Land(p, sp);
            return;
        }
        // Ram returns true only after a ground hit, which has already set the velocity, so the
        // writes below are skipped.
        if (Ram(p, dt)) return;

        // The animator would fight back (onGround pulls them down), so hold
        // blend parameters neutral while we fly.
        if (F_Zanim.GetValue(p) is ZSyncAnimation za)
        {
            // inWater is forced false only when the player is out of water.
            if (!p.InWater()) za.SetBool(H_InWater, false);
            za.SetBool(H_OnGround, false);
            za.SetFloat(H_Fwd, 0f);
            za.SetFloat(H_Side, 0f);
            za.SetFloat(H_Turn, 0f);
        }

        // The character's own velocity field, body velocity, ground-touch time and max air
        // altitude are rewritten every flying frame, so gravity stays off and no fall height
        // builds up.
        F_CurrentVel.SetValue(p, _vel);
        rb.useGravity = false;
        rb.linearVelocity = _vel;
        rb.angularVelocity = Vector3.zero;
        F_LastGround.SetValue(p, 0f);
        SetMaxAir(p, p.transform.position.y);

        var flat = new Vector3(_vel.x, 0, _vel.z);
        // Below horizontal speed 3 (squared 9) the body faces where the camera looks.
        if (flat.sqrMagnitude < 9f) { flat = cam.forward; flat.y = 0; }   // slow: face where the camera looks
        if (flat.sqrMagnitude > 0.01f)
            rb.rotation = Quaternion.RotateTowards(p.transform.rotation, Quaternion.LookRotation(flat), 400f * dt);
    }

    // Ramming at speed: the first foe, rock or ground in the flight path takes the hit.
    static bool Ram(Player p, float dt)
    {
        // Ramming needs destruction enabled, no form, and the 0.12 s cooldown passed.
        if (!Plugin.Destruction || Plugin.InForm || Time.time < _nextRam) return false;
        float speed = _vel.magnitude;
        if (speed < RamSpeed) return false;
        var dir = _vel / speed;
        var from = p.GetCenterPoint();
        // Sphere cast along the path, nearest first; own colliders, friends and
        // objects already passed through are skipped.
        foreach (var hit in Physics.SphereCastAll(from, 0.8f, dir, speed * dt * 3f + 1.5f,
            Combat.SolidMask | Combat.CharMask, QueryTriggerInteraction.Ignore).OrderBy(x => x.distance))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(p.transform)) continue;
            var c = hit.collider.GetComponentInParent<Character>();
            if (c == p) continue;
            // Friendly characters are skipped; colliders with no character, such as rocks or
            // ground, pass through.
            if (c != null && !Combat.IsFoe(c, p)) continue;
            if (_through.ContainsKey(hit.collider)) continue;
            // A hit already overlapping at the start reports distance 0, so a point one unit ahead
            // is used instead.
            var at = hit.distance > 0f ? hit.point : from + dir;
            // One hit per pass; blast and damage scale with the speed at the hit.
            _nextRam = Time.time + 0.12f;
            // sc runs 0..1 for speed 18 to 88. Speed 53 gives 0.5, blast 5.75 and damage 1800,
            // with shockwave radius 7.75, push 120 and object damage 5400.
            float sc = Mathf.Clamp01((speed - RamSpeed) / 70f);
            float blast = 3.5f + 4.5f * sc, dmg = 600f + 2400f * sc;
            Fx.Shake(at, 2f + 4f * sc);
            Fx.SpawnNamed(Fx.DustFx, at);
            Fx.SpawnNamed(FlightLook.Impact, at);
            Fx.SpawnNamed(FlightLook.Sound, at);
            Shockwave(p, at, blast + 2f, dmg, 60f + 120f * sc);
            Combat.SmashObjects(p, at, blast, dmg * 3f, new HashSet<IDestructible>(), true);
            // Terrain is recognised by a Heightmap above the collider.
            bool ground = hit.collider.GetComponentInParent<Heightmap>() != null;
            if (ground)
            {
                float d = Plugin.FlightCrater.Value;
                if (d > 0f) Meteor.Crater(at, d * Mathf.Lerp(0.6f, 1.2f, sc), d * 0.23f);
                _vel = Vector3.Reflect(_vel, hit.normal) * 0.35f; // skip off the crater rim
                var rb = Body(p);
                if (rb != null) rb.linearVelocity = _vel;
                return true;
            }
            // A non-character hit is shattered and passed through, keeping 85% of speed; a foe
            // keeps 70%. Returning false lets Tick write the slowed velocity.
            if (c == null) { Shatter(hit.collider, at); PassThrough(p, hit.collider); _vel *= 0.85f; }
            else _vel *= 0.7f;
            var rb2 = Body(p);
            if (rb2 != null) rb2.linearVelocity = _vel;
            return false;
        }
        // Nothing hit along the path, so flight carries on unchanged.
        return false;
    }
}
