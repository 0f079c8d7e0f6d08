// Stands in for the Unity engine: rendering (renderers, materials, shaders, textures, sprites,
// meshes, lights, line and trail renderers, cloth, the camera) and the colour and curve types
// they take. Property bags that draw nothing; a Material keeps the values set on it, a Mesh its
// vertices and bounds, a LineRenderer its points, and the Camera projects points onto the screen.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Rendering types that answer from the values kept on them; where they differ from Unity, the
    /// comments below say so.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public struct Color32
    {
        public byte r, g, b, a;

        private static byte B(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32 { r = B(c.r), g = B(c.g), b = B(c.b), a = B(c.a) };
    }

    // Gradients and curves are only handed to renderers and particle modules, which draw nothing,
    // so they keep no keys.
    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>
        /// Never null here: an unknown name makes a Shader kept for that name, whereas Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out Shader s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// The format and mip flag are dropped, and SetPixel and Apply below do nothing, so no
        /// pixel is kept as Unity would keep it.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// Pivot and pixelsPerUnit are dropped; Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, textureRect = rect };
    }

    // A material keeps every value set on it by name; color is "_Color" and mainTexture "_MainTex".
    public class Material : Object
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// True only for names set on this material or copied from its source, whereas Unity asks
        /// whether the shader has the property.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(name);
        public void SetColor(string name, Color value) { _values[name] = value; }
        public Color GetColor(string name) => _values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) { _values[name] = value; }
        public void SetFloatArray(string name, float[] values) { _values[name] = values; }
        public void SetTexture(string name, Texture value) { _values[name] = value; }
        public Texture GetTexture(string name) => _values.TryGetValue(name, out object v) ? v as Texture : null;

        internal override Object Duplicate()
        {
            var m = (Material)base.Duplicate();
            m._values = new Dictionary<string, object>(_values);
            return m;
        }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; }
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) { _vertices = inVertices.ToArray(); }
        /// <summary>
        /// UVs and triangles are dropped, unlike Unity, which stores them on the mesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }

        // The renderer's own copies of its materials, made the first time they are asked for.
        public Material[] materials
        {
            get
            {
                if (!_instanced) { _materials = _materials.Select(m => m == null ? null : new Material(m)).ToArray(); _instanced = true; }
                return (Material[])_materials.Clone();
            }
            set { sharedMaterials = value; _instanced = true; }
        }
        public Material material
        {
            get { Material[] m = materials; return m.Length > 0 ? m[0] : null; }
            set { sharedMaterial = value; _instanced = true; }
        }

        // The box of the mesh on the same object, in world space.
        public Bounds bounds
        {
            get
            {
                // Only a MeshFilter's mesh counts, so line, trail and particle renderers get a
                // zero-size box at the object's position rather than the box of what Unity draws.
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? new Bounds(transform.position, Vector3.zero) : Collider.BoxBounds(transform, m.bounds.center, m.bounds.size);
            }
        }

        internal override Object Duplicate()
        {
            var r = (Renderer)base.Duplicate();
            r._materials = (Material[])_materials.Clone();
            return r;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        /// <summary>
        /// Kept apart from the start and end widths and colours, and null until set; in Unity these
        /// are the same settings, so setting one changes the other.
        /// </summary>
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set { var p = new Vector3[value]; System.Array.Copy(_positions, p, Mathf.Min(value, _positions.Length)); _positions = p; }
        }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions) { System.Array.Copy(positions, _positions, Mathf.Min(positions.Length, _positions.Length)); }

        internal override Object Duplicate()
        {
            var l = (LineRenderer)base.Duplicate();
            l._positions = (Vector3[])_positions.Clone();
            return l;
        }
    }

    public enum LineTextureMode { Stretch }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public LineTextureMode textureMode { get; set; }
        public bool emitting { get; set; } = true;
    }

    public enum LightType { Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public void ClearTransformMotion() { }
    }

    public class Camera : Behaviour
    {
        /// <summary>The camera the scene is seen through; the host sets it.</summary>
        public static Camera main { get; set; }

        public float fieldOfView { get; set; } = 60f;

        // A pinhole projection: x and y in screen pixels (origin bottom left), z the distance in
        // front of the camera (negative behind it). fieldOfView is the vertical angle.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(Screen.width * 0.5f + l.x / z * f, Screen.height * 0.5f + l.y / z * f, l.z);
        }
    }
}
