// Stand-in for UnityEngine's immediate-mode GUI (engine not available here): the calls draw nothing; the text
// shown in the Repaint pass is recorded one line a call (and each button with its rect), typed text reaches the
// focused text field, and a left mouse press is a MouseDown pass that the button under the pointer takes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each frame, RunFrame first runs every queued pass: a MouseDown from a left press, and
    /// KeyDowns from TypeText. It then runs one Repaint pass and keeps that pass's shown text and
    /// buttons. BeginPass resets the control counter, so a control is keyed by its
    /// SetNextControlName name or by its call order, and it keeps the same key in every pass.
    /// </summary>
    public class GUI
    {
        static GUISkin _skin;
        static List<string> _lines;                      // non-null only during the Repaint pass
        static List<(string, Rect)> _buttons;
        static readonly Queue<Event> _queued = new Queue<Event>();
        static readonly Dictionary<string, string> _typed = new Dictionary<string, string>();
        static string _nextName, _focus, _lastField;
        static int _controlIndex;

        internal static List<string> _lastFrameLines = new List<string>();
        internal static List<(string text, Rect rect)> _lastFrameButtons = new List<(string, Rect)>();

        public static GUISkin skin { get { return _skin ?? (_skin = new GUISkin()); } }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) { Show(text); }
        public static void Label(Rect position, string text, GUIStyle style) { Show(text); }
        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            NextKey();
            Show(text);
            if (_buttons != null) _buttons.Add((text, position));
            // The pointer in GUI space counts y down from the top.
            Event e = Event.current;
            // Here a press alone makes the button return true, while Unity's GUI.Button returns
            // true only when the mouse is released over it.
            if (e.type != EventType.MouseDown || !position.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y))) return false;
            e.Use();
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string key = NextKey();
            _lastField = key;
            if (_typed.TryGetValue(key, out string typed))
            {
                _typed.Remove(key);
                text = (text ?? "") + typed;
                // Typed text arrives in one piece, is appended to the end and is cut to maxLength,
                // whereas Unity's text field takes one KeyDown per character at the caret.
                if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            }
            Show(text);
            return text;
        }

        public static void SetNextControlName(string name) { _nextName = name; }
        public static void FocusControl(string name) { _focus = string.IsNullOrEmpty(name) ? null : name; }

        // A keyboard control is known by its SetNextControlName name, or else by its order in the pass.
        static string NextKey()
        {
            string key = _nextName ?? "#" + _controlIndex;
            _nextName = null;
            _controlIndex++;
            return key;
        }

        static void Show(string text)
        {
            if (_lines != null && !string.IsNullOrEmpty(text)) _lines.Add(text);
        }

        static void BeginPass(Event e)
        {
            Event.current = e;
            _controlIndex = 0;
            _nextName = null;
            color = Color.white;
            matrix = Matrix4x4.identity;
        }

        internal static void RunFrame(Action callAllOnGUI)
        {
            try
            {
                if (Input.GetMouseButtonDown(0)) _queued.Enqueue(new Event(EventType.MouseDown));
                while (_queued.Count > 0)
                {
                    BeginPass(_queued.Dequeue());
                    callAllOnGUI();
                }
                var lines = new List<string>();
                var buttons = new List<(string, Rect)>();
                BeginPass(new Event(EventType.Repaint));
                _lines = lines;
                _buttons = buttons;
                callAllOnGUI();
                _lastFrameLines = lines;
                _lastFrameButtons = buttons;
            }
            finally
            {
                _lines = null;
                _buttons = null;
                Event.current = new Event(EventType.Repaint);
            }
        }

        // The text goes to the focused field (or the last one drawn) on the next pass, then Return is pressed.
        internal static void TypeText(string text)
        {
            string key = _focus ?? _lastField ?? "#0";
            _typed[key] = (_typed.TryGetValue(key, out string had) ? had : "") + text;
            _queued.Enqueue(new Event(EventType.KeyDown) { keyCode = KeyCode.Return, character = '\n' });
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            font = other.font;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "", fontSize = size };
        }
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    public sealed class Screen
    {
        /// <summary>
        /// The size is fixed here, whereas Unity reports the real window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
