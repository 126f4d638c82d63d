// Stand-in for UnityEngine.Input and Cursor (engine not available here): key state set by UnityEngine.Host, edges per frame.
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
        }
        internal static void ResetAll()
        {
            Array.Clear(s_hostDown, 0, N); Array.Clear(s_hostPressed, 0, N);
            Array.Clear(s_held, 0, N); Array.Clear(s_down, 0, N);
            s_downList.Clear(); s_hostOrder.Clear();
        }

        static bool Ok(KeyCode key) { return (int)key > 0 && (int)key < N; }
        public static bool GetKey(KeyCode key) { return Ok(key) && s_held[(int)key]; }
        public static bool GetKeyDown(KeyCode key) { return Ok(key) && s_down[(int)key]; }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static Vector3 mousePosition { get { return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f); } }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
