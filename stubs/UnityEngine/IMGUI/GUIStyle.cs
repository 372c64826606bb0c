// Stand-in for UnityEngine.GUIStyle / GUIStyleState / GUIContent / GUISkin / GUISettings (Unity engine): plain style data; text size is estimated (about 0.55 em per Latin character, 1 em per CJK one, 1.5 em a line), nothing is rendered.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>
        /// Each read builds a new empty content here, whereas Unity's GUIContent.none is one shared
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent();
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        static RectOffset Copy(RectOffset o) => o == null ? new RectOffset() : new RectOffset(o.left, o.right, o.top, o.bottom);
        public static GUIStyle none { get; } = new GUIStyle();

        float Em => fontSize > 0 ? fontSize : 13f;
        float LineH => MathF.Round(Em * 1.5f);
        float TextW(string line) => line.Sum(c => c < 0x2E80 ? Em * 0.55f : Em);
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = StandIn.Gui.Plain(content?.text).Split('\n');
            float w = lines.Max(TextW) + padding.horizontal, h = lines.Length * LineH + padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : MathF.Ceiling(w), fixedHeight > 0 ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            float inner = MathF.Max(1f, width - padding.horizontal);
            var lines = StandIn.Gui.Plain(content?.text).Split('\n');
            int n = wordWrap ? lines.Sum(l => Math.Max(1, (int)MathF.Ceiling(TextW(l) / inner))) : lines.Length;
            return n * LineH + padding.vertical;
        }
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record("Style", "", position, null);
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record("Style", content?.text, position, null);
    }

    public partial class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 0.5f);
    }

    public partial class GUISkin : ScriptableObject
    {
        static GUIStyle S(int pad, int margin, TextAnchor a = TextAnchor.UpperLeft, float fw = 0, float fh = 0) =>
            new GUIStyle { padding = new RectOffset(pad, pad, pad, pad), margin = new RectOffset(margin, margin, margin, margin), alignment = a, fixedWidth = fw, fixedHeight = fh, normal = { textColor = Color.white } };
        public GUIStyle box { get; set; } = S(4, 4, TextAnchor.UpperLeft);
        public GUIStyle button { get; set; } = S(4, 4, TextAnchor.MiddleCenter);
        public GUIStyle label { get; set; } = S(2, 4);
        public GUIStyle textField { get; set; } = S(3, 4);
        public GUIStyle textArea { get; set; } = new GUIStyle(S(3, 4)) { wordWrap = true };
        public GUIStyle horizontalSlider { get; set; } = S(0, 4, TextAnchor.UpperLeft, 0, 12);
        public GUIStyle horizontalSliderThumb { get; set; } = S(0, 0, TextAnchor.UpperLeft, 10, 12);
        public GUIStyle horizontalScrollbar { get; set; } = S(0, 0, TextAnchor.UpperLeft, 0, 15);
        public GUIStyle horizontalScrollbarThumb { get; set; } = S(0, 0, TextAnchor.UpperLeft, 0, 15);
        public GUIStyle verticalScrollbar { get; set; } = S(0, 0, TextAnchor.UpperLeft, 15, 0);
        public GUIStyle verticalScrollbarThumb { get; set; } = S(0, 0, TextAnchor.UpperLeft, 15, 0);
        public GUIStyle verticalScrollbarUpButton { get; set; } = S(0, 0);
        public GUIStyle verticalScrollbarDownButton { get; set; } = S(0, 0);
        public GUIStyle scrollView { get; set; } = S(0, 0);
        public GUISettings settings { get; } = new GUISettings();
    }
}
