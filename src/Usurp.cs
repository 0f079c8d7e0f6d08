/*
 * Plays a one-time sequence in which the player, while Supreme is active, takes Odin's power
 * instead of losing it, and afterwards keeps two ravens orbiting them. Begin checks Supreme.Active
 * and the Done flag before starting Run on the plugin's MonoBehaviour. Run opens with the same
 * rise-and-speak scene as the challenge, then plays deflected strikes, a draining phase, and a
 * burst in which Odin is destroyed. It then writes Key into the player's custom data and calls End
 * to release the weather. Tick reads that flag on every call to create, steer or remove the ravens
 * in _birds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Allfather
{
    public static class Usurp
    {
        private static readonly Color Sun = new Color(1f, 0.92f, 0.7f);
        private static readonly Color White = new Color(0.95f, 0.97f, 1f);
        private static readonly Color Storm = new Color(0.55f, 0.75f, 1f);

        /// <summary>
        /// Custom data key whose value "1" marks the usurpation as complete; Run writes it and Done
        /// reads it.
        /// </summary>
        public const string Key = "allfather_usurped";

        private static readonly string[] Shock = new string[]
        {
            "What... what ARE you?",
            "That light. I have not seen that light since before the world was made.",
            "No. No! The power is MINE. I hung nine nights for it!"
        };

        /// <summary>
        /// Reads the local player rather than a passed-in one. It reports false when there is no
        /// local player, no custom data, or any value other than "1".
        /// </summary>
        public static bool Done
        {
            get
            {
                Player p = Player.m_localPlayer;
                string v;
                return p != null && p.m_customData != null && p.m_customData.TryGetValue(Key, out v) && v == "1";
            }
        }

        /// <summary>
        /// Set for the whole of Run and cleared in End, so a second Begin is ignored while a
        /// sequence plays.
        /// </summary>
        private static bool _running;

        public static void Begin(Player p)
        {
            if (p == null || _running) return;
            // Both refusals only show a message, leaving the weather and _running untouched.
            if (!Supreme.Active)
            {
                p.Message(MessageHud.MessageType.Center, "Only the One Above All can take what is Odin's");
                return;
            }
            if (Done)
            {
                p.Message(MessageHud.MessageType.Center, "Odin has nothing left to take. Leave an old god his mead.");
                return;
            }
            Plugin.Instance.StartCoroutine(Run(p));
        }

        private static IEnumerator Run(Player p)
        {
            _running = true;
            Fx.Init();
            Weather.TempOverride = true;
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("ThunderStorm");
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You challenge the Allfather. This time, you are ready.", 0, null, false, true);
            Fx.SpawnNamed(Fx.ThunderSfx, p.transform.position);
            yield return new WaitForSeconds(1.5f);
            // As in the challenge, every exit path goes through End so the storm override and
            // _running are released.
            if (p == null) { End(); yield break; }

            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Odin stands 16 units ahead on the ground, uses the same scale formula as the
            // challenge, starts 6 * scale below, and rises over 1.8 s.
            Vector3 at = Combat.Ground(p.transform.position + fwd * 16f);
            float scale = Mathf.Max(3f, Plugin.OdinScale.Value) * 2.2f;
            GameObject odin = null;
            var look = OdinCall.OdinLook();
            if (look != null)
            {
                odin = UnityEngine.Object.Instantiate(look, at - Vector3.up * (6f * scale), Quaternion.LookRotation(-fwd));
                odin.transform.localScale = Vector3.one * scale;
                odin.SetActive(true);
            }
            Fx.Bolt(at + Vector3.up * 150f, at, 3f, Color.white, 0.7f);
            Fx.SpawnNamed(Fx.OdinFx, at + Vector3.up * 3f);
            Fx.Shake(at, 8f);
            float t = 0f;
            while (t < 1.8f && odin != null)
            {
                t += Time.deltaTime;
                odin.transform.position = at - Vector3.up * (6f * scale) * (1f - Mathf.SmoothStep(0f, 1f, t / 1.8f));
                yield return null;
            }
            if (p == null) { Sink(odin, at, scale); End(); yield break; }
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Kneel, little god.", 0, null, false, true);
            yield return new WaitForSeconds(1.6f);
            if (p == null) { Sink(odin, at, scale); End(); yield break; }

            // Source point for the strikes, the stream and the ravens, 4.5 * scale above the
            // ground point; with a scale of 6.6 that is 29.7 units up.
            Vector3 chest = at + Vector3.up * (4.5f * scale);
            // Six strikes 0.25 s apart, about 1.5 s in all. Each bolt stops 2.5 units short of the
            // player on the line toward the chest, and the flash and ring mark that point. The
            // loop ends early if the player goes null.
            for (int i = 0; i < 6 && p != null; i++)
            {
                Vector3 me = p.GetCenterPoint();
                Vector3 shield = me + (chest - me).normalized * 2.5f;
                Fx.Bolt(chest, shield, 1.2f, Storm, 0.3f);
                Fx.Flash(shield, White, 10f, 20f, 0.25f);
                Fx.Ring(shield, 2.5f, Sun, 0.3f, 0.4f);
                Fx.SpawnNamed(Fx.ThunderSfx, shield);
                Fx.Shake(me, 2f);
                yield return new WaitForSeconds(0.25f);
            }
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Shock[UnityEngine.Random.Range(0, Shock.Length)], 0, null, false, true);
            yield return new WaitForSeconds(1.8f);
            if (p == null) { Sink(odin, at, scale); End(); yield break; }

            FlightPose.ReachUp(3f);
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You raise your hand. His power is yours.", 0, null, false, true);

            // Emitter moved each frame to a random point between chest and hand. It emits 6
            // particles per frame with LightEffects on and 18 otherwise.
            var stream = Ascension.Particles(chest, null, 0f, 2.5f, 3f, -2f, 1f, 0.35f, Storm, Sun, 0f);
            var ravens = new List<GameObject>();
            for (int i = 0; i < 2; i++) ravens.Add(RavenKit.MakeBird(chest + Vector3.up * 2f + UnityEngine.Random.insideUnitSphere, 1.2f));
            Fx.Valknut(chest + Vector3.up * 6f, 5f, Sun, 3.2f);

            t = 0f;
            // A 3.2 s draining phase with linear progress k. About 35% of frames fire a bolt to
            // the hand in one of two colours. Each raven eases from above the chest to a 2-unit
            // orbit around the hand, the pair half a turn apart. Odin shrinks to 0.55 of full size
            // while sinking 1.5 * scale.
            while (t < 3.2f && p != null)
            {
                t += Time.deltaTime;
                float k = t / 3.2f;
                Vector3 hand = Combat.Hand(p);
                if (UnityEngine.Random.value < 0.35f) Fx.Bolt(chest + UnityEngine.Random.insideUnitSphere * scale, hand, 0.4f + k * 0.6f, UnityEngine.Random.value < 0.5f ? Storm : Sun, 0.18f);
                stream.transform.position = Vector3.Lerp(chest, hand, UnityEngine.Random.value);
                stream.Emit(Plugin.LightEffects.Value ? 6 : 18);
                for (int i = 0; i < ravens.Count; i++)
                {
                    if (ravens[i] == null) continue;
                    ravens[i].transform.position = Vector3.Lerp(chest + Vector3.up * 2f, hand + Vector3.up * 1.5f + new Vector3(Mathf.Cos(t * 4f + i * 3.14f), 0f, Mathf.Sin(t * 4f + i * 3.14f)) * 2f, Mathf.SmoothStep(0f, 1f, k));
                }
                if (odin != null)
                {
                    odin.transform.localScale = Vector3.one * scale * Mathf.Lerp(1f, 0.55f, k);
                    odin.transform.position = at - Vector3.up * Mathf.Lerp(0f, 1.5f * scale, k);
                }
                if (UnityEngine.Random.value < 0.05f) Fx.Shake(hand, 2f);
                yield return null;
            }
            // The stream object is destroyed after 1.5 s, so particles already emitted stay
            // visible for that delay; the ravens are removed at once.
            UnityEngine.Object.Destroy(stream.gameObject, 1.5f);
            foreach (var r in ravens) if (r != null) UnityEngine.Object.Destroy(r);
            if (p == null) { Sink(odin, at, scale); End(); yield break; }

            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Take it, then. The Nine Realms are yours.", 0, null, false, true);
            yield return new WaitForSeconds(1.8f);
            if (p == null) { Sink(odin, at, scale); End(); yield break; }

            // The burst originates 3 units above Odin's current position, or at the chest point
            // when no model exists.
            Vector3 heart = odin != null ? odin.transform.position + Vector3.up * 3f : chest;
            if (odin != null) UnityEngine.Object.Destroy(odin);
            var motes = Ascension.Particles(heart, null, 0f, 3f, 2f, -1f, 1.5f, 0.3f, Sun, White, -0.5f);
            motes.Emit(900);
            UnityEngine.Object.Destroy(motes.gameObject, 3f);
            for (int i = 0; i < 8; i++) Fx.Bolt(heart + UnityEngine.Random.insideUnitSphere * 3f, p.GetCenterPoint(), 0.5f, Sun, 0.6f);
            Fx.Flash(p.GetCenterPoint(), White, 40f, 120f, 2f);
            Fx.Ring(p.transform.position, 40f, Sun, 2f, 4f);
            Fx.Ring(p.transform.position, 25f, White, 1.5f, 3f);
            Fx.SpawnNamed(Fx.ThunderSfx, p.transform.position);
            Fx.SpawnNamed(Fx.ExplosionSfx, p.transform.position);
            Fx.Shake(p.transform.position, 10f);

            // The flag is written only when custom data exists. End runs either way, so without
            // that data Done stays false and the sequence can be started again.
            if (p.m_customData != null) p.m_customData[Key] = "1";
            End();

            yield return new WaitForSeconds(0.4f);
            // Any exception from the banner call is swallowed, so the final message below is still
            // sent.
            try { if (MessageHud.instance != null) MessageHud.instance.ShowBiomeFoundMsg("The Allfather's power is yours", true); } catch { }
            p.Message(MessageHud.MessageType.TopLeft, "Usurper: your powers and fists strike twice as hard, and Odin's ravens circle you while you shine.");
        }

        /// <summary>
        /// Destroys Odin at once with no descent, unlike the challenge's version; at and scale are
        /// not used.
        /// </summary>
        private static void Sink(GameObject odin, Vector3 at, float scale)
        {
            if (odin != null) UnityEngine.Object.Destroy(odin);
        }

        private static void End()
        {
            _running = false;
            Weather.TempOverride = false;
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(Weather.Forced ?? string.Empty);
        }

        /// <summary>
        /// Ravens kept by Tick. The list is refilled only when empty, so a bird destroyed elsewhere
        /// leaves a null entry that is skipped rather than replaced.
        /// </summary>
        private static readonly List<GameObject> _birds = new List<GameObject>();

        public static void Tick(Player p)
        {
            // Birds exist only while Supreme is active and the usurpation is done. Otherwise any
            // existing birds are destroyed and the list is cleared.
            bool on = p != null && Supreme.Active && Done;
            if (!on)
            {
                if (_birds.Count > 0)
                {
                    foreach (var b in _birds) if (b != null) UnityEngine.Object.Destroy(b);
                    _birds.Clear();
                }
                return;
            }
            if (_birds.Count == 0)
                for (int i = 0; i < 2; i++)
                    _birds.Add(RavenKit.MakeBird(p.GetCenterPoint() + Vector3.up * 3f, 0.9f));

            for (int i = 0; i < _birds.Count; i++)
            {
                var b = _birds[i];
                if (b == null) continue;
                // The two birds' phases differ by PI, so they stay on opposite sides of a 3.5-unit
                // circle around the player, bobbing 0.5 units around a height of 4.
                float ph = Time.time * 1.4f + i * Mathf.PI;
                Vector3 anchor = p.transform.position + Vector3.up * (4f + Mathf.Sin(Time.time * 2f + i) * 0.5f)
                    + new Vector3(Mathf.Cos(ph), 0f, Mathf.Sin(ph)) * 3.5f;
                Vector3 d = anchor - b.transform.position;
                if (d.sqrMagnitude > 40f * 40f) b.transform.position = anchor;
                // Each frame a bird covers dt * 4 of the gap, capped at the whole gap. At 60 fps
                // that is about 6.7%, so it trails its anchor smoothly.
                b.transform.position += d * Mathf.Clamp01(Time.deltaTime * 4f);
                // The heading is the circle's tangent (-sin, 0, cos), the direction of travel.
                // Turning is skipped when the bird is within 0.1 units of its anchor.
                if (d.sqrMagnitude > 0.01f)
                    b.transform.rotation = Quaternion.Slerp(b.transform.rotation, Quaternion.LookRotation(new Vector3(-Mathf.Sin(ph), 0f, Mathf.Cos(ph))), Time.deltaTime * 6f);
            }
        }
    }
}
