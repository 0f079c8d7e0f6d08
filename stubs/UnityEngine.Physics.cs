// Stands in for the Unity engine: physics. The queries (Physics.Raycast, SphereCast, OverlapSphere,
// ...) answer from the colliders of the live scene with simple sphere and ray tests, filtered by
// layer mask and trigger setting, plus the ground (a collider on the layer "terrain"): flat at
// y = 0, or the terrain's height where the game's stand-in sets Physics.GroundHeight, and carrying
// the component it sets in Physics.GroundComponent. Rigidbodies move under their velocity in the
// frame loop and fall under gravity onto the ground.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        // The layers the scene knows: a layer's number is its place in this table.
        private static readonly string[] Names =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => WorldBounds();

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        // The point of the collider's solid nearest to p (p itself when inside), in world space.
        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        // The outward normal of the face that the point on the collider lies on.
        internal virtual Vector3 Normal(Vector3 p) => (p - transform.position).normalized;
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        internal static float MaxScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        // An oriented box given in the transform's local space.
        internal static Vector3 BoxClosest(Transform t, Vector3 center, Vector3 size, Vector3 p)
        {
            Vector3 l = t.InverseTransformPoint(p) - center, h = size * 0.5f;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return t.TransformPoint(center + l);
        }

        // The box's face nearest the point (in world metres): its local axis, turned into the world.
        internal static Vector3 BoxNormal(Transform t, Vector3 center, Vector3 size, Vector3 p)
        {
            Vector3 l = t.InverseTransformPoint(p) - center, s = t.lossyScale, n = Vector3.zero;
            float x = (size.x * 0.5f - Mathf.Abs(l.x)) * Mathf.Abs(s.x);
            float y = (size.y * 0.5f - Mathf.Abs(l.y)) * Mathf.Abs(s.y);
            float z = (size.z * 0.5f - Mathf.Abs(l.z)) * Mathf.Abs(s.z);
            if (x <= y && x <= z) n.x = Mathf.Sign(l.x); else if (y <= z) n.y = Mathf.Sign(l.y); else n.z = Mathf.Sign(l.z);
            return t.rotation * n;
        }

        internal static Bounds BoxBounds(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }
    }

    // A sphere of diameter 1 about the object's position, scaled with it.
    public class SphereCollider : Collider
    {
        private const float Radius = 0.5f;

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = transform.position, d = p - c;
            float r = Radius * MaxScale(transform), m = d.magnitude;
            return m <= r ? p : c + d / m * r;
        }
        internal override Bounds WorldBounds() => new Bounds(transform.position, Vector3.one * (2f * Radius * MaxScale(transform)));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        // The capsule runs along local y: the ends of its inner segment in world space, and its radius.
        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            float half = Mathf.Max(0f, height * 0.5f - radius);
            a = transform.TransformPoint(center + Vector3.up * half);
            b = transform.TransformPoint(center - Vector3.up * half);
            r = radius * MaxScale(transform);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Physics.OnSegment(a, b, p), d = p - q;
            float m = d.magnitude;
            return m <= r ? p : q + d / m * r;
        }
        internal override Vector3 Normal(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out _);
            return (p - Physics.OnSegment(a, b, p)).normalized;
        }
        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var bounds = new Bounds(a, Vector3.one * (2f * r));
            bounds.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bounds;
        }
    }

    // A box about the object's position (of size 1 unless set), scaled and turned with it.
    public class BoxCollider : Collider
    {
        internal Vector3 Center;
        internal Vector3 Size = Vector3.one;

        internal override Vector3 Closest(Vector3 p) => BoxClosest(transform, Center, Size, p);
        internal override Vector3 Normal(Vector3 p) => BoxNormal(transform, Center, Size, p);
        internal override Bounds WorldBounds() => BoxBounds(transform, Center, Size);
    }

    // Taken as the box of the mesh on the same object (a unit box when there is none).
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }

        private Bounds Box()
        {
            Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : new Bounds(Vector3.zero, Vector3.one);
        }
        internal override Vector3 Closest(Vector3 p) { Bounds b = Box(); return BoxClosest(transform, b.center, b.size, p); }
        internal override Vector3 Normal(Vector3 p) { Bounds b = Box(); return BoxNormal(transform, b.center, b.size, p); }
        internal override Bounds WorldBounds() { Bounds b = Box(); return BoxBounds(transform, b.center, b.size); }
    }

    // The ground: solid below its height at each (x, z).
    internal class GroundCollider : Collider
    {
        internal override Vector3 Closest(Vector3 p)
        {
            float h = Physics.GroundHeight(p.x, p.z);
            return p.y <= h ? p : new Vector3(p.x, h, p.z);
        }
        // Across the slope of the heights half a metre to either side.
        internal override Vector3 Normal(Vector3 p)
        {
            System.Func<float, float, float> h = Physics.GroundHeight;
            return new Vector3(h(p.x - 0.5f, p.z) - h(p.x + 0.5f, p.z), 1f, h(p.x, p.z - 0.5f) - h(p.x, p.z + 0.5f)).normalized;
        }
        internal override Bounds WorldBounds() => new Bounds(new Vector3(0f, -50f, 0f), new Vector3(2e7f, 100f, 2e7f));
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
    }

    public class Joint : Component { }

    public static class Physics
    {
        private const float Gravity = -9.81f;
        private static GameObject _ground;
        // The ground's height at (x, z), and the component the ground carries: the game's terrain
        // where its stand-in sets them.
        internal static System.Func<float, float, float> GroundHeight = (x, z) => 0f;
        internal static System.Type GroundComponent;

        // The ground on the terrain layer. It is kept out of the scene's list of objects, so
        // Engine.Clear and the Find calls never meet it.
        private static Collider Ground()
        {
            if (_ground == null)
            {
                _ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
                Engine.Live.Remove(_ground);
                _ground.AddComponent<GroundCollider>();
            }
            if (GroundComponent != null && _ground.GetComponent(GroundComponent) == null) _ground.AddComponent(GroundComponent);
            return _ground.GetComponent<Collider>();
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            var all = Engine.Live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Collider>()).ToList();
            all.Add(Ground());
            return all.Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        // Sweeps a sphere of radius r from o along the unit direction dir, up to max: the
        // distance to the first touch (0 when it starts touching), or -1 for a miss.
        private static float Sweep(Collider c, Vector3 o, Vector3 dir, float r, float max)
        {
            float t = 0f;
            for (int i = 0; i < 200 && t <= max; i++)
            {
                Vector3 p = o + dir * t;
                float d = (c.Closest(p) - p).magnitude - r;
                if (d < 1e-4f) return t;
                t += d;
            }
            return -1f;
        }

        // Every collider the swept sphere touches; with startInside false, those it starts in are left out.
        // A ray's normal is that of the face hit; a sphere's points from the touch to its centre.
        private static List<RaycastHit> Cast(Vector3 o, float r, Vector3 direction, float max, int layerMask,
            QueryTriggerInteraction q, bool startInside)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, q))
            {
                float t = Sweep(c, o, dir, r, max);
                if (t < 0f || t > max || t == 0f && !startInside) continue;
                Vector3 p = o + dir * t, point = c.Closest(p), n = p - point;
                float m = n.magnitude;
                hits.Add(new RaycastHit { point = point, normal = r == 0f ? c.Normal(point) : m > 1e-9f ? n / m : -dir, distance = t, collider = c });
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => (c.Closest(position) - position).magnitude <= radius).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => SegmentDistance(c, point0, point1) <= radius).ToArray();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        // Distance from a collider to a segment, by stepping between the nearest points of the two.
        private static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
        {
            Vector3 q = (a + b) * 0.5f;
            for (int i = 0; i < 16; i++) q = OnSegment(a, b, c.Closest(q));
            return (c.Closest(q) - q).magnitude;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }

        // One step of the bodies: each free body moves by its velocity, gaining speed downward
        // under gravity, and comes to rest on the ground (GroundHeight) when it falls onto it or
        // the ground rises under it.
        internal static void Step(float dt)
        {
            foreach (GameObject g in Engine.Live.ToArray())
            {
                if (!g.activeInHierarchy) continue;
                foreach (Rigidbody b in g.GetComponents<Rigidbody>())
                {
                    if (b.isKinematic) continue;
                    Vector3 v = b.linearVelocity;
                    if (b.useGravity) v.y += Gravity * dt;
                    Vector3 to = b.position + v * dt;
                    float ground = GroundHeight(to.x, to.z);
                    if (to.y < ground) { to.y = ground; v.y = 0f; }
                    b.linearVelocity = v;
                    b.position = to;
                }
            }
        }
    }
}
