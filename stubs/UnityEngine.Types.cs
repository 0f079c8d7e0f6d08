// Stands in for the Unity engine: components and classes with no behaviour of their own.
namespace UnityEngine
{
    public class Collider : Component { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class BoxCollider : Collider { }
    public class MeshCollider : Collider { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class MeshFilter : Component { }
    public class Cloth : Component { }
    public class Rigidbody : Component { }
    public class Light : Behaviour { }
    public class Animator : Behaviour { }
    public class ParticleSystem : Component { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
    public class Font : Object { }
    public class Mesh : Object { }
    public class AudioClip : Object { }
    public class AnimationClip : Object { }
    public class Gradient { }
    public class GUIStyle { }
    public struct RaycastHit { }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public static class GUI
    {
        internal static void BeginFrame() { }
        internal static void EndFrame() { }
    }
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } }
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }
