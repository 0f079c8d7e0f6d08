/*
 * Runs a player transformation effect and undoes it. Begin either plays a timed coroutine or calls
 * Reveal at once. The coroutine hides the body, runs particle storms and bolts, strikes foes
 * within 12 units, and then restores the body and calls Reveal. Reveal re-runs the humanoid's
 * equipment visual setup through reflection, adds glowing eye objects, and attaches an aura made
 * of particles and a light. Static state ties the methods together: Hidden and _hidden link Hide,
 * LateTick and Unhide, while _aura and _eyes hold spawned objects so Recolor, Eyes and End can
 * destroy them before replacing them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Allfather
{
    public static class Ascension
    {
        /// <summary>
        /// These are resolved once through reflection; Refresh does nothing if either one failed to
        /// resolve.
        /// </summary>
        private static readonly MethodInfo SetupVis = AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");
        private static readonly FieldInfo F_Vis = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
        /// <summary>
        /// True from Hide until Unhide. While it is set, Recolor builds no aura and LateTick keeps
        /// re-hiding renderers.
        /// </summary>
        public static bool Hidden;
        private static GameObject _aura;
        /// <summary>
        /// Holds only the renderers this class switched off, so Unhide re-enables those and leaves
        /// renderers that were already disabled alone.
        /// </summary>
        private static readonly List<Renderer> _hidden = new List<Renderer>();
        private static readonly List<GameObject> _eyes = new List<GameObject>();
        private static Material _overlay;
        public static GameObject Aura => _aura;

        /// <summary>
        /// Created on first access and then reused. StripOverlay removes materials by reference
        /// against this cached instance.
        /// </summary>
        public static Material Overlay
        {
            get
            {
                if (_overlay == null)
                {
                    _overlay = new Material(Fx.AddShader);
                    Color blue = new Color(0.12f, 0.3f, 0.6f, 1f);
                    _overlay.color = blue;
                    if (_overlay.HasProperty("_TintColor"))
                    {
                        _overlay.SetColor("_TintColor", blue);
                    }
                    _overlay.name = "Allfather_ethereal";
                }
                return _overlay;
            }
        }

        /// <summary>
        /// The soft-dot texture is built once and cached in _soft, but each call returns a new
        /// material tinted with c.
        /// </summary>
        public static Material SoftMat(Color c)
        {
            if (_soft == null)
            {
                const int N = 32;
                _soft = new Texture2D(N, N, TextureFormat.RGBA32, false);
                _soft.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < N; y++)
                {
                    for (int x = 0; x < N; x++)
                    {
                        // Maps each pixel centre into the range -1..1. With N = 32, x = 0 gives
                        // 0.5/32*2-1 = -0.96875 and x = 31 gives 0.96875.
                        float dx = (x + 0.5f) / N * 2f - 1f;
                        float dy = (y + 0.5f) / N * 2f - 1f;
                        // Alpha falls from near 1 at the centre to 0 at radius 1, and squaring
                        // softens the falloff: a distance of 0.5 gives 0.5, then 0.25. Corners
                        // clamp to 0.
                        float v = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        v = v * v;
                        _soft.SetPixel(x, y, new Color(1f, 1f, 1f, v));
                    }
                }
                _soft.Apply();
            }
            Material m = new Material(Fx.AddShader);
            m.mainTexture = _soft;
            m.color = c;
            if (m.HasProperty("_TintColor"))
            {
                m.SetColor("_TintColor", c);
            }
            return m;
        }

        /// <summary>
        /// Builds a looping particle emitter. With a parent, pos is local to that parent; otherwise
        /// pos is a world position.
        /// </summary>
        public static ParticleSystem Particles(Vector3 pos, Transform parent, float rate, float radius, float orbital, float radial, float life, float size, Color a, Color b, float gravity)
        {
            GameObject go = new GameObject("Allfather_particles");
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
                go.transform.localPosition = pos;
            }
            else
            {
                go.transform.position = pos;
            }
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A new ParticleSystem plays on awake by default. It is stopped and cleared here,
            // configured below, and restarted by Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.4f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            // Particles simulate in world space, so they stay where they were emitted when the
            // emitter moves, as the storm does each loop step.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // With light effects on, the particle cap drops and the emission rate is scaled by
            // 0.4; for example, the storm's rate of 600 becomes 240 per second.
            main.maxParticles = Plugin.LightEffects.Value ? 400 : 1200;
            if (Plugin.LightEffects.Value)
            {
                rate *= 0.4f;
            }
            main.gravityModifier = gravity;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = rate;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Velocity is applied in the emitter's local space. orbitalY spins particles about its
            // Y axis, and radial pushes them outward or, when negative, pulls them inward.
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalY = orbital;
            vel.radial = radial;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha fades in over the first 15% of each particle's life and fades back to zero at
            // the end.
            grad.SetKeys(new GradientColorKey[] {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            }, new GradientAlphaKey[] {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.15f),
                new GradientAlphaKey(0f, 1f)
            });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = SoftMat(Color.white);
            rend.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// When the effect is turned off, the player is revealed at once, with no hiding, particles
        /// or damage.
        /// </summary>
        public static void Begin(Player p)
        {
            if (Plugin.AscensionEffect.Value)
            {
                Plugin.Instance.StartCoroutine(Sequence(p));
            }
            else
            {
                Reveal(p);
            }
        }

        /// <summary>
        /// Clears _hidden before recording. If there is no visual, it returns without setting
        /// Hidden.
        /// </summary>
        private static void Hide(Player p)
        {
            _hidden.Clear();
            GameObject visual = p.GetVisual();
            if (visual == null)
            {
                return;
            }
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>())
            {
                if (r.enabled)
                {
                    r.enabled = false;
                    _hidden.Add(r);
                }
            }
            Hidden = true;
        }

        private static void Unhide()
        {
            // Entries whose objects have since been destroyed fail the Unity null check and are
            // skipped.
            foreach (Renderer r in _hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            _hidden.Clear();
            Hidden = false;
        }

        /// <summary>
        /// Runs as a coroutine on the plugin instance. The p == null checks rely on Unity's
        /// equality for destroyed objects.
        /// </summary>
        private static IEnumerator Sequence(Player p)
        {
            Vector3 pos = p.transform.position;
            Fx.SpawnNamed(Fx.OdinFx, pos + Vector3.up);
            Hide(p);
            ParticleSystem storm = Particles(p.GetCenterPoint(), null, 600f, 1.4f, 5f, -0.6f, 1.2f, 0.35f, new Color(0.6f, 0.85f, 1f), new Color(1f, 1f, 1f), -0.4f);
            ParticleSystem column = Particles(pos + Vector3.up * 0.1f, null, 250f, 0.6f, 2f, 0.2f, 2f, 0.25f, new Color(0.4f, 0.6f, 1f), new Color(0.9f, 0.95f, 1f), -2.5f);
            Fx.Flash(pos + Vector3.up, Fx.BoltColor, 6f, 20f, 1f);
            float t = 0f;
            // The loop spans about 0.7 seconds, and the gaps between bolts shrink as t grows: wait
            // is 0.07 at t = 0 and 0.05 at t = 0.35, so bolts come faster toward the end.
            while (t < 0.7f && p != null)
            {
                Vector3 center = p.GetCenterPoint();
                // Picks a random direction with an upward bias (y between 0.4 and 1), normalizes
                // it and scales it to 10–25 units, so each bolt starts above and around the
                // player.
                Vector3 from = center + new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0.4f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized * UnityEngine.Random.Range(10f, 25f);
                // The third argument grows with elapsed time, from 0.25 at the start to about
                // 0.355 at t = 0.7.
                Fx.Bolt(from, center, 0.25f + t * 0.15f, Fx.BoltColor, 0.15f);
                if (UnityEngine.Random.value < 0.35f)
                {
                    Fx.SpawnNamed(Fx.ThunderSfx, center);
                }
                storm.transform.position = center;
                float wait = Mathf.Lerp(0.07f, 0.03f, t / 0.7f);
                t += wait;
                yield return new WaitForSeconds(wait);
            }
            // If the player is gone, the coroutine ends here without the strike, Unhide or Reveal.
            if (p == null)
            {
                yield break;
            }
            Vector3 at = p.transform.position;
            Fx.Bolt(at + Vector3.up * 90f, at, 1.6f, Color.white, 0.4f);
            Fx.Bolt(at + Vector3.up * 90f, at, 1.0f, Fx.BoltColor, 0.5f);
            Fx.Flash(at + Vector3.up, Color.white, 14f, 40f, 0.8f);
            Fx.Ring(at, 18f, Fx.BoltColor, 0.7f, 1.2f);
            Fx.SpawnNamed(Fx.StrikeFx ?? Fx.LightningHitFx, at);
            Fx.SpawnNamed(Fx.OdinFx, at + Vector3.up);
            Fx.SpawnNamed(Fx.ThunderSfx, at);
            Fx.Shake(at, 5f);
            List<Character> near = new List<Character>();
            // Only characters that Combat.IsFoe reports as foes of p are hit.
            Character.GetCharactersInRange(at, 12f, near);
            foreach (Character c in near)
            {
                if (!Combat.IsFoe(c, p))
                {
                    continue;
                }
                // Flattening the direction and adding Vector3.up makes the push go outward and
                // upward. A target standing directly on the strike point gets a zero normalized
                // vector, so it is pushed straight up.
                Vector3 dir = c.transform.position - at;
                dir.y = 0f;
                HitData hit = Combat.Hit(p, c.GetCenterPoint(), dir.normalized + Vector3.up);
                // The lightning damage, push and stagger values are written over whatever
                // Combat.Hit produced.
                hit.m_damage.m_lightning = 150f;
                hit.m_pushForce = 150f;
                hit.m_staggerMultiplier = 5f;
                Combat.Damage(c, hit);
            }
            StopParticles(storm);
            StopParticles(column);
            // Unhide runs before Reveal, so Recolor sees the body shown and makes the aura, as the
            // instant path does.
            Unhide();
            Reveal(p);
        }

        private static void StopParticles(ParticleSystem ps)
        {
            if (ps == null)
            {
                return;
            }
            // Emission stops, but live particles finish their lifetime. The object is destroyed
            // after 3 seconds, which is longer than the longest lifetime used here (2 seconds).
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            UnityEngine.Object.Destroy(ps.gameObject, 3f);
        }

        /// <summary>
        /// Refresh rebuilds the equipment visuals first, so Eyes attaches to the rebuilt eye
        /// transforms; Recolor then adds the aura.
        /// </summary>
        private static void Reveal(Player p)
        {
            Refresh(p);
            Eyes(p, true);
            Recolor(p);
        }

        public static void Recolor(Player p)
        {
            // Nothing is built while the body is hidden or Mantle is off. An existing aura is
            // destroyed first, so at most one exists at a time.
            if (p == null || !Plugin.Mantle || Hidden)
            {
                return;
            }
            if (_aura != null)
            {
                UnityEngine.Object.Destroy(_aura);
            }
            Color g = ArmorSets.Current.Glow;
            // The aura is parented to the player 1.2 units up. It uses the current set's glow
            // colour and a second colour lerped 80% toward white.
            _aura = Particles(new Vector3(0f, 1.2f, 0f), p.transform, 30f, 0.75f, 0.8f, 0.05f, 1.6f, 0.14f, g, Color.Lerp(g, Color.white, 0.8f), -0.2f).gameObject;
            Light light = _aura.AddComponent<Light>();
            light.color = Color.Lerp(g, Color.white, 0.3f);
            light.intensity = 1.6f;
            light.range = 6f;
            light.shadows = LightShadows.None;
        }
        private static UnityEngine.Texture2D _soft;
        private static UnityEngine.Mesh _ball;

        /// <summary>
        /// Always destroys the previous eye objects first, so calling with on = false simply
        /// removes them.
        /// </summary>
        public static void Eyes(Player p, bool on)
        {
            foreach (GameObject go in _eyes)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            _eyes.Clear();
            if (!on || p == null)
            {
                return;
            }
            // Takes the sphere mesh from a temporary primitive, caches it in _ball and destroys
            // the primitive.
            if (_ball == null)
            {
                GameObject prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _ball = prim.GetComponent<MeshFilter>().sharedMesh;
                UnityEngine.Object.Destroy(prim);
            }
            CharacterAnimEvent evt = p.GetComponentInChildren<CharacterAnimEvent>();
            List<Transform> eyes = new List<Transform>();
            // Uses the animation event's eye list when it has entries. Otherwise it falls back to
            // any child transform whose lower-cased name contains "eye".
            if (evt != null && evt.m_eyes != null)
            {
                eyes.AddRange(evt.m_eyes.Where((Transform t) => t != null));
            }
            if (eyes.Count == 0 && p.GetVisual() != null)
            {
                eyes.AddRange(p.GetVisual().GetComponentsInChildren<Transform>().Where((Transform t) => t.name.ToLower().Contains("eye")));
            }
            Material mat = Fx.Mat(new Color(1f, 1f, 1f, 1f));
            // Creates at most two eye spheres, even if the name search finds more matches.
            foreach (Transform eye in eyes.Take(2))
            {
                GameObject eyeObject = new GameObject("Allfather_eye");
                eyeObject.transform.SetParent(eye, false);
                eyeObject.transform.position = eye.position + p.transform.forward * 0.035f;
                // Dividing by the parent's world scale keeps each sphere at about 0.028 world
                // units; for example, a lossy scale of 0.5 gives a local scale of 0.056. The 0.01
                // floor avoids dividing by near-zero.
                eyeObject.transform.localScale = Vector3.one * (0.028f / Mathf.Max(0.01f, eye.lossyScale.x));
                eyeObject.AddComponent<MeshFilter>().sharedMesh = _ball;
                MeshRenderer render = eyeObject.AddComponent<MeshRenderer>();
                render.sharedMaterial = mat;
                render.shadowCastingMode = ShadowCastingMode.Off;
                // The glow is switched to local space with zero start speed, so its particles stay
                // on the eye as the head moves.
                ParticleSystem glow = Particles(Vector3.zero, eyeObject.transform, 6f, 0.01f, 0f, 0f, 0.4f, 0.08f, Color.white, new Color(0.8f, 0.9f, 1f), 0f);
                ParticleSystem.MainModule m = glow.main;
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                m.startSpeed = 0f;
                _eyes.Add(eyeObject);
            }
            // A single light sits in front of the first eye. It is tracked in _eyes so that Eyes
            // and SetEyesVisible handle it along with the spheres.
            if (eyes.Count > 0)
            {
                GameObject lightgo = new GameObject("Allfather_eyelight");
                lightgo.transform.SetParent(eyes[0], false);
                lightgo.transform.position = eyes[0].position + p.transform.forward * 0.15f;
                Light light = lightgo.AddComponent<Light>();
                light.color = Color.white;
                light.intensity = 0.8f;
                light.range = 1.5f;
                light.shadows = LightShadows.None;
                _eyes.Add(lightgo);
            }
        }

        /// <summary>
        /// Shows or hides the eye objects without destroying them. SetActive is called only when
        /// the state actually changes.
        /// </summary>
        public static void SetEyesVisible(bool v)
        {
            foreach (GameObject go in _eyes)
            {
                if (go != null && go.activeSelf != v)
                {
                    go.SetActive(v);
                }
            }
        }

        /// <summary>
        /// Undoes the reveal in order: removes the eyes, restores hidden renderers, destroys the
        /// aura, rebuilds the equipment visuals and strips the overlay material.
        /// </summary>
        public static void End(Player p)
        {
            Eyes(p, false);
            Unhide();
            if (_aura != null)
            {
                UnityEngine.Object.Destroy(_aura);
            }
            _aura = null;
            Refresh(p);
            StripOverlay(p);
        }

        public static void Refresh(Player p)
        {
            if (p == null || SetupVis == null || F_Vis == null)
            {
                return;
            }
            try
            {
                // Invokes the non-public SetupVisEquipment with the humanoid's m_visEquipment and
                // false. Any exception is logged as a warning instead of being thrown.
                SetupVis.Invoke(p, new object[] {F_Vis.GetValue(p), false});
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Armor: " + e.Message);
            }
        }

        /// <summary>
        /// While Hidden is set, each call switches off any of the visual's renderers that are
        /// currently enabled and adds them to _hidden, so Unhide restores them as well.
        /// </summary>
        public static void LateTick(Player p)
        {
            if (p == null || !Plugin.Mantle || !Hidden)
            {
                return;
            }
            foreach (Renderer r in p.GetVisual().GetComponentsInChildren<Renderer>())
            {
                if (r.enabled)
                {
                    r.enabled = false;
                    _hidden.Add(r);
                }
            }
        }

        private static void StripOverlay(Player p)
        {
            GameObject visual = p != null ? p.GetVisual() : null;
            if (visual == null)
            {
                return;
            }
            // The true argument includes inactive renderers. Renderers without the overlay are
            // skipped; the rest get a new array with every reference to it removed.
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                if (System.Array.IndexOf(mats, _overlay) < 0)
                {
                    continue;
                }
                List<Material> keep = new List<Material>();
                foreach (Material m in mats)
                {
                    if (m != _overlay)
                    {
                        keep.Add(m);
                    }
                }
                r.sharedMaterials = keep.ToArray();
            }
        }
    }
}
