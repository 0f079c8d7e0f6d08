/*
 * Turns a held jump button into either an ordinary jump or a launch into flight, and draws the
 * charge-up effects while the button is held. Tick runs once per frame. It records the press time
 * in _press, feeds the normalized charge into Charge while the button stays down, and hands off to
 * Release when the button is let go, a movement key is pressed, or the standing conditions fail.
 * Release calls Clear to drop the shared particle system and light before it jumps or calls
 * Flight.Rocket.
 */
using BepInEx.Configuration;
using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    /// <summary>Charged jump: hold Space while standing still on the ground, then release. A tap jumps;
    /// a charged release launches into flight.</summary>
    public static class ChargedJump
    {
        /// <summary>
        /// Recomputed on every Tick: true only while a press is allowed and no movement key is
        /// held.
        /// </summary>
        public static bool Suppress;

        /// <summary>
        /// Seconds left until the next crackle bolt; it is counted down in Charge.
        /// </summary>
        private static float _crackle;
        private static ParticleSystem _ps;
        private static Light _light;
        /// <summary>
        /// Holds -1 when no press is in progress, otherwise the Time.time at which the jump press
        /// began.
        /// </summary>
        private static float _press = -1f;
        private const float TapTime = 0.25f;
        private const float FullTime = 1.5f;
        private static bool Moving() => ZInput.GetButton("Forward") || ZInput.GetButton("Backward") || ZInput.GetButton("Left") || ZInput.GetButton("Right");

        public static void Tick(Player p, bool ui)
        {
            bool pressable = Plugin.Mantle && !Plugin.InForm && !Plugin.Flying && !ui && !Plugin.WheelOpen && !p.IsAttached() && p.IsOnGround() && !p.InWater();
            Suppress = pressable && !Moving();
            // If the conditions fail mid-press, this ends the press as a plain jump, but not once
            // flight has already begun.
            if (!pressable) { if (_press > 0f && !Plugin.Flying) Release(p, false); return; }
            if (Suppress && ZInput.GetButtonDown("Jump")) _press = Time.time;
            if (_press < 0f) return;
            float held = Time.time - _press;
            // Pressing a movement key during a press cancels the charge into a plain jump.
            if (Moving()) { Release(p, false); return; }
            if (ZInput.GetButton("Jump"))
            {
                // The charge ramps from 0 at TapTime to 1 at FullTime; a 0.875 s hold gives
                // (0.875-0.25)/1.25 = 0.5.
                if (held > TapTime) Charge(p, Mathf.Clamp01((held - TapTime) / (FullTime - TapTime)));
                return;
            }
            // The button is up, so the press counts as charged only if it was held longer than
            // 0.25 s.
            Release(p, held > TapTime);
        }

        private static void Charge(Player p, float k)
        {
            Vector3 at = p.transform.position;
            bool bear = Shapeshift.Active;
            bool dark = !bear && FlightLook.Dark;
            // The effect is created once per press and reused on later frames until Clear nulls
            // it.
            if (_ps == null && dark) _ps = FlightLook.Mist(Vector3.up * 0.3f, p.transform, 20f, 1.4f, -0.6f, 1.2f, 1.2f, -0.1f);
            if (_ps == null)
            {
                _ps = Ascension.Particles(Vector3.up * 0.3f, p.transform, 140f, 1.6f, 4f, -2.5f, 0.6f, TapTime, bear ? new Color(0.5f, 0.42f, 0.32f) : FlightLook.Soft, bear ? new Color(0.7f, 0.62f, 0.5f) : Color.white, -0.6f);
                if (!bear) { _light = _ps.gameObject.AddComponent<Light>(); _light.color = FlightLook.Main; _light.range = 6f; _light.shadows = LightShadows.None; }
            }
            // At k = 0.5 this gives 37.5 particles per second for the dark look and 210 otherwise.
            var em = _ps.emission; em.rateOverTime = dark ? (15f + 45f * k) : (60f + 300f * k); // dark: sombre and sparse — no neon aura
            if (_light != null) _light.intensity = 1f + 6f * k;
            _crackle -= Time.deltaTime;
            // The gap between bolts shrinks from 0.25 s at no charge to 0.05 s at full charge.
            if (!bear && !dark && _crackle <= 0f) { _crackle = Mathf.Lerp(0.25f, 0.05f, k); Fx.Bolt(at + Vector3.up * 0.1f, at + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.05f, UnityEngine.Random.Range(-1f, 1f)).normalized * (1f + (2f * k)), 0.08f + (0.1f * k), FlightLook.Main, 0.12f); }
            // At full charge the light flickers between intensity 5 and 9.
            if (k >= 1f && _light != null) _light.intensity = 7f + (Mathf.Sin(Time.time * 30f) * 2f);
        }

        private static void Clear()
        {
            // The effect is unparented so its remaining particles stay put and fade, and it is
            // destroyed FullTime seconds later.
            if (_ps != null) { _ps.transform.SetParent(null); _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); UnityEngine.Object.Destroy(_ps.gameObject, FullTime); }
            _ps = null; _light = null;
        }

        /// <summary>Space released: a tap jumps; a charged release flies, from 18 m/s up to
        /// ChargedJumpSpeed at full charge.</summary>
        private static void Release(Player p, bool charged)
        {
            float held = _press > 0f ? Time.time - _press : 0f;
            // A tap gives a negative value here, which clamps k to 0.
            float k = Mathf.Clamp01((held - TapTime) / (FullTime - TapTime));
            _press = -1f;
            Clear();
            if (!charged) { if (p.IsOnGround()) p.Jump(false); return; }
            // With ChargedJumpSpeed at 40 and k = 0.5, top is 29.
            float top = Mathf.Lerp(18f, Plugin.ChargedJumpSpeed.Value, k);
            Flight.Rocket(p, top);
            Vector3 boom = p.transform.position;
            Fx.SpawnNamed(Fx.DustFx, boom);
            if (Plugin.TakeoffBlast.Value) Fx.Shake(boom, 1.5f + (3f * k));
            // The takeoff visuals only play when TakeoffBlast is on, and in bear form no mist,
            // ring or bolt is shown.
            if (!Plugin.TakeoffBlast.Value) { }
            else if (!Shapeshift.Active && FlightLook.Dark) { FlightLook.MistBurst(boom + Vector3.up * 0.2f, 5f + (8f * k), 80 + (int)(80f * k), 6f + (6f * k)); Fx.SpawnNamed(FlightLook.Sound, boom); }
            else if (!Shapeshift.Active) { Fx.Ring(boom, 4f + (10f * k), FlightLook.Main, 0.5f, 0.8f + k); Fx.Flash(boom + Vector3.up, FlightLook.Main, 6f + (8f * k), 20f, 0.4f); Fx.Bolt(boom, boom + Vector3.up * (20f + (40f * k)), 0.4f + (0.6f * k), Color.white, 0.3f); Fx.SpawnNamed(FlightLook.Sound, boom); }
            if (Plugin.TakeoffBlast.Value)
            {
                // A one-shot dust burst with no parent: it emits 150 to 400 particles and is
                // removed after 2 s.
                ParticleSystem burst = Ascension.Particles(boom + Vector3.up * 0.2f, null, 0f, 0.8f, 0f, 10f, 0.8f, 0.6f, new Color(0.45f, 0.4f, 0.32f), new Color(0.7f, 0.65f, 0.55f), 0.5f);
                burst.Emit(150 + (int)(250f * k));
                UnityEngine.Object.Destroy(burst.gameObject, 2f);
            }
            p.Message(MessageHud.MessageType.TopLeft, "Flying: camera steers. Space up, Ctrl down, Shift for full speed. Double-tap Space to drop.");
        }
    }
}
