// Stand-in for UnityEngine.GUILayout / GUILayoutOption / GUILayoutUtility (Unity engine): a plain two-step layout. The Layout event collects groups and controls with their estimated sizes and lays each area out (widths, then heights); later events of the pass hand the same rects out in the same order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GUILayoutOption
    {
        /// <summary>
        /// Only these five option kinds exist in this stub. Unity's MinHeight, MaxHeight and
        /// ExpandHeight have no code here.
        /// </summary>
        internal readonly int k; internal readonly float v; // 0 Width, 1 Height, 2 MinWidth, 3 MaxWidth, 4 ExpandWidth
        internal GUILayoutOption(int k, float v) { this.k = k; this.v = v; }
    }

    // One layout entry: a control, a space, a group (kids) or a scroll view (content).
    sealed partial class LayoutEntry
    {
        public float minW, prefW, maxW = float.MaxValue, minH, prefH, maxH = float.MaxValue, optW = -1, optH = -1, optMinW = -1, optMaxW = -1;
        public bool sw, sh, flex, horiz;
        public RectOffset margin = new RectOffset(), padding = new RectOffset();
        public GUIStyle style; public string text;
        public Rect rect;
        public List<LayoutEntry> kids; public LayoutEntry content; public int cur;
        public LayoutEntry(GUIStyle st, GUILayoutOption[] o)
        {
            style = st;
            if (st != null) { margin = st.margin ?? margin; sw = st.fixedWidth <= 0; if (st.fixedWidth > 0) optW = st.fixedWidth; if (st.fixedHeight > 0) optH = st.fixedHeight; }
            foreach (var x in o ?? Array.Empty<GUILayoutOption>())
                switch (x.k) { case 0: optW = x.v; sw = false; break; case 1: optH = x.v; sh = false; break; case 2: optMinW = x.v; break; case 3: optMaxW = x.v; break; default: sw = x.v != 0; break; }
        }
        public void FixW()
        {
            if (optW >= 0) { minW = prefW = maxW = optW; return; }
            if (optMinW >= 0) { minW = Math.Max(minW, optMinW); prefW = Math.Max(prefW, optMinW); }
            if (optMaxW >= 0) { maxW = optMaxW; prefW = Math.Min(prefW, optMaxW); minW = Math.Min(minW, optMaxW); }
        }
        public void FixH() { if (optH >= 0) minH = prefH = maxH = optH; }
    }

    public partial class GUILayout
    {
        static bool layout;
        static readonly List<LayoutEntry> stack = new List<LayoutEntry>(), areas = new List<LayoutEntry>();
        static LayoutEntry screen;
        static int areaAt;
        internal static Rect last;

        internal static void Begin(bool isLayout)
        {
            layout = isLayout; stack.Clear(); areaAt = 0; last = new Rect(0, 0, 1, 1);
            if (layout) { areas.Clear(); screen = null; }
            foreach (var a in areas) Reset(a);
            if (screen != null) Reset(screen);
        }
        static void Reset(LayoutEntry e) { e.cur = 0; if (e.kids != null) foreach (var k in e.kids) Reset(k); if (e.content != null) Reset(e.content); }
        internal static void End() { if (layout && screen != null) Solve(screen, new Rect(0, 0, Screen.width, Screen.height)); }

        static LayoutEntry Top()
        {
            if (stack.Count > 0) return stack[stack.Count - 1];
            if (screen == null) screen = Group(null, null, false);
            stack.Add(screen);
            return screen;
        }
        static LayoutEntry Group(GUIStyle st, GUILayoutOption[] o, bool horiz)
        {
            o ??= Array.Empty<GUILayoutOption>();
            var g = new LayoutEntry(st, o) { kids = new List<LayoutEntry>(), horiz = horiz };
            if (st == null) g.sw = !o.Any(x => x.k == 0) && !o.Any(x => x.k == 4 && x.v == 0); else g.padding = st.padding ?? g.padding;
            return g;
        }
        // Layout: add the entry to the open group. Other events: the next entry of the open group (a blank one if the controls run out or differ in kind from Layout).
        static LayoutEntry Take(Func<LayoutEntry> make, Func<LayoutEntry, bool> fits = null)
        {
            var top = Top();
            if (layout) { var e = make(); top.kids.Add(e); return e; }
            var n = top.kids != null && top.cur < top.kids.Count ? top.kids[top.cur++] : null;
            // When the controls of a later event run out or differ in kind from the Layout event,
            // this stub gives a blank entry sized from its own preferences. Unity instead throws
            // an ArgumentException when a group holds fewer controls than requested.
            if (n == null || fits != null && !fits(n)) { n = make(); n.rect = new Rect(0, 0, Math.Max(n.prefW, n.optW), Math.Max(n.prefH, n.optH)); }
            return n;
        }
        internal static Rect Leaf(GUIStyle st, string text, float w, float h, GUILayoutOption[] o)
        {
            var e = Take(() =>
            {
                var l = new LayoutEntry(st, o) { text = text };
                var size = text != null && st != null ? st.CalcSize(new GUIContent(text)) : new Vector2(w, h);
                if (st == null) l.sw = o.Any(x => x.k == 4 && x.v != 0);
                l.prefW = size.x; l.minW = st != null && st.wordWrap ? Math.Min(size.x, 32f) : size.x; l.minH = l.prefH = size.y;
                l.FixW(); l.FixH();
                return l;
            });
            return last = layout ? new Rect(0, 0, 1, 1) : e.rect;
        }
        static void Open(LayoutEntry g) { g.cur = 0; stack.Add(g); }
        /// <summary>
        /// An End call with no open group is ignored here, whereas Unity reports an error for an
        /// unbalanced layout group.
        /// </summary>
        static void Close() { if (stack.Count == 0) return; var g = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1); if (!layout) last = g.rect; }

        public static void BeginArea(Rect screenRect)
        {
            LayoutEntry a;
            if (layout) areas.Add(a = Group(null, null, false)); else a = areaAt < areas.Count ? areas[areaAt] : Group(null, null, false);
            areaAt++; a.rect = screenRect; a.optW = screenRect.width; a.optH = screenRect.height;
            GUI.clips.Add(screenRect.position); Open(a);
        }
        public static void EndArea()
        {
            var a = stack.Count > 0 ? stack[stack.Count - 1] : null;
            Close(); if (GUI.clips.Count > 0) GUI.clips.RemoveAt(GUI.clips.Count - 1);
            if (layout && a != null) Solve(a, a.rect);
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginHorizontal(null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Open(Take(() => Group(style, options, true), g => g.kids != null));
        public static void EndHorizontal() => Close();
        public static void BeginVertical(params GUILayoutOption[] options) => BeginVertical(null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Open(Take(() => Group(style, options, false), g => g.kids != null));
        public static void EndVertical() => Close();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, false, false, options);
        /// <summary>
        /// Both alwaysShow flags are ignored here. No room is set aside for scrollbars, unlike
        /// Unity, which reserves it when a flag is set or the content overflows.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            var v = Take(() => new LayoutEntry(GUI.skin.scrollView, options) { content = Group(null, null, false), sh = !options.Any(x => x.k == 1) }, g => g.content != null);
            if (!layout)
            {
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, v.content.rect.width - v.rect.width));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, v.content.rect.height - v.rect.height));
            }
            GUI.clips.Add(v.rect.position - scrollPosition); stack.Add(v); Open(v.content);
            return scrollPosition;
        }
        public static void EndScrollView() { Close(); Close(); if (GUI.clips.Count > 0) GUI.clips.RemoveAt(GUI.clips.Count - 1); }
        public static void Space(float pixels)
        {
            bool h = Top().horiz;
            Take(() => new LayoutEntry(null, null) { minW = h ? pixels : 0, prefW = h ? pixels : 0, maxW = h ? pixels : 0, minH = h ? 0 : pixels, prefH = h ? 0 : pixels, maxH = h ? 0 : pixels });
        }
        public static void FlexibleSpace() { bool h = Top().horiz; Take(() => new LayoutEntry(null, null) { flex = true, sw = h, sh = !h }); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("Label", text, Leaf(style, text ?? "", 0, 0, options), null);
        /// <summary>
        /// The style only sizes the rect through Leaf. The pressed test and the recorded control
        /// never use it, unlike Unity, which draws with it.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DoButton(Leaf(style, text ?? "", 0, 0, options), text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.DoSlider(Leaf(GUI.skin.horizontalSlider, null, 100, 12, options), value, leftValue, rightValue);
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, 0, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.DoField("TextField", Leaf(GUI.skin.textField, text ?? "", 0, 0, options), text, maxLength, '\0');
        /// <summary>
        /// The text area gets no length limit here, because 0 is passed as maxLength.
        /// </summary>
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.DoField("TextArea", Leaf(GUI.skin.textArea, text ?? "", 0, 0, options), text, 0, '\0');
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) =>
            GUI.DoField("PasswordField", Leaf(GUI.skin.textField, new string(maskChar, (password ?? "").Length), 0, 0, options), password, 0, maskChar);

        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(2, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(3, maxWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(4, expand ? 1 : 0);

        // Lay an area (or the screen) out: minimum/preferred widths bottom-up, widths top-down, heights bottom-up (wrapped text needs its width), then positions.
        static void Solve(LayoutEntry root, Rect r) { Widths(root); SetW(root, r.width); Heights(root); Place(root, 0, 0, r.height); }
        static void Widths(LayoutEntry e)
        {
            if (e.content != null) { Widths(e.content); e.minW = 0; e.prefW = e.content.prefW; e.FixW(); return; }
            if (e.kids == null) return;
            float mn = 0, pf = 0;
            foreach (var k in e.kids)
            {
                Widths(k); float m = k.margin.horizontal;
                if (e.horiz) { mn += k.minW + m; pf += k.prefW + m; } else { mn = Math.Max(mn, k.minW + m); pf = Math.Max(pf, k.prefW + m); }
            }
            e.minW = mn + e.padding.horizontal; e.prefW = pf + e.padding.horizontal; e.FixW();
        }
        static void SetW(LayoutEntry e, float w)
        {
            e.rect.width = w;
            if (e.content != null) { SetW(e.content, Math.Max(w, e.content.minW)); return; }
            if (e.kids == null) return;
            float inner = w - e.padding.horizontal;
            if (!e.horiz) { foreach (var k in e.kids) SetW(k, k.sw ? Mathf.Clamp(inner - k.margin.horizontal, k.minW, k.maxW) : k.prefW); return; }
            var ws = Share(e.kids, inner - e.kids.Sum(k => k.prefW + k.margin.horizontal), k => k.prefW, k => k.minW, k => k.maxW, k => k.sw);
            for (int i = 0; i < ws.Length; i++) SetW(e.kids[i], ws[i]);
        }
        // Extra room goes to flexible spaces, or else to stretching entries; a shortfall is taken from what each entry has above its minimum.
        static float[] Share(List<LayoutEntry> kids, float extra, Func<LayoutEntry, float> pref, Func<LayoutEntry, float> min, Func<LayoutEntry, float> max, Func<LayoutEntry, bool> stretch)
        {
            var s = kids.Select(pref).ToArray();
            if (extra > 0)
            {
                var takers = kids.Where(k => k.flex && stretch(k)).ToList();
                if (takers.Count == 0) takers = kids.Where(k => stretch(k) && pref(k) < max(k)).ToList();
                foreach (var k in takers) { int i = kids.IndexOf(k); s[i] = Math.Min(max(k), s[i] + extra / takers.Count); }
            }
            else if (extra < 0)
            {
                float give = kids.Sum(k => Math.Max(0, pref(k) - min(k)));
                if (give > 0) for (int i = 0; i < s.Length; i++) s[i] -= Math.Max(0, pref(kids[i]) - min(kids[i])) * Math.Min(1f, -extra / give);
            }
            return s;
        }
        static void Heights(LayoutEntry e)
        {
            if (e.content != null) { Heights(e.content); e.minH = Math.Min(e.content.prefH, 20f); e.prefH = e.content.prefH; e.FixH(); return; }
            if (e.kids == null)
            {
                if (e.style != null && e.style.wordWrap && e.text != null && e.optH < 0) e.minH = e.prefH = e.style.CalcHeight(new GUIContent(e.text), e.rect.width);
                return;
            }
            float mn = 0, pf = 0;
            foreach (var k in e.kids)
            {
                Heights(k); float m = k.margin.vertical;
                if (!e.horiz) { mn += k.minH + m; pf += k.prefH + m; } else { mn = Math.Max(mn, k.minH + m); pf = Math.Max(pf, k.prefH + m); }
            }
            e.minH = mn + e.padding.vertical; e.prefH = pf + e.padding.vertical; e.FixH();
        }
        static void Place(LayoutEntry e, float x, float y, float h)
        {
            e.rect = new Rect(x, y, e.rect.width, h);
            if (e.content != null) { Place(e.content, 0, 0, Math.Max(h, e.content.prefH)); return; }
            if (e.kids == null) return;
            float inner = h - e.padding.vertical, cx = x + e.padding.left, cy = y + e.padding.top;
            if (e.horiz)
            {
                foreach (var k in e.kids) { Place(k, cx + k.margin.left, cy + k.margin.top, k.sh ? Mathf.Clamp(inner - k.margin.vertical, k.minH, k.maxH) : k.prefH); cx += k.rect.width + k.margin.horizontal; }
                return;
            }
            var hs = Share(e.kids, inner - e.kids.Sum(k => k.prefH + k.margin.vertical), k => k.prefH, k => k.minH, k => k.maxH, k => k.sh);
            for (int i = 0; i < hs.Length; i++) { var k = e.kids[i]; Place(k, cx + k.margin.left, cy + k.margin.top, hs[i]); cy += hs[i] + k.margin.vertical; }
        }
    }

    public partial class GUILayoutUtility
    {
        public static Rect GetLastRect() => GUILayout.last;
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Leaf(null, null, width, height, options);
    }
}
