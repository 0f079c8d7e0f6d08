/*
 * Turns the sea past the western edge of the world into a crescent of meadow, and makes the game
 * treat it as land. S gives every point a signed depth into the crescent. Height, the biome
 * patches, the water sheet, the mist outline and the herd placement all read their shape from it.
 * Harmony postfixes on WorldGenerator replace height, biome and sector near the island.
 * Transpilers swap the world-edge distance calls in kill, water and wind code for the Island
 * methods further down, which return zero or a large value inside the realm. Shared static state
 * ties the calls together: _waterMat is only made once the SetupMaterial postfix has seen a sea
 * tile, and WaterOn builds nothing until then. _veg carries settings from the PlaceVegetation
 * prefix to its postfix, and _grounds caches each herd's ground.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Allfather
{
    // A crescent of land beyond the world's edge, where the old sea ran out.
    public static partial class Island
    {
        const float Edge = 10560f;                       // the world's edge
        /// <summary>
        /// Radius of the two circles whose overlap bounds the crescent; their centres lie 4000 m
        /// north and south of the world origin.
        /// </summary>
        const float Frost = 11900f;
        public const float CX = -10860f, CZ = 0f;        // centre
        public const float PX = -10760f, PZ = 520f;      // lookout
        public const float PR = 30f;                     // water level
        /// <summary>
        /// Radius around (CX, CZ) within which the realm's rules apply at all.
        /// </summary>
        const float Reach = 1500f;
        public const string Name = "Valhalla";
        /// <summary>
        /// Distances into the land, measured in S, at which the cliff, stone rim, lagoon, beach and
        /// meadow bands of Height begin and end.
        /// </summary>
        const float CliffIn = 12f;                       // vertical wall
        const float RimIn = 26f, RimOut = 36f;
        const float LagoonIn = 40f, LagoonOut = 62f;
        const float BeachIn = 65f;
        public const float Meadow = 85f;

        /// <summary>
        /// Created once by Sector; Patch_IslandName recognises the island by this exact instance.
        /// </summary>
        static BiomeSector _sector;

        /// <summary>
        /// Signed distance into the crescent: positive on land, negative at sea. It is positive
        /// only beyond the world's edge and inside both frost circles. For example, at the centre
        /// (-10860, 0) outer is 300 and north and south are about 326.8, so S is 300. Along z = 0
        /// the land runs from x = -10560 out to about -11207.6, where the circles end. S uses x
        /// only as x², so a mirror crescent exists east of the origin; Near keeps everything to the
        /// western one.
        /// </summary>
        public static float S(float x, float z)
        {
            float outer = Mathf.Sqrt(x * x + z * z) - Edge;                          // beyond the edge
            float north = Frost - Mathf.Sqrt(x * x + (z + 4000f) * (z + 4000f));     // cut to the north
            float south = Frost - Mathf.Sqrt(x * x + (z - 4000f) * (z - 4000f));     // cut to the south
            return Mathf.Min(outer, Mathf.Min(north, south));
        }

        /// <summary>
        /// Squared horizontal distance from the island centre; squaring avoids a square root in the
        /// frequent Near test.
        /// </summary>
        static float D2(float x, float z) { float dx = x - CX, dz = z; return dx * dx + dz * dz; }
        /// <summary>
        /// The realm: within Reach of the centre and more than 10540 from the origin, so the world
        /// inside its edge is never touched.
        /// </summary>
        static bool Near(float x, float z) { return D2(x, z) < Reach * Reach && x * x + z * z > 10540f * 10540f; }

        /// <summary>
        /// Positions above 2000 m are left out, so anything placed high over the island is not
        /// counted as on it.
        /// </summary>
        public static bool Contains(Vector3 p) { return p.y < 2000f && Near(p.x, p.z) && S(p.x, p.z) > 0f; }
        public static bool InRealm(Vector3 p) { return p.y < 2000f && Near(p.x, p.z); }
        /// <summary>
        /// True only more than 15 m in from the shore in S; there is no height check.
        /// </summary>
        public static bool InWater(Vector3 p) { return Near(p.x, p.z) && S(p.x, p.z) > 15f; }

        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b, an S-curve between. For example, Smooth(0,
        /// 12, 6) gives u = 0.5 and a result of 0.5.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float u = Mathf.Clamp01((x - a) / (b - a));
            return u * u * (3f - 2f * u);
        }

        /// <summary>
        /// Builds the ground from the outside in. The sea floor comes first, then a base plain with
        /// noise and hills. Each later Lerp overrides the earlier ones nearer the shore, in this
        /// order: the lookout hollow, the beach, the lagoon, the stone rim, and finally the cliff
        /// that joins land to the sea floor. The water level is PR = 30. The lookout flat at 27 and
        /// the lagoon at 21 lie under water, and the beach at 28.6 lies just under it.
        /// </summary>
        public static float Height(float x, float z, float original)
        {
            // Outside the realm the world's own height passes through unchanged.
            if (!Near(x, z)) return original;
            float d = S(x, z);
            // Deep water over the realm, fading back to the world's own towards its rim.
            float rise = Mathf.Lerp(-1000f, original, Smooth(1100f, Reach, Mathf.Sqrt(D2(x, z))));
            // Within 40 m outside the 10500 radius the world's own height returns, so there is no
            // step at the world's edge.
            rise = Mathf.Lerp(original, rise, Smooth(0f, LagoonIn, Mathf.Sqrt(x * x + z * z) - 10500f));
            // Sea: zero or negative S gets only the sea floor.
            if (d <= 0f) return rise;

            // The land itself: a low rolling plain, hills away from the centre and
            // the lookout, a beach and a lagoon towards the shore.
            float ox = x - CX, oz = z;
            // Distance from the island centre; the noise and hills below fade in only from 200 m
            // out.
            float along = Mathf.Sqrt(ox * ox + oz * oz);
            // Two octaves of noise around zero, about ±1.5 and ±0.4 m, for gentle rolls.
            float field = (DUtils.PerlinNoise(ox * 0.007f + 11.3f, oz * 0.007f + 7.1f) - 0.5f) * 3f +
                          (DUtils.PerlinNoise(ox * 0.03f + 3.7f, oz * 0.03f + 9.9f) - 0.5f) * 0.8f;
            // Base plain at 36.5 m, six and a half metres above the water.
            float lift = 36.5f + field * Smooth(200f, 300f, along);

            // The lookout sits off the centre at (PX, PZ); its distance both keeps hills away and
            // shapes the hollow below.
            float lx = x - PX, lz = z - PZ, fromLookout = Mathf.Sqrt(lx * lx + lz * lz);
            float ridge = DUtils.PerlinNoise(ox * 0.006f + 2.1f, oz * 0.006f + 6.3f);
            float hill = DUtils.PerlinNoise(ox * 0.015f + 9.4f, oz * 0.015f + 1.7f);
            // Ridge noise raised to 1.6 gives up to 18 m peaks, plus ±2.5 m of bumps; Max clamps
            // the sum so that it only ever adds height.
            float cut = Mathf.Max(0f, Mathf.Pow(Mathf.Clamp01(ridge), 1.6f) * 18f + (hill - 0.5f) * 5f);
            // Hills appear only more than 200 m from the centre, more than 115 m inland and more
            // than 42 m from the lookout.
            lift += cut * Smooth(200f, 320f, along) * Smooth(115f, 195f, d) * Smooth(42f, 105f, fromLookout);
            // Within 16.5 m of the lookout the ground is 27, three metres below PR, which makes
            // the pond the herds use.
            lift = Mathf.Lerp(27f, lift, Smooth(16.5f, 40.5f, fromLookout));
            // The beach: 28.6 at 65 m in, blending to the full plain by 85 m.
            lift = Mathf.Lerp(28.6f, lift, Smooth(BeachIn, Meadow, d));
            // The lagoon floor is 21 between 40 and 62 m in. For example, at d = 50, Smooth gives
            // about 0.43, so 57 % of the height is 21.
            lift = Mathf.Lerp(21f, lift, Smooth(LagoonIn, LagoonOut, d));

            // A rough rim of stone along the shore.
            float scar = 37.5f + (DUtils.PerlinNoise(x * 0.02f + 5.1f, z * 0.02f + 2.3f) - 0.5f) * 6f +
                               (DUtils.PerlinNoise(x * 0.09f + 1.7f, z * 0.09f + 8.2f) - 0.5f) * 1.5f;
            // Between 26 and 36 m in, the ground becomes the rough stone rim at about 37.5 m,
            // standing above both water and lagoon.
            lift = Mathf.Lerp(scar, lift, Smooth(RimIn, RimOut, d));

            // Across the first 12 m in from the shore the ground rises from the sea floor to the
            // land, which makes the vertical cliff.
            return Mathf.Lerp(rise, lift, Smooth(0f, CliffIn, d));
        }

        // The island's own ground: its shape does not depend on the world's height beneath, so
        // none is passed in.
        public static float Height(float x, float z) { return Height(x, z, 0f); }

        /// <summary>
        /// Every land point on the island shares this single Meadows sector; it is built lazily,
        /// without alternate biome data.
        /// </summary>
        public static BiomeSector Sector { get { if (_sector == null) _sector = new BiomeSector((AltBiomeWorldData)null, Heightmap.Biome.Meadows); return _sector; } }

        // Inside the realm the edge of the world neither pushes, kills nor drowns.
        public static float EdgeLength(Vector3 v) { return InRealm(v) ? 0f : Utils.LengthXZ(v); }
        /// <summary>
        /// Zero whenever either point is in the realm, so any edge test based on this distance sees
        /// the centre of the world.
        /// </summary>
        public static float EdgeDistance(Vector3 a, Vector3 b) { return InRealm(a) || InRealm(b) ? 0f : Utils.DistanceXZ(a, b); }
        /// <summary>
        /// Inside the inner water band this gives zero; elsewhere in the realm it gives 99999, far
        /// beyond any real distance; outside, the true length.
        /// </summary>
        public static float WaterLength(Vector3 v) { return InWater(v) ? 0f : InRealm(v) ? 99999f : Utils.LengthXZ(v); }

        /// <summary>
        /// Rewrites call instructions so that a patched method calls the named Island methods
        /// instead of Utils.LengthXZ and DistanceXZ. The replacements must take and return the same
        /// types, since only the operand changes. Instructions that call neither pass through
        /// untouched.
        /// </summary>
        static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Swap(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code, string lengthTo, string distanceTo)
        {
            var len = HarmonyLib.AccessTools.Method(typeof(Utils), "LengthXZ", new[] { typeof(Vector3) });
            var dist = HarmonyLib.AccessTools.Method(typeof(Utils), "DistanceXZ", new[] { typeof(Vector3), typeof(Vector3) });
            // Looked up by name only, so each name given must belong to a single Island method.
            var myLen = HarmonyLib.AccessTools.Method(typeof(Island), lengthTo);
            var myDist = HarmonyLib.AccessTools.Method(typeof(Island), distanceTo);
            foreach (var ci in code)
            {
                if ((ci.operand as System.Reflection.MethodInfo) == len) ci.operand = myLen;
                else if ((ci.operand as System.Reflection.MethodInfo) == dist) ci.operand = myDist;
                yield return ci;
            }
        }
        // Vegetation is placed by its distance from the world centre; inside the
        // realm it is given a fixed distance instead.
        public static float VegLength(Vector3 v) { return InRealm(v) ? Reach : Utils.LengthXZ(v); }

        // Rock and boulder prefabs, told apart by name.
        static bool IsRock(GameObject pf)
        {
            // Lower-cased first, so the tests match any capitalisation.
            string name = pf.name.ToLowerInvariant();
            return name.Contains("rock") || name.Contains("boulder") || name.StartsWith("stone_") || name.Contains("minerock");
        }

        /// <summary>
        /// Base copy of the game's water material, made once from the first sea tile seen; WaterOn
        /// does nothing while it is null.
        /// </summary>
        static Material _waterMat;

        // ---------------------------------------------------------------- Water
        // One sheet laid over the shallows along the shore, in the ordinary sea's
        // colours rather than the Ashlands tint.
        static void MakeWaterMaterial(Material from)
        {
            // Called with the first sea tile's material; with none, the realm has no water sheet.
            if (from == null) return;
            // A copy, so the game's own sea keeps its material untouched.
            var m = new Material(from);
            try
            {
                // The graph's shore test would otherwise draw a line wherever land
                // meets water here.
                m.SetFloat("_WaterEdge", 1e6f);
                // Each Ashlands colour slot is given the ordinary colour, so any Ashlands blending
                // still shows the plain sea.
                foreach (string tint in new[] { "SurfaceColor", "ColorTop", "ColorBottom", "ColorBottomShallow" })
                    if (m.HasProperty("_" + tint) && m.HasProperty("_Ashlands" + tint))
                        m.SetColor("_Ashlands" + tint, m.GetColor("_" + tint));
                // Errors from unsupported properties are swallowed; the copy is kept with whatever
                // was set.
                m.SetFloatArray("_depth", new[] { 1f, 1f, 1f, 1f });
                m.SetFloat("_UseGlobalWind", 1f);
            }
            catch { }
            _waterMat = m;
        }

        static GameObject _water;
        static void WaterOn()
        {
            // Built once per stay; it waits until the water material exists.
            if (_water != null || _waterMat == null) return;
            // A 1400 by 3000 m rectangle centred on the island, split into 4 m cells: 350 by 750.
            const float minX = -11560f, maxX = -10160f, minZ = -1500f, maxZ = Reach;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var index = new Dictionary<long, int>();
            // A sheet sampled every four metres wherever there is shallow water
            // along the shore.
            Func<int, int, int> Vertex = (i, j) =>
            {
                // i in the high 32 bits, j in the low 32; the uint cast keeps j's sign from
                // spreading into i's bits. Shared corners become one vertex.
                long key = ((long)i << 32) | (uint)j;
                int found;
                if (index.TryGetValue(key, out found)) return found;
                float x = minX + i * 4f, z = minZ + j * 4f;
                found = verts.Count;
                // Stored relative to CX, since the object itself sits at x = CX.
                verts.Add(new Vector3(x - CX, 0f, z));
                uvs.Add(new Vector2(x / 64f, z / 64f)); // ~ one tile per 64 m, as on the sea
                index[key] = found;
                return found;
            };
            int nx = (int)((maxX - minX) / 4f), nz = (int)((maxZ - minZ) / 4f);
            for (int i = 0; i < nx; i++) for (int j = 0; j < nz; j++)
            {
                float cx = minX + (i + 0.5f) * 4f, cz = minZ + (j + 0.5f) * 4f;
                if (cx * cx + cz * cz < 10540f * 10540f) continue;   // inside the world's edge
                float h = S(cx, cz);
                if (h < 14f || h > 77f) continue;                    // only the shallow band along the shore
                // Two triangles per kept cell over its four corners; a vertex is only added when a
                // kept cell first uses it.
                int a = Vertex(i, j), b = Vertex(i + 1, j), c = Vertex(i + 1, j + 1), d = Vertex(i, j + 1);
                tris.Add(a); tris.Add(d); tris.Add(c); tris.Add(a); tris.Add(c); tris.Add(b);
            }
            // With nothing kept, _water stays null and the next call tries again.
            if (tris.Count == 0) return;
            // The grid can hold up to 351 × 751 vertices, well past the 65535 that 16-bit indices
            // allow.
            var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Flat water: every normal points straight up.
            var normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
            mesh.normals = normals;
            mesh.RecalculateBounds();

            _water = new GameObject("Allfather_valhalla_water");
            // At water level PR, the same height as the ordinary sea.
            _water.transform.position = new Vector3(CX, PR, 0f);
            _water.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = _water.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _waterMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        static void WaterOff() { if (_water != null) UnityEngine.Object.Destroy(_water); _water = null; }

        static Renderer _globalWater;   // the ordinary sea sheet, hidden whilst on the island
        /// <summary>
        /// Whether the global sea is hidden now; it is compared with where the player stands so the
        /// renderer is only touched on a change.
        /// </summary>
        static bool _hidGlobal;
        static ParticleSystem _mists;
        static Material _mistMat;
        static List<Vector3> _outline;

        /// <summary>
        /// Per call: inside the realm it makes mist, water and the map reveal as needed and tops up
        /// mist; outside it removes mist and water. A null player counts as outside.
        /// </summary>
        public static void TickLook(Player p)
        {
            bool here = p != null && InRealm(p.transform.position);
            if (here) { MistsOn(); WaterOn(); Reveal(); TickMist(); }
            else { if (_mists != null) MistsOff(); if (_water != null) WaterOff(); }
            // The sea's motion follows the game's own clock; the sheet is given the
            // same so that both move at the same speed.
            if (_water != null && _waterMat != null && F_WaterTime != null)
            {
                // F_WaterTime is the game's static water clock, read by reflection; a failed read
                // leaves the last value.
                try { _waterMat.SetFloat("_WaterTime", (float)F_WaterTime.GetValue(null)); }
                catch { }
            }
            // The ordinary sea is switched only when arriving or leaving.
            if (here == _hidGlobal) return;
            // Found by name under the environment manager the first time it is needed; it stays
            // cached afterwards.
            if (_globalWater == null && EnvMan.instance != null)
            {
                var wp = EnvMan.instance.transform.Find("WaterPlane");
                var surface = wp != null ? wp.Find("watersurface") : null;
                if (surface != null) _globalWater = surface.GetComponent<Renderer>();
            }
            // _hidGlobal follows the player's side even if the sea was not found, so no further
            // search happens until the player crosses back.
            if (_globalWater != null) _globalWater.enabled = !here;
            _hidGlobal = here;
        }
        // Borrowed from the game's own mist, or a soft plain sprite if that is missing.
        static Material MistMaterial()
        {
            // Cached after the first call, so MistsOn reuses a single material.
            if (_mistMat != null) return _mistMat;
            try
            {
                var mist = ParticleMist.instance;
                // The game's mist particle system is private and is read through Harmony's
                // Traverse.
                var ps = mist != null ? Traverse.Create(mist).Field("m_ps").GetValue<ParticleSystem>() : null;
                var r = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
                if (r != null && r.sharedMaterial != null) _mistMat = new Material(r.sharedMaterial);
            }
            catch { }
            if (_mistMat == null) _mistMat = Ascension.SoftMat(Color.white);
            return _mistMat;
        }
        static List<Vector3> Outline()
        {
            // Computed once and reused by every emission.
            if (_outline != null) return _outline;
            _outline = new List<Vector3>();
            // Every second degree: the mist only has to be everywhere roughly.
            for (int deg = 0; deg < 360; deg += 2)
            {
                float t = deg * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(t), Mathf.Sin(t));
                // From 20 m out, in 8 m steps, up to Reach; a ray that never reaches open sea adds
                // no point.
                for (float v = 20f; v < Reach; v += 8f)
                {
                    float x = CX + dir.x * v, z = dir.y * v;
                    // The first point 18 m out past the shore, so the mist stands off the cliff
                    // rather than on it.
                    if (S(x, z) < -18f) { _outline.Add(new Vector3(x, 0f, z)); break; }
                }
            }
            return _outline;
        }
        static void MistsOn()
        {
            if (_mists != null) return;
            var go = new GameObject("Allfather_valhalla_mist");
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared straight away so its settings can be changed before it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.duration = PR;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(20f, 34f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Enough to read as a continuous bank; fewer with light effects on.
            main.maxParticles = Plugin.LightEffects.Value ? 500 : 1300;
            // Nothing is emitted over time; all particles come from EmitMist.
            var emission = ps.emission; emission.enabled = false;   // the ring emits by hand
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var gg = new Gradient();
            // Alpha fades in over the first fifth of a particle's life and out over its last
            // quarter, so banks appear and go softly.
            gg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(gg);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 1f; noise.frequency = 0.05f; noise.scrollSpeed = 0.05f;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.material = MistMaterial();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.maxParticleSize = 1.2f;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            ps.Play();
            _mists = ps;
            // An opening burst of three quarters of the cap: 375 with light effects on, 975
            // without; TickMist fills the rest.
            EmitMist(main.maxParticles * 3 / 4);
        }
        static void EmitMist(int n)
        {
            // The outline can be empty, in which case nothing is emitted.
            var line = Outline();
            if (_mists == null || line.Count == 0) return;
            for (int i = 0; i < n; i++)
            {
                // Along the shoreline and out from it, and high enough to be
                // billowing rather than skimming.
                Vector3 on = line[UnityEngine.Random.Range(0, line.Count)];
                // Direction from the island centre through the shore point, used to push mist out
                // to sea.
                Vector3 outward = new Vector3(on.x - CX, 0f, on.z).normalized;
                var ep = new ParticleSystem.EmitParams();
                // Up to 70 m out to sea, from 25 m below to 70 m above water level, jittered by up
                // to 12 m in any direction.
                ep.position = on + outward * UnityEngine.Random.Range(0f, 70f) + Vector3.up * UnityEngine.Random.Range(-25f, 70f) + UnityEngine.Random.insideUnitSphere * CliffIn;
                // Almost without velocity: it lies about in the air rather than
                // running along it.
                ep.velocity = UnityEngine.Random.insideUnitSphere * 0.4f;
                // Large puffs of 40 to 90 m; the renderer limits their size on screen through
                // maxParticleSize.
                ep.startSize = UnityEngine.Random.Range(40f, 90f);
                ep.startLifetime = UnityEngine.Random.Range(18f, 34f);
                ep.rotation = UnityEngine.Random.Range(0f, 360f);
                // A random point between two pale blue-greys, each partly transparent.
                ep.startColor = (Color32)Color.Lerp(new Color(0.8f, 0.84f, 0.88f, 0.45f), new Color(0.65f, 0.71f, 0.78f, 0.34f), UnityEngine.Random.value);
                _mists.Emit(ep, 1);
            }
        }
        static float _nextMist;
        // Topped up continuously rather than handed the whole allowance in one go
        // and left to thin out.
        static void TickMist()
        {
            // At most four top-ups a second.
            if (_mists == null || Time.time < _nextMist) return;
            _nextMist = Time.time + 0.25f;
            int cap = _mists.main.maxParticles;
            // Only the shortfall, and at most 6 or 14 particles at a time. For example, with a cap
            // of 1300 and 1290 alive, 10 are emitted.
            if (_mists.particleCount < cap)
                EmitMist(Mathf.Min(cap - _mists.particleCount, Plugin.LightEffects.Value ? 6 : 14));
        }
        static void MistsOff()
        {
            if (_mists != null) UnityEngine.Object.Destroy(_mists.gameObject);
            _mists = null;
        }

        /// <summary>
        /// World global key marking the ring as raised; it is checked and set on the zone system,
        /// so it applies once per world.
        /// </summary>
        const string RingKey = "allfather_valhalla_ring_cr";

        /// <summary>
        /// Raises a ring of ten standing stones around at. Until the area around it is ready it
        /// returns without marking, so a later call can try again. Once tried, it is marked done
        /// before placing, so it never runs twice.
        /// </summary>
        public static void Ring(Player p, Vector3 at)
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;
            if (ZoneSystem.instance.GetGlobalKey(RingKey)) return;
            if (!ZNetScene.instance.IsAreaReady(at)) return;
            // Without either stone there is nothing to raise; it is marked done all
            // the same.
            var high = ZNetScene.instance.GetPrefab("highstone");
            var high2 = ZNetScene.instance.GetPrefab("highstone_2");
            // With neither stone prefab found, the key is set anyway and nothing is placed.
            if (high == null && high2 == null) { ZoneSystem.instance.SetGlobalKey(RingKey); return; }
            ZoneSystem.instance.SetGlobalKey(RingKey);

            // Stand on the ground beneath the stones rather than guessing at a height.
            float gh;
            Vector3 c = at;
            // If no ground height is found, the given height is used as it is.
            if (ZoneSystem.instance.GetGroundHeight(at, out gh)) c.y = gh;

            // Whatever stands where the stones go is cleared: a rock, a tuft of
            // grass, a tree.
            foreach (var col in Physics.OverlapSphere(c, 17f, Combat.SolidMask, QueryTriggerInteraction.Ignore))
            {
                // The owning network view of each collider in 17 m; players and built pieces are
                // spared.
                var zn = col.GetComponentInParent<ZNetView>();
                // Invalid views are skipped as well, since nothing can be done with them.
                if (zn == null || !zn.IsValid() || zn.GetComponent<Player>() != null || zn.GetComponent<Piece>() != null) continue;
                // Vegetation, stone, ore, a pickable: not the ground itself.
                if (zn.GetComponent<TreeBase>() == null && zn.GetComponent<Destructible>() == null
                   && zn.GetComponent<Pickable>() == null) continue;
                // Nobody owns the ZDO until they ask, and destroying it unowned
                // printed a warning every time.
                try { if (!zn.IsOwner()) zn.ClaimOwnership(); ZNetScene.instance.Destroy(zn.gameObject); }
                catch { }
            }

            // Levelled to the same bed as the ring stands on, so it sits on even floor.
            try
            {
                // Meteor.OpPrefab's settings: level a 13 m circle, smooth to 16 m and pave 12.5 m,
                // with no height limit on the paint.
                var op = Meteor.OpPrefab("valhalla_ring_floor", st =>
                {
                    st.m_level = true; st.m_levelRadius = 13f; st.m_square = false;
                    st.m_smooth = true; st.m_smoothRadius = 16f; st.m_smoothPower = 3f;
                    // Paved rather than the valley's own grass.
                    st.m_paintCleared = true; st.m_paintType = TerrainModifier.PaintType.Paved;
                    st.m_paintRadius = 12.5f; st.m_paintStrength = 1f; st.m_paintExp = 1f;
                    st.m_paintHeightCheck = false;
                });
                Meteor.Place(op, c);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Valhalla ring floor: " + ex.Message); }

            // Standing in a circle, each turned towards the centre with a little play.
            const int count = 10;
            // For example, stone 0 sits at 0.15 radians, about (11.37, 1.72) from the centre, and
            // each stone is a tenth of a turn further round.
            for (int i = 0; i < count; i++)
            {
                float a = i / (float)count * Mathf.PI * 2f + 0.15f;
                // The two stone models alternate around the ring.
                GameObject bp = (i % 2 == 0) ? high : high2; if (bp == null) bp = high ?? high2;
                // 11.5 m out, inside the 13 m levelled circle.
                Vector3 pos = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 11.5f;
                pos.y = c.y - 0.6f;   // sunk a little into the ground
                // Atan2 of the offset towards the centre, turned to degrees, is the yaw that faces
                // the middle; ±12 degrees keeps the ring uneven, and ±4 degrees on the other axes
                // gives a slight tilt.
                float lean = Mathf.Atan2(c.x - pos.x, c.z - pos.z) * Mathf.Rad2Deg + UnityEngine.Random.Range(-12f, 12f);
                var go = UnityEngine.Object.Instantiate(bp, pos,
                    Quaternion.Euler(UnityEngine.Random.Range(-4f, 4f), lean, UnityEngine.Random.Range(-4f, 4f)));
                var zn = go.GetComponent<ZNetView>();
                // Each stone's network object is tagged with afring.
                if (zn != null && zn.GetZDO() != null) zn.GetZDO().Set("afring", 1);
            }
            Plugin.Log.LogInfo("Valhalla: the ring of standing stones is raised");
        }

        // --------------------------------------------- Wild beasts (host-side)
        // Counted by prefab hash across every ZDO inside the realm, and topped up.
        static float _nextHerd;

        /// <summary>
        /// One kind of animal: its prefab name, how many should live on the island, whether it
        /// arrives tamed, and whether it keeps to the pond.
        /// </summary>
        class Herd { public string Prefab; public int Want; public bool Tame, ByWater; public Herd(string p, int w, bool t, bool water) { Prefab = p; Want = w; Tame = t; ByWater = water; } }
        /// <summary>
        /// Deer, boar and hare are wild; every other kind arrives tamed. Only Seal keeps to the
        /// water.
        /// </summary>
        static readonly Herd[] Herds =
        {
            new Herd("Deer", 20, false, false), new Herd("Boar", 14, false, false), new Herd("Hare", 12, false, false),
            new Herd("Lox", 8, true, false), new Herd("Wolf", 6, true, false), new Herd("Moose", 7, true, false),
            new Herd("Hen", 10, true, false), new Herd("Asksvin", 4, true, false), new Herd("Bjorn", 3, true, false),
            new Herd("Seal", 6, true, true)
        };

        /// <summary>
        /// Every 30 seconds while the player stands on the island itself, it counts each kind
        /// across all network objects on the land. Each short kind is topped up by at most six, so
        /// big gaps fill over several ticks. For example, with 5 deer against a want of 20, 6 are
        /// added now and 6 more in 30 s.
        /// </summary>
        public static void TickHerds(Player p)
        {
            // ValhallaAnimals switches the whole thing off; the time check keeps it to one run per
            // interval.
            if (p == null || !Plugin.ValhallaAnimals.Value || Time.time < _nextHerd) return;
            if (!Contains(p.transform.position)) return;
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;
            // Set before the count, so a failed reflection does not retry every frame.
            _nextHerd = Time.time + 30f;

            var want = new Dictionary<int, int>();
            // Despite its name, want holds how many of each kind were found; it starts at zero for
            // every kind.
            foreach (var h in Herds) want[h.Prefab.GetStableHashCode()] = 0;
            Dictionary<ZDOID, ZDO> all = null;
            // The game's private table of every network object, read through Traverse; without it,
            // nothing is spawned this round.
            try { all = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>(); }
            catch { }
            if (all == null) return;
            foreach (var z in all.Values)
            {
                if (z == null) continue;
                int pf = z.GetPrefab();
                if (!want.ContainsKey(pf)) continue;
                // Only objects on the land itself count, not those in the surrounding sea.
                if (!Contains(z.GetPosition())) continue;
                want[pf]++;
            }

            int created = 0;
            foreach (var h in Herds)
            {
                // Negative when there are too many, in which case the loop below does not run.
                int missing = h.Want - want[h.Prefab.GetStableHashCode()];
                var pf = ZNetScene.instance.GetPrefab(h.Prefab);
                if (pf == null) continue;
                for (int i = 0; i < Mathf.Min(missing, 6); i++)
                {
                    Vector3 at;
                    // A failed spot still uses up one of the six attempts.
                    if (!Spot(p, h, out at)) continue;
                    var go = UnityEngine.Object.Instantiate(pf, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    var ch = go.GetComponent<Character>();
                    // Tameness is set on the spawned character; objects without one are placed as
                    // they are.
                    if (ch != null && h.Tame) ch.SetTamed(true);
                    created++;
                }
            }
            if (created > 0) Plugin.Log.LogInfo("Valhalla: " + created + " animals wandered onto the island");
        }

        /// <summary>
        /// Ground points per prefab name, filled on first use and kept for later calls.
        /// </summary>
        static readonly Dictionary<string, List<Vector2>> _grounds = new Dictionary<string, List<Vector2>>();

        // Each kind keeps its own ground.  Chosen from the world seed, so every
        // client sees the same grounds.
        static List<Vector2> Grounds(Herd h)
        {
            List<Vector2> ground;
            if (_grounds.TryGetValue(h.Prefab, out ground)) return ground;
            ground = new List<Vector2>();
            // Deer, boar and hare get two grounds each; every other kind gets one.
            int wanted = h.Prefab == "Deer" || h.Prefab == "Boar" || h.Prefab == "Hare" ? 2 : 1;
            // Seeded by the world seed plus the prefab name's hash, so a given world gives the
            // same sequence each time; with no world, 1 stands in for the seed.
            var rng = new System.Random((ZNet.World != null ? ZNet.World.m_seed : 1) + h.Prefab.GetStableHashCode());
            // At most 200 candidates; a kind can end up with fewer grounds than wanted, even none.
            for (int tries = 0; tries < 200 && ground.Count < wanted; tries++)
            {
                // Random points within 450 m east or west of the centre and 1150 m north or south.
                float x = CX + (float)(rng.NextDouble() * 900.0 - 450.0), z = (float)(rng.NextDouble() * 2300.0 - 1150.0);
                if (S(x, z) < 125f) continue;                         // dry inner land
                // Clear of landmarks, and of each other.
                if (new Vector2(x - CX, z).magnitude < 200f) continue;          // centre
                if (new Vector2(x - PX, z - PZ).magnitude < 60f) continue;      // lookout
                // Only kinds already cached are checked, so results depend on the order in which
                // kinds are first asked for; TickHerds follows the Herds array.
                if (_grounds.Values.Any(o => o.Any(v => (v - new Vector2(x, z)).magnitude < 120f))) continue;
                // Two grounds of the same kind must be at least 300 m apart.
                if (ground.Any(v => (v - new Vector2(x, z)).magnitude < 300f)) continue;
                ground.Add(new Vector2(x, z));
            }
            // Cached even when empty, so a kind with no ground is not searched again.
            _grounds[h.Prefab] = ground;
            return ground;
        }

        // A place for one more of a herd: within 40 m of one of its grounds, or on the bank of
        // the pond for the kinds that keep to the water. Not within 40 m of the player, so they
        // wander in rather than appear beside him, and never out at sea.
        static bool Spot(Player p, Herd h, out Vector3 at)
        {
            // Zero unless a spot is found.
            at = Vector3.zero;
            Vector2 c;
            float r;
            // Water kinds go 18 to 26 m from the lookout, just past the pond's 16.5 m flat floor.
            if (h.ByWater) { c = new Vector2(PX, PZ); r = UnityEngine.Random.Range(18f, 26f); }
            else
            {
                var ground = Grounds(h);
                if (ground.Count == 0) return false;
                c = ground[UnityEngine.Random.Range(0, ground.Count)];
                r = UnityEngine.Random.Range(0f, 40f);
            }
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float x = c.x + Mathf.Cos(a) * r, z = c.y + Mathf.Sin(a) * r;
            // Points less than 85 m inland are refused; this also keeps pond animals out of the
            // shore's water.
            if (S(x, z) < Meadow) return false;
            // The island's own height, independent of the world's height beneath.
            at = new Vector3(x, Height(x, z), z);
            // Compared in squared metres: 1600 is 40 m.
            return (at - p.transform.position).sqrMagnitude >= 40f * 40f;
        }

        // ------------------------------------------------------------- Journeys
        public static bool OnOldPlace(Vector3 p)
        {
            // Two discs of 1000 m radius, at (-13000, 0) and (-9100, 9100), both below the 2000 m
            // height limit.
            if (p.y > 2000f) return false;
            float f = (p.x + 13000f) * (p.x + 13000f) + p.z * p.z;
            float g = (p.x + 9100f) * (p.x + 9100f) + (p.z - 9100f) * (p.z - 9100f);
            return f < 1000f * 1000f || g < 1000f * 1000f;
        }

        /// <summary>
        /// The minimap already revealed, so a new world, which has a new minimap, reveals again.
        /// </summary>
        static Minimap _shownOn;

        public static void Reveal()
        {
            // A null minimap also returns, leaving _shownOn unchanged so the next call tries
            // again.
            if (_shownOn == Minimap.instance || Minimap.instance == null) return;
            // Set before the attempt, so this runs once per world's map even if the reflection
            // below fails.
            _shownOn = Minimap.instance;
            try
            {
                // The private explore method is found by reflection; a missing one only skips the
                // uncovering.
                var explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
                // Nine points from z = -1200 to 1200, 300 m apart, each uncovering 450 m around
                // it, so the circles overlap along the island.
                if (explore != null)
                    for (float z = -1200f; z <= 1200f; z += 300f)
                        explore.Invoke(Minimap.instance, new object[] { new Vector3(CX, 0f, z), 450f });
                // Looked up by name only; if missing, have is false and a pin is always added.
                var havePin = AccessTools.Method(typeof(Minimap), "HaveSimilarPin", null);
                Vector3 mark = new Vector3(CX, 0f, 0f);
                bool have = havePin != null && (bool)havePin.Invoke(Minimap.instance,
                    new object[] { mark, Minimap.PinType.Icon4, Name, true });
                // A single Icon4 pin named for the island, at its centre, unless a similar one is
                // already there.
                if (!have) Minimap.instance.AddPin(mark, Minimap.PinType.Icon4, Name, true, false, 0, PlatformUserID.None);
            }
            catch { }
        }

        // ------------------------------------------------------ Harmony patches
        [HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
        [HarmonyPriority(Priority.Last)]
        static class Patch_IslandHeight
        {
            /// <summary>
            /// Runs last among postfixes, so it has the final say on height near the island.
            /// </summary>
            static void Postfix(float wx, float wy, ref Color mask, ref float __result)
            {
                if (!Near(wx, wy)) return;
                __result = Height(wx, wy, __result);
                // A black mask clears any extra blending the world would lay over this height.
                mask = Color.black;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiome", new[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
        [HarmonyPriority(Priority.Last)]
        static class Patch_IslandBiome
        {
            static void Postfix(float wx, float wy, ref Heightmap.Biome __result)
            {
                if (!Near(wx, wy)) return;
                // Meadows reaches 8 m out past the shore, over the foot of the cliff; the rest of
                // the realm becomes ocean.
                __result = S(wx, wy) > -8f ? Heightmap.Biome.Meadows : Heightmap.Biome.Ocean;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", new[] { typeof(float), typeof(float), typeof(bool) })]
        [HarmonyPriority(Priority.Last)]
        static class Patch_IslandSector
        {
            static void Postfix(float wx, float wy, ref BiomeSector __result)
            {
                // Uses the same -8 threshold as the biome, so every meadow point on the island
                // gets the island's sector.
                if (Near(wx, wy) && S(wx, wy) > -8f) __result = Sector;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", new[] { typeof(Vector3), typeof(bool) })]
        [HarmonyPriority(Priority.Last)]
        static class Patch_IslandSector2
        {
            static void Postfix(Vector3 worldPos, ref BiomeSector __result)
            {
                if (Near(worldPos.x, worldPos.z) && S(worldPos.x, worldPos.z) > -8f) __result = Sector;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "IsAshlands")]
        static class Patch_NotAshlands
        {
            /// <summary>
            /// Only ever clears a true result, and only in the realm.
            /// </summary>
            static void Postfix(float x, float y, ref bool __result)
            { if (__result && Near(x, y)) __result = false; }
        }

        [HarmonyPatch(typeof(WorldGenerator), "IsDeepnorth")]
        static class Patch_NotDeepNorth
        {
            static void Postfix(float x, float y, ref bool __result)
            { if (__result && Near(x, y)) __result = false; }
        }

        [HarmonyPatch(typeof(BiomeSector), "GetName")]
        static class Patch_IslandName
        {
            /// <summary>
            /// Matches by identity, so only the island's own sector is renamed.
            /// </summary>
            static void Postfix(BiomeSector __instance, ref string __result)
            { if (__instance != null && __instance == _sector) __result = Name; }
        }

        [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
        static class Patch_IslandSky
        {
            /// <summary>
            /// Takes effect only where nothing else has set a sky, and only for the local player's
            /// position.
            /// </summary>
            static void Postfix(ref string __result)
            {
                var p = Player.m_localPlayer;
                if (p != null && string.IsNullOrEmpty(__result) && InRealm(p.transform.position))
                    __result = "Clear";
            }
        }

        [HarmonyPatch(typeof(Player), "EdgeOfWorldKill")]
        static class Patch_NoEdgeKill
        {
            /// <summary>
            /// Dying at the world's edge is tested with distances that read zero inside the realm.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c)
            { return Swap(c, "EdgeLength", "EdgeDistance"); }
        }

        [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
        static class Patch_NoEdgeWater
        {
            /// <summary>
            /// The length becomes WaterLength, so the water surface sees the island's own
            /// distances.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c)
            { return Swap(c, "WaterLength", "EdgeDistance"); }
        }

        [HarmonyPatch(typeof(EnvMan), "UpdateWind")]
        static class Patch_NoEdgeWind
        {
            /// <summary>
            /// Wind sees the realm as the middle of the world.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> c)
            { return Swap(c, "EdgeLength", "EdgeDistance"); }
        }

        [HarmonyPatch(typeof(Ship), "ApplyEdgeForce")]
        static class Patch_NoEdgeShip
        {
            /// <summary>
            /// Skipping the original lets boats in the realm drift freely; outside it, it runs as
            /// usual.
            /// </summary>
            static bool Prefix(Ship __instance)
            { return __instance == null || !InRealm(__instance.transform.position); }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
        static class Patch_RealmVegetation
        {
            /// <summary>
            /// Like Swap, but only for LengthXZ; every vegetation distance check inside the realm
            /// reads 1500 m.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                var len = AccessTools.Method(typeof(Utils), "LengthXZ", new[] { typeof(Vector3) });
                var mine = AccessTools.Method(typeof(Island), "VegLength");
                foreach (var ci in code)
                {
                    // Operands that are not methods give null and are passed through untouched.
                    if ((ci.operand as System.Reflection.MethodInfo) == len) ci.operand = mine;
                    yield return ci;
                }
            }
        }

        /// <summary>
        /// Vegetation settings changed by the prefix, held until the postfix puts them back.
        /// </summary>
        readonly static List<VegState> _veg = new List<VegState>();
        /// <summary>
        /// The entry, its enabled flag and its min and max counts as they were before the change.
        /// </summary>
        class VegState { public ZoneSystem.ZoneVegetation V; public bool Enable; public float Min, Max; }

        [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
        static class Patch_OpenMeadow
        {
            /// <summary>
            /// Runs for each zone. Zones whose centre is outside the realm leave the list empty, so
            /// the postfix restores nothing.
            /// </summary>
            static void Prefix(ZoneSystem __instance, Vector3 zoneCenterPos)
            {
                // Cleared first, so nothing from an earlier zone can be restored by mistake.
                _veg.Clear();
                if (!Near(zoneCenterPos.x, zoneCenterPos.z)) return;
                // Rocks are left out; trees are thinned by the setting.
                foreach (var v in __instance.m_vegetation)
                {
                    // Only enabled entries are changed, which is why Enable is always saved as
                    // true.
                    if (v == null || !v.m_enable || v.m_prefab == null) continue;
                    // Rocks are turned off for this zone.
                    if (IsRock(v.m_prefab))
                        { _veg.Add(new VegState { V = v, Enable = true, Min = v.m_min, Max = v.m_max }); v.m_enable = false; }
                    else if (v.m_prefab.GetComponent<TreeBase>() != null)
                        { _veg.Add(new VegState { V = v, Enable = true, Min = v.m_min, Max = v.m_max });
                          // Trees are scaled by ValhallaTrees; 0.5 halves both counts.
                          v.m_min *= Plugin.ValhallaTrees.Value; v.m_max *= Plugin.ValhallaTrees.Value; }
                }
            }
            /// <summary>
            /// Puts each changed entry back, so zones outside the realm see the world's normal
            /// vegetation.
            /// </summary>
            static void Postfix()
            {
                foreach (var s in _veg) { s.V.m_enable = s.Enable; s.V.m_min = s.Min; s.V.m_max = s.Max; }
                _veg.Clear();
            }
        }

        [HarmonyPatch(typeof(WaterVolume), "SetupMaterial")]
        static class Patch_RealmWaterLook
        {
            /// <summary>
            /// Each sea tile, when its material is set up, is checked against the realm.
            /// </summary>
            static void Postfix(WaterVolume __instance)
            {
                if (__instance == null || __instance.m_waterSurface == null) return;
                Vector3 at = __instance.transform.position;
                // Only tiles at sea level: within a metre of PR.
                if (Mathf.Abs(at.y - PR) > 1f) return;                  // not the sea level
                // The ordinary water tiles over the realm are hidden; the realm's own
                // sheet takes their place.
                if (D2(at.x, at.z) < 1800f * 1800f && Utils.LengthXZ(at) > 10470f)
                    __instance.m_waterSurface.enabled = false;
                // The first tile seen, wherever it is, gives the material copied for the island's
                // sheet.
                if (_waterMat == null) MakeWaterMaterial(__instance.m_waterSurface.sharedMaterial);
            }
        }

        /// <summary>
        /// The water volumes' static clock; may be null, which TickLook checks for.
        /// </summary>
        static readonly System.Reflection.FieldInfo F_WaterTime = AccessTools.Field(typeof(WaterVolume), "s_waterTime");

        // ----------------------------------------- Nothing spawns under all that

        [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
        static class Patch_RealmNoGuardians
        {
            /// <summary>
            /// Returning false skips the original, so creature spawners in the realm never run.
            /// </summary>
            static bool Prefix(CreatureSpawner __instance)
            { return __instance == null || !InRealm(__instance.transform.position); }
        }

        [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
        static class Patch_RealmNoSpawnAreas
        {
            /// <summary>
            /// Spawn areas in the realm are silenced in the same way.
            /// </summary>
            static bool Prefix(SpawnArea __instance)
            { return __instance == null || !InRealm(__instance.transform.position); }
        }

        [HarmonyPatch(typeof(ParticleMist), "MisterEmit")]
        static class Patch_RealmNoPlaceMist
        {
            // The smoke a mister puts up at random places.
            static bool Prefix(Mister mister) { return mister == null || !InRealm(mister.transform.position); }
        }

        [HarmonyPatch(typeof(Minimap), "TryLoadMinimapTextureData")]
        static class Patch_RedrawMap
        {
            /// <summary>
            /// A line identifying this world, its seed and this island; null with no world loaded.
            /// </summary>
            static string Mark()
            { return ZNet.World != null ? ZNet.World.m_name + ":" + ZNet.World.m_seed + ":valhalla-crescent-1" : null; }
            /// <summary>
            /// Plain text in the config folder, one mark per line.
            /// </summary>
            static string File { get { return Path.Combine(Paths.ConfigPath, "Allfather_maps.txt"); } }

            /// <summary>
            /// The first time per world, the mark is recorded and the stored map texture is
            /// reported as not loaded, so the game draws the map again with the island on it.
            /// Marked worlds, and any error reading the list, let the original load run.
            /// </summary>
            static bool Prefix(ref bool __result)
            {
                string mark = Mark();
                if (mark == null) return true;
                // Whole-line matches only.
                try { if (System.IO.File.Exists(File) && System.IO.File.ReadAllLines(File).Contains(mark)) return true; }
                catch { return true; }
                // If the write fails, the redraw still happens and will happen again next time.
                try { System.IO.File.AppendAllText(File, mark + Environment.NewLine); } catch { }
                Plugin.Log.LogInfo("Valhalla: drawing the map again so Valhalla is on it");
                // The result is set for the caller, and returning false skips the original load.
                __result = false;
                return false;
            }
        }
    }
}
