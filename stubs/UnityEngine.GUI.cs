// Stands in for the Unity engine: the immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin,
// GUIUtility, GUILayoutUtility), Font, Screen and Cursor. Nothing is drawn. A control is pressed
// only when the host presses it: GUI.Press("label") before a frame makes the first Button
// drawn with that text in that frame's OnGUI return true, and GUI.Slide(n, value) makes the
// n-th HorizontalSlider of the frame return that value. Everything else returns what it is given.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextClipping { Overflow }

    public class Font : Object { }

    // Spacing that only layout would read; nothing is laid out here.
    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public Vector2 contentOffset { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onFocused = Copy(other.onFocused);
            border = other.border; padding = other.padding; margin = other.margin;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            contentOffset = other.contentOffset;
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        // The host's presses for the next frame, and this frame's count of controls drawn.
        private static readonly List<(string label, int nth)> _press = new List<(string, int)>();
        private static readonly Dictionary<int, float> _slide = new Dictionary<int, float>();
        private static readonly Dictionary<string, int> _drawn = new Dictionary<string, int>();
        private static int _sliders;

        /// <summary>The host: in the next frame's OnGUI, the nth button-like control drawn with
        /// this text (counting from 0) is clicked.</summary>
        public static void Press(string label, int nth = 0) { _press.Add((label, nth)); }
        /// <summary>The host: in the next frame's OnGUI, the nth horizontal slider drawn
        /// (counting from 0) is dragged to this value.</summary>
        public static void Slide(int nth, float value) { _slide[nth] = value; }

        internal static void BeginFrame() { _drawn.Clear(); _sliders = 0; }
        internal static void EndFrame() { _press.Clear(); _slide.Clear(); }

        // A button-like control with this text was drawn: is it the one the host pressed?
        internal static bool Clicked(string text)
        {
            text ??= "";
            _drawn.TryGetValue(text, out int n);
            _drawn[text] = n + 1;
            return _press.Contains((text, n));
        }

        internal static float Slider(float value, float min, float max)
        {
            int n = _sliders++;
            return _slide.TryGetValue(n, out float v) ? Mathf.Clamp(v, Mathf.Min(min, max), Mathf.Max(min, max)) : value;
        }

        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            func(id);
            return clientRect;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb,
            params GUILayoutOption[] options) => GUI.Slider(value, leftValue, rightValue);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal() { }
        public static void BeginHorizontal(GUIStyle style) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public static class GUIUtility
    {
        // Turns what is drawn after it by angle degrees about the pivot (screen points).
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint;
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
