// Stand-in host side of IMGUI: runs the OnGUI passes of a frame (Layout, each queued input event, Repaint), keeps what the Repaint drew as the "screen" and queues the host's clicks, typing, slider values and keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace StandIn
{
    public static class Gui
    {
        public sealed class Drawn { public int Index; public string Kind; public string Text; public Rect Rect; public bool Enabled; public string Value; internal int Ord; }
        public static readonly List<Drawn> Screen = new List<Drawn>();
        static readonly List<Drawn> drawing = new List<Drawn>();
        static readonly List<Event> pending = new List<Event>();
        static readonly Regex tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>");
        static readonly string[] controls = { "Button", "Slider", "TextField", "TextArea", "PasswordField" };
        static int passes, clicks, lastClick = -100;
        static Vector2 lastAt;

        internal static string Plain(string s) => string.IsNullOrEmpty(s) ? "" : tags.Replace(s, "");
        internal static void Add(string kind, string text, Rect r, bool enabled, string value, int ord) =>
            drawing.Add(new Drawn { Index = drawing.Count, Kind = kind, Text = Plain(text), Rect = r, Enabled = enabled, Value = value, Ord = ord });

        public static void Pass(Action onGui)
        {
            passes++;
            var queue = pending.ToArray(); pending.Clear();
            foreach (var e in queue)
            {
                Run(onGui, new Event(EventType.Layout));
                if (e.typed != null && e.field == null) e.field = GUI.focus ?? GUI.lastField;
                Run(onGui, e);
            }
            Run(onGui, new Event(EventType.Layout));
            drawing.Clear();
            Run(onGui, new Event(EventType.Repaint));
            Screen.Clear(); Screen.AddRange(drawing);
            Event.current = null;
        }
        static void Run(Action onGui, Event e)
        {
            if (e.rawType != EventType.MouseDown && e.rawType != EventType.MouseUp) { var m = Input.mousePosition; e.screen = new Vector2(m.x, UnityEngine.Screen.height - m.y); }
            Event.current = e; GUI.Begin(); GUILayout.Begin(e.type == EventType.Layout);
            try { onGui(); }
            catch (Exception x) { Engine.Errors.Add(x.ToString()); Console.Error.WriteLine(x); }
            GUILayout.End(); GUI.End(e);
        }

        public static string Print()
        {
            var sb = new StringBuilder();
            foreach (var d in Screen)
            {
                if (!Shown(d)) continue;
                var r = d.Rect;
                sb.Append($"#{d.Index} {d.Kind} [{Mathf.RoundToInt(r.x)},{Mathf.RoundToInt(r.y)},{Mathf.RoundToInt(r.width)},{Mathf.RoundToInt(r.height)}] '{d.Text.Replace("\n", "\\n")}'");
                if (d.Value != null) sb.Append(" = ").Append(d.Value);
                sb.AppendLine(d.Enabled ? "" : " (off)");
            }
            return sb.ToString();
        }

        // Plain textures and style backgrounds are left out of the print and of the search.
        static bool Shown(Drawn d) => d.Text.Length > 0 || (d.Kind != "Texture" && d.Kind != "Style");
        // The nth printed item whose text equals text, or, when none equals it, the nth that contains it.
        static Drawn Find(string text, int nth)
        {
            text ??= "";
            var hits = Screen.Where(d => Shown(d) && d.Text == text).ToList();
            if (hits.Count == 0) hits = Screen.Where(d => Shown(d) && d.Text.Contains(text)).ToList();
            return nth >= 0 && nth < hits.Count ? hits[nth] : null;
        }
        public static bool Click(string text, int nth = 0) { var d = Find(text, nth); if (d != null) Press(d, null); return d != null; }
        // The first control of that kind drawn after the nth item with that text (e.g. the unlabelled switch of a titled row).
        public static bool ClickAfter(string text, string kind = "Button", int nth = 0)
        {
            var d = Find(text, nth); int i = d == null ? -1 : Screen.FindIndex(d.Index + 1, x => x.Kind == kind);
            if (i >= 0) Press(Screen[i], null);
            return i >= 0;
        }
        public static void ClickAt(float x, float y) => Mouse(new Vector2(x, y), null, null);
        public static bool SetSlider(string text, float value, int nth = 0)
        {
            var d = Find(text, nth); int i = d == null ? -1 : d.Kind == "Slider" ? d.Index : Screen.FindIndex(d.Index + 1, x => x.Kind == "Slider");
            if (i >= 0) Press(Screen[i], value);
            return i >= 0;
        }
        public static void Type(string text) => pending.Add(new Event(EventType.KeyDown) { typed = text ?? "" });
        public static void Key(KeyCode k) => pending.Add(new Event(EventType.KeyDown) { keyCode = k });

        static void Press(Drawn d, float? slide) => Mouse(d.Rect.center, controls.Contains(d.Kind) ? d : null, slide);
        // A mouse-down then a mouse-up at the point; a second click at the same point within 20 frames counts as a double click.
        static void Mouse(Vector2 at, Drawn target, float? slide)
        {
            clicks = at == lastAt && passes - lastClick <= 20 ? clicks + 1 : 1; lastAt = at; lastClick = passes;
            pending.Add(new Event(EventType.MouseDown) { screen = at, clickCount = clicks, tKind = target?.Kind, tText = target?.Text, tOrd = target?.Ord ?? -1, slide = slide });
            pending.Add(new Event(EventType.MouseUp) { screen = at, clickCount = clicks });
        }
    }
}
