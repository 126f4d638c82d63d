// Stand-in for UnityEngine.Input and Cursor (engine not available here): key and mouse state set by UnityEngine.Host,
// edges and mouse motion per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        const int N = 512;
        static readonly bool[] _hostDown = new bool[N], _hostPressed = new bool[N];
        static readonly bool[] _held = new bool[N], _down = new bool[N];
        // Keys that went down this frame, in host order (the GUI stand-in may turn them into key events).
        internal static readonly List<KeyCode> _downList = new List<KeyCode>();
        static readonly List<KeyCode> _hostOrder = new List<KeyCode>();
        static Vector2 _mouse = Centre, _hostMotion, _motion;
        static Vector2 Centre => new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

        // The pointer moves by (dx, dy) pixels (y up); the motion shows in the next frame's mouse axes.
        internal static void HostMoveMouse(Vector2 delta) { _mouse += delta; _hostMotion += delta; }
        internal static void HostPointMouse(Vector2 position) { _mouse = position; }

        internal static void HostSet(KeyCode key, bool down)
        {
            int k = (int)key;
            if (k <= 0 || k >= N) return;
            if (down && !_hostDown[k]) { _hostPressed[k] = true; _hostOrder.Add(key); }
            _hostDown[k] = down;
        }
        internal static void BeginFrame()
        {
            _downList.Clear();
            for (int k = 0; k < N; k++)
            {
                _down[k] = _hostPressed[k];
                _held[k] = _hostDown[k] || _hostPressed[k];
                _hostPressed[k] = false;
            }
            _downList.AddRange(_hostOrder);
            _hostOrder.Clear();
            _motion = _hostMotion;
            _hostMotion = Vector2.zero;
        }
        internal static void ResetAll()
        {
            Array.Clear(_hostDown, 0, N); Array.Clear(_hostPressed, 0, N);
            Array.Clear(_held, 0, N); Array.Clear(_down, 0, N);
            _downList.Clear(); _hostOrder.Clear();
            _mouse = Centre; _hostMotion = _motion = Vector2.zero;
        }

        static bool Ok(KeyCode key) { return (int)key > 0 && (int)key < N; }
        public static bool GetKey(KeyCode key) { return Ok(key) && _held[(int)key]; }
        public static bool GetKeyDown(KeyCode key) { return Ok(key) && _down[(int)key]; }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static Vector3 mousePosition { get { return _mouse; } }

        // The mouse axes with the engine's default settings: this frame's motion in pixels times 0.1.
        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse X") return _motion.x * 0.1f;
            if (axisName == "Mouse Y") return _motion.y * 0.1f;
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
