// Stand-in for UnityEngine.Input and Cursor (engine not available here): key state set by UnityEngine.Host, edges per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        const int N = 512;
        static readonly bool[] s_hostDown = new bool[N], s_hostPressed = new bool[N], s_hostReleased = new bool[N];
        static readonly bool[] s_held = new bool[N], s_down = new bool[N], s_up = new bool[N];
        static bool s_any, s_anyDown;
        // Keys that went down this frame, in host order (the GUI stand-in may turn them into key events).
        internal static readonly List<KeyCode> s_downList = new List<KeyCode>();
        static readonly List<KeyCode> s_hostOrder = new List<KeyCode>();

        internal static void HostSet(KeyCode key, bool down)
        {
            int k = (int)key;
            if (k <= 0 || k >= N) return;
            if (down && !s_hostDown[k]) { s_hostPressed[k] = true; s_hostOrder.Add(key); }
            if (!down && s_hostDown[k]) s_hostReleased[k] = true;
            s_hostDown[k] = down;
        }
        internal static void BeginFrame()
        {
            s_any = s_anyDown = false;
            s_downList.Clear();
            for (int k = 0; k < N; k++)
            {
                s_down[k] = s_hostPressed[k];
                s_up[k] = s_hostReleased[k] && !s_hostDown[k];
                s_held[k] = s_hostDown[k] || s_hostPressed[k];
                s_hostPressed[k] = s_hostReleased[k] = false;
                if (s_held[k]) s_any = true;
                if (s_down[k]) s_anyDown = true;
            }
            s_downList.AddRange(s_hostOrder);
            s_hostOrder.Clear();
            inputString = "";
            foreach (var key in s_downList)
            {
                int k = (int)key;
                if (k >= 97 && k <= 122) inputString += (char)k;
                else if (k >= 48 && k <= 57) inputString += (char)k;
                else if (key == KeyCode.Space) inputString += " ";
            }
        }
        internal static void ResetAll()
        {
            Array.Clear(s_hostDown, 0, N); Array.Clear(s_hostPressed, 0, N); Array.Clear(s_hostReleased, 0, N);
            Array.Clear(s_held, 0, N); Array.Clear(s_down, 0, N); Array.Clear(s_up, 0, N);
            s_any = s_anyDown = false; s_downList.Clear(); s_hostOrder.Clear(); inputString = "";
            mouseScrollDelta = Vector2.zero;
        }

        static bool Ok(KeyCode key) { return (int)key > 0 && (int)key < N; }
        public static bool GetKey(KeyCode key) { return Ok(key) && s_held[(int)key]; }
        public static bool GetKeyDown(KeyCode key) { return Ok(key) && s_down[(int)key]; }
        public static bool GetKeyUp(KeyCode key) { return Ok(key) && s_up[(int)key]; }
        public static bool GetKey(string name) { return GetKey(Parse(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(Parse(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(Parse(name)); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        public static bool anyKey { get { return s_any; } }
        public static bool anyKeyDown { get { return s_anyDown; } }
        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition { get { return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f); } }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool mousePresent { get { return true; } }

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                default: return 0f;
            }
        }
        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }
        public static bool GetButton(string buttonName) { return Button(buttonName, s_held); }
        public static bool GetButtonDown(string buttonName) { return Button(buttonName, s_down); }
        public static bool GetButtonUp(string buttonName) { return Button(buttonName, s_up); }
        static bool Button(string b, bool[] set)
        {
            switch (b)
            {
                case "Fire1": return set[(int)KeyCode.LeftControl] || set[(int)KeyCode.Mouse0];
                case "Fire2": return set[(int)KeyCode.LeftAlt] || set[(int)KeyCode.Mouse1];
                case "Fire3": return set[(int)KeyCode.LeftShift] || set[(int)KeyCode.Mouse2];
                case "Jump": return set[(int)KeyCode.Space];
                case "Submit": return set[(int)KeyCode.Return] || set[(int)KeyCode.KeypadEnter];
                case "Cancel": return set[(int)KeyCode.Escape];
                default: return false;
            }
        }

        static KeyCode Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) return KeyCode.None;
            string n = name.ToLowerInvariant();
            if (n.Length == 1)
            {
                char c = n[0];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) return (KeyCode)c;
            }
            switch (n)
            {
                case "space": return KeyCode.Space;
                case "return": case "enter": return KeyCode.Return;
                case "escape": return KeyCode.Escape;
                case "tab": return KeyCode.Tab;
                case "backspace": return KeyCode.Backspace;
                case "delete": return KeyCode.Delete;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "mouse 0": return KeyCode.Mouse0;
                case "mouse 1": return KeyCode.Mouse1;
                case "mouse 2": return KeyCode.Mouse2;
            }
            if (n.Length >= 2 && n[0] == 'f' && int.TryParse(n.Substring(1), out int f) && f >= 1 && f <= 15) return KeyCode.F1 + (f - 1);
            if (n.StartsWith("[") && n.EndsWith("]") && n.Length == 3 && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            KeyCode k;
            if (Enum.TryParse(name, true, out k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
