/*
 * Builds a themed Unity IMGUI look from one of eight palettes. Set or Apply records the palette
 * colours, destroys every texture and the private skin copy made for the previous palette, and
 * nulls Skin. Init then rebuilds the rounded, glass, noise and gradient textures and all shared
 * GUIStyles, so Init must run after each palette change before any style is used. Textures are
 * rasterised from signed-distance shapes into small RGBA32 images, nine-sliced with a border of
 * radius+1, and each is listed for later destruction. Tinted, rounded and ring styles are cached
 * per colour or radius, and the layout helpers at the end draw with them.
 */
using UnityEngine;

namespace HostToolkit
{
    /// 外观定义 + IMGUI 皮肤 + 圆角/玻璃贴图。
    internal static class Theme
    {
        // ---- 颜色（由 Theme.Apply 按外观填充） ----
        public static Color Bg, Header, Side;
        /// <summary>
        /// CardHi takes the palette's Row colour; the hover and pressed shades are derived in Set
        /// rather than stored in Palette.
        /// </summary>
        public static Color Card, CardHi, Btn;
        public static Color BtnHover, BtnDown, Accent;
        public static Color AccentHover, Pick;
        public static Color Text, Sub;
        public static Color SwitchOff, Field;
        /// <summary>
        /// Mirrors Palette.Light and steers the style builders: hover shades move toward black
        /// instead of white, and chip tints get stronger.
        /// </summary>
        public static bool IsLight;
        /// <summary>
        /// Status colours stay the same under every palette; the Color32 from C32 converts
        /// implicitly, so 255 becomes 1.0.
        /// </summary>
        public static readonly Color Danger = C32(255, 69, 58), DangerHover = C32(255, 100, 92);
        public static readonly Color Ok = C32(48, 209, 88), Purple = C32(175, 82, 222);
        public static readonly Color Orange = C32(255, 159, 10), Gold = C32(255, 204, 0);
        public static readonly Color Blue = C32(90, 169, 255), Grey = C32(142, 142, 147);
        // 颜色→样式缓存：避免每帧/每个按钮都 new 贴图样式（会吃光内存）
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle> _tintedOn =
            new System.Collections.Generic.Dictionary<int, GUIStyle>();
        /// <summary>
        /// Both maps are keyed by packed RGB only and are cleared in Init, because the off-state
        /// fill depends on Card, Text and IsLight, and Set destroys the textures the cached styles
        /// point at.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle> _tintedOff =
            new System.Collections.Generic.Dictionary<int, GUIStyle>();

        // 选中态：彩色填充，字色按亮度取深/白
        public static GUIStyle TintOn(Color c)
        {
            // Packs RGB into 24 bits and ignores alpha. For example, (1, 0.5, 0) gives 255<<16 |
            // 128<<8 | 0 = 0xFF8000. Any negative channel collapses to key 0.
            var key = c.r < 0 || c.g < 0 || c.b < 0
                ? 0
                : Mathf.RoundToInt(c.r * 255f) << 16 | Mathf.RoundToInt(c.g * 255f) << 8 | Mathf.RoundToInt(c.b * 255f);
            if (!_tintedOn.TryGetValue(key, out var st))
            {
                // Weighted luma picks the label colour. Gold (1, 0.8, 0) scores 0.299 + 0.47 =
                // 0.77, above 0.62, so it gets near-black text. The dark palette's accent scores
                // about 0.43 and gets white.
                var fore = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b > 0.62f ? (Color) C32(18, 18, 20) : Color.white;
                st = new GUIStyle(ChipStyle(c, fore));
                // A style is built once per colour and then reused until Init clears the map.
                _tintedOn[key] = st;
            }

            return st;
        }

        public static GUIStyle TintOff(Color c)
        {
            var key = c.r < 0 || c.g < 0 || c.b < 0
                ? 0
                : Mathf.RoundToInt(c.r * 255f) << 16 | Mathf.RoundToInt(c.g * 255f) << 8 | Mathf.RoundToInt(c.b * 255f);
            if (!_tintedOff.TryGetValue(key, out var st))
            {
                // Light palettes push the fill 30% from the card colour toward c, dark ones only
                // 16%, so an unselected chip stays close to the card background.
                var wash = IsLight ? 0.3f : 0.16f;
                var fill = Color.Lerp(Card, c, wash);
                // On dark palettes the label is also pulled 55% toward c; light palettes keep
                // plain Text.
                var text = IsLight ? Text : Color.Lerp(Text, c, 0.55f);
                st = new GUIStyle(ChipStyle(fill, text));
                _tintedOff[key] = st;
            }

            return st;
        }
        /// <summary>
        /// Casts to byte without clamping, so callers pass 0–255. Alpha defaults to opaque.
        /// </summary>
        private static Color32 C32(int r, int g, int b, int a = 255) { return new Color32((byte) r, (byte) g, (byte) b, (byte) a); }

        /// <summary>
        /// Gives six hex digits with no '#' and no alpha. C builds on it: "Hi".C(Color.red) yields
        /// &lt;color=#FF0000&gt;Hi&lt;/color&gt;.
        /// </summary>
        public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// 富文本着色
        public static string C(this string s, Color c) => "<color=#" + Hex(c) + ">" + s + "</color>";

        // ---- GUI 样式（Init 里创建，可缓存复用）----
        public static GUISkin Skin;
        /// <summary>
        /// Init replaces all of these with new objects after each palette change, and Set destroys
        /// the old textures, so references kept across a theme switch point at dead textures.
        /// </summary>
        public static GUIStyle Window, HeaderBar, SideBar, CardS;
        public static GUIStyle GlassWin, GlassRail; // 圆角玻璃面板
        public static GUIStyle Row;                 // 其它面板的列表底条（CardHi）
        public static GUIStyle TabBtn, TabSel, TabPill;
        public static GUIStyle BtnS, BtnPrimary, BtnDanger, BtnGhost;
        public static GUIStyle Chip, ChipOn, ChipGreen, ChipPurple;
        public static GUIStyle SearchField, SearchInk, SearchHint;
        public static Texture2D SearchIcon; // 搜索镜（Magnifier）
        public static GUIStyle H1, H2, Body, BodyWrap, Small, Badge, Track, ToastS, Close, Pill;
        public static Texture2D Knob, White;
        private static GUISkin _ownedSkin;     // 仅自建副本归我们销毁，绝不碰 Unity 内置皮肤
        internal static bool Ui2OwnsSkin;
        /// <summary>
        /// Set stores the Palette object itself, so a custom palette passed to Set is held by
        /// reference.
        /// </summary>
        internal static Palette Applied;        // 最近一次应用的配色
        /// <summary>
        /// Goes up by one on every Set, even when the same palette is applied again.
        /// </summary>
        internal static int Stamp;              // 皮肤版本号
        /// <summary>
        /// Every procedural texture is appended here when it is created. Set and Dispose destroy
        /// the listed ones. Texture2D.whiteTexture in White is never added, so it is never
        /// destroyed.
        /// </summary>
        private static readonly System.Collections.Generic.List<Texture2D> _owned =
            new System.Collections.Generic.List<Texture2D>();
        /// 圆角矩形 / 描边环样式（按半径缓存）
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle> _rounds =
            new System.Collections.Generic.Dictionary<int, GUIStyle>();
        /// <summary>
        /// Keyed by radius*100 + thickness, so radius 12 with thickness 2 becomes 1202. Thickness
        /// is capped at 40, so keys for different radii cannot collide.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle> _frames =
            new System.Collections.Generic.Dictionary<int, GUIStyle>();
        /// <summary>
        /// Holds Switch knob positions keyed by IMGUI control id. Nothing here clears it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> _anim =
            new System.Collections.Generic.Dictionary<int, float>(); // 开关控件动画

        internal static void RoundTo(Rect r, float radius)
        {
            // The radius is rounded and clamped to 2–40, so a request of 0.8 draws with radius 2
            // and 60 draws with 40.
            var key = Mathf.Clamp(Mathf.RoundToInt(radius), 2, 40);
            // A cached style is reused until Set clears the map, right after destroying its
            // texture.
            if (!_rounds.TryGetValue(key, out var st) || st == null)
            {
                // The white fill lets the caller tint the shape with GUI.color at draw time, so
                // one texture per radius serves every colour.
                st = Box(Color.white, key, 0, 0); // 白底圆角
                st.margin = new RectOffset(0, 0, 0, 0);
                _rounds[key] = st;
            }

            // With all state flags false the normal background is always drawn, and
            // GUIContent.none lays out no text.
            st.Draw(r, GUIContent.none, false, false, false, false);
        }

        /// 白色圆角描边环（按半径/粗细缓存）
        internal static void RingTo(Rect r, float radius, float thick)
        {
            // Rings have a radius floor of 4, not 2. Thickness is rounded and held to 1–40.
            var key = Mathf.Clamp(Mathf.RoundToInt(radius), 4, 40);
            var t = Mathf.Max(1, Mathf.Min(40, Mathf.RoundToInt(thick)));
            var sk = key * 100 + t;
            if (!_frames.TryGetValue(sk, out var st) || st == null)
            {
                st = new GUIStyle();
                st.normal.background = RingTex(Color.white, key, t);
                // A border of radius+1 on each side covers both corners of the 2r+4 texture. That
                // leaves a 2-pixel middle, which stretches to any rect size.
                st.border = new RectOffset(key + 1, key + 1, key + 1, key + 1);
                st.padding = new RectOffset(0, 0, 0, 0);
                st.margin = new RectOffset(0, 0, 0, 0);
                _frames[sk] = st;
            }

            st.Draw(r, GUIContent.none, false, false, false, false);
        }

        private static Texture2D RingTex(Color c, int r, int thick)
        {
            // The side is 2r+4, so radius 10 gives 24×24: two corner arcs, a 2-pixel stretchable
            // centre and a pixel of padding on each side.
            var s = r * 2 + 4;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false)
                {filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave};
            var px = new Color32[s * s];
            // For s = 24 and thickness 2, outer = 11.5 and inner = 9.5. The inner shape keeps the
            // same straight half-extent (outer − r = inner − ro = 1.5), but its corner radius
            // shrinks to 8, so the band keeps an even width around the corners.
            float outer = s * 0.5f - 0.5f, inner = Mathf.Max(1f, outer - thick);
            float ro = Mathf.Max(1f, r - thick);
            for (int y2 = 0; y2 < s; y2++)
            for (int x2 = 0; x2 < s; x2++)
            {
                var px0 = x2 + 0.5f - s * 0.5f;
                var py = y2 + 0.5f - s * 0.5f;
                var d1 = SdRound(px0, py, outer - r, r);   // 0=外缘
                var d2 = SdRound(px0, py, inner - ro, ro); // 0=内缘
                // Coverage is the product of being inside the outer edge and outside the inner
                // edge. The ±0.5 offsets antialias each edge over about one pixel.
                var a = Mathf.Clamp01(0.5f - d1) * Mathf.Clamp01(0.5f + d2);
                // RGB is the same for every pixel and only alpha varies, so a white c gives a
                // white ring ready for tinting.
                px[y2 * s + x2] = new Color32((byte) Mathf.RoundToInt(c.r * 255), (byte) Mathf.RoundToInt(c.g * 255),
                    (byte) Mathf.RoundToInt(c.b * 255), (byte) Mathf.RoundToInt(Mathf.Clamp01(a) * c.a * 255));
            }

            t.SetPixels32(px);
            // Uploads the pixel array; without Apply the SetPixels32 result is not used for
            // drawing.
            t.Apply();
            // Listed so that the next Set or Dispose destroys it.
            _owned.Add(t);
            return t;
        }

        /// 点到圆角矩形的符号距离（内部=负，外部=正）
        private static float SdRound(float x, float y, float halfBox, float r)
        {
            // Folds the point into the first quadrant and measures from an inner box of half-size
            // halfBox. A negative halfBox counts as 0, which leaves a plain circle of radius r.
            float ax = Mathf.Abs(x) - Mathf.Max(0f, halfBox), ay = Mathf.Abs(y) - Mathf.Max(0f, halfBox);
            var cx = Mathf.Max(ax, 0f);
            float cy = Mathf.Max(ay, 0f);
            // Outside the box, the first term is the distance to the nearest corner. Inside it,
            // the second term adds the negative distance to the nearest side. Example: (10, 0)
            // with halfBox 1.5 and r 10 gives 8.5 + 0 − 10 = −1.5, one and a half pixels inside.
            return Mathf.Sqrt(cx * cx + cy * cy) + Mathf.Min(Mathf.Max(ax, ay), 0f) - r;
        }

        // ---- 搜索镜贴图 ---------------------------
        /// 白色放大镜图标（环 + 柄，抗锯齿）。
        private static Texture2D Magnifier(int s)
        {
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false)
                {filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave};
            var px = new Color32[s * s];
            // For s = 32 the lens centre is (11.52, 11.52), the ring spans radii 5.44 to 9.28, and
            // the handle is 2.4 pixels half-wide.
            var c = new Vector2(s * 0.36f, s * 0.36f);        // 镜片中心
            float R = s * 0.29f, inner = s * 0.17f;            // 外/内半径
            // The handle starts on the 45-degree diagonal just inside the outer radius, so the
            // stroke meets the ring without a gap.
            var a = c + new Vector2(0.7071f, 0.7071f) * (R - 0.4f); // 柄起点
            var b2 = new Vector2(s * 0.93f, s * 0.93f);        // 柄头
            float rh = s * 0.075f;                              // 柄半宽
            var ab = b2 - a;
            // The 1e-4 floor guards the projection division below if both handle ends ever
            // coincide.
            float ab2 = Mathf.Max(ab.sqrMagnitude, 1e-4f);
            for (int y2 = 0; y2 < s; y2++)
            for (int x2 = 0; x2 < s; x2++)
            {
                var p = new Vector2(x2 + 0.5f, y2 + 0.5f);
                float dr = Vector2.Distance(p, c);
                float aa = Mathf.Clamp01(R - dr + 0.5f) * Mathf.Clamp01(dr - inner + 0.5f); // 环
                // Projects the pixel onto the handle segment and clamps it to the segment's ends.
                // That makes ds the distance to the nearest point of the segment, which gives the
                // handle rounded caps.
                float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab2);
                float ds = Vector2.Distance(p, a + ab * u);
                // Max merges ring and handle, so pixels where they overlap stay at full coverage
                // instead of adding up.
                aa = Mathf.Max(aa, Mathf.Clamp01(rh - ds + 0.5f));                           // 柄
                // The Color converts to Color32 on assignment; only alpha carries the shape.
                px[y2 * s + x2] = new Color(1, 1, 1, aa);
            }

            t.SetPixels32(px);
            t.Apply();
            _owned.Add(t);
            return t;
        }

        // ---- 玻璃贴图 ----
        // 圆角贴图：内部为填充色，靠近边缘处过渡到描边色。
        private static Texture2D GlassTex(Color fill, Color edge, int r, float ow)
        {
            var s = r * 2 + 4;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false)
                {filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave};
            var px = new Color32[s * s];
            // The shape's half-size is half a pixel smaller than the texture, so the antialiased
            // edge stays inside the image.
            float outer = s * 0.5f - 0.5f;
            for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                var d = SdRound(x + 0.5f - s * 0.5f, y + 0.5f - s * 0.5f, outer - r, r);
                var shape = Mathf.Clamp01(0.5f - d);
                // Ramps from fill to edge colour near the boundary. With ow 1.6, mix = d + 2.1, so
                // d ≤ −2.1 is pure fill and d ≥ −1.1 is pure edge colour.
                float mix = Mathf.Clamp01(d + ow + 0.5f);
                var c = Color.Lerp(fill, edge, mix);
                // Alpha is lerped on its own and then multiplied by shape coverage. The rim keeps
                // the edge alpha while everything outside the rounded shape fades to zero.
                c.a = Mathf.Lerp(fill.a, edge.a, mix) * shape;
                px[y * s + x] = c;
            }

            t.SetPixels32(px);
            t.Apply();
            _owned.Add(t);
            return t;
        }

        /// <summary>
        /// Nine-sliced like Box with a border of radius+1; only padding is set, and the margin
        /// keeps its default.
        /// </summary>
        private static GUIStyle Glass(Color fill, Color edge, int r, float ow, int padH, int padV) =>
            new GUIStyle
            {
                normal = {background = GlassTex(fill, edge, r, ow)},
                border = new RectOffset(r + 1, r + 1, r + 1, r + 1),
                padding = new RectOffset(padH, padH, padV, padV),
            };

        // ---- 噪点贴图 ----
        private static Texture2D MakeNoise()
        {
            // 64×64 with Repeat wrap, so the grain can tile across a panel of any size.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.HideAndDontSave};
            var px = new Color32[64 * 64];
            // The fixed seed 7 makes every rebuild produce the same grain.
            var rng = new System.Random(7);
            for (int i = 0; i < px.Length; i++)
            {
                // One random grey level per pixel, shared by R, G and B.
                byte v = (byte) rng.Next(0, 256);
                // Alpha stays between 0 and 39 out of 255, which keeps the grain faint.
                byte a = (byte) rng.Next(0, 40);
                px[i] = new Color32(v, v, v, a);
            }

            t.SetPixels32(px);
            t.Apply();
            _owned.Add(t);
            return t;
        }

        private static Texture2D MakeGrad()
        {
            // A single-pixel-wide column: stretched across a rect, it gives a vertical gradient.
            var t = new Texture2D(1, 64, TextureFormat.RGBA32, false)
                {filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave};
            var px = new Color32[64];
            for (int y = 0; y < 64; y++)
            {
                float v = y / 63f; // 0=底 1=顶
                // The ramp is squared, so halfway up (y 32) alpha is only about 0.26 and most of
                // the opacity sits near the top.
                px[y] = new Color(1, 1, 1, v * v); // 透明度自下而上递增
            }

            t.SetPixels32(px);
            t.Apply();
            _owned.Add(t);
            return t;
        }

        // ---- 程序生成圆角 9 宫格贴图 ----
        private static Texture2D Round(Color c, int r)
        {
            int s = r * 2 + 4;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false)
                {filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave};
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // Clamping the pixel centre into [r, s−r] finds the nearest point of the inner
                // square. The distance to it is zero across the middle and grows only past the
                // edges and corners.
                float cx = Mathf.Clamp(x + 0.5f, r, s - r), cy = Mathf.Clamp(y + 0.5f, r, s - r);
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                // Example for r 9, s 22: pixel (0,0) is about 12 from (9,9), so alpha is 0. Any
                // pixel whose centre is within 8.5 of its corner centre is fully opaque.
                float a = Mathf.Clamp01(r - d + 0.5f);
                px[y * s + x] = new Color(c.r, c.g, c.b, c.a * a);
            }

            t.SetPixels32(px);
            t.Apply();
            _owned.Add(t);
            return t;
        }

        /// <summary>
        /// Same nine-slice rule as the rings. Only the normal state gets a background, so hover and
        /// press show no change.
        /// </summary>
        private static GUIStyle Box(Color c, int r, int padH, int padV) => new GUIStyle
        {
            normal = {background = Round(c, r)},
            border = new RectOffset(r + 1, r + 1, r + 1, r + 1),
            padding = new RectOffset(padH, padH, padV, padV),
        };

        private static GUIStyle Button(Color n, Color h, Color d, Color text, int r = 9)
        {
            var s = new GUIStyle();
            s.normal.background = Round(n, r);
            s.hover.background = Round(h, r);
            s.active.background = Round(d, r);
            // The on states reuse the normal and hover textures, so a toggle drawn with this style
            // looks the same on and off.
            s.onNormal.background = s.normal.background;
            s.onHover.background = s.hover.background;
            // The text colour is identical in every state; only the background changes.
            s.normal.textColor = s.hover.textColor = s.active.textColor = text;
            s.onNormal.textColor = s.onHover.textColor = text;
            s.border = new RectOffset(r + 1, r + 1, r + 1, r + 1);
            s.padding = new RectOffset(14, 14, 6, 6);
            s.margin = new RectOffset(3, 3, 3, 3);
            s.alignment = TextAnchor.MiddleCenter;
            // Goes through Fs, so 13 becomes 15 when Ui.Active is true.
            s.fontSize = Fs(13);
            s.richText = true;
            // Ui.Active is read when the style is built, so the height is baked into the cached
            // style.
            s.fixedHeight = Ui.Active ? 38f : 32f;
            return s;
        }

        // 圆角 chip 样式（按当前明暗生成悬停/按下色）
        private static GUIStyle ChipStyle(Color n, Color text)
        {
            // Hover and press shades move 10% and 20% toward black on light palettes and toward
            // white on dark ones. Mix keeps the base alpha.
            var h = IsLight ? Color.black : Color.white;
            var st = Button(n, Mix(n, h, 0.1f), Mix(n, h, 0.2f), text, 14);
            // Overrides Button's height, font and padding. At 28 px the radius of 14 gives fully
            // round ends.
            st.fixedHeight = Ui.Active ? 32f : 28f;
            st.fontSize = Fs(12);
            st.padding = new RectOffset(13, 13, 4, 4);
            return st;
        }

        /// <summary>
        /// Rich text is on, so strings tagged by C render in colour.
        /// </summary>
        private static GUIStyle Label(int size, Color c, FontStyle fs = FontStyle.Normal, bool wrap = false)
            => new GUIStyle
            {
                fontSize = Fs(size), fontStyle = fs, richText = true, wordWrap = wrap,
                alignment = TextAnchor.MiddleLeft, normal = {textColor = c},
                padding = new RectOffset(2, 2, 2, 2), margin = new RectOffset(2, 2, 2, 2),
            };

        /// Ui.Active 时整套 label/button 字号 +2
        internal static int Fs(int n) => n + (Ui.Active ? 2 : 0);

        // ---- 主题 ----
        internal sealed class Palette
        {
            public string Name;
            /// <summary>
            /// Row becomes CardHi in Set. Hover, pressed and switch-off colours are derived there
            /// rather than stored here.
            /// </summary>
            public Color Bg, Header, Side, Card, Row, Btn, Accent, Pick, Text, Sub, Field;
            public bool Light;
        }

        /// <summary>
        /// Apply indexes this array, so the order defines the numbers held in Current (0–7).
        /// </summary>
        public static readonly Palette[] Palettes =
        {
            // 0 深色：原版（灰底、系统蓝强调、明灰文字）
            new Palette
            {
                // Bg alpha is 250 of 255, which makes the window background very slightly
                // translucent.
                Name = "深色",
                Bg = C32(22, 22, 24, 250), Header = C32(30, 30, 32, 255), Side = C32(30, 30, 32, 255),
                Card = C32(38, 38, 41, 255), Row = C32(50, 50, 54, 255), Btn = C32(64, 64, 69, 255),
                Accent = C32(10, 132, 255, 255), Pick = C32(48, 176, 199, 255),
                Text = C32(242, 242, 247, 255), Sub = C32(152, 152, 159, 255), Field = C32(24, 24, 26, 255),
            },
            // 1 浅色：白底、蓝色强调（亮主题）
            new Palette
            {
                Name = "浅色", Light = true,
                Bg = C32(242, 242, 247, 252), Header = C32(250, 250, 252, 255), Side = C32(250, 250, 252, 255),
                Card = C32(255, 255, 255, 255), Row = C32(242, 242, 247, 255), Btn = C32(226, 226, 232, 255),
                Accent = C32(0, 122, 255, 255), Pick = C32(48, 176, 199, 255),
                Text = C32(28, 28, 30, 255), Sub = C32(110, 110, 118, 255), Field = C32(236, 236, 241, 255),
            },
            // 2 午夜蓝
            new Palette
            {
                Name = "午夜蓝",
                Bg = C32(13, 18, 33, 250), Header = C32(19, 26, 46, 255), Side = C32(19, 26, 46, 255),
                Card = C32(25, 34, 58, 255), Row = C32(34, 45, 75, 255), Btn = C32(45, 58, 94, 255),
                Accent = C32(94, 160, 255, 255), Pick = C32(80, 200, 220, 255),
                Text = C32(232, 238, 252, 255), Sub = C32(140, 154, 186, 255), Field = C32(12, 17, 30, 255),
            },
            // 3 森林绿
            new Palette
            {
                Name = "森林绿",
                Bg = C32(15, 23, 19, 250), Header = C32(21, 32, 27, 255), Side = C32(21, 32, 27, 255),
                Card = C32(27, 41, 34, 255), Row = C32(36, 54, 45, 255), Btn = C32(48, 70, 59, 255),
                Accent = C32(48, 209, 88, 255), Pick = C32(64, 156, 255, 255),
                Text = C32(232, 245, 236, 255), Sub = C32(140, 168, 152, 255), Field = C32(12, 19, 15, 255),
            },
            // 4 樱花粉
            new Palette
            {
                Name = "樱花粉",
                Bg = C32(30, 19, 26, 250), Header = C32(40, 26, 35, 255), Side = C32(40, 26, 35, 255),
                Card = C32(50, 32, 44, 255), Row = C32(64, 42, 56, 255), Btn = C32(82, 54, 72, 255),
                Accent = C32(255, 100, 160, 255), Pick = C32(180, 120, 255, 255),
                Text = C32(252, 236, 244, 255), Sub = C32(190, 150, 172, 255), Field = C32(24, 15, 21, 255),
            },
            // 5 琥珀橙
            new Palette
            {
                Name = "琥珀橙",
                Bg = C32(26, 21, 15, 250), Header = C32(36, 29, 21, 255), Side = C32(36, 29, 21, 255),
                Card = C32(45, 37, 27, 255), Row = C32(58, 48, 35, 255), Btn = C32(76, 63, 46, 255),
                Accent = C32(255, 159, 10, 255), Pick = C32(48, 176, 199, 255),
                Text = C32(252, 244, 232, 255), Sub = C32(186, 164, 136, 255), Field = C32(20, 16, 11, 255),
            },
            // 6 紫罗兰
            new Palette
            {
                Name = "紫罗兰",
                Bg = C32(21, 17, 32, 250), Header = C32(30, 24, 45, 255), Side = C32(30, 24, 45, 255),
                Card = C32(38, 31, 58, 255), Row = C32(50, 41, 76, 255), Btn = C32(66, 54, 98, 255),
                Accent = C32(191, 90, 242, 255), Pick = C32(90, 200, 250, 255),
                Text = C32(244, 238, 255, 255), Sub = C32(164, 150, 196, 255), Field = C32(16, 13, 25, 255),
            },
            // 7 纯黑（黑底、天蓝强调、绿色选中态）
            new Palette
            {
                Name = "纯黑",
                Bg = C32(0, 0, 0, 252), Header = C32(12, 12, 12, 255), Side = C32(12, 12, 12, 255),
                Card = C32(20, 20, 22, 255), Row = C32(30, 30, 33, 255), Btn = C32(44, 44, 48, 255),
                Accent = C32(100, 210, 255, 255), Pick = C32(48, 209, 88, 255),
                Text = C32(245, 245, 245, 255), Sub = C32(142, 142, 147, 255), Field = C32(8, 8, 8, 255),
            },
        };
        /// <summary>
        /// Only Apply writes it. Calling Set directly with another palette leaves the last index in
        /// place.
        /// </summary>
        public static int Current { get; private set; }

        // ---- 绘制用共享素材（由 Init 填充）----
        public static Texture2D NoiseTex, GradTex;

        private static Color Mix(Color a, Color b, float t)
        {
            var c = Color.Lerp(a, b, t);
            // Restores a's alpha after the lerp, so a translucent base stays just as translucent
            // when mixed toward opaque white.
            c.a = a.a;
            return c;
        }

        public static void Apply(int idx)
        {
            // Out-of-range indices are clamped: Apply(-1) gives palette 0 and Apply(99) gives
            // palette 7.
            idx = Mathf.Clamp(idx, 0, Palettes.Length - 1);
            Current = idx;
            Set(Palettes[idx]);
        }

        /// 应用配色：更新颜色并丢弃旧贴图/皮肤，下次 Init 按新配色重建
        internal static void Set(Palette p)
        {
            Applied = p;
            Stamp++;
            Bg = p.Bg; Header = p.Header; Side = p.Side;
            Card = p.Card; CardHi = p.Row; Btn = p.Btn;
            var hoverMix = p.Light ? Color.black : Color.white;
            // Button hover and press shades are 8% and 16% toward black on light palettes and
            // toward white on dark ones.
            BtnHover = Mix(p.Btn, hoverMix, 0.08f);
            BtnDown = Mix(p.Btn, hoverMix, 0.16f);
            // AccentHover always brightens 15% toward white, whatever the palette's brightness.
            Accent = p.Accent; AccentHover = Mix(p.Accent, Color.white, 0.15f); Pick = p.Pick;
            Text = p.Text; Sub = p.Sub; Field = p.Field; IsLight = p.Light;
            // 开关关态轨道色
            SwitchOff = p.Light ? (Color) C32(214, 214, 220) : Mix(p.Btn, Color.white, 0.06f);
            // 旧配色造的贴图全部销毁，由 Init 按当前配色整体重建
            foreach (var old in _owned)
                if (old)
                    Object.Destroy(old);
            // Emptied after destruction, so the list holds only textures made for the new palette.
            _owned.Clear();
            // Unity's bool conversion is false for an object already destroyed, so a skin freed by
            // Dispose is not destroyed again.
            if (_ownedSkin)
                Object.Destroy(_ownedSkin); // 仅自建副本；绝不碰 Unity 内置皮肤
            _ownedSkin = null;
            Skin = null;                    // 令 Init() 在此配色下重造样式
            _rounds.Clear();                // 圆角/描边贴图缓存随新配色重建
            _frames.Clear();
        }

        /// 释放本工具造的贴图与皮肤（Unity 不会自动回收这些）。
        internal static void Dispose()
        {
            foreach (var t in _owned)
                if (t)
                    Object.Destroy(t);
            _owned.Clear();
            if (_ownedSkin)
                Object.Destroy(_ownedSkin);
            _ownedSkin = null;
            // Unlike Set, this leaves the colours, Applied and Stamp untouched, so a later Init
            // rebuilds with the same palette.
            Skin = null;
        }

        public static void Init()
        {
            // While Skin exists every call returns at once; work happens only after Set or Dispose
            // has cleared it.
            if (Skin != null) return;
            // Before any Apply the colour fields are all zero, so the first Init applies the
            // palette at Current, which starts at 0.
            if (Text.a <= 0f) Apply(Current); // 防止样式单例缓在归零色上

            // Copying the active skin keeps every style this method does not replace, and all the
            // assignments below touch only the copy.
            Skin = Object.Instantiate(GUI.skin);
            Skin.hideFlags = HideFlags.HideAndDontSave;
            _ownedSkin = Skin;

            // Unity's shared white texture; it is kept out of _owned.
            White = Texture2D.whiteTexture;
            // Radius 11 gives a 26×26 disc, the exact size Switch draws its knob at.
            Knob = Round(Color.white, 11); // 纯圆滑块

            Window = Box(Bg, 18, 0, 0);
            // No background, only padding.
            HeaderBar = new GUIStyle {padding = new RectOffset(20, 14, 8, 4)}; // 纯色头部
            SideBar = Box(Side, 14, 8, 10);
            // Card fill at 60% alpha (78% on light palettes), a darker rim about 1.6 px wide, and
            // radius 16.
            CardS = Glass(new Color(Card.r, Card.g, Card.b, IsLight ? 0.78f : 0.6f),
                IsLight ? new Color(0.1f, 0.11f, 0.16f, 0.42f) : new Color(0f, 0f, 0f, 0.62f), 16, 1.6f, 14, 12);
            CardS.margin = new RectOffset(0, 4, 0, 10);

            // Regenerated on every Init because Set destroys them along with everything else in
            // _owned.
            NoiseTex = MakeNoise();
            GradTex = MakeGrad();

            // 窗口与侧栏的玻璃面板
            GlassWin = Glass(new Color(Bg.r, Bg.g, Bg.b, IsLight ? 0.93f : 0.92f), IsLight ? new Color(0.1f, 0.12f, 0.18f, 0.5f) : new Color(0f, 0f, 0f, 0.8f),
                24, 1.6f, 0, 0);
            GlassRail = Glass(new Color(Side.r, Side.g, Side.b, IsLight ? 0.7f : 0.62f), IsLight ? new Color(0.1f, 0.12f, 0.18f, 0.3f) : new Color(0f, 0f, 0f, 0.5f),
                18, 1.3f, 0, 0);
            // CardHi at partial alpha, so row strips let the panel behind show through.
            Row = Box(new Color(CardHi.r, CardHi.g, CardHi.b, IsLight ? 0.75f : 0.52f), 11, 12, 7);
            Row.margin = new RectOffset(0, 0, 2, 3);

            // The normal background is fully transparent, hover and press add Text-coloured
            // overlays at 5% and 9% alpha, and labels use Sub.
            TabBtn = Button(new Color(0, 0, 0, 0), new Color(Text.r, Text.g, Text.b, 0.05f),
                new Color(Text.r, Text.g, Text.b, 0.09f), Sub, 10);
            TabBtn.alignment = TextAnchor.MiddleLeft;
            TabBtn.fontSize = Fs(14);
            TabBtn.fixedHeight = 36;
            TabBtn.padding = new RectOffset(16, 8, 6, 6);
            // Copies TabBtn's layout, drops every background and switches to bold white text.
            TabSel = new GUIStyle(TabBtn);
            TabSel.normal.background = TabSel.hover.background = TabSel.active.background = null;
            TabSel.normal.textColor = TabSel.hover.textColor = TabSel.active.textColor = IsLight ? Color.white : Color.white;
            TabSel.fontStyle = FontStyle.Bold;
            TabPill = Box(Accent, 10, 0, 0);

            // 按钮
            BtnS = Button(Btn, BtnHover, BtnDown, Text, 9);
            // Multiplying a Color by 0.85 also scales alpha, so the pressed background is both
            // darker and 85% opaque.
            BtnPrimary = Button(Accent, AccentHover, Accent * 0.85f, Color.white, 9);
            BtnDanger = Button(Danger, DangerHover, Danger * 0.85f, Color.white, 9);
            // Transparent until hovered; only the accent-coloured label shows at rest.
            BtnGhost = Button(new Color(0, 0, 0, 0), new Color(Accent.r, Accent.g, Accent.b, 0.12f),
                new Color(Accent.r, Accent.g, Accent.b, 0.22f), Accent, 9);
            // chip：关=中性灰；开=彩色填充 + 白字
            Chip = ChipStyle(Btn, Text);  // 关态：与强调色无关
            // Selected chips use Pick, not Accent.
            ChipOn = ChipStyle(Pick, Color.white);
            ChipGreen = ChipStyle(Ok, Color.white);
            ChipPurple = ChipStyle(Purple, Color.white);
            // TintOn and TintOff rebuild their entries on demand from the new colours.
            _tintedOn.Clear();  // 配色变了 → 着色样式缓存清空重建
            _tintedOff.Clear();

            // Dark palettes get a 10% white overlay instead of an opaque fill.
            SearchField = Box(IsLight ? new Color(0.9f, 0.9f, 0.93f, 1f) : new Color(1f, 1f, 1f, 0.1f), 17, 12, 4);  // 药片形搜索框
            SearchField.fontSize = Fs(13);
            SearchField.normal.textColor = SearchField.focused.textColor = SearchField.hover.textColor = Text;
            SearchField.alignment = TextAnchor.MiddleLeft;
            SearchField.margin = new RectOffset(0, 0, 0, 0);
            SearchInk = new GUIStyle       // 无 box 的纯输入字（放大镜 + 输入框）
            {
                fontSize = Fs(14), alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
                normal = {textColor = Text},
                focused = {textColor = Text},
                hover = {textColor = Text},
            };
            // Sub pulled 8% toward Card, slightly dimmer than Small text.
            SearchHint = Label(13, Mix(Sub, Card, 0.08f));
            SearchIcon = Magnifier(32);
            // A shorter, tighter variant of the neutral chip.
            Pill = ChipStyle(Btn, Text);               // 药片基底
            Pill.fixedHeight = 26;
            Pill.padding = new RectOffset(10, 10, 3, 3);

            // Base sizes 19, 14, 13 and 11 all pass through Fs.
            H1 = Label(19, Text, FontStyle.Bold);
            H2 = Label(14, Text, FontStyle.Bold);
            Body = Label(13, Text);
            BodyWrap = Label(13, Text, FontStyle.Normal, true);
            BodyWrap.alignment = TextAnchor.UpperLeft;
            Small = Label(11, Sub, FontStyle.Normal, true);

            // The white background lets BadgeL tint it through GUI.backgroundColor; the dark label
            // colour is fixed.
            Badge = Box(Color.white, 9, 9, 2);
            Badge.fontSize = Fs(11);
            Badge.fontStyle = FontStyle.Bold;
            Badge.alignment = TextAnchor.MiddleCenter;
            Badge.normal.textColor = C32(20, 20, 22);
            Badge.margin = new RectOffset(2, 4, 5, 4);
            Badge.fixedHeight = 20;

            // White, so Switch can colour it through GUI.backgroundColor.
            Track = Box(Color.white, 13, 0, 0);

            // 浅色下 Toast 用近白底，保证文字可读
            ToastS = Box(IsLight ? new Color(1f, 1f, 1f, 0.97f) : new Color(Card.r, Card.g, Card.b, 0.97f), 20, 22, 9);
            // Centred rich text over a near-opaque background.
            ToastS.fontSize = Fs(14);
            ToastS.normal.textColor = Text;
            ToastS.alignment = TextAnchor.MiddleCenter;
            ToastS.richText = true;

            // Shows the neutral button colour at rest, switches to Danger with white text on
            // hover, and stays a fixed 28×28 square with font size 15 whatever Ui.Active is.
            Close = Button(Btn, Danger, Danger * 0.85f, Sub, 14);
            Close.fontSize = 15;
            Close.fixedHeight = 28;
            Close.fixedWidth = 28;
            Close.padding = new RectOffset(0, 0, 0, 2);
            Close.hover.textColor = Color.white;

            // Only these slots, the text field, scrollbars and slider are replaced; all other
            // slots stay as copied.
            Skin.button = BtnS;
            Skin.label = Body;
            Skin.box = CardS;

            // 输入框：Field 底色，聚焦时略偏强调色
            var f = Box(Field, 9, 10, 5);
            f.fontSize = Fs(13);
            f.normal.textColor = f.focused.textColor = f.hover.textColor = Text;
            // The focused background shifts 12% toward Accent. Hover reuses the normal texture, so
            // hovering shows no change.
            f.focused.background = Round(Mix(Field, Accent, 0.12f), 9);
            f.hover.background = f.normal.background;
            f.fixedHeight = Ui.Active ? 34 : 30;
            f.alignment = TextAnchor.MiddleLeft;
            f.margin = new RectOffset(3, 3, 3, 3);
            f.clipping = TextClipping.Clip;
            Skin.textField = f;
            Skin.settings.cursorColor = Accent;
            // The selection highlight is Accent at 40% alpha.
            Skin.settings.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.4f);

            // A 6 px rail at 4% Text alpha.
            var vscroll = new GUIStyle
            {
                fixedWidth = 6,
                margin = new RectOffset(4, 2, 4, 4),
                normal = {background = Round(new Color(Text.r, Text.g, Text.b, 0.04f), 3)},
                border = new RectOffset(4, 4, 4, 4),
            };
            Skin.verticalScrollbar = vscroll;
            // 滚动条按当前配色（轨道浅灰 / 拖动柄强调色），不套 Unity 内置材质
            var vthumb = new GUIStyle
            {
                fixedWidth = 6,
                normal = {background = Round(new Color(Text.r, Text.g, Text.b, 0.25f), 3)},
                hover = {background = Round(new Color(Text.r, Text.g, Text.b, 0.4f), 3)},
                active = {background = Round(Accent, 3)},
                border = new RectOffset(4, 4, 4, 4),
            };
            // The thumb is Text at 25% alpha, 40% when hovered, and solid Accent while dragged.
            Skin.verticalScrollbarThumb = vthumb;
            // 隐藏滚动条箭头按钮与横向滚动条
            Skin.verticalScrollbarUpButton = new GUIStyle {fixedHeight = 0, fixedWidth = 0};
            // Zero-size styles hide the arrow buttons and the horizontal bar.
            Skin.verticalScrollbarDownButton = new GUIStyle {fixedHeight = 0, fixedWidth = 0};
            Skin.horizontalScrollbar = new GUIStyle {fixedHeight = 0};
            Skin.horizontalScrollbarThumb = new GUIStyle {fixedHeight = 0};
            // An empty style removes any background or padding from scroll views.
            Skin.scrollView = new GUIStyle();
            // 滑块：细轨道 + 白色圆钮
            var track = new GUIStyle()
            {
                    fixedHeight = 5,
                    normal = {background = Round(SwitchOff, 3)},
                    border = new RectOffset(4, 4, 4, 4),
                    margin = new RectOffset(8, 8, 13, 11),
            };
            // The 20 px thumb uses a 22 px disc texture with a border of 10. The −8 top margin
            // pulls it up over the 5 px track.
            var thumb = new GUIStyle
            {
                fixedWidth = 20,
                fixedHeight = 20,
                margin = new RectOffset(0, 0, -8, 0),
                normal = {background = Round(Color.white, 9)},
                hover = {background = Round(Mix(Color.white, Accent, 0.15f), 9)},
                active = {background = Round(Mix(Color.white, Accent, 0.3f), 9)},
                border = new RectOffset(10, 10, 10, 10),
            };
            Skin.horizontalSlider = track;
            Skin.horizontalSliderThumb = thumb;
        }

        /// <summary>
        /// Exponential smoothing that does not depend on frame rate. At speed 16, one 1/30 s frame
        /// covers 1 − e^−0.533 ≈ 41% of the gap, the same as two 1/60 s frames covering 23.4% each.
        /// </summary>
        public static float Ease(float cur, float target, float speed = 16f)
            => Mathf.Lerp(cur, target, 1f - Mathf.Exp(-speed * Time.unscaledDeltaTime));

        /// iOS 风格拨动开关：关=灰色轨道，开=绿色轨道，圆钮带阴影滑动
        public static bool Switch(bool v)
        {
            // The rect is reserved on every event so layout stays consistent between the Layout
            // and Repaint passes.
            var r = GUILayoutUtility.GetRect(50f, 30f, GUILayout.Width(50f), GUILayout.Height(30f));
            // The control id comes from call order within the pass and keys the animation entry
            // for this switch.
            var id = GUIUtility.GetControlID(FocusType.Passive, r);
            // Forces the drawn size to 50×30 even if layout gave a different rect.
            r = new Rect(r.x, r.y, 50f, 30f);
            // An invisible button over the whole rect handles clicks. With GUI.enabled false it
            // does not respond.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) v = !v;
            if (Event.current.type == EventType.Repaint)
            {
                // The first Repaint seeds the position from v, so a switch that is already on does
                // not slide in when first shown.
                if (!_anim.TryGetValue(id, out float t)) t = v ? 1f : 0f;
                t = Ease(t, v ? 1f : 0f, 18f);
                _anim[id] = t;
                // Disabled switches draw at 40% opacity.
                var dim = GUI.enabled ? 1f : 0.4f; // 禁用时变淡
                var prevBg = GUI.backgroundColor;
                // Fades from the off grey to Ok green as t goes from 0 to 1.
                var trackCol = Color.Lerp(SwitchOff, Ok, t);
                trackCol.a *= dim;
                GUI.backgroundColor = trackCol;
                Track.Draw(r, false, false, false, false);
                // The previous backgroundColor is restored so later controls are not tinted.
                GUI.backgroundColor = prevBg;
                var prev = GUI.color;
                // 圆钮阴影
                GUI.color = new Color(0f, 0f, 0f, 0.18f * dim * prev.a);
                // The knob slides from x+2 to xMax−28, a 20 px travel on the 50 px track, leaving
                // a 2 px gap at each end.
                var kx = Mathf.Lerp(r.x + 2f, r.xMax - 28f, t);
                // The shadow is drawn 1 px lower than the knob and at 18% black.
                GUI.DrawTexture(new Rect(kx, r.y + 3f, 26f, 26f), Knob);
                GUI.color = new Color(1f, 1f, 1f, dim * prev.a);
                GUI.DrawTexture(new Rect(kx, r.y + 2f, 26f, 26f), Knob);
                GUI.color = prev;
                // Passes the rect and 15 to Ui.DimIfOff after drawing.
                Ui.DimIfOff(r, 15f);
            }

            return v;
        }

        /// 自绘文本徽章：同 chip 样式，可给自定义底色
        public static void BadgeL(string text, Color c, float width = -1f)
        {
            var prev = GUI.backgroundColor;
            GUI.backgroundColor = c;
            // A positive width sets a minimum width without stretching; otherwise the label sizes
            // to its text.
            if (width > 0f)
                GUILayout.Label(text, Badge, GUILayout.MinWidth(width), GUILayout.ExpandWidth(false));
            else
                GUILayout.Label(text, Badge);
            // Restored so the tint does not leak into later controls.
            GUI.backgroundColor = prev;
        }

        public static void Divider()
        {
            // 行间分隔线：极淡的细线
            var r = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true), GUILayout.Height(1));
            // Draws only on Repaint, a 1 px line of Text at 8% alpha.
            if (Event.current.type == EventType.Repaint)
            {
                var prev = GUI.color;
                GUI.color = new Color(Text.r, Text.g, Text.b, 0.08f);
                GUI.DrawTexture(r, White);
                GUI.color = prev;
            }
        }

        /// 彩色小标签行（自动换行）：彩色描边 + 着色底，返回所选下标
        public static int ChipsTinted(int sel, string[] items, Color[] cols, float maxWidth)
        {
            // rw holds the estimated width of the current row, using Ui.TextW plus 6 per chip.
            float rw = 0f;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < items.Length; i++)
            {
                // Falls back to Accent when cols is null or shorter than items.
                var col = cols != null && i < cols.Length ? cols[i] : Accent;
                var st = i == sel ? TintOn(col) : TintOff(col);
                float w = Ui.TextW(st, items[i]) + 6;
                // Wraps when the next chip would pass maxWidth. For widths 80, 80, 80 with
                // maxWidth 200, the third starts a new row at 160 + 80 = 240. Because rw > 0 is
                // required, a chip wider than maxWidth still takes its own row.
                if (rw > 0 && rw + w > maxWidth)
                {
                    // FlexibleSpace pushes the finished row's chips to the left.
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    rw = 0;
                }

                if (GUILayout.Button(items[i], st))
                    sel = i;
                // The button's rect is fetched right after it is drawn, for the ring drawn over
                // it.
                var r = GUILayoutUtility.GetLastRect();
                Ui.DimIfOff(r, 10f);
                if (Event.current.type == EventType.Repaint)
                {
                    var prev = GUI.color;
                    GUI.color = new Color(col.r, col.g, col.b, i == sel ? 0.95f : 0.45f);
                    // The ring is inset half a pixel, and its radius is half the height for pill
                    // ends; RingTo caps radius at 40. Selected chips get a 2 px ring at 95% alpha,
                    // others 1 px at 45%.
                    RingTo(new Rect(r.x + 0.5f, r.y + 0.5f, r.width - 1f, r.height - 1f), r.height * 0.5f, i == sel ? 2f : 1f);
                    GUI.color = prev;
                }

                rw += w;
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Returns the clicked index, or the incoming sel when nothing was clicked. An
            // out-of-range sel leaves every chip unselected.
            return sel;
        }

        /// 自动换行的单行标签行（功能页用）。返回所选下标；onStyles 可为选中项单独指定颜色。
        public static int Chips(int sel, string[] items, float maxWidth, GUIStyle[] onStyles = null)
        {
            float rw = 0f;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < items.Length; i++)
            {
                // A selected chip uses onStyles[i] when present, otherwise ChipOn. Unselected
                // chips always use Chip.
                var st = i == sel ? (onStyles != null && i < onStyles.Length ? onStyles[i] : ChipOn) : Chip;
                float w = Ui.TextW(st, items[i]) + 6;
                // Same wrapping rule as ChipsTinted.
                if (rw > 0 && rw + w > maxWidth)
                {
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    rw = 0;
                }

                if (GUILayout.Button(items[i], st)) sel = i;
                // Each chip's rect is passed to Ui.DimIfOff with 10.
                Ui.DimIfOff(GUILayoutUtility.GetLastRect(), 10f);
                rw += w;
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Returns the clicked index, or the incoming sel when nothing was clicked.
            return sel;
        }
    }
}
