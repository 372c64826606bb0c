// Stand-in for UnityEngine.GUI / GUIUtility (Unity engine): immediate-mode controls that draw nothing; each control is recorded for StandIn.Gui on Repaint and answers the host's click, typed text or slider value; keyboard focus goes to text fields only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        static GUISkin _skin, _default;
        public static GUISkin skin { get => _skin ? _skin : _skin = Default; set => _skin = value; }
        static GUISkin Default => _default ? _default : _default = new GUISkin { name = "default" };

        // Per pass: control ids, ordinals of (kind, text) for the host's clicks, text-field count, offsets of open areas/scroll views.
        internal static int ids, fields;
        static readonly Dictionary<string, int> ords = new Dictionary<string, int>();
        internal static readonly List<Vector2> clips = new List<Vector2>();
        internal static string focus, lastField, nextName;
        static bool focusSeen, fieldHit;

        internal static void Begin()
        {
            color = backgroundColor = Color.white; enabled = true; matrix = Matrix4x4.identity; _skin = null;
            ids = fields = 0; ords.Clear(); clips.Clear(); nextName = null; focusSeen = fieldHit = false;
        }
        internal static void End(Event e)
        {
            if (e.rawType == EventType.MouseDown && !fieldHit) focus = null;
            if (!focusSeen) GUIUtility.kc = 0;
        }

        internal static Vector2 Offset { get { var o = Vector2.zero; foreach (var c in clips) o += c; return o; } }
        internal static Vector2 ToLocal(Vector2 p)
        {
            var m = matrix; float det = m.m00 * m.m11 - m.m01 * m.m10, x = p.x - m.m03, y = p.y - m.m13;
            if (det == 0) return p - Offset;
            return new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det) - Offset;
        }
        internal static Vector2 ToScreen(Vector2 l) { l += Offset; var m = matrix; return new Vector2(m.m00 * l.x + m.m01 * l.y + m.m03, m.m10 * l.x + m.m11 * l.y + m.m13); }
        static Rect ScreenRect(Rect r)
        {
            var p = new[] { ToScreen(r.position), ToScreen(new Vector2(r.xMax, r.y)), ToScreen(new Vector2(r.x, r.yMax)), ToScreen(new Vector2(r.xMax, r.yMax)) };
            return Rect.MinMaxRect(p.Min(v => v.x), p.Min(v => v.y), p.Max(v => v.x), p.Max(v => v.y));
        }

        internal static void Record(string kind, string text, Rect r, string value, int ord = -1)
        {
            if (Event.current != null && Event.current.rawType == EventType.Repaint) StandIn.Gui.Add(kind, text, ScreenRect(r), enabled, value, ord);
        }
        // A mouse-down reaches the control the host aimed at (same kind, text and ordinal), or else the control under the point.
        static bool Pressed(string kind, string text, Rect r, out int ord)
        {
            var k = kind + "\n" + StandIn.Gui.Plain(text);
            ords.TryGetValue(k, out ord); ords[k] = ord + 1; nextName = null;
            var e = Event.current;
            if (e == null || e.type != EventType.MouseDown || !enabled) return false;
            bool hit = e.tKind != null ? e.tKind == kind && e.tText == StandIn.Gui.Plain(text) && e.tOrd == ord : r.Contains(e.mousePosition);
            if (hit) e.Use();
            return hit;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position, null);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", text, position, null);
        /// <summary>
        /// The style is ignored in this stub, unlike Unity, which draws and sizes the control with
        /// it; Label, Box and TextField likewise drop their style.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text);
        internal static bool DoButton(Rect r, string text) { bool hit = Pressed("Button", text, r, out int o); Record("Button", text, r, null, o); return hit; }
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", image ? image.name : "", position, null);
        /// <summary>
        /// The scale mode is ignored here, unlike Unity, where it decides how the image fits the
        /// rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image);
        /// <summary>
        /// Both scaleMode and alphaBlend are ignored here, unlike Unity, which uses them when it
        /// draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => DoSlider(position, value, leftValue, rightValue);
        internal static float DoSlider(Rect r, float v, float lo, float hi)
        {
            var e = Event.current;
            if (Pressed("Slider", "", r, out int o))
                v = Mathf.Clamp(e.slide ?? lo + Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) * (hi - lo), Mathf.Min(lo, hi), Mathf.Max(lo, hi));
            Record("Slider", "", r, v.ToString("0.###", CultureInfo.InvariantCulture), o);
            return v;
        }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoField("TextField", position, text, maxLength, '\0');
        internal static string DoField(string kind, Rect r, string text, int maxLength, char mask)
        {
            text ??= "";
            string key = nextName ?? "\u0001" + fields++, shown = mask != '\0' ? new string(mask, text.Length) : text;
            int id = GUIUtility.GetControlID(FocusType.Keyboard, r);
            var e = Event.current;
            if (Pressed(kind, shown, r, out int o)) { focus = lastField = key; fieldHit = true; }
            if (e != null && e.typed != null && e.field == key && enabled)
            {
                text = maxLength > 0 && e.typed.Length > maxLength ? e.typed.Substring(0, maxLength) : e.typed;
                shown = mask != '\0' ? new string(mask, text.Length) : text;
                focus = key; e.Use();
            }
            if (focus == key) { GUIUtility.kc = id; focusSeen = true; }
            Record(kind, shown, r, null, o);
            return text;
        }
        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) { focus = string.IsNullOrEmpty(name) ? null : name; if (focus == null) GUIUtility.kc = 0; }
        public static string GetNameOfFocusedControl() => focus != null && focus[0] != '\u0001' ? focus : "";
    }

    public partial class GUIUtility
    {
        internal static int kc;
        public static int keyboardControl { get => kc; set { kc = value; if (value == 0) GUI.focus = null; } }
        internal static bool textFieldInput => kc != 0;
        public static int GetControlID(FocusType focus, Rect position) => ++GUI.ids;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = pivotPoint + GUI.Offset;
            float a = angle * Mathf.Deg2Rad, c = MathF.Cos(a), s = MathF.Sin(a);
            GUI.matrix = GUI.matrix * new Matrix4x4 { m00 = c, m01 = -s, m10 = s, m11 = c, m22 = 1, m33 = 1, m03 = p.x - c * p.x + s * p.y, m13 = p.y - s * p.x - c * p.y };
        }
    }
}
