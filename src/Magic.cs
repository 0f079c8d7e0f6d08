/*
 * Summons a tamed wolf-like creature from a configured prefab beside the player, tints it
 * near-black and gives it glowing eyes, and fits it with a saddle built at runtime so the player
 * can ride it. Use is the single entry point: it summons when no creature exists, mounts through a
 * coroutine when one does, and dismounts when already riding. Summon leaves the creature in
 * Current and the saddle in _sadle, and Mount depends on both. Update counts down with
 * Time.deltaTime to clear or dismiss the creature and keep its feeding timer reset. Tick replaces
 * the creature's physics with camera-relative steering, carrying _vel from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Allfather
{

    // ---------------------------------------------------------------- mount

    /// <summary>
    /// Fenrir: a shadow wolf summoned tamed and rideable through a vanilla Sadle.
    /// </summary>
    public static class Steed
    {
        /// <summary>
        /// The live creature, or null when there is none; Active is derived from it. Mounted is set
        /// by Mount and Use and corrected in Update whenever the player is no longer attached.
        /// </summary>
        public static Character Current;
        public static bool Mounted;

        /// <summary>
        /// Handles to private Character fields, resolved once when the class loads. Tick reads the
        /// body and animator and writes the velocity and air-altitude fields through them.
        /// </summary>
        static readonly FieldInfo F_Body = AccessTools.Field(typeof(Character), "m_body");
        static readonly FieldInfo F_CurrentVel = AccessTools.Field(typeof(Character), "m_currentVel");
        static readonly FieldInfo F_MaxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        static readonly FieldInfo F_Zanim = AccessTools.Field(typeof(Character), "m_zanim");
        /// <summary>
        /// Animator parameter hashes, where -1 means not read yet; Hashes fills all four together.
        /// </summary>
        static int H_Forward = -1, H_OnGround = -1, H_Sideway = -1, H_InWater = -1;
        static Sadle _sadle;
        /// <summary>
        /// Velocity carried between Tick calls, so horizontal speed eases toward its target and
        /// gravity builds up across frames; Mount resets it to zero.
        /// </summary>
        static Vector3 _vel;
        /// <summary>
        /// Seconds until the next feeding reset. It starts at 0, so the first Update resets the
        /// timer at once.
        /// </summary>
        static float _feed;
        const string Key = "allfather_steed";

        public static bool Active => Current != null;

        static void Hashes()
        {
            // Checking H_Forward alone is enough because all four hashes are assigned together.
            if (H_Forward != -1) return;
            H_Forward = (int)AccessTools.Field(typeof(Character), "s_forwardSpeed").GetValue(null);
            H_OnGround = (int)AccessTools.Field(typeof(Character), "s_onGround").GetValue(null);
            H_Sideway = (int)AccessTools.Field(typeof(Character), "s_sidewaySpeed").GetValue(null);
            H_InWater = (int)AccessTools.Field(typeof(Character), "s_inWater").GetValue(null);
        }

        public static void Use(Player p)
        {
            if (!Active) { Summon(p); return; }
            if (Mounted)
            {
                // Exceptions from detaching are swallowed, so Mounted is still cleared.
                try { p.StopDoodadControl(); p.AttachStop(); } catch { }
                Mounted = false; return;
            }
            // Mounting spans several frames, so it runs as a coroutine on the plugin instance.
            Plugin.Instance.StartCoroutine(Mount(p));
        }

        public static void Summon(Player p)
        {
            if (Active) return;
            // A missing ZNetScene is handled the same way as an unknown prefab name.
            GameObject proto = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Plugin.FenrirPrefab.Value) : null;
            if (proto == null) { p.Message(MessageHud.MessageType.Center, "Fenrir does not answer (" + Plugin.FenrirPrefab.Value + " not found)"); return; }
            Fx.Init(); Hashes();
            float size = Plugin.FenrirScale.Value;
            // The spawn offset to the player's right grows with scale. At scale 2 it is 1.5 + 2.4
            // = 3.9 m, then the point is snapped to the ground and raised 0.3 m.
            Vector3 pos = Combat.Ground(p.transform.position + p.transform.right * (1.5f + size * 1.2f)) + Vector3.up * .3f;
            GameObject go = Object.Instantiate(proto, pos, p.transform.rotation);
            Character c = go.GetComponent<Character>();
            // A prefab without a Character is destroyed, and Current stays null.
            if (c == null) { Object.Destroy(go); return; }
            Current = c; Mounted = false;
            // The configured scale multiplies the prefab's own scale rather than replacing it.
            go.transform.localScale *= size;
            c.SetLevel(3);
            c.SetTamed(true);
            var ai = go.GetComponent<MonsterAI>();
            if (ai != null) ai.SetFollowTarget(p.gameObject);
            var nv = go.GetComponent<ZNetView>();
            // This tag on the networked object lets CleanupLeftovers find the creature later.
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(Key, true);
            var tame = go.GetComponent<Tameable>();
            if (tame != null) try { tame.SetText("Fenrir"); } catch { }
            Blacken(go);
            // Tameable.ResetFeedingTimer is private: call it through reflection, guarded.
            if (tame != null)
                try { AccessTools.Method(typeof(Tameable), "ResetFeedingTimer").Invoke(tame, null); } catch { }
            Eyes(c);
            // AddSaddle also stores the saddle in _sadle, which Mount needs.
            AddSaddle(go, c, tame, size);
            Powers.Strike(null, pos, 0, 0);
            // The bolt runs from 80 m above the spawn point down to it.
            Fx.Bolt(pos + Vector3.up * 80f, pos, 1.2f, new Color(.6f, .1f, .15f), .4f);
            Fx.Flash(pos + Vector3.up * 2f, new Color(1f, .2f, .15f), 8f, 25f, .6f);
            Fx.Ring(pos, 10f, new Color(.8f, .15f, .15f), .6f, 1f);
            Fx.SpawnNamed(Fx.ThunderSfx, pos); Fx.Shake(pos, 3f);
            p.Message(MessageHud.MessageType.Center, "Fenrir answers. Use the power again to ride him.");
        }

        public static void Blacken(GameObject go)
        {
            var black = new Color(0.07f, 0.07f, 0.09f, 1);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned-mesh renderers are tinted; all other renderers are
                // skipped. Reading materials gives each renderer its own material instances, so
                // the prefab's shared materials stay unchanged.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                foreach (var m in r.materials)
                {
                    // Both _Color and _BaseColor are set so shaders using either name are covered.
                    // Emission is forced to black so no glow shows through.
                    if (m.HasProperty("_Color")) m.color = black;
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", black);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                }
            }
        }

        static void Eyes(Character c)
        {
            // The first transform whose lowercased name contains "head" is used;
            // GetComponentsInChildren also includes the visual root itself.
            Transform head = null;
            var vis = c.GetVisual();
            if (vis != null)
                foreach (var t in vis.GetComponentsInChildren<Transform>())
                    if (t.name.ToLower().Contains("head")) { head = t; break; }
            Transform parent = head != null ? head : c.transform;
            var eyes = new GameObject("Fenrir_eyes");
            eyes.transform.SetParent(parent, false);
            // This fixed offset applies only when no head bone was found; otherwise the eyes sit
            // at the head bone's origin.
            if (head == null) eyes.transform.localPosition = new Vector3(0, 1.1f, 0.9f);
            var l = eyes.AddComponent<Light>();
            l.color = new Color(1f, .1f, .05f); l.intensity = 3f; l.range = 4f;
            l.shadows = LightShadows.None;
            // The particles are parented to the eye object, so they follow the head as it moves.
            Ascension.Particles(Vector3.zero, eyes.transform, 30, .15f, 0, .2f, .5f, .12f,
                new Color(1f, .15f, .05f), new Color(1f, .4f, .1f), -.2f);
            // shadow haze around the body
            Ascension.Particles(new Vector3(0, .8f, 0), c.transform, 40, .9f, .5f, .1f, 1.5f, .6f,
                new Color(.15f, .1f, .2f), new Color(.3f, .05f, .05f), -.1f);
        }

        static void AddSaddle(GameObject go, Character c, Tameable tm, float scale)
        {
            Sadle proto = null;
            // The first of these tameables that has a saddle supplies the animation, icon, drown
            // effects and hover offset; if none has one, the fallbacks below are used.
            // ZNetScene.instance is non-null here because Summon returns earlier when it is null.
            foreach (var n in new[] { "Lox", "Moose", "Asksvin" })
            {
                var pg = ZNetScene.instance.GetPrefab(n);
                var t = pg != null ? pg.GetComponent<Tameable>() : null;
                if (t != null && t.m_saddle != null) { proto = t.m_saddle; break; }
            }
            // The saddle is built under an inactive object and only activated once fully configured.
            var saddleGo = new GameObject("Fenrir_saddle");
            // Unity defers Awake on components added to an inactive object until activation, so
            // the Sadle fields are assigned before it runs.
            saddleGo.SetActive(false);
            saddleGo.transform.SetParent(go.transform, false);
            var attach = new GameObject("attach");
            attach.transform.SetParent(saddleGo.transform, false);
            // Seat height from the character height, refined from the spine and hip bones when present.
            float legLen = Mathf.Max(.9f, c.GetHeight() / Mathf.Max(.1f, scale)) * .78f;
            Vector3 local = new Vector3(0f, legLen, .35f);
            Transform torso = null;
            float torsoZ = float.MinValue;
            float torsoY = float.MinValue;
            float hipZ = float.MaxValue;
            var vis = c.GetVisual();
            if (vis != null)
                foreach (var t in vis.GetComponentsInChildren<Transform>())
                {
                    string n = t.name.ToLower();
                    // Only spine, neck, hip and pelvis bones are considered, and any name
                    // containing "end" is excluded even if it matches. Neck bones pass this filter
                    // but feed neither value below.
                    if (!(n.Contains("spine") || n.Contains("neck") || n.Contains("hip") || n.Contains("pelvis")) || n.Contains("end")) continue;
                    // Bone positions are taken in the root's local space, so the seat can be
                    // assigned as a localPosition under the same root.
                    Vector3 lp = go.transform.InverseTransformPoint(t.position);
                    if (n.Contains("spine"))
                    {
                        // torsoY tracks the highest spine bone, while torso and torsoZ track the
                        // spine bone farthest forward.
                        torsoY = Mathf.Max(torsoY, lp.y);
                        if (lp.z > torsoZ)
                        {
                            torsoZ = lp.z;
                            torso = t;
                        }
                    }
                    // hipZ keeps the rearmost hip or pelvis bone.
                    if (n.Contains("hip") || n.Contains("pelvis")) hipZ = Mathf.Min(hipZ, lp.z);
                }
            if (torso != null)
            {
                // For example, hipZ = -0.4 and torsoZ = 0.8 give -0.4 + 0.75 × 1.2 = 0.5. With no
                // hip bones, the seat sits 0.05 behind the front spine bone.
                float z = hipZ < float.MaxValue ? Mathf.Lerp(hipZ, torsoZ, .75f) : torsoZ - .05f;
                local = new Vector3(0f, torsoY + .22f, z);
                Plugin.Log.LogInfo($"Fenrir: seat near {torso.name} at {local}");
            }
            // The configured offsets are added whether the seat came from bones or from the height
            // estimate.
            local.y += Plugin.FenrirSeatHeight.Value;
            local.z += Plugin.FenrirSeatForward.Value;
            attach.transform.localPosition = local;
            var s = saddleGo.AddComponent<Sadle>();
            s.m_attachPoint = attach.transform;
            s.m_attachAnimation = proto != null ? proto.m_attachAnimation : "attach_lox";
            s.m_mountIcon = proto != null ? proto.m_mountIcon : null;
            s.m_drownEffects = proto != null ? proto.m_drownEffects : new EffectList();
            s.m_hoverOffset = proto != null ? proto.m_hoverOffset : 0f;
            s.m_detachOffset = new Vector3(0, .5f, -1.5f);
            // Riding costs no stamina: drain is zero, and maximum and regeneration are 9999.
            s.m_maxStamina = 9999;
            s.m_runStaminaDrain = 0;
            s.m_swimStaminaDrain = 0;
            s.m_staminaRegen = 9999;
            s.m_staminaRegenHungry = 9999;
            s.m_maxUseRange = 20f;
            s.m_hoverText = "Fenrir";
            // The Tameable is pointed at this saddle.
            if (tm != null) tm.m_saddle = s;
            saddleGo.SetActive(true);
            _sadle = s;
        }

        static System.Collections.IEnumerator Mount(Player p)
        {
            // Nothing can be mounted unless Summon has succeeded first.
            if (_sadle == null || Current == null) yield break;
            // Beyond 12 m, the creature is moved to 3 m right of the player. Both the transform
            // and the rigidbody are set so physics does not pull it back, then one frame passes.
            if (Vector3.Distance(Current.transform.position, p.transform.position) > 12f)
            {
                var b = (Rigidbody)F_Body.GetValue(Current);
                Vector3 to = Combat.Ground(p.transform.position + p.transform.right * 3f);
                Current.transform.position = to;
                if (b != null) b.position = to;
                Powers.Strike(null, to, 0, 0);
                yield return null;
            }
            // Ask the saddle first; if the player is still not attached after a few frames, attach directly.
            bool asked = _sadle.Interact(p, false, false);
            // This waits at most 20 frames for the saddle to attach the player.
            for (int t = 0; t < 20 && !p.IsAttached(); t++) yield return null;
            // _sadle and Current are checked again because Dismiss may have cleared them during
            // the wait.
            if (!p.IsAttached() && _sadle != null && Current != null)
            {
                Plugin.Log.LogInfo($"Fenrir: saddle interact={asked}, attaching directly");
                try
                {
                    p.StartDoodadControl(_sadle);
                    p.AttachStart(_sadle.m_attachPoint, Current.gameObject, false, false, false,
                        _sadle.m_attachAnimation, _sadle.m_detachOffset, null);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Fenrir mount: " + e); }
                // One frame passes so the attachment takes effect before IsAttached is read.
                yield return null;
            }
            // Mounted reflects the actual attach state, not whether any attempt reported success.
            Mounted = p.IsAttached();
            Plugin.Log.LogInfo($"Fenrir: mounted={Mounted}");
            // Resetting the velocity makes Tick start the ride from rest.
            _vel = Vector3.zero;
            if (Mounted) p.Message(MessageHud.MessageType.TopLeft, "Riding Fenrir: WASD + camera, Shift to sprint, Space to leap, E to get off.");
        }

        public static void Dismiss()
        {
            // The creature is captured first because the fields are cleared before the effects
            // play.
            var c = Current;
            var p = Player.m_localPlayer;
            if (Mounted && p != null && p.IsAttached())
            { try { p.StopDoodadControl(); p.AttachStop(); } catch { } }
            Current = null; Mounted = false; _sadle = null;
            if (c == null) return;
            Vector3 at = c.GetCenterPoint();
            Fx.Bolt(at, at + Vector3.up * 80f, 1f, new Color(.7f, .1f, .15f), .35f);
            Fx.Flash(at, new Color(1f, .2f, .15f), 8f, 20f, .5f);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            // If no ZNetScene exists, the state is still cleared but the object itself is left in
            // place.
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(c.gameObject);
        }

        public static void Update(Player p)
        {
            if (!Active) return;
            // Unity's null check also catches a destroyed creature; here the state is cleared
            // without any effects.
            if (Current == null || Current.IsDead()) { Current = null; Mounted = false; return; }
            // The creature is dismissed when Plugin.Mantle is off or the player is missing or
            // dead.
            if (!Plugin.Mantle || p == null || p.IsDead()) { Dismiss(); return; }
            if (Mounted && !p.IsAttached()) Mounted = false;
            _feed -= Time.deltaTime;
            if (_feed <= 0)
            {
                // The feeding reset repeats every 30 seconds.
                _feed = 30;
                var tm = Current.GetComponent<Tameable>();
                if (tm != null)
                    try { AccessTools.Method(typeof(Tameable), "ResetFeedingTimer").Invoke(tm, null); } // private method, see Summon
                    catch { }
            }
        }

        /// <summary>
        /// Ground movement for Fenrir while ridden: camera-relative WASD, sprint and leap, own
        /// gravity when airborne, and the animator fed the resulting speed.
        /// </summary>
        public static void Tick(Character c, float dt)
        {
            var body = (Rigidbody)F_Body.GetValue(c);
            // Without a rigidbody, Tick does nothing at all.
            if (body == null) return;
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : c.transform;
            float size = Mathf.Max(.5f, Plugin.FenrirScale.Value);
            // Camera axes are flattened to the horizontal plane, so looking up or down does not
            // change ground speed.
            Vector3 fwd = cam.forward; fwd.y = 0; fwd.Normalize();
            Vector3 rt = cam.right; rt.y = 0; rt.Normalize();
            Vector3 move = Vector3.zero;
            if (!Plugin.UiBlocking() && !Plugin.WheelOpen)
            {
                if (ZInput.GetButton("Forward")) move += fwd;
                if (ZInput.GetButton("Backward")) move -= fwd;
                if (ZInput.GetButton("Right")) move += rt;
                if (ZInput.GetButton("Left")) move -= rt;
            }
            // Diagonal input of length √2 is normalized to 1; a single key already has length 1.
            if (move.sqrMagnitude > 1f) move.Normalize();
            bool run = ZInput.GetButton("Run") || ZInput.GetKey(KeyCode.LeftShift, false);
            Vector3 target = move * (run ? Plugin.FenrirRunSpeed.Value : Plugin.FenrirSpeed.Value);
            Vector3 h = new Vector3(_vel.x, 0, _vel.z);
            // At dt = 1/60 the factor is 0.1, so each frame closes 10% of the gap to the target
            // speed; at dt of 1/6 or more it snaps to the target.
            h = Vector3.Lerp(h, target, Mathf.Clamp01(6f * dt));
            Vector3 pos = c.transform.position;
            // The ray starts 1 m up and reaches 1.6 m down, so ground up to 0.6 m below the feet
            // counts as grounded.
            bool onGround = Physics.Raycast(pos + Vector3.up, Vector3.down, out var hit, 1.6f, Combat.SolidMask, QueryTriggerInteraction.Ignore);
            float vy = _vel.y;
            if (onGround)
            {
                // Downward speed is clamped to -2 while grounded, but upward speed is kept.
                if (vy < 0) vy = -2f;
                // walking on steep ground is the same as jumping: look ahead and launch up the
                // slope instead of stair-stepping against its face like a wall.
                RaycastHit ahead;
                // The probe sits where the current horizontal velocity reaches in 0.25 s, starting
                // 3 m up and casting 6 m down.
                Vector3 af = pos + h * 0.25f + Vector3.up * 3f;
                if (Physics.Raycast(af, Vector3.down, out ahead, 6f, Combat.SolidMask, QueryTriggerInteraction.Ignore)
                    && ahead.point.y > hit.point.y + 0.05f)
                    vy = Mathf.Max(vy, Mathf.Min(12f, (ahead.point.y - hit.point.y) * 8f));
                if (!Plugin.UiBlocking() && ZInput.GetButtonDown("Jump"))
                {
                    // A jump replaces any slope lift with the configured speed.
                    vy = Plugin.FenrirJump.Value;
                    Fx.SpawnNamed(Fx.DustFx, pos);
                }
            }
            else vy -= 30f * dt;
            _vel = new Vector3(h.x, vy, h.z);
            F_CurrentVel.SetValue(c, _vel);
            // Built-in gravity is turned off because Tick applies its own gravity through vy.
            body.useGravity = false;
            body.linearVelocity = _vel;
            body.angularVelocity = Vector3.zero;
            F_MaxAir.SetValue(c, c.transform.position.y);
            // The creature turns only above about 0.71 m/s, which avoids LookRotation on a
            // near-zero vector; turning is limited to 360° per second.
            if (h.sqrMagnitude > .5f)
                body.rotation = Quaternion.RotateTowards(c.transform.rotation, Quaternion.LookRotation(h), 360f * dt);
            var zanim = F_Zanim.GetValue(c) as ZSyncAnimation;
            if (zanim != null)
            {
                Hashes();
                // Forward speed is divided by size, so a larger creature animates slower per m/s;
                // for example, 8 m/s at scale 2 feeds 4.
                zanim.SetFloat(H_Forward, h.magnitude / size);
                zanim.SetFloat(H_Sideway, 0);
                zanim.SetBool(H_OnGround, onGround);
                zanim.SetBool(H_InWater, false);
            }
        }

        public static void Pose(float dt)
        {
        }

        /// <summary>Removes any wolf left behind by a crash or multiple instances (ZDO tag).</summary>
        public static void CleanupLeftovers()
        {
            // Removes every creature other than Current that carries Key, but only for objects
            // this client owns.
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == Current) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                if (nv.GetZDO().GetBool(Key, false))
                    ZNetScene.instance.Destroy(c.gameObject);
            }
        }
    }
}
