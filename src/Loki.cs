using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Allfather
{
    // Loki: transfiguration. Whatever you look at becomes a random creature from the configured
    // list, keeping its level and tameness. Bosses cannot be changed.
    public static class Loki
    {
        public static readonly Color Green = new Color(0.30f, 1f, 0.35f);

        public static void Cast(Player p)
        {
            Combat.Aim(p, 80f, out var aim, out var aimCol);
            Character target = aimCol != null ? aimCol.GetComponentInParent<Character>() : null;
            // Falls back to a cone search when the aimed collider is not a character, or is a
            // player or Steed.Current.
            if (target == null || target.IsPlayer() || target == Steed.Current)
                target = Combat.TargetInCone(p, 80f, 6f);
            if (target == null)
                target = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer()
                    && c != Steed.Current && !c.IsDead() && Vector3.Distance(c.transform.position, aim) < 6f)
                    .OrderBy(c => Vector3.Distance(c.transform.position, aim)).FirstOrDefault();
            if (target == null) { p.Message(MessageHud.MessageType.Center, "Loki finds no one to trick there"); return; }
            if (target.IsBoss())
            {
                p.Message(MessageHud.MessageType.Center, "Even Loki cannot change a god");
                return;
            }

            var pool = Plugin.LokiCreatures.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            string oldName = Utils.GetPrefabName(target.gameObject);
            // Drops the target's own prefab so it cannot turn into itself. If the list holds only
            // that name, the pool is empty and the cast ends silently.
            pool.Remove(oldName);
            GameObject prefab = null; string newName = null;
            // Up to 10 random picks, repeats allowed, since names may not resolve to prefabs. If
            // none resolves, the cast ends with no message.
            for (int tries = 0; tries < 10 && prefab == null && pool.Count > 0; tries++)
            {
                newName = pool[Random.Range(0, pool.Count)];
                prefab = ZNetScene.instance.GetPrefab(newName);
            }
            if (prefab == null) return;

            Vector3 pos = target.transform.position; Quaternion rot = target.transform.rotation;
            // Captured before the target is destroyed below.
            bool tamed = target.IsTamed(); int level = target.GetLevel(); string oldShown = target.m_name;
            var fx = Ascension.Particles(target.GetCenterPoint(), null, 0f, target.GetRadius() + 0.5f, 6f, -1f, 0.9f, 0.35f,
                Green, new Color(1f, 0.85f, 0.3f), 0f);
            fx.Emit(400); Object.Destroy(fx.gameObject, 2f);
            Fx.Flash(pos + Vector3.up, Green, 8f, 12f, 0.5f); Fx.SpawnNamed(Fx.OdinFx, pos + Vector3.up);

            ZNetScene.instance.Destroy(target.gameObject);
            // Spawned 0.2 above the old spot.
            var swap = Object.Instantiate(prefab, pos + Vector3.up * 0.2f, rot);
            var chr = swap.GetComponent<Character>();
            // The level is kept but never goes below 1; a tamed original makes the new creature
            // follow the caster.
            if (chr != null) { chr.SetLevel(Mathf.Max(1, level)); if (tamed) { chr.SetTamed(true); var ai = swap.GetComponent<MonsterAI>(); if (ai != null) ai.SetFollowTarget(p.gameObject); } }
            p.Message(MessageHud.MessageType.Center, Localization.instance.Localize(oldShown) + " becomes " + (chr != null ? Localization.instance.Localize(chr.m_name) : newName));
        }
    }

    // Huginn: a companion raven that follows you while the mantle is worn, circling your shoulder
    // and trailing behind you in flight. It carries a mist-clearing wisp and a light whose range
    // comes from <see cref="Plugin.HuginnMist"/>.
    public class CompanionRaven : MonoBehaviour
    {
        public static CompanionRaven Instance;
        public static bool Wanted = true;
        Player _p; Vector3 _vel; float _t, _nextCaw;
        Renderer[] _r;
        Demister _demist;
        Light _glow;
        float _lastRange = -1f;

        public static void Toggle(Player p)
        {
            Wanted = !Wanted;
            // The caw and flash use the bird's position before Remove destroys it.
            if (!Wanted) { if (Instance != null) { RavenKit.Caw(Instance.transform.position, 0.8f); Fx.Flash(Instance.transform.position, Fx.SpectralColor, 3f, 5f, 0.3f); } Remove(); }
            p.Message(MessageHud.MessageType.Center, Wanted ? "Huginn returns to your shoulder" : "Huginn flies off");
        }
        public static void Ensure(Player p)
        {
            // Any disabling condition removes the bird; otherwise at most one is created.
            if (!Plugin.CompanionRavenOn.Value || !Wanted || Plugin.InForm) { Remove(); return; }
            if (Instance != null) return;
            var go = RavenKit.MakeBird(p.GetCenterPoint() + Vector3.up * 2f, Plugin.RavenSize.Value);
            go.name = "Huginn_companion";
            Instance = go.AddComponent<CompanionRaven>();
            Instance._p = p;
            Instance._r = go.GetComponentsInChildren<Renderer>();
            // First caw comes 20 s after spawning; later ones come every 45–120 s.
            Instance._nextCaw = Time.time + 20f;
            Instance.Wisp();
        }

        // The bird's mist-clearing wisp: cloned from the demister_ball's emitter when it is
        // available, otherwise built from a fresh force field and Demister.
        void Wisp()
        {
            // Any failure is only logged; the bird stays, without wisp or light.
            try
            {
                GameObject src = null, ball = null;
                Demister d = null;
                if (ZNetScene.instance != null)
                {
                    ball = ZNetScene.instance.GetPrefab("demister_ball");
                    d = ball != null ? ball.GetComponentInChildren<Demister>(true) : null;
                    if (d != null && d.gameObject != ball) src = d.gameObject;
                }
                GameObject emitter;
                if (src != null)
                {
                    // keep the clone's ZNetView from initialising on the network
                    ZNetView.m_forceDisableInit = true;
                    // The finally block resets the flag even if Instantiate throws, so later
                    // spawns still initialise.
                    try { emitter = Instantiate(src, transform); }
                    finally { ZNetView.m_forceDisableInit = false; }
                    // keep only the Demister; hide renderers and drop lights
                    foreach (var mb in emitter.GetComponentsInChildren<MonoBehaviour>(true))
                        if (!(mb is Demister)) Destroy(mb);
                    foreach (var r in emitter.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    foreach (var l in emitter.GetComponentsInChildren<Light>(true)) Destroy(l); // the wisp gets its own light below
                }
                else
                {
                    // no usable emitter on the ball: build a force field and Demister ourselves
                    emitter = new GameObject("Huginn_wisp");
                    emitter.transform.SetParent(transform, false);
                    var ff = emitter.AddComponent<ParticleSystemForceField>();
                    ff.shape = ParticleSystemForceFieldShape.Sphere;
                    ff.directionX = 0f; ff.directionY = 0f; ff.directionZ = 0f; // no directional push
                    ff.gravity = new ParticleSystem.MinMaxCurve(-2f);
                    var donor = d != null ? (d.m_forceField ?? d.GetComponent<ParticleSystemForceField>()) : null;
                    if (donor != null)
                    {
                        ff.shape = donor.shape; ff.gravity = donor.gravity; ff.gravityFocus = donor.gravityFocus;
                        ff.rotationSpeed = donor.rotationSpeed; ff.rotationAttraction = donor.rotationAttraction;
                        ff.drag = donor.drag; ff.multiplyDragByParticleSize = donor.multiplyDragByParticleSize;
                        ff.multiplyDragByParticleVelocity = donor.multiplyDragByParticleVelocity;
                        ff.directionX = donor.directionX; ff.directionY = donor.directionY; ff.directionZ = donor.directionZ;
                    }
                    emitter.AddComponent<Demister>();
                }
                emitter.name = "Huginn_wisp";
                emitter.transform.localPosition = Vector3.zero;

                // Both branches end here with a Demister on the emitter.
                _demist = emitter.GetComponent<Demister>() ?? emitter.AddComponent<Demister>();
                _demist.m_disableForcefieldDelay = 0f; // the wisp follows you, so no delay
                if (_demist.m_forceField == null) _demist.m_forceField = emitter.GetComponent<ParticleSystemForceField>();

                // the wisp's own glow: a fixed blue-white point light
                var lightGO = new GameObject("Huginn_wisp_light");
                lightGO.transform.SetParent(transform, false);
                _glow = lightGO.AddComponent<Light>();
                _glow.type = LightType.Point;
                _glow.color = new Color(0.75f, 0.85f, 1f);
                _glow.intensity = 1.2f;
                _glow.shadows = LightShadows.None;
                Range();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Huginn's wisplight: " + e.Message); }
        }

        void Range()
        {
            float want = Plugin.HuginnMist.Value;
            // Only reapplies when the configured range changes. _lastRange starts at -1, so the
            // first call always applies.
            if (Mathf.Approximately(want, _lastRange)) return;
            _lastRange = want;
            if (_demist != null)
            {
                // A range of zero or less switches the wisp off.
                _demist.gameObject.SetActive(want > 0f);
                if (_demist.m_forceField != null) { _demist.m_forceField.endRange = want; _demist.m_forceField.startRange = 0f; }
            }
            // Light range is a quarter of the mist range, clamped to 4–18: mist 40 gives 10, mist
            // 8 gives 4, mist 100 gives 18.
            if (_glow != null) { _glow.enabled = want > 0f; _glow.range = Mathf.Clamp(want * 0.25f, 4f, 18f); }
        }

        /// <summary>
        /// Instance is cleared at once, even though Destroy takes effect later.
        /// </summary>
        public static void Remove() { if (Instance != null) Destroy(Instance.gameObject); Instance = null; }

        void Update()
        {
            if (_p == null || !Plugin.Mantle) { Remove(); return; }
            _t += Time.deltaTime;
            Range();
            // Renderers were gathered at spawn; destroyed ones are skipped.
            foreach (var r in _r) if (r != null) r.enabled = !Hide.Invisible;            // can't see the bird, can't tell it's there
            // Recomputed every frame, so this overrides the enable set in Range(): the glow shows
            // only with a positive range and while not invisible.
            if (_glow != null) _glow.enabled = _lastRange > 0f && !Hide.Invisible;
            Vector3 shoulder = _p.GetCenterPoint();
            Vector3 back = Plugin.Flying ? Flight.Vel : Vector3.zero;                    // trail behind a dash/flight
            Vector3 tgt;
            // Above speed 8, the bird sits 3 units behind the flight direction, 1.2 up and 1.2 to
            // the player's right.
            if (back.magnitude > 8f) tgt = shoulder + Vector3.up * 1.2f - back.normalized * 3f + _p.transform.right * 1.2f;
            else tgt = shoulder + Vector3.up * 1.5f + new Vector3(Mathf.Cos(_t * 0.9f) * 1.6f, Mathf.Sin(_t * 1.7f) * 0.3f, Mathf.Sin(_t * 0.9f) * 1.6f);
            var pos = transform.position;
            var d = tgt - pos;
            // Returning here skips the caw check for this frame.
            if (d.magnitude > 60f) { transform.position = tgt; _vel = Vector3.zero; return; } // long gap (cutscene/loading) — snap
            else
            {
                // soft follow: ease the velocity toward the spring force
                _vel = Vector3.Lerp(_vel, d * 3f, Mathf.Clamp01(Time.deltaTime * 4f));
                transform.position += _vel * Time.deltaTime;
                if (_vel.sqrMagnitude > 0.05f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(_vel), Time.deltaTime * 6f);
            }
            if (Time.time > _nextCaw)
            {
                _nextCaw = Time.time + Random.Range(45f, 120f);
                if (!Hide.Invisible) RavenKit.Caw(transform.position, 0.7f);
            }
        }
    }
}
