/*
 * Draws a mech visor HUD with Unity's immediate-mode GUI. Callers fill a MechHudState and pass it
 * to Draw, which acts only on repaint events. Draw renders the frame and corner brackets, then the
 * reticle or hit marker at the aim point, a bracket on the locked target projected from world
 * space, the text readouts, the speed, the boost gauge, the weapon panel, the title and a blinking
 * low-boost warning. Every shape is the white texture stretched by the Line, LineRot, Seg and
 * Bracket helpers. These set GUI.color and leave it set, so Draw restores white at the end.
 */
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using ModdingForDummies.AssetManagement;
using Sirenix.Serialization;

namespace HorizonCar
{
    internal sealed class MechHudState
    {
        public float SpeedKmh;
        /// <summary>
        /// When true, the weapon bar fill and status text use Accent; otherwise they use Warn.
        /// </summary>
        public bool BarHot;
        /// <summary>
        /// Clamped to 0..1 when drawn. Below 0.15 the gauge turns Warn-coloured and the blinking
        /// warning appears.
        /// </summary>
        public float Boost01;
        /// <summary>
        /// The unit bracketed on screen; null, dead or rigless units get no bracket.
        /// </summary>
        public DataHandler Lock;
        public bool SightWarn;
        /// <summary>
        /// Sets the hit-marker alpha as HitMarker / 0.24, clamped: 0.12 gives half opacity, and 0
        /// or less draws nothing.
        /// </summary>
        public float HitMarker;
        public Color Accent = Color.white;
        /// <summary>
        /// Alpha 0.32 is used for the frame, hints, gauge track, weapon hint and title.
        /// </summary>
        public Color Dim = new Color(1f, 1f, 1f, 0.32f);
        public Color Warn = Color.white;
        public string Title = "";
        /// <summary>
        /// Empty arrays rather than null, because Draw reads their Length directly.
        /// </summary>
        public string[] Lines = new string[0];
        public string[] Hints = new string[0];
        public string WeaponName = "";
        public string WeaponStatus = "";
        public string WeaponHint = "";
        /// <summary>
        /// Negative hides the weapon bar; the status text is still drawn.
        /// </summary>
        public float Bar01 = -1f;
        public float SightX = -1f;        // screen pos of the FULL reticle; -1 = screen centre
        public float SightY = -1f;
        public float SightScale = 1f;     // 0 = no reticle
    }

    internal static class MechHud
    {
        static GUIStyle _text, _textR, _warn, _small;
        /// <summary>
        /// All four styles are created together, so checking _text alone tells whether they exist.
        /// </summary>
        static void EnsureStyles()
        {
            if (_text != null) return;
            _text = new GUIStyle { fontSize = 15, fontStyle = FontStyle.Bold };
            _text.normal.textColor = Color.white;
            _warn = new GUIStyle { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _warn.normal.textColor = Color.white;
            _textR = new GUIStyle { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            _textR.normal.textColor = Color.white;
            _small = new GUIStyle { fontSize = 12, fontStyle = FontStyle.Bold };
            _small.normal.textColor = Color.white;
        }
        /// <summary>
        /// Leaves GUI.color at c, which later GUI.Label calls inherit unless they set their own.
        /// </summary>
        public static void Line(float x, float y, float w, float h, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
        }
        // axis-aligned line of length `len` centred at (cx,cy), rotated `deg` (for reticle chevrons)
        public static void LineRot(float cx, float cy, float len, float t, float deg, Color c)
        {
            Matrix4x4 o = GUI.matrix;
            // Composes onto the current matrix: it translates to the centre, then rotates, so the
            // rect below is drawn centred on the origin.
            GUI.matrix = o * Matrix4x4.TRS(new Vector3(cx, cy, 0f), Quaternion.Euler(0f, 0f, deg), Vector3.one);
            GUI.color = c;
            GUI.DrawTexture(new Rect(-len * 0.5f, -t * 0.5f, len, t), Texture2D.whiteTexture);
            // Restores the previous matrix, otherwise every later draw would stay rotated.
            GUI.matrix = o;
        }
        // draw a line segment from (x0,y0) to (x1,y1) with thickness t
        public static void Seg(float x0, float y0, float x1, float y1, float t, Color c)
        {
            float dx = x1 - x0, dy = y1 - y0;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            // Segments shorter than 0.01 px are skipped. Example: from (0,0) to (30,40) gives
            // length 50, centre (15,20) and an angle of about 53°.
            if (len < 0.01f) return;
            LineRot((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, len, t, Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, c);
        }
        /// <summary>
        /// Two strips per corner form an L with arm length len and thickness t, placed just inside
        /// a w by h box centred on (cx,cy).
        /// </summary>
        public static void Bracket(float cx, float cy, float w, float h, float t, float len, Color c)
        {
            Line(cx - w / 2, cy - h / 2, len, t, c); Line(cx - w / 2, cy - h / 2, t, len, c);
            Line(cx + w / 2 - len, cy - h / 2, len, t, c); Line(cx + w / 2 - t, cy - h / 2, t, len, c);
            Line(cx - w / 2, cy + h / 2 - t, len, t, c); Line(cx - w / 2, cy + h / 2 - len, t, len, c);
            Line(cx + w / 2 - len, cy + h / 2 - t, len, t, c); Line(cx + w / 2 - t, cy + h / 2 - len, t, len, c);
        }
        // reticle built from chevron/diamond segments in GUI space.
        // s = scale factor.
        public static void Sight(float rx, float ry, float s, Color c)
        {
            // All offsets are reference pixels multiplied by u; at s = 1 the wings reach 200 px
            // each side and the diamond radius is 16.
            float u = s;                 // overall size
            float thickness = 2.4f * u;  // bar thickness
            // wing chevrons angling out from the gap (slanted to read as one V)
            Seg(rx - 200 * u, ry, rx - 158 * u, ry - 92 * u, thickness, c);   // left wing, upper
            Seg(rx - 200 * u, ry, rx - 158 * u, ry + 92 * u, thickness, c);   // left wing, lower
            Seg(rx + 200 * u, ry, rx + 158 * u, ry - 92 * u, thickness, c);   // right wing, upper
            Seg(rx + 200 * u, ry, rx + 158 * u, ry + 92 * u, thickness, c);   // right wing, lower
            // top and bottom bars
            Line(rx - 82 * u, ry - 166 * u - thickness * 0.5f, 164 * u, thickness, c);
            Line(rx - 82 * u, ry + 166 * u - thickness * 0.5f, 164 * u, thickness, c);
            Line(rx - thickness * 0.5f, ry - 132 * u, thickness, 54 * u, c);  // short top stub
            Line(rx - thickness * 0.5f, ry + 78 * u, thickness, 54 * u, c);   // short bottom stub
            Line(rx - 120 * u - thickness * 0.5f, ry - 40 * u, thickness, 80 * u, c);  // reference mark, left side
            Line(rx + 120 * u - thickness * 0.5f, ry - 40 * u, thickness, 80 * u, c);  // reference mark, right side
            Line(rx - 100 * u, ry - thickness * 0.5f, 56 * u, thickness, c);   // left arm
            Line(rx + 44 * u, ry - thickness * 0.5f, 56 * u, thickness, c);    // right arm
            // small side ticks
            Line(rx - 154 * u, ry - 3 * u, 7 * u, 6 * u, c);
            Line(rx + 147 * u, ry - 3 * u, 7 * u, 6 * u, c);
            // centre lock diamond (hollow)
            float r = 16 * u;
            Seg(rx, ry - r, rx + r, ry, thickness, c);
            Seg(rx + r, ry, rx, ry + r, thickness, c);
            Seg(rx, ry + r, rx - r, ry, thickness, c);
            Seg(rx - r, ry, rx, ry - r, thickness, c);
        }
        public static void Draw(MechHudState s)
        {
            // OnGUI also fires for layout and input events, so drawing happens only once, on
            // repaint.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            EnsureStyles();
            float w = Screen.width, h = Screen.height;
            Color c = s.Accent, d = s.Dim, e = s.Warn;
            float m = 16f;
            // edge frame + corner brackets of the visor
            Line(m, m, w - 2 * m, 1.5f, d); Line(m, h - m - 1.5f, w - 2 * m, 1.5f, d);
            Line(m, m, 1.5f, h - 2 * m, d); Line(w - m - 1.5f, m, 1.5f, h - 2 * m, d);
            // Each corner bracket is a 52 px square whose centre sits 26 px inside the margin, so
            // it touches the frame.
            Bracket(m + 26, m + 26, 52, 52, 3f, 15f, c);
            Bracket(w - m - 26, m + 26, 52, 52, 3f, 15f, c);
            Bracket(m + 26, h - m - 26, 52, 52, 3f, 15f, c);
            Bracket(w - m - 26, h - m - 26, 52, 52, 3f, 15f, c);
            // reticle follows the shared aim point (s.SightX/Y); in first-person view it is
            // not drawn and the hit marker sits at the screen centre.
            float cx = w * 0.5f;
            // A SightScale of 0 or less also suppresses the hit marker, since both are drawn
            // inside this block.
            if (s.SightScale > 0f)
            {
                bool firstPerson = CarManager.FirstPersonView;
                float sx = firstPerson ? cx : (s.SightX >= 0f ? s.SightX : cx);
                float sy = firstPerson ? h * 0.5f : (s.SightY >= 0f ? s.SightY : h * 0.5f);
                if (!firstPerson)
                    Sight(sx, sy, Mathf.Max(0.55f, h / 1080f) * s.SightScale, s.SightWarn ? e : c);
                if (s.HitMarker > 0f)
                {
                    float k = Mathf.Clamp01(s.HitMarker / 0.24f);
                    Color hc = new Color(e.r, e.g, e.b, k);
                    // g is the gap from the aim point and L the arm length; the eight strips form
                    // four L-shaped corners.
                    float hy = sy, g = 4f, L = 6f, t = 1.7f;
                    Line(sx - g - L, hy - g - t * 0.5f, L, t, hc); Line(sx - g - t * 0.5f, hy - g - L, t, L, hc);
                    Line(sx + g, hy - g - t * 0.5f, L, t, hc); Line(sx + g - t * 0.5f, hy - g - L, t, L, hc);
                    Line(sx - g - L, hy + g - t * 0.5f, L, t, hc); Line(sx - g - t * 0.5f, hy + g, t, L, hc);
                    Line(sx + g, hy + g - t * 0.5f, L, t, hc); Line(sx + g - t * 0.5f, hy + g, t, L, hc);
                }
            }
            // enemy target bracket at 3D position
            var dh = s.Lock;
            if (dh != null && !dh.Dead && dh.mainRig != null && Camera.main != null)
            {
                // Projects a point 1.2 units above the target rig.
                Vector3 sp = Camera.main.WorldToScreenPoint(dh.mainRig.position + Vector3.up * 1.2f);
                // Points behind the camera have negative z and are skipped.
                if (sp.z > 0f)
                {
                    // GUI y runs downward while screen y runs upward, hence the flip. Size is 1400
                    // / depth clamped to 26..170: depth 20 gives 70, depth 5 gives 170, and depth
                    // 100 gives 26. The label shows this camera depth, not straight-line distance.
                    float tx = sp.x, ty = h - sp.y, size = Mathf.Clamp(1400f / sp.z, 26f, 170f);
                    Bracket(tx, ty, size, size, 2.5f, size * 0.28f, e);
                    GUI.color = e;
                    GUI.Label(new Rect(tx + size * 0.6f, ty - size * 0.5f - 4, 220, 22), "TGT " + sp.z.ToString("F0") + "m", _text);
                }
            }
            // ---- readouts (left block) ----
            float top = h * 0.30f;
            GUI.color = c;
            for (int i = 0; i < s.Lines.Length; i++) GUI.Label(new Rect(m + 40, top + 26 * i, 640, 24), s.Lines[i], _text);
            GUI.color = d;
            for (int i = 0; i < s.Hints.Length; i++) GUI.Label(new Rect(m + 40, top + 26 * (s.Lines.Length + i), 640, 22), s.Hints[i], _text);
            // ---- speed (right) ----
            GUI.color = c;
            GUI.Label(new Rect(w - m - 40 - 300, top, 300, 24), "SPD  " + Mathf.RoundToInt(s.SpeedKmh) + " km/h", _textR);
            // ---- boost gauge (right-centre) ----
            float gh = 190f, gx = w - m - 58, gy = h * 0.5f - gh * 0.5f;
            Line(gx, gy, 12, gh, d);
            // The fill grows upward from the bottom: Boost01 = 0.5 gives 95 px.
            float bh = gh * Mathf.Clamp01(s.Boost01);
            Line(gx + 1.5f, gy + gh - bh, 9, bh, s.Boost01 < 0.15f ? e : c);
            GUI.color = c; GUI.Label(new Rect(gx - 20, gy + gh + 8, 80, 22), "THR", _text);
            // ---- weapon panel (bottom right) ----
            float pw = 264f, ph = 100f, px = w - m - 24 - pw, py = h - m - 24 - ph;
            // A nearly transparent panel background; GUI.color is set first so the same value can
            // be passed to Line.
            GUI.color = new Color(1f, 1f, 1f, 0.06f);
            Line(px, py, pw, ph, GUI.color);
            Line(px, py, pw, 1.5f, d); Line(px, py + ph - 1.5f, pw, 1.5f, d);
            Line(px, py, 1.5f, ph, d); Line(px + pw - 1.5f, py, 1.5f, ph, d);
            Bracket(px + pw * 0.5f, py + ph * 0.5f, pw - 14f, ph - 14f, 2f, 12f, c);
            GUI.color = c; GUI.Label(new Rect(px + 12, py + 8, pw - 24, 22), "WPN  " + s.WeaponName, _text);
            if (s.Bar01 >= 0f)
            {
                float bw = pw - 24f;
                Line(px + 12, py + 36, bw, 10f, d);
                GUI.color = s.BarHot ? c : e;
                Line(px + 12, py + 36, bw * Mathf.Clamp01(s.Bar01), 10f, GUI.color);
            }
            GUI.color = s.BarHot ? c : e; GUI.Label(new Rect(px + 12, py + 50, pw - 24, 20), s.WeaponStatus, _text);
            GUI.color = d;
            GUI.Label(new Rect(px + 12, py + 72, pw - 24, 20), s.WeaponHint, _small);
            // ---- mode title (top centre) ----
            GUI.color = d; GUI.Label(new Rect(w * 0.5f - 200, m + 8, 400, 22), s.Title, _text);
            // ---- low boost warning ----
            if (s.Boost01 < 0.15f && (Time.time * 3f) % 1f < 0.65f)
            {
                GUI.color = e; GUI.Label(new Rect(w * 0.5f - 160, h * 0.3f, 320, 30), "! BOOST EMPTY !", _warn);
            }
            // Resets the tint so GUI drawn after the HUD is not coloured by the last Line or
            // label.
            GUI.color = Color.white;
        }
    }
}
