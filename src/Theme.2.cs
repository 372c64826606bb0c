/*
 * Builds and applies the host toolkit's IMGUI look from a fixed set of colour palettes. Apply
 * copies one palette into the static colour fields and destroys every texture and skin made for
 * the previous palette. Init then lazily rebuilds all GUIStyles, their rounded textures and a
 * cloned GUISkin from those colours, returning early while Skin is still set. The same static
 * colours and styles are read by the drawing helpers (Switch, BadgeL, Divider, Chips), so Apply
 * must run before Init, and Init before any helper draws.
 */
using UnityEngine;

namespace HostToolkit
{
    // ===== 主题（Apple 风配色与样式） =====
    internal static class Theme
    {
        // isLight=true 表示浅色主题：文字/强调色用深色
        internal sealed class Palette { public string Name; public Color Bg, Header, Side, Card, Row, Btn, Accent, Pick, Text, Sub, Field; public bool Light; }
        /// <summary>
        /// Index order matters: Apply takes a position in this array, and index 0 (dark) is what
        /// Init falls back to when nothing has been applied. Each palette's Row colour becomes
        /// CardHi, and Light flips the direction of the hover and press tints.
        /// </summary>
        public static readonly Palette[] Palettes = new Palette[] {
            new Palette { Name="深色",
                Bg=C32(22,22,24,250), Header=C32(30,30,32,255), Side=C32(30,30,32,255), Card=C32(38,38,41,255), Row=C32(50,50,54,255), Btn=C32(64,64,69,255),
                Accent=C32(10,132,255,255), Pick=C32(48,176,199,255), Text=C32(242,242,247,255), Sub=C32(152,152,159,255), Field=C32(24,24,26,255) },
            new Palette { Name="浅色",
                Bg=C32(242,242,247,252), Header=C32(250,250,252,255), Side=C32(250,250,252,255), Card=C32(255,255,255,255), Row=C32(242,242,247,255), Btn=C32(226,226,232,255),
                Accent=C32(0,122,255,255), Pick=C32(48,176,199,255), Text=C32(28,28,30,255), Sub=C32(110,110,118,255), Field=C32(236,236,241,255), Light=true },
            new Palette { Name="午夜蓝",
                Bg=C32(13,18,33,250), Header=C32(19,26,46,255), Side=C32(19,26,46,255), Card=C32(25,34,58,255), Row=C32(34,45,75,255), Btn=C32(45,58,94,255),
                Accent=C32(94,160,255,255), Pick=C32(80,200,220,255), Text=C32(232,238,252,255), Sub=C32(140,154,186,255), Field=C32(12,17,30,255) },
            new Palette { Name="森林绿",
                Bg=C32(15,23,19,250), Header=C32(21,32,27,255), Side=C32(21,32,27,255), Card=C32(27,41,34,255), Row=C32(36,54,45,255), Btn=C32(48,70,59,255),
                Accent=C32(48,209,88,255), Pick=C32(64,156,255,255), Text=C32(232,245,236,255), Sub=C32(140,168,152,255), Field=C32(12,19,15,255) },
            new Palette { Name="樱花粉",
                Bg=C32(30,19,26,250), Header=C32(40,26,35,255), Side=C32(40,26,35,255), Card=C32(50,32,44,255), Row=C32(64,42,56,255), Btn=C32(82,54,72,255),
                Accent=C32(255,100,160,255), Pick=C32(180,120,255,255), Text=C32(252,236,244,255), Sub=C32(190,150,172,255), Field=C32(24,15,21,255) },
            new Palette { Name="琥珀橙",
                Bg=C32(26,21,15,250), Header=C32(36,29,21,255), Side=C32(36,29,21,255), Card=C32(45,37,27,255), Row=C32(58,48,35,255), Btn=C32(76,63,46,255),
                Accent=C32(255,159,10,255), Pick=C32(48,176,199,255), Text=C32(252,244,232,255), Sub=C32(186,164,136,255), Field=C32(20,16,11,255) },
            new Palette { Name="紫罗兰",
                Bg=C32(21,17,32,250), Header=C32(30,24,45,255), Side=C32(30,24,45,255), Card=C32(38,31,58,255), Row=C32(50,41,76,255), Btn=C32(66,54,98,255),
                Accent=C32(191,90,242,255), Pick=C32(90,200,250,255), Text=C32(244,238,255,255), Sub=C32(164,150,196,255), Field=C32(16,13,25,255) },
            new Palette { Name="纯黑",
                Bg=C32(0,0,0,252), Header=C32(12,12,12,255), Side=C32(12,12,12,255), Card=C32(20,20,22,255), Row=C32(30,30,33,255), Btn=C32(44,44,48,255),
                Accent=C32(100,210,255,255), Pick=C32(48,209,88,255), Text=C32(245,245,245,255), Sub=C32(142,142,147,255), Field=C32(8,8,8,255) },
        };
        /// <summary>
        /// These are fixed and do not change with the palette, so danger buttons look the same in
        /// every theme.
        /// </summary>
        public static readonly Color Danger = C32(255,69,58,255), DangerHover = C32(255,100,92,255);
        /// <summary>
        /// Takes 0–255 channels and casts each to byte, with alpha defaulting to opaque.
        /// </summary>
        private static Color C32(int r, int g, int b, int a = 255) { return new Color32((byte)r, (byte)g, (byte)b, (byte)a); }
        // 基础色（运行时由 Apply 从调色板刷新）
        public static Color Bg, Header, Side, Card, CardHi, Btn, BtnHover, BtnDown, Accent, AccentHover, Pick, Text, Sub, SwitchOff, Field;
        public static bool IsLight;
        /// <summary>
        /// Only Apply sets this, to the clamped index. It starts at 0, so the first Init with no
        /// Apply uses the dark palette.
        /// </summary>
        public static int Current { get; private set; }
        /// <summary>
        /// Uses only RGB and drops alpha, e.g. the dark Accent (10,132,255) gives "0A84FF".
        /// </summary>
        public static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }
        /// <summary>
        /// Wraps the text in a rich-text colour tag, so it only shows colour in styles with
        /// richText enabled.
        /// </summary>
        public static string Colorize(string s, Color c) { return "<color=#" + Hex(c) + ">" + s + "</color>"; }
        public static readonly Color Ok = C32(48,209,88,255), Purple = C32(175,82,222,255), Orange = C32(255,159,10,255), Gold = C32(255,204,0,255), Blue = C32(90,169,255,255), Grey = C32(142,142,147,255);

        /// <summary>
        /// Null means "needs rebuilding". Apply clears it and Init rebuilds only while it is null.
        /// </summary>
        public static GUISkin Skin;
        public static GUIStyle Window, HeaderBar, SideBar, CardS, Row, TabBtn, TabSel, TabPill;
        public static GUIStyle BtnS, BtnPrimary, BtnDanger, BtnGhost, Chip, ChipOn, ChipGreen, ChipPurple;
        public static GUIStyle H1, H2, Body, Small, Badge, Track, ToastS, Close, Pill;
        public static Texture2D Knob, White;
        /// <summary>
        /// Every texture made by Round is recorded here so the next Apply can destroy it. The
        /// built-in white texture is never added.
        /// </summary>
        private static readonly System.Collections.Generic.List<Texture2D> _owned = new System.Collections.Generic.List<Texture2D>();
        /// <summary>
        /// The cloned skin is tracked apart from Skin so Apply can destroy it even after Skin has
        /// been reassigned.
        /// </summary>
        private static GUISkin _ownedSkin;

        // 按调色板（0=深色）刷新基础色，并释放旧纹理与样式，由 Init 重建。可在运行时热切换。
        public static void Apply(int idx)
        {
            // Out-of-range indices are pinned rather than rejected, e.g. Apply(12) selects index 7
            // and Apply(-1) selects index 0.
            idx = Mathf.Clamp(idx, 0, Palettes.Length - 1);
            Palette p = Palettes[idx];
            Current = idx;
            Bg = p.Bg; Header = p.Header; Side = p.Side; Card = p.Card; CardHi = p.Row; Btn = p.Btn;
            // Light palettes darken buttons on hover and press, while dark palettes lighten them.
            // With the dark Btn (64,64,69), BtnHover is about (79,79,84).
            Color toward = p.Light ? Color.black : Color.white;
            BtnHover = Mix(p.Btn, toward, 0.08f);
            BtnDown = Mix(p.Btn, toward, 0.16f);
            Accent = p.Accent; AccentHover = Mix(p.Accent, Color.white, 0.15f); Pick = p.Pick;
            Text = p.Text; Sub = p.Sub; Field = p.Field;
            IsLight = p.Light;
            // 主题开关底色：浅色主题用浅灰，深色主题用偏亮的灰
            SwitchOff = p.Light ? C32(214,214,220,255) : Mix(p.Btn, Color.white, 0.06f);
            // 释放旧资源，让 Init 重新构建
            foreach (var t in _owned) if (t) UnityEngine.Object.Destroy(t);
            // The list is emptied after destroying so the same textures are not destroyed twice on
            // the next Apply.
            _owned.Clear();
            // Nulling Skin here is what makes the next Init call rebuild everything.
            if (_ownedSkin) UnityEngine.Object.Destroy(_ownedSkin);
            _ownedSkin = null; Skin = null;
        }

        // 圆角矩形纹理（中间层 + 上下左右半圆弧）
        private static Texture2D Round(Color c, int r)
        {
            // Two radii plus a 4-pixel core, e.g. r=9 gives a 22×22 texture whose middle 4 pixels
            // on each axis are flat fill.
            int s = r * 2 + 4;
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp; t.hideFlags = HideFlags.HideAndDontSave;
            Color32[] px = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Each pixel centre is clamped into the inner square [r, s−r], so its distance
                    // d is zero inside the core or along an edge and grows only in the corners.
                    float cx = Mathf.Clamp(x + 0.5f, r, s - r), cy = Mathf.Clamp(y + 0.5f, r, s - r);
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // Antialiased edge with a one-pixel ramp. For r=9, pixel (0,0) has d≈12.02 and
                    // alpha 0, while pixel (0,11) has d=8.5 and alpha 1.
                    float a = Mathf.Clamp01(r - d + 0.5f);
                    px[y * s + x] = new Color(c.r, c.g, c.b, c.a * a);
                }
            // Apply uploads the pixels to the GPU, and registering the texture in _owned lets the
            // next palette switch free it.
            t.SetPixels32(px); t.Apply(); _owned.Add(t); return t;
        }

        private static GUIStyle Box(Color c, int r, int padH, int padV)
        {
            // A border of r+1 keeps the corner arcs unstretched when the style is nine-sliced.
            // With r=9 only the 2 centre pixels stretch.
            return new GUIStyle { normal = { background = Round(c, r) }, border = new RectOffset(r + 1, r + 1, r + 1, r + 1), padding = new RectOffset(padH, padH, padV, padV) };
        }

        // 大号胶囊按钮（Apple 风）
        private static GUIStyle Button(Color n, Color h, Color d, Color text, int r = 9)
        {
            GUIStyle s = new GUIStyle();
            s.normal.background = Round(n, r); s.hover.background = Round(h, r); s.active.background = Round(d, r);
            // The toggled-on states reuse the same textures, so a toggle drawn with this style
            // looks the same whether on or off.
            s.onNormal.background = s.normal.background; s.onHover.background = s.hover.background;
            s.normal.textColor = s.hover.textColor = s.active.textColor = text; s.onNormal.textColor = s.onHover.textColor = text;
            s.border = new RectOffset(r + 1, r + 1, r + 1, r + 1);
            s.padding = new RectOffset(14, 14, 6, 6); s.margin = new RectOffset(3, 3, 3, 3);
            s.alignment = TextAnchor.MiddleCenter; s.fontSize = 13; s.richText = true; s.fixedHeight = 32f;
            return s;
        }
        private static GUIStyle ChipStyle(Color n, Color text)
        {
            // Reads IsLight at call time, so Apply must already have run, as it has when this is
            // called from Init.
            Color toward = IsLight ? Color.black : Color.white;
            GUIStyle s = Button(n, Mix(n, toward, 0.1f), Mix(n, toward, 0.2f), text, 14);
            s.fixedHeight = 28f; s.fontSize = 12; s.padding = new RectOffset(13, 13, 4, 4);
            return s;
        }
        private static GUIStyle Label(int size, Color c, FontStyle fs = FontStyle.Normal, bool wrap = false)
        {
            return new GUIStyle { fontSize = size, fontStyle = fs, richText = true, wordWrap = wrap, normal = { textColor = c }, padding = new RectOffset(2, 2, 2, 2), margin = new RectOffset(2, 2, 2, 2), alignment = TextAnchor.MiddleLeft };
        }

        public static void Init()
        {
            // Skipped until Apply clears Skin, so calling Init every frame costs nothing once the
            // styles are built.
            if (Skin != null) return;
            // A static Color field starts at all-zero alpha, so a transparent Text means Apply has
            // never run.
            if (Text.a <= 0f) Apply(Current); // 颜色尚未初始化时按记忆的调色板应用
            // Clones the current GUI.skin rather than editing it, which means Init has to be
            // called from inside an OnGUI pass.
            Skin = UnityEngine.Object.Instantiate(GUI.skin);
            Skin.hideFlags = HideFlags.HideAndDontSave; _ownedSkin = Skin;
            // Engine-owned, so it is kept out of _owned and Apply never destroys it.
            White = Texture2D.whiteTexture;
            Knob = Round(Color.white, 11);

            Window = Box(Bg, 18, 0, 0);
            HeaderBar = new GUIStyle { padding = new RectOffset(20, 14, 10, 6) };
            SideBar = Box(Side, 14, 8, 10);
            CardS = Box(Card, 14, 14, 12); CardS.margin = new RectOffset(0, 6, 0, 12);
            Row = Box(CardHi, 10, 12, 7); Row.margin = new RectOffset(0, 0, 2, 3);

            // Tab backgrounds are transparent at rest and take 5% and 9% of the text colour on
            // hover and press, so they stay subtle in both light and dark palettes.
            TabBtn = Button(new Color(0,0,0,0), new Color(Text.r,Text.g,Text.b,0.05f), new Color(Text.r,Text.g,Text.b,0.09f), Sub, 10);
            TabBtn.alignment = TextAnchor.MiddleLeft; TabBtn.fontSize = 14; TabBtn.fixedHeight = 36f; TabBtn.padding = new RectOffset(16, 8, 6, 6);
            // Copies TabBtn's layout and removes its backgrounds, leaving the selected tab's fill
            // to be drawn with TabPill behind it.
            TabSel = new GUIStyle(TabBtn);
            TabSel.normal.background = TabSel.hover.background = TabSel.active.background = null;
            TabSel.normal.textColor = TabSel.hover.textColor = TabSel.active.textColor = IsLight ? Color.white : Color.white; TabSel.fontStyle = FontStyle.Bold;
            TabPill = Box(Accent, 10, 0, 0);

            BtnS = Button(Btn, BtnHover, BtnDown, Text, 9);
            // Multiplying a Color by 0.85 also scales its alpha, so the pressed primary button is
            // slightly translucent as well as darker.
            BtnPrimary = Button(Accent, AccentHover, Accent * 0.85f, Color.white, 9);
            BtnDanger = Button(Danger, DangerHover, Danger * 0.85f, Color.white, 9);
            BtnGhost = Button(new Color(0,0,0,0), new Color(Accent.r,Accent.g,Accent.b,0.12f), new Color(Accent.r,Accent.g,Accent.b,0.22f), Accent, 9);
            Chip = ChipStyle(Btn, Text);
            ChipOn = ChipStyle(Pick, Color.white);
            ChipGreen = ChipStyle(Ok, Color.white);
            ChipPurple = ChipStyle(Purple, Color.white);
            Pill = ChipStyle(Btn, Text); Pill.fixedHeight = 26f; Pill.padding = new RectOffset(10, 10, 3, 3);

            H1 = Label(19, Text, FontStyle.Bold);
            H2 = Label(14, Text, FontStyle.Bold);
            Body = Label(13, Text, FontStyle.Normal);
            Small = Label(11, Sub, FontStyle.Normal, true);
            // The badge texture is white so that BadgeL can tint it through GUI.backgroundColor to
            // any colour.
            Badge = Box(Color.white, 9, 9, 2); Badge.fontSize = 11; Badge.fontStyle = FontStyle.Bold; Badge.alignment = TextAnchor.MiddleCenter; Badge.normal.textColor = C32(20,20,22,255); Badge.margin = new RectOffset(2, 4, 5, 4); Badge.fixedHeight = 20f;
            // Also white, so Switch can tint the track between SwitchOff and Ok.
            Track = Box(Color.white, 13, 0, 0);
            ToastS = Box(IsLight ? new Color(1f,1f,1f,0.97f) : new Color(Card.r,Card.g,Card.b,0.97f), 20, 22, 9);
            ToastS.fontSize = 14; ToastS.normal.textColor = Text; ToastS.alignment = TextAnchor.MiddleCenter; ToastS.richText = true;
            Close = Button(Btn, Danger, Danger * 0.85f, Sub, 14);
            Close.fontSize = 15; Close.fixedHeight = 28f; Close.fixedWidth = 28f; Close.padding = new RectOffset(0, 0, 0, 2);
            Close.hover.textColor = Color.white;

            // 各 GUI 控件渲染样式（用全局 skin；GUI.Button/TextField 等默认走这里）
            Skin.button = BtnS; Skin.label = Body; Skin.box = CardS;
            // Text fields get a field-coloured box that shifts 12% toward Accent when focused, and
            // hover reuses the normal texture so hovering gives no change.
            GUIStyle ts = Box(Field, 9, 10, 5);
            ts.normal.textColor = ts.focused.textColor = ts.hover.textColor = Text;
            ts.focused.background = Round(Mix(Field, Accent, 0.12f), 9); ts.hover.background = ts.normal.background;
            ts.fontSize = 13; ts.fixedHeight = 30f; ts.alignment = TextAnchor.MiddleLeft;
            ts.margin = new RectOffset(3, 3, 3, 3); ts.clipping = TextClipping.Clip;
            Skin.textField = ts; Skin.settings.cursorColor = Accent; Skin.settings.selectionColor = new Color(Accent.r,Accent.g,Accent.b,0.40f);
            GUIStyle vsb = new GUIStyle { fixedWidth = 6f, margin = new RectOffset(4, 2, 4, 4), normal = { background = Round(new Color(Text.r,Text.g,Text.b,0.04f), 3) }, border = new RectOffset(4, 4, 4, 4) };
            Skin.verticalScrollbar = vsb;
            GUIStyle vth = new GUIStyle { fixedWidth = 6f, normal = { background = Round(new Color(Text.r,Text.g,Text.b,0.25f), 3) }, hover = { background = Round(new Color(Text.r,Text.g,Text.b,0.40f), 3) }, active = { background = Round(Accent, 3) }, border = new RectOffset(4, 4, 4, 4) };
            Skin.verticalScrollbarThumb = vth;
            // Zero-sized arrow buttons and horizontal scrollbar parts hide them, leaving only the
            // thin vertical track and thumb.
            Skin.verticalScrollbarUpButton = new GUIStyle { fixedHeight = 0f, fixedWidth = 0f };
            Skin.verticalScrollbarDownButton = new GUIStyle { fixedHeight = 0f, fixedWidth = 0f };
            Skin.horizontalScrollbar = new GUIStyle { fixedHeight = 0f };
            Skin.horizontalScrollbarThumb = new GUIStyle { fixedHeight = 0f };
            // 清除 skin 默认滚动视口的背景
            Skin.scrollView = new GUIStyle();
            // 滑块（可拖动）——轨道为细药丸轨 + 圆钮
            GUIStyle hs = new GUIStyle { fixedHeight = 5f, margin = new RectOffset(8, 8, 13, 11), normal = { background = Round(SwitchOff, 3) }, border = new RectOffset(4, 4, 4, 4) };
            Skin.horizontalSlider = hs;
            // The negative top margin lifts the 20-pixel thumb so it sits over the 5-pixel track
            // instead of below it.
            GUIStyle ht = new GUIStyle { fixedWidth = 20f, fixedHeight = 20f, margin = new RectOffset(0, 0, -8, 0), normal = { background = Round(Color.white, 9) }, hover = { background = Round(Mix(Color.white, Accent, 0.15f), 9) }, active = { background = Round(Mix(Color.white, Accent, 0.30f), 9) }, border = new RectOffset(10, 10, 10, 10) };
            Skin.horizontalSliderThumb = ht;
        }

        private static Color Mix(Color a, Color b, float t)
        {
            // Alpha is kept from the first colour so that tinting never changes transparency.
            Color m = Color.Lerp(a, b, t); m.a = a.a; return m;
        }

        public static float Ease(float cur, float target, float speed = 16f)
        {
            // The smoothing is frame-rate independent and uses unscaled time, so it still animates
            // when timeScale is 0. With speed 16 at 60 fps, each call closes about 23% of the
            // remaining gap.
            return Mathf.Lerp(cur, target, 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime));
        }

        /// <summary>
        /// Animation progress for each switch, keyed by control ID.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> _anim = new System.Collections.Generic.Dictionary<int, float>();
        // 动画胶囊开关（开：填充主题绿色，白钮滑动；关：轨道灰色）
        public static bool Switch(bool v)
        {
            // Reserves a fixed 50×30 slot in the current layout.
            Rect r = GUILayoutUtility.GetRect(50f, 30f, GUILayout.Width(50f), GUILayout.Height(30f));
            // The ID depends on the order controls are created in, so a switch keeps its animation
            // state only while the surrounding layout order stays the same.
            int id = GUIUtility.GetControlID(FocusType.Passive, r);
            // Forces the exact size even if the layout hands back a stretched rect.
            r = new Rect(r.x, r.y, 50f, 30f);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) v = !v;
            // Animation only advances on Repaint, so the Layout and input events of the same frame
            // do not step it again.
            if (Event.current.type == EventType.Repaint)
            {
                // A switch seen for the first time starts at its target, so it appears already
                // settled instead of sliding in.
                float t; if (!_anim.TryGetValue(id, out t)) t = v ? 1f : 0f;
                t = Ease(t, v ? 1f : 0f, 18f);
                _anim[id] = t;
                // A disabled GUI draws the track and knob at 40% opacity.
                float eff = GUI.enabled ? 1f : 0.4f;
                Color old = GUI.backgroundColor;
                Color tc = Color.Lerp(SwitchOff, Ok, t);
                tc.a *= eff;
                GUI.backgroundColor = tc;
                Track.Draw(r, false, false, false, false);
                GUI.backgroundColor = old;
                // 轻柔阴影 + 白钮
                Color oc = GUI.color;
                // The shadow is the same knob drawn one pixel lower in 18% black, scaled by the
                // caller's GUI.color alpha.
                GUI.color = new Color(0f, 0f, 0f, 0.18f * eff * oc.a);
                // The knob moves from 2 pixels inside the left edge to 28 from the right. With a
                // 50-pixel track and a 26-pixel knob, that leaves 2 pixels of margin at each end.
                float kx = Mathf.Lerp(r.x + 2f, r.xMax - 28f, t);
                GUI.DrawTexture(new Rect(kx, r.y + 3f, 26f, 26f), Knob);
                GUI.color = new Color(1f, 1f, 1f, eff * oc.a);
                GUI.DrawTexture(new Rect(kx, r.y + 2f, 26f, 26f), Knob);
                GUI.color = oc;
            }
            return v;
        }

        public static void BadgeL(string text, Color c, float width = -1f)
        {
            Color o = GUI.backgroundColor; GUI.backgroundColor = c;
            // A positive width sets a minimum width and stops the badge from stretching, so badges
            // in a column line up.
            if (width > 0f) GUILayout.Label(text, Badge, GUILayout.MinWidth(width), GUILayout.ExpandWidth(false));
            else GUILayout.Label(text, Badge);
            GUI.backgroundColor = o;
        }

        public static void Divider()
        {
            Rect r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
            // Draws a one-pixel line in the text colour at 8% alpha, so it shows in any palette.
            if (Event.current.type == EventType.Repaint) { Color oc=GUI.color; GUI.color=new Color(Text.r,Text.g,Text.b,0.08f); GUI.DrawTexture(r, White); GUI.color = oc; }
        }

        // 横向药丸分页选择器（Apple 风）。onStyles 指定每项被选中时的样式；maxWidth>0 时宽度不够换行
        public static int Chips(int sel, string[] items, float maxWidth, GUIStyle[] onStyles = null)
        {
            float row = 0f;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < items.Length; i++)
            {
                // The selected item uses its own entry in onStyles when there is one, and ChipOn
                // otherwise. Every other item uses Chip.
                GUIStyle st = (i == sel) ? ((onStyles != null && i < onStyles.Length) ? onStyles[i] : ChipOn) : Chip;
                // Estimated width of the chip, plus 6 pixels for its horizontal margins, used only
                // to decide where rows wrap.
                float w = WatchdogMenu.TextW(st, items[i]) + 6f;
                // Starts a new row when the next chip would pass maxWidth. The row > 0 check
                // ensures the first chip of each row is always placed, even if it is wider than
                // maxWidth on its own.
                if (row > 0f && row + w > maxWidth) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); row = 0f; }
                if (GUILayout.Button(items[i], st)) sel = i;
                row += w;
            }
            // The trailing flexible space left-aligns the final row, as the wrap branch does for
            // earlier rows.
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return sel;
        }
    }
}
