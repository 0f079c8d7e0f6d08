// Stands in for the Unity engine: Time, Input (the keys, mouse buttons, mouse movement and
// scroll that the host holds for a frame), KeyCode and Debug.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// The host drives each frame: Time.Advance moves the clock, Input.BeginFrame makes the keys
    /// from Hold and the pending mouse movement and scroll current, and EndFrame clears that
    /// movement.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>(), _last = new HashSet<KeyCode>(), _next = new HashSet<KeyCode>();
        private static Vector2 _move, _nextMove;
        private static float _scroll, _nextScroll;

        /// <summary>The host: the keys and mouse buttons (Mouse0..) held from the next frame on.</summary>
        public static void Hold(params KeyCode[] keys) { _next = new HashSet<KeyCode>(keys); }
        /// <summary>The host: the mouse moves this much in the next frame.</summary>
        public static void MoveMouse(float dx, float dy) { _nextMove = new Vector2(dx, dy); }
        /// <summary>The host: the scroll wheel turns this much in the next frame.</summary>
        public static void Scroll(float amount) { _nextScroll = amount; }

        public static Vector3 mousePosition { get; set; }

        internal static void BeginFrame()
        {
            _last = _held;
            _held = new HashSet<KeyCode>(_next);
            _move = _nextMove; _scroll = _nextScroll;
            mousePosition += (Vector3)_move;
        }

        internal static void EndFrame() { _nextMove = Vector2.zero; _nextScroll = 0f; }

        public static bool GetKey(KeyCode k) => _held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => _held.Contains(k) && !_last.Contains(k);
        public static bool GetKeyUp(KeyCode k) => !_held.Contains(k) && _last.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);

        public static float GetAxis(string name)
        {
            // An unknown name gives 0 here, where Unity throws; Horizontal and Vertical read only
            // A/D and W/S as raw -1, 0 or 1, without Unity's smoothing or arrow keys.
            switch (name)
            {
                case "Mouse X": return _move.x;
                case "Mouse Y": return _move.y;
                case "Mouse ScrollWheel": return _scroll;
                case "Horizontal": return (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f);
                default: return 0f;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogException(Exception e) => System.Console.WriteLine("Exception: " + e);
    }
}
