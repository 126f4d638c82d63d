// Stand-in for UnityEngine.Input and Cursor (engine not available here): key and mouse state set by UnityEngine.Host,
// edges and mouse motion per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        const int N = 512;
        static readonly bool[] s_hostDown = new bool[N], s_hostPressed = new bool[N];
        static readonly bool[] s_held = new bool[N], s_down = new bool[N];
        // Keys that went down this frame, in host order (the GUI stand-in may turn them into key events).
        internal static readonly List<KeyCode> s_downList = new List<KeyCode>();
        static readonly List<KeyCode> s_hostOrder = new List<KeyCode>();
        static Vector2 s_mouse = Centre, s_hostMotion, s_motion;
        static Vector2 Centre => new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

        // The pointer moves by (dx, dy) pixels (y up); the motion shows in the next frame's mouse axes.
        internal static void HostMoveMouse(Vector2 delta) { s_mouse += delta; s_hostMotion += delta; }
        internal static void HostPointMouse(Vector2 position) { s_mouse = position; }

        internal static void HostSet(KeyCode key, bool down)
        {
            int k = (int)key;
            if (k <= 0 || k >= N) return;
            if (down && !s_hostDown[k]) { s_hostPressed[k] = true; s_hostOrder.Add(key); }
            s_hostDown[k] = down;
        }
        internal static void BeginFrame()
        {
            s_downList.Clear();
            for (int k = 0; k < N; k++)
            {
                s_down[k] = s_hostPressed[k];
                s_held[k] = s_hostDown[k] || s_hostPressed[k];
                s_hostPressed[k] = false;
            }
            s_downList.AddRange(s_hostOrder);
            s_hostOrder.Clear();
            s_motion = s_hostMotion;
            s_hostMotion = Vector2.zero;
        }
        internal static void ResetAll()
        {
            Array.Clear(s_hostDown, 0, N); Array.Clear(s_hostPressed, 0, N);
            Array.Clear(s_held, 0, N); Array.Clear(s_down, 0, N);
            s_downList.Clear(); s_hostOrder.Clear();
            s_mouse = Centre; s_hostMotion = s_motion = Vector2.zero;
        }

        static bool Ok(KeyCode key) { return (int)key > 0 && (int)key < N; }
        public static bool GetKey(KeyCode key) { return Ok(key) && s_held[(int)key]; }
        public static bool GetKeyDown(KeyCode key) { return Ok(key) && s_down[(int)key]; }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static Vector3 mousePosition { get { return s_mouse; } }

        // The mouse axes with the engine's default settings: this frame's motion in pixels times 0.1.
        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse X") return s_motion.x * 0.1f;
            if (axisName == "Mouse Y") return s_motion.y * 0.1f;
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1 }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
