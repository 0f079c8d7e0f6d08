// Stands in for the Unity engine: the object model (Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, ScriptableObject) and the frame loop (Engine) that the
// example and the tests call in place of the engine's own. Not the engine: a plain stand-in
// that lets the mod's code run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model and frame loop. Every GameObject registers itself in
    /// Engine.Live when it is made, and its components sit in GameObject.Components. Engine.Frame
    /// walks the live behaviours and uses reflection to run Start, FixedUpdate, Update, the
    /// coroutines, LateUpdate and OnGUI, in that order. Activation and AddComponent reach
    /// Engine.Awaken, which runs Awake and OnEnable, and destruction runs through OnDestroyed.
    /// Instantiate copies a whole hierarchy member by member, then points object fields at the
    /// matching copies.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId = 1;
        private int _id = _nextId++;
        internal bool Destroyed;
        // The objects made outside the scene (fonts, materials, textures, ...), for Resources.
        private static readonly List<WeakReference<Object>> _made = new List<WeakReference<Object>>();

        public Object() { if (!(this is Component) && !(this is GameObject)) _made.Add(new WeakReference<Object>(this)); }

        internal static IEnumerable<Object> Made()
        {
            _made.RemoveAll(w => !w.TryGetTarget(out Object o) || o.Destroyed);
            return _made.Select(w => w.TryGetTarget(out Object o) ? o : null).Where(o => o != null).ToList();
        }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => ReferenceEquals(this, other)
            || other == null && Destroyed;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) && Dead(b)) return true;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) { Engine.Later(Time.time + t, () => Destroy(obj)); return; }
            // A zero delay destroys the object at once here, as DestroyImmediate does. Unity waits
            // until after the current Update loop, so the object still reads as alive for the rest
            // of that frame.
            obj.OnDestroyed();
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// Does nothing in this stub. Unity moves the object to a scene of its own so that loading
        /// another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void OnDestroyed() { Destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Copy(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Copy(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Engine.Copy(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Engine.Copy(original, position, rotation, parent);
        public static Object Instantiate(Object original) => Engine.Copy(original, null, null, null);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
            => Engine.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().Where(c => !Dead(c)).ToArray();
        public static Object[] FindObjectsOfType(Type type)
            => Engine.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).Where(c => type.IsInstanceOfType(c) && !Dead(c)).ToArray();

        // A copy of this object with its own id; types that hold arrays or other state of their
        // own copy it too.
        internal virtual Object Duplicate()
        {
            var o = (Object)MemberwiseClone();
            o._id = _nextId++;
            if (!(o is Component)) _made.Add(new WeakReference<Object>(o));
            return o;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity runs a ScriptableObject's Awake and OnEnable when it is created. This stub only
        /// constructs the object and calls neither.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            Components.Add(transform);
            Engine.Live.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, deactivating never calls OnDisable. Reactivating only reaches Awaken,
        /// which skips behaviours already awoken, so OnEnable runs once per behaviour and not on
        /// every activation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Engine.Wake(this);
        }

        public bool CompareTag(string t) => tag == t;

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// This stub ignores includeInactive here and in GetComponentsInParent, so every GameObject
        /// up to the root is searched. Unity skips inactive ones by default.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.Children.ToArray()) Collect(child, includeInactive, found);
        }

        public static GameObject Find(string name) => Engine.Live.FirstOrDefault(g => !g.Destroyed && g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: case PrimitiveType.Plane: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.OnDestroyed();
            foreach (Component c in Components.ToArray()) c.OnDestroyed();
            base.OnDestroyed();
            transform.SetParent(null);
            Engine.Live.Remove(this);
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        internal void Attach(GameObject go) { _gameObject = go; }

        public GameObject gameObject => _gameObject;
        // As in the engine, a destroyed component's transform can no longer be read.
        public Transform transform => Destroyed ? throw new MissingReferenceException(GetType().Name + " has been destroyed") : _gameObject?.transform;
        public override string name { get => _gameObject?.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            // Only OnDestroy is called here. Unity first calls OnDisable on a behaviour that was
            // active and enabled.
            if (this is MonoBehaviour mb) Engine.Call(mb, "OnDestroy");
            base.OnDestroyed();
            _gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                    Engine.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;

        /// <summary>
        /// Starts the routine even when the GameObject is inactive or the behaviour is disabled.
        /// Unity refuses in that case and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal float WaitUntil;
        internal Coroutine WaitFor;
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p == null ? null : p;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        private static float Div(float a, float b) => Mathf.Approximately(b, 0f) ? a : a / b;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.Normalized(); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).Normalized();
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        public void Rotate(Vector3 eulers) => localRotation = _localRotation * Quaternion.Euler(eulers);
        public void Rotate(Vector3 eulers, Space space)
        {
            if (space == Space.Self) Rotate(eulers); else rotation = Quaternion.Euler(eulers) * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) Rotate(axis, angle); else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            Vector3 d = target - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void LookAt(Transform target) => LookAt(target.position);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

    }

    public enum Space { World, Self }

    /// <summary>
    /// The host's side of the engine: the scene's live objects and one frame of the loop. The
    /// example and the tests call Frame in place of the engine.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<(float at, Action act)> Pending = new List<(float, Action)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every live GameObject, in the order they were made.</summary>
        public static IReadOnlyList<GameObject> Objects => Live;

        /// <summary>Runs one frame: time moves on by dt, then Start, FixedUpdate, the bodies'
        /// movement, Update, the coroutines, LateUpdate and OnGUI of every live, enabled behaviour.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            foreach (var p in Pending.Where(p => p.at <= Time.time).ToList()) { Pending.Remove(p); p.act(); }
            var all = Behaviours();
            foreach (var b in all) if (Runs(b) && !b.Started) { b.Started = true; Run(b, "Start"); }
            // FixedUpdate and Physics.Step run exactly once a frame with the frame's dt. Unity
            // runs them zero or more times a frame to keep a fixed timestep.
            foreach (var b in all) if (Runs(b)) Call(b, "FixedUpdate");
            Physics.Step(dt);
            foreach (var b in all) if (Runs(b)) Call(b, "Update");
            foreach (var c in Routines.ToList())
                if (!c.Done && c.Owner.isActiveAndEnabled && c.WaitUntil <= Time.time && (c.WaitFor == null || c.WaitFor.Done)) Step(c);
            Routines.RemoveAll(c => c.Done);
            foreach (var b in all) if (Runs(b)) Call(b, "LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame here. Unity calls it once for each GUI event, which is at
            // least a layout pass and a repaint pass.
            foreach (var b in Behaviours()) if (Runs(b)) Call(b, "OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
        }

        /// <summary>Destroys every live object and clears the loop's queues.</summary>
        public static void Clear()
        {
            foreach (var g in Live.ToArray()) Object.Destroy(g);
            Live.Clear(); Routines.Clear(); Pending.Clear();
        }

        private static List<MonoBehaviour> Behaviours()
            => Live.ToArray().SelectMany(g => g.Components.ToArray()).OfType<MonoBehaviour>().ToList();

        private static bool Runs(MonoBehaviour b) => !b.Destroyed && b.isActiveAndEnabled;

        internal static void Later(float at, Action act) => Pending.Add((at, act));

        private static MethodInfo Find(Type t, string name)
        {
            if (Methods.TryGetValue((t, name), out var m)) return m;
            for (Type k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Methods[(t, name)] = m;
        }

        internal static void Call(MonoBehaviour b, string name) => Run(b, name);

        private static void Run(MonoBehaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            if (m == null) return;
            object r;
            // As in the engine, an exception in one behaviour is logged and the frame goes on.
            try { r = m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return; }
            if (r is IEnumerator routine) b.StartCoroutine(routine);
        }

        internal static void Awaken(Component c)
        {
            if (c is MonoBehaviour b && !b.Awoken)
            {
                b.Awoken = true;
                Run(b, "Awake");
                if (b.enabled && !b.Destroyed) Run(b, "OnEnable");
            }
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.Components.ToArray()) Awaken(c);
            foreach (Transform child in go.transform.Children.ToArray()) Wake(child.gameObject);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Routines.Push(routine);
            Step(c);
            if (!c.Done) Routines.Add(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner) { foreach (var c in Routines.Where(c => c.Owner == owner)) c.Done = true; }

        private static void Step(Coroutine c)
        {
            c.WaitFor = null;
            while (c.Routines.Count > 0)
            {
                IEnumerator top = c.Routines.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Done = true; return; }
                if (!more) { c.Routines.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.WaitUntil = Time.time + w.Seconds; return;
                    case Coroutine inner: if (!inner.Done) { c.WaitFor = inner; return; } continue;
                    case IEnumerator nested: c.Routines.Push(nested); continue;
                    default: return;
                }
            }
            c.Done = true;
        }

        internal static Object Copy(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (original is Component comp) return ((GameObject)Copy(comp.gameObject, position, rotation, parent)).Components
                .First(x => x.GetType() == comp.GetType() && comp.gameObject.Components.IndexOf(comp) == x.gameObject.Components.IndexOf(x));
            if (!(original is GameObject go))
            {
                Object o = original.Duplicate();
                o.name = original.name + "(Clone)";
                return o;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = Clone(go, map);
            foreach (var kv in map.ToList())
                if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            clone.name = go.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            Wake(clone);
            return clone;
        }

        private static GameObject Clone(GameObject go, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(go.name) { layer = go.layer, tag = go.tag };
            if (!go.activeSelf) copy.SetActive(false);
            map[go] = copy; map[go.transform] = copy.transform;
            copy.transform.localPosition = go.transform.localPosition;
            copy.transform.localRotation = go.transform.localRotation;
            copy.transform.localScale = go.transform.localScale;
            foreach (var c in go.Components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field. Unity's Instantiate copies only serialized
                // fields and leaves the rest at the values a new instance starts with.
                var cc = (Component)c.Duplicate();
                if (cc is MonoBehaviour mb) { mb.Awoken = false; mb.Started = false; }
                cc.Attach(copy);
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in go.transform.Children)
            {
                GameObject cg = Clone(child.gameObject, map);
                cg.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var n))
                        f.SetValue(c, n);
        }
    }
}
