/*
 * Player free flight, with all state kept in static fields, so only one flyer is tracked. Start or
 * Rocket turns Plugin.Flying on and seeds _vel. Tick turns camera-relative input into _vel and
 * writes it onto the character's private rigidbody and fall fields through reflection. Effects
 * drives the aura, wake, contrails and sonic boom while flying. After flight ends, Effects watches
 * the fall. A steep dive near terrain in Tick, or a fast fall onto the ground after Stop or
 * ArmLanding, goes through Land, which holds the player in a kneel until _landLock passes or
 * movement input arrives.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Allfather;

/* free flight: camera-steered movement, takeoff and landing blasts,
 * a body aura, limb contrails and a sonic boom at top speed */
public static class Flight
{
    /// <summary>
    /// Reflection handles to private Character fields, letting flight override the character's own
    /// velocity, ground timer and fall height.
    /// </summary>
    private static readonly FieldInfo F_Body = AccessTools.Field(typeof(Character), "m_body");
    private static readonly FieldInfo F_CurrentVel = AccessTools.Field(typeof(Character), "m_currentVel");
    private static readonly FieldInfo F_MaxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
    private static readonly FieldInfo F_LastGround = AccessTools.Field(typeof(Character), "m_lastGroundTouch");
    private static readonly FieldInfo F_Zanim = AccessTools.Field(typeof(Character), "m_zanim");
    /// <summary>
    /// Animator parameter hashes that Tick sets to hold an airborne pose.
    /// </summary>
    private static readonly int H_InWater = ZSyncAnimation.GetHash("inWater");
    private static readonly int H_OnGround = ZSyncAnimation.GetHash("onGround");
    private static readonly int H_Fwd = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int H_Side = ZSyncAnimation.GetHash("sideway_speed");
    private static readonly int H_Turn = ZSyncAnimation.GetHash("turn_speed");
    /// <summary>
    /// Used in Effects to end the kneel once the landing hold is over.
    /// </summary>
    private static readonly MethodInfo StopEmote = AccessTools.Method(typeof(Player), "StopEmote", null, null);

    private static readonly List<TrailRenderer> _trails = new List<TrailRenderer>();
    /// <summary>
    /// _vel is the flight velocity itself; Tick copies it onto the rigidbody on every call, so
    /// changing only the body velocity is undone on the next tick.
    /// </summary>
    private static Vector3 _vel;
    private static ParticleSystem _aura;
    private static ParticleSystem _wake;
    /// <summary>
    /// _crackle counts down to the next aura spark. _boomReady is the earliest time a boom may
    /// fire, and _boomArmed is cleared by a boom until speed drops below 40 percent of fast speed.
    /// </summary>
    private static float _crackle;
    private static float _boomReady;
    private static bool _boomArmed = true;
    /// <summary>
    /// _fallSpeed is the highest downward speed above 14 seen since the last ground contact.
    /// _divebomb lets falls between 14 and 20 still trigger Land.
    /// </summary>
    private static float _fallSpeed;
    private static bool _divebomb;
    private static int _terrainMask;
    /// <summary>
    /// Upward launch speed left over from Rocket, decayed in Tick.
    /// </summary>
    private static float _boost;
    /// <summary>
    /// _landLock is the time the landing hold ends, or 0 when there is none; _landStart is when the
    /// hold began.
    /// </summary>
    private static float _landLock;
    private static float _landStart;

    private const string FlyHelp =
        "Flying: camera steers. Space up, Ctrl down, Shift for full speed. Dive into the ground to land, or double-tap Space.";

    private static Rigidbody Body(Character c)
    {
        return (Rigidbody)F_Body.GetValue(c);
    }

    private static void SetMaxAir(Character c, float v)
    {
        F_MaxAir.SetValue(c, v);
    }

    public static Vector3 Vel => _vel;

    /* launches straight up, the climb speed bleeding off over time */
    public static void Rocket(Player p, float speed)
    {
        Start(p, true);
        // Cuts horizontal speed to 30 percent and replaces the vertical speed that Start set with
        // the launch speed.
        _vel = new Vector3(_vel.x * 0.3f, speed, _vel.z * 0.3f);
        _boost = speed;
        Rigidbody body = Body(p);
        if (body != null)
        {
            body.useGravity = false;
            body.linearVelocity = _vel;
            // Nudges the body 0.3 up off the ground, then moves the transform to match.
            body.position += Vector3.up * 0.3f;
            p.transform.position = body.position;
        }
        F_LastGround.SetValue(p, 0f);
    }

    public static void Start(Player p)
    {
        Start(p, false);
    }

    /// <summary>
    /// The rigidbody is read without a null check, so the character body must exist. Momentum is
    /// kept, but with at least 16 upward, and any boom is delayed half a second. In form, only a
    /// short hint is shown and no effects are built. Quiet starts or a disabled takeoff blast build
    /// effects without the blast.
    /// </summary>
    public static void Start(Player p, bool quiet)
    {
        Plugin.Flying = true;
        _boost = 0f;
        Rigidbody body = Body(p);
        Vector3 pos = p.transform.position;
        _vel = body.linearVelocity;
        _vel.y = Mathf.Max(_vel.y, 16f);
        _boomReady = Time.time + 0.5f;
        if (Plugin.InForm)
        {
            p.Message(MessageHud.MessageType.TopLeft, "Flying: camera steers. Space up, Ctrl down, Shift for speed.", 0, null, false);
            return;
        }
        if (quiet || !Plugin.TakeoffBlast.Value)
        {
            BuildEffects(p);
            if (!quiet)
                p.Message(MessageHud.MessageType.TopLeft, FlyHelp, 0, null, false);
            return;
        }

        /* takeoff blast */
        if (FlightLook.Dark)
        {
            FlightLook.MistBurst(pos + Vector3.up * 0.3f, 9f, 120, 7f);
        }
        else
        {
            Fx.Bolt(pos + Vector3.up * 80f, pos, 1.2f, FlightLook.Main, 0.35f);
            Fx.Bolt(pos + Vector3.up * 80f, pos, 0.6f, FlightLook.Soft, 0.25f);
            Fx.Flash(pos + Vector3.up, FlightLook.Main, 10f, 25f, 0.5f);
            Fx.Ring(pos, 10f, FlightLook.Main, 0.5f, 0.8f);
        }
        Fx.SpawnNamed(Fx.DustFx, pos);
        Fx.SpawnNamed(FlightLook.Impact, pos);
        Fx.SpawnNamed(FlightLook.Sound, pos);
        Fx.Shake(pos, 3f);
        // Takeoff shockwave: radius 8, 60 blunt and 30 lightning damage, push 80.
        Shockwave(p, pos, 8f, 60f, 80f);
        BuildEffects(p);
        p.Message(MessageHud.MessageType.TopLeft, FlyHelp, 0, null, false);
    }

    /// <summary>
    /// Returns the player to gravity and resets the max-air height to the current altitude. It also
    /// arms _divebomb, so the fall that follows can trigger Land in Effects once it passes speed
    /// 14.
    /// </summary>
    public static void Stop(Player p)
    {
        Plugin.Flying = false;
        _boost = 0f;
        ClearEffects();
        if (p == null) return;
        Rigidbody body = Body(p);
        if (body != null) body.useGravity = true;
        SetMaxAir(p, p.transform.position.y);
        _divebomb = true;
    }

    public static void ArmLanding()
    {
        _divebomb = true;
    }

    /// <summary>
    /// Teleports and zeroes all momentum, and sets the max-air height to the destination height.
    /// </summary>
    public static void Warp(Player p, Vector3 dest)
    {
        Rigidbody body = Body(p);
        p.transform.position = dest;
        if (body != null)
        {
            body.position = dest;
            body.linearVelocity = Vector3.zero;
        }
        _vel = Vector3.zero;
        SetMaxAir(p, dest.y);
    }

    /* aura, wake and a contrail on each hand and foot */
    private static void BuildEffects(Player p)
    {
        // Clears first, so repeated calls never leave duplicate aura, wake or trails.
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
            _aura = Ascension.Particles(new Vector3(0f, 1f, 0f), p.transform, 60f, 0.8f, 2f, 0.3f, 0.6f, 0.25f,
                FlightLook.Main, FlightLook.Soft, 0f);
            _wake = Ascension.Particles(new Vector3(0f, 1f, 0f), p.transform, 0f, 0.5f, 0f, -0.5f, 0.9f, 0.5f,
                FlightLook.Main, FlightLook.Soft, 0f);
        }
        GameObject visual = p.GetVisual();
        if (visual == null) return;
        // Each limb takes the first transform whose name equals or ends with the limb name, so
        // prefixed rig names still match; a limb with no match gets no trail.
        foreach (string limb in new[] { "LeftHand", "RightHand", "LeftFoot", "RightFoot" })
        {
            Transform bone = null;
            foreach (Transform t in visual.GetComponentsInChildren<Transform>())
            {
                if (t.name == limb || t.name.EndsWith(limb))
                {
                    bone = t;
                    break;
                }
            }
            if (bone == null) continue;
            GameObject go = new GameObject("Allfather_contrail");
            go.transform.SetParent(bone, false);
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            if (dark)
            {
                tr.material = FlightLook.SmokeMat;
                tr.time = 1.1f;
                tr.startWidth = 0.35f;
                tr.endWidth = 1.4f;
                tr.minVertexDistance = 0.3f;
                tr.textureMode = LineTextureMode.Stretch;
                tr.startColor = new Color(0.02f, 0.02f, 0.03f, 0.75f);
                tr.endColor = new Color(0.1f, 0.09f, 0.12f, 0f);
            }
            else
            {
                tr.material = Fx.Mat(Color.white);
                tr.time = 0.5f;
                tr.startWidth = 0.18f;
                tr.endWidth = 0f;
                tr.minVertexDistance = 0.2f;
                tr.startColor = new Color(FlightLook.Soft.r, FlightLook.Soft.g, FlightLook.Soft.b, 0.8f);
                tr.endColor = new Color(FlightLook.Main.r, FlightLook.Main.g, FlightLook.Main.b, 0f);
            }
            // Trails start switched off; Effects turns them on above speed 8.
            tr.emitting = false;
            _trails.Add(tr);
        }
    }

    private static void ClearEffects()
    {
        if (_aura != null)
        {
            // Each effect is unparented before its delayed destruction, so its particles or trail
            // linger for 2 or 1 seconds where they are.
            _aura.transform.SetParent(null);
            _aura.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(_aura.gameObject, 2f);
        }
        if (_wake != null)
        {
            _wake.transform.SetParent(null);
            _wake.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Object.Destroy(_wake.gameObject, 2f);
        }
        foreach (TrailRenderer tr in _trails)
        {
            if (tr != null)
            {
                tr.transform.SetParent(null);
                tr.emitting = false;
                Object.Destroy(tr.gameObject, 1f);
            }
        }
        _trails.Clear();
        _wake = null;
        _aura = null;
    }

    /* knocks back and hurts foes around a point */
    private static void Shockwave(Player p, Vector3 at, float radius, float dmg, float push)
    {
        List<Character> near = new List<Character>();
        Character.GetCharactersInRange(at, radius, near);
        foreach (Character c in near)
        {
            if (!Combat.IsFoe(c, p)) continue;
            // Push goes horizontally away from the center, tilted up by 0.7. A foe exactly at the
            // center gets only the upward part, because a zero vector normalizes to zero.
            Vector3 dir = c.transform.position - at;
            dir.y = 0f;
            HitData hit = Combat.Hit(p, c.GetCenterPoint(), dir.normalized + Vector3.up * 0.7f);
            hit.m_damage.m_blunt = dmg;
            hit.m_damage.m_lightning = dmg * 0.5f;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = 6f;
            Combat.Damage(c, hit);
        }
    }

    /* touchdown: snaps to the ground, holds a kneel and blasts by speed */
    private static void Land(Player p, float speed)
    {
        Rigidbody body = Body(p);
        // Snaps to the first solid surface within 6 units below a point 1.5 above the player; if
        // none is found, the position is kept.
        if (Physics.Raycast(p.transform.position + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, 6f,
            Combat.SolidMask, QueryTriggerInteraction.Ignore))
        {
            p.transform.position = h.point;
            if (body != null) body.position = h.point;
        }
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
            body.useGravity = true;
        }
        _vel = Vector3.zero;
        SetMaxAir(p, p.transform.position.y);
        FlightPose.Reset(p);
        // The hold lasts LandingHold seconds, but never less than 0.3.
        _landLock = Time.time + Mathf.Max(0.3f, Plugin.LandingHold.Value);
        _landStart = Time.time;
        if (!Plugin.InForm)
        {
            // Any exception from the kneel emote is ignored.
            try { p.StartEmote("kneel", true); }
            catch { }
        }
        Vector3 pos = p.transform.position;
        // Power maps impact speed onto 0 to 1, reaching 1 at speed 50. For example, speed 30 gives
        // 0.6: a shockwave of radius 12 with 230 blunt damage and push 152, no crater (that needs
        // more than 0.7), and a blast of radius 6.4 dealing 180 (that needs more than 0.5).
        float power = Mathf.Clamp01(speed / 50f);
        if (Plugin.InForm)
        {
            Fx.SpawnNamed(Fx.DustFx, pos);
            // In form there is only dust and a fixed 0.3 second hold.
            _landLock = Time.time + 0.3f;
            return;
        }
        if (!Plugin.LandingBlast.Value)
        {
            Fx.SpawnNamed(Fx.DustFx, pos);
            return;
        }
        if (power > 0.7f) Meteor.Crater(pos, 3.5f, 0.8f);
        FlightLook.LandingExtra(pos, power);
        if (!FlightLook.Dark)
        {
            Fx.Ring(pos, 8f + 14f * power, FlightLook.Main, 0.6f, 1.2f);
            Fx.Flash(pos + Vector3.up, FlightLook.Main, 8f + 8f * power, 30f, 0.5f);
        }
        Fx.SpawnNamed(Fx.DustFx, pos);
        Fx.SpawnNamed(FlightLook.Impact, pos);
        Fx.SpawnNamed(FlightLook.Sound, pos);
        Fx.Shake(pos, 3f + 5f * power);
        if (!FlightLook.Dark)
        {
            // Six bolts spread in random near-flat directions, reaching 6 plus 8 times power.
            for (int i = 0; i < 6; i++)
            {
                Fx.Bolt(pos + Vector3.up * 0.3f,
                    pos + new Vector3(Random.Range(-1f, 1f), 0.1f, Random.Range(-1f, 1f)).normalized * (6f + 8f * power),
                    0.25f, FlightLook.Main, 0.25f);
            }
        }
        Shockwave(p, pos, 6f + 10f * power, 80f + 250f * power, 80f + 120f * power);
        if (power > 0.5f) Combat.Blast(p, pos, 4f + 4f * power, 300f * power);
    }

    /* per-frame visuals, plus the landing hold and divebomb checks when not flying */
    public static void Effects(Player p, float dt)
    {
        Rigidbody body = Body(p);
        if (body == null) return;
        if (!Plugin.Flying)
        {
            // During the hold, horizontal velocity is pinned to zero and the body may only fall.
            // After 0.8 seconds, any move or jump input ends the hold early, and the kneel is then
            // stopped through reflection.
            if (_landLock > 0f)
            {
                bool moving = Time.time - _landStart > 0.8f && (ZInput.GetButton("Forward") || ZInput.GetButton("Backward")
                    || ZInput.GetButton("Left") || ZInput.GetButton("Right") || ZInput.GetButton("Jump"));
                if (Time.time < _landLock && !moving)
                {
                    Vector3 v = body.linearVelocity;
                    body.linearVelocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f);
                    return;
                }
                _landLock = 0f;
                try
                {
                    if (p.InEmote() && StopEmote != null) StopEmote.Invoke(p, null);
                }
                catch { }
            }
            // Records the peak fall speed beyond 14. For example, a drop at speed 18 lands with a
            // blast only if _divebomb was armed; an unarmed fall must exceed 20.
            float vy = body.linearVelocity.y;
            if (vy < -14f) _fallSpeed = Mathf.Max(_fallSpeed, -vy);
            if (_fallSpeed > 14f && p.IsOnGround())
            {
                if (_divebomb || _fallSpeed > 20f) Land(p, _fallSpeed);
                _fallSpeed = 0f;
                _divebomb = false;
            }
            // Any ground contact clears the record, so a landing needs one continuous fall.
            if (p.IsOnGround())
            {
                _fallSpeed = 0f;
                _divebomb = false;
            }
            return;
        }
        // In form, trails are switched off and any built effects are cleared once.
        if (Plugin.InForm)
        {
            foreach (TrailRenderer tr in _trails)
                if (tr != null) tr.emitting = false;
            if (_aura != null || _wake != null || _trails.Count > 0) ClearEffects();
            return;
        }

        float speed = _vel.magnitude;
        // fast is speed as a fraction of fast fly speed, with the divisor floored at 1. For
        // example, speed 30 with a fast speed of 60 gives 0.5.
        float fast = Mathf.Clamp01(speed / Mathf.Max(1f, Plugin.FlyFastSpeed.Value));
        if (_wake != null)
        {
            bool dark = FlightLook.Dark;
            ParticleSystem.EmissionModule emission = _wake.emission;
            // Wake emission grows with speed and has a lower cap under light effects. Its
            // particles drift against _vel, by 5 percent in the dark look and 15 percent
            // otherwise, so they trail behind.
            emission.rateOverTime = dark
                ? Mathf.Min(speed * 1.2f, Plugin.LightEffects.Value ? 20f : 45f)
                : Mathf.Min(speed * 4f, Plugin.LightEffects.Value ? 80f : 240f);
            ParticleSystem.VelocityOverLifetimeModule vel = _wake.velocityOverLifetime;
            vel.space = ParticleSystemSimulationSpace.World;
            float drag = dark ? 0.05f : 0.15f;
            vel.x = -_vel.x * drag;
            vel.y = -_vel.y * drag;
            vel.z = -_vel.z * drag;
        }
        foreach (TrailRenderer tr in _trails)
            if (tr != null) tr.emitting = speed > 8f;

        _crackle -= dt;
        if (_crackle <= 0f)
        {
            // The spark interval shrinks from 0.35 to 0.06 seconds as fast goes from 0 to 1.
            _crackle = Mathf.Lerp(0.35f, 0.06f, fast);
            Vector3 center = p.GetCenterPoint();
            if (Plugin.FlightAura.Value)
            {
                if (FlightLook.Dark)
                {
                    if (_aura != null) _aura.Emit(1 + (int)(2f * fast));
                }
                else
                {
                    Fx.Bolt(center + Random.insideUnitSphere * 0.6f,
                        center + Random.insideUnitSphere * 2.5f - _vel.normalized * 2f * fast,
                        0.1f + 0.1f * fast, FlightLook.Main, 0.12f);
                }
            }
        }

        /* sonic boom near top speed, re-armed after slowing down */
        if (Plugin.SonicBoom.Value && fast > 0.85f && _boomArmed && Time.time > _boomReady)
        {
            // A boom disarms itself and waits at least 3 seconds. Dropping below 40 percent
            // re-arms it and lets it fire again after at most 0.2 seconds more.
            _boomArmed = false;
            _boomReady = Time.time + 3f;
            Vector3 center = p.GetCenterPoint();
            Fx.SpawnNamed(FlightLook.Sound, center);
            Fx.Shake(center, 2.5f);
            if (FlightLook.Dark)
            {
                ParticleSystem mist = FlightLook.Mist(center, null, 0f, 1.5f, 9f, 1.8f, 2.4f, 0f);
                ParticleSystem.ShapeModule shape = mist.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 1.5f;
                mist.transform.rotation = Quaternion.LookRotation(_vel) * Quaternion.Euler(90f, 0f, 0f);
                mist.Emit(Plugin.LightEffects.Value ? 40 : 110);
                Object.Destroy(mist.gameObject, 3f);
            }
            else
            {
                Fx.Flash(center, Color.white, 10f, 30f, 0.4f);
                ParticleSystem burst = Ascension.Particles(center, null, 0f, 0.4f, 0f, 14f, 0.5f, 0.6f,
                    Color.white, FlightLook.Soft, 0f);
                ParticleSystem.ShapeModule shape = burst.shape;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 1.5f;
                burst.transform.rotation = Quaternion.LookRotation(_vel) * Quaternion.Euler(90f, 0f, 0f);
                burst.Emit(Plugin.LightEffects.Value ? 150 : 400);
                Object.Destroy(burst.gameObject, 1.5f);
                for (int k = 0; k < 8; k++)
                {
                    // Eight bolts spaced 45 degrees apart around the flight direction, each swept
                    // 3 units backward.
                    Vector3 dir = Quaternion.LookRotation(_vel) * (Quaternion.Euler(0f, 0f, k * 45f) * Vector3.right);
                    Fx.Bolt(center, center + dir * 6f - _vel.normalized * 3f, 0.2f, FlightLook.Main, 0.25f);
                }
            }
        }
        if (fast < 0.4f)
        {
            _boomArmed = true;
            _boomReady = Mathf.Min(_boomReady, Time.time + 0.2f);
        }
    }

    /* flight movement: camera-relative input, boost decay and dive landings */
    public static void Tick(Player p, float dt)
    {
        Rigidbody body = Body(p);
        // Falls back to the player's own transform when there is no camera.
        Transform view = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
        Vector3 input = Vector3.zero;
        if (!Plugin.UiBlocking() && !Plugin.WheelOpen)
        {
            if (ZInput.GetButton("Forward")) input += view.forward;
            if (ZInput.GetButton("Backward")) input -= view.forward;
            // Strafing uses the camera's right flattened to horizontal, so sideways input never
            // climbs or dives, while forward follows the full camera pitch.
            Vector3 right = view.right;
            right.y = 0f;
            right.Normalize();
            if (ZInput.GetButton("Right")) input += right;
            if (ZInput.GetButton("Left")) input -= right;
            if (ZInput.GetButton("Jump")) input += Vector3.up;
            if (ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetButton("Crouch")) input -= Vector3.up;
        }
        // Normalizes only when combined input is longer than 1, so diagonals are not faster and a
        // single direction keeps its full length.
        if (input.sqrMagnitude > 1f) input.Normalize();

        bool fast = ZInput.GetButton("Run") || ZInput.GetKey(KeyCode.LeftShift, false);
        float speed = fast ? Plugin.FlyFastSpeed.Value : Plugin.FlySpeed.Value;
        Vector3 target = input * speed;
        // With no input, acceleration is 60 percent, so slowing down is gentler than speeding up.
        float accel = input == Vector3.zero ? Plugin.FlyAccel.Value * 0.6f : Plugin.FlyAccel.Value;
        if (_boost > 0f)
        {
            // Boost decays by at least 30 per second, or by 120 percent of itself per second, so
            // 50 drops at 60 per second. Meanwhile, vertical speed stays at the boost unless input
            // asks for more, and horizontal motion steers at half acceleration. Below 3 the boost
            // ends.
            _boost = Mathf.Max(0f, _boost - Mathf.Max(30f, _boost * 1.2f) * dt);
            Vector3 flat = Vector3.Lerp(new Vector3(_vel.x, 0f, _vel.z), new Vector3(target.x, 0f, target.z),
                Mathf.Clamp01(accel * 0.5f * dt));
            _vel = new Vector3(flat.x, Mathf.Max(_boost, target.y), flat.z);
            if (_boost < 3f) _boost = 0f;
        }
        else
        {
            // Eases _vel toward the target at accel per second; the lerp factor is clamped at 1,
            // so a long frame reaches the target exactly.
            _vel = Vector3.Lerp(_vel, target, Mathf.Clamp01(accel * dt));
        }
        // Adds a small sine bob while hovering with no input.
        if (input == Vector3.zero) _vel += Vector3.up * Mathf.Sin(Time.time * 2f) * 0.03f;

        // The terrain layer mask is looked up once and cached.
        if (_terrainMask == 0) _terrainMask = LayerMask.GetMask("terrain");
        // A dive landing needs downward speed over 12 that makes up more than 55 percent of total
        // speed, plus terrain within a reach that grows with fall speed. For example, falling at
        // 30 with dt 0.02 gives a 2.4 unit ray.
        if (_vel.y < -12f && -_vel.y > 0.55f * _vel.magnitude
            && Physics.Raycast(p.transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit h,
                1.2f + -_vel.y * dt * 2f, _terrainMask, QueryTriggerInteraction.Ignore))
        {
            float impact = _vel.magnitude;
            Plugin.Flying = false;
            ClearEffects();
            body.useGravity = true;
            body.linearVelocity = Vector3.zero;
            _vel = Vector3.zero;
            SetMaxAir(p, p.transform.position.y);
            Land(p, impact);
            return;
        }

        ZSyncAnimation zanim = F_Zanim.GetValue(p) as ZSyncAnimation;
        if (zanim != null)
        {
            // Forces the airborne flags with zero locomotion speeds; the in-water flag is left
            // alone while in water.
            if (!p.InWater()) zanim.SetBool(H_InWater, false);
            zanim.SetBool(H_OnGround, false);
            zanim.SetFloat(H_Fwd, 0f);
            zanim.SetFloat(H_Side, 0f);
            zanim.SetFloat(H_Turn, 0f);
        }
        // _vel is written to the character's velocity field and the rigidbody, with gravity off.
        // The ground timer and max-air height are reset on every call, so the stored fall height
        // follows the current altitude.
        F_CurrentVel.SetValue(p, _vel);
        body.useGravity = false;
        body.linearVelocity = _vel;
        body.angularVelocity = Vector3.zero;
        F_LastGround.SetValue(p, 0f);
        SetMaxAir(p, p.transform.position.y);

        Vector3 facing = new Vector3(_vel.x, 0f, _vel.z);
        // Below horizontal speed 3, the body faces the camera heading instead of the travel
        // direction; turning is capped at 400 degrees per second.
        if (facing.sqrMagnitude < 9f)
        {
            facing = view.forward;
            facing.y = 0f;
        }
        if (facing.sqrMagnitude > 0.01f)
            body.rotation = Quaternion.RotateTowards(p.transform.rotation, Quaternion.LookRotation(facing), 400f * dt);
    }
}
