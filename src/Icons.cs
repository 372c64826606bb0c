/*
 * Get returns a cached texture for an id, and calls Make to build it when the entry is missing or
 * its texture has been destroyed. Make allocates a 64x64 float coverage buffer and has Fill draw
 * the glyph for that id into it with the Line, Ring, Arc, Ellipse, EllipseRing and RoundedRect
 * helpers. It then averages the buffer down to the 32x32 texture. Every helper writes through Put,
 * which keeps the larger coverage per cell, so strokes may overlap in any order without joints
 * getting denser. Clear destroys the cached textures and empties the cache, and a later Get
 * rebuilds each one on demand.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// Thin, rounded vector glyphs drawn entirely in code — no texture assets.
    /// Each icon is rasterised with 2x2 supersampling of signed distances into
    /// greyscale alpha on a white RGBA texture, so the UI tints it to any colour.
    /// </summary>
    internal static class Icons
    {
        /// <summary>
        /// These ids are both the cache keys and the switch labels in Fill. Dot has no case there,
        /// so it falls to the default filled disc, the same as any unknown string.
        /// </summary>
        public const string Home = "home";
        public const string User = "user";
        public const string Users = "users";
        public const string Globe = "globe";
        public const string Eye = "eye";
        public const string List = "list";
        public const string Save = "save";
        public const string Door = "door";
        public const string Gear = "gear";
        public const string Search = "search";
        public const string Close = "close";
        public const string Bolt = "bolt";
        public const string Heart = "heart";
        public const string Pin = "pin";
        public const string Slider = "slider";
        public const string Hand = "hand";
        public const string Gun = "gun";
        public const string Sparkle = "sparkle";
        public const string Coin = "coin";
        public const string Shirt = "shirt";
        public const string Paw = "paw";
        public const string Skull = "skull";
        public const string Truck = "truck";
        public const string Box = "box";
        public const string Flag = "flag";
        public const string Ban = "ban";
        public const string Key = "key";
        public const string Palette = "palette";
        public const string Image = "image";
        public const string Sound = "sound";
        public const string Refresh = "refresh";
        public const string Plus = "plus";
        public const string Check = "check";
        public const string Chevron = "chevron";
        public const string Lock = "lock";
        public const string Dot = "dot";
        public const string Star = "star";
        public const string Wand = "wand";
        public const string Wrench = "wrench";
        public const string Cross = "cross";
        public const string Shield = "shield";

        /// <summary>
        /// Out is the side of the coverage buffer and Use is the side of the output texture. The
        /// downsample in Make hard-codes a factor of 2, so it relies on Out being exactly 2 * Use.
        /// </summary>
        private const int Out = 64;
        private const int Use = 32;

        /// <summary>
        /// The dictionary is static, so textures live until Clear runs. Any string passed to Get,
        /// even one with no glyph case, gets its own entry and texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _cache =
            new Dictionary<string, Texture2D>();

        public static Texture2D Get(string id)
        {
            // The bare "&& t" uses UnityEngine.Object's bool conversion, which is false once the
            // texture has been destroyed. A stale entry therefore falls through, is rebuilt, and
            // is overwritten on the next line.
            if (_cache.TryGetValue(id, out var t) && t) return t;
            t = Make(id);
            _cache[id] = t;
            return t;
        }

        /// <summary>
        /// The textures are created with HideAndDontSave, so they are excluded from Unity's
        /// unused-asset unloading. This explicit Destroy loop is how the shown code releases them.
        /// </summary>
        public static void Clear()
        {
            foreach (var t in _cache.Values)
                if (t) Object.Destroy(t);
            _cache.Clear();
        }

        private static Texture2D Make(string id)
        {
            // A new array is zero-filled, so any cell no primitive touches ends up fully
            // transparent.
            var cov = new float[Out * Out];
            // k = 64 / 32 = 2 maps the 32-unit design grid onto buffer cells. A base stroke of 2.1
            // * 2 = 4.2 cells therefore comes out about 2.1 texels wide.
            float k = Out / 32f;
            float thick = 2.1f * k;
            Fill(cov, id, thick);

            // No mipmaps are generated, and clamp wrapping keeps bilinear sampling at the border
            // from pulling in texels from the opposite edge.
            var tex = new Texture2D(Use, Use, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            var px = new Color32[Use * Use];
            // Each texel averages an up x up block of buffer cells, so up must equal Out / Use.
            const int up = 2;
            for (int py = 0; py < Use; py++)
            for (int px2 = 0; px2 < Use; px2++)
            {
                float sum = 0f;
                for (int sy = 0; sy < up; sy++)
                for (int sx = 0; sx < up; sx++)
                    sum += cov[(Out - 1 - (py * up + sy)) * Out + px2 * up + sx];
                // The four samples are averaged, so three fully covered cells and one empty cell
                // give 0.75, which becomes alpha RoundToInt(191.25) = 191.
                float a = Mathf.Clamp01(sum / (up * up));
                px[py * Use + px2] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
            tex.SetPixels32(px);
            // Apply uploads the pixel array to the GPU. Without it, SetPixels32 only changes the
            // CPU-side copy.
            tex.Apply();
            return tex;
        }

        // ---- Glyph definitions, on a 32x32 grid (coverage buffer is 2x that) --

        private static void Fill(float[] a, string id, float th)
        {
            // This k is recomputed with the same formula as in Make, so the coordinates here stay
            // in step with the thickness passed in as th.
            float k = Out / 32f;
            switch (id)
            {
                // The two roof strokes meet at the apex (16, 4.5). The walls stop at y = 13, below
                // where the roof lines pass at that x, so the roof overlaps them. The last three
                // lines outline a door rising from the floor line at y = 27.5.
                case Home:
                    Line(a, 4f * k, 14.5f * k, 16f * k, 4.5f * k, th * 1f);
                    Line(a, 16f * k, 4.5f * k, 28f * k, 14.5f * k, th * 1f);
                    Line(a, 7f * k, 13f * k, 7f * k, 27.5f * k, th);
                    Line(a, 25f * k, 13f * k, 25f * k, 27.5f * k, th);
                    Line(a, 7f * k, 27.5f * k, 25f * k, 27.5f * k, th);
                    Line(a, 13f * k, 27.5f * k, 13f * k, 20f * k, th);
                    Line(a, 19f * k, 27.5f * k, 19f * k, 20f * k, th);
                    Line(a, 13f * k, 20f * k, 19f * k, 20f * k, th);
                    break;
                case User:
                    Ring(a, 16f * k, 10f * k, 5.4f * k, th);
                    // Arc measures angles with Atan2 on a y-down grid, so 0° points right, 90°
                    // points down and 180°..360° is the upper half. Here that forms a dome of
                    // shoulders resting on the floor line at y = 28.
                    Arc(a, 16f * k, 28f * k, 10.5f * k, 180f, 360f, th);
                    Line(a, 5.5f * k, 28f * k, 26.5f * k, 28f * k, th);
                    break;
                case Users:
                    Ring(a, 11f * k, 11f * k, 4.6f * k, th);
                    Arc(a, 11f * k, 28f * k, 8.5f * k, 180f, 360f, th);
                    Line(a, 2.5f * k, 28f * k, 19.5f * k, 28f * k, th);
                    Ring(a, 23f * k, 11f * k, 3.6f * k, th);
                    // The second figure's shoulders use only 250°..360°, so its arc starts just
                    // right of its top and sweeps to its right side instead of crossing the first
                    // figure on the left.
                    Arc(a, 23.5f * k, 28f * k, 6.5f * k, 250f, 360f, th);
                    break;
                case Wrench:
                    Line(a, 7.5f * k, 25.5f * k, 17f * k, 16f * k, th * 2f);
                    // Ranges past 360 wrap around. A pixel straight above the centre has Atan2
                    // -90, which is shifted to 270 and then 630, so it lies inside 350..640. A
                    // pixel at 300° becomes 660 and is skipped, which leaves the gap that forms
                    // the wrench jaw.
                    Arc(a, 21f * k, 11f * k, 6.6f * k, 350f, 640f, th);
                    Line(a, 22.2f * k, 4.5f * k, 21.4f * k, 8f * k, th * 0.9f);
                    Line(a, 27.5f * k, 9.9f * k, 24f * k, 10.6f * k, th * 0.9f);
                    Ring(a, 6.5f * k, 26.5f * k, 1.4f * k, th * 0.8f);
                    break;
                case Globe:
                    Ring(a, 16f * k, 16f * k, 11f * k, th);
                    // A narrow ellipse with the same vertical radius as the outer ring draws the
                    // central meridian.
                    EllipseRing(a, 16f * k, 16f * k, 5f * k, 11f * k, th);
                    Line(a, 5.2f * k, 16f * k, 26.8f * k, 16f * k, th * 0.9f);
                    Arc(a, 16f * k, 16f * k, 11f * k, 235f, 305f, th * 0.8f);
                    Arc(a, 16f * k, 16f * k, 11f * k, 55f, 125f, th * 0.8f);
                    break;
                case Eye:
                    // Both lids are arcs of radius 14. The upper lid's centre lies below the eye,
                    // with the arc running 210°..330° across the top. The lower lid's centre lies
                    // above, at y = -2, with the arc running 30°..150° across the bottom.
                    Arc(a, 16f * k, 26f * k, 14f * k, 210f, 330f, th);
                    Arc(a, 16f * k, -2f * k, 14f * k, 30f, 150f, th);
                    Ring(a, 16f * k, 16f * k, 4.6f * k, th);
                    break;
                case List:
                    Ring(a, 6.5f * k, 8.5f * k, 1.8f * k, th);
                    Ring(a, 6.5f * k, 16f * k, 1.8f * k, th);
                    Ring(a, 6.5f * k, 23.5f * k, 1.8f * k, th);
                    Line(a, 11.5f * k, 8.5f * k, 27f * k, 8.5f * k, th);
                    Line(a, 11.5f * k, 16f * k, 27f * k, 16f * k, th);
                    Line(a, 11.5f * k, 23.5f * k, 27f * k, 23.5f * k, th);
                    break;
                case Save:
                    RoundedRect(a, 5f * k, 5f * k, 22f * k, 22f * k, 4.5f * k, th);
                    Line(a, 11f * k, 5f * k, 11f * k, 12f * k, th * 0.9f);
                    Line(a, 21f * k, 5f * k, 21f * k, 12f * k, th * 0.9f);
                    Line(a, 11f * k, 12f * k, 21f * k, 12f * k, th * 0.9f);
                    RoundedRect(a, 10f * k, 18f * k, 12f * k, 9f * k, 1.5f * k, th * 0.9f);
                    break;
                case Door:
                    RoundedRect(a, 7f * k, 3.5f * k, 18f * k, 25f * k, 2.5f * k, th);
                    Ring(a, 20.5f * k, 16f * k, 1.6f * k, th);
                    break;
                case Gear:
                    Ring(a, 16f * k, 16f * k, 6.2f * k, th);
                    Ring(a, 16f * k, 16f * k, 10.5f * k, th * 0.9f);
                    // Eight spokes at 45° steps run from radius 9.4 to 13.6, crossing the outer
                    // ring at 10.5. For i = 1 the spoke starts at about (22.65, 22.65) on the
                    // grid, which is (45.3, 45.3) in the buffer.
                    for (int i = 0; i < 8; i++)
                    {
                        float ang = i * Mathf.PI / 4f;
                        float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
                        Line(a,
                            (16f + c * 9.4f) * k, (16f + s * 9.4f) * k,
                            (16f + c * 13.6f) * k, (16f + s * 13.6f) * k, th);
                    }
                    break;
                case Search:
                    Ring(a, 13.5f * k, 13.5f * k, 8f * k, th);
                    Line(a, 19.6f * k, 19.6f * k, 27.5f * k, 27.5f * k, th * 1.15f);
                    break;
                case Close:
                    Line(a, 8.5f * k, 8.5f * k, 23.5f * k, 23.5f * k, th);
                    Line(a, 23.5f * k, 8.5f * k, 8.5f * k, 23.5f * k, th);
                    break;
                case Bolt:
                    Line(a, 18.0f * k, 4.0f * k, 10.0f * k, 17.5f * k, th);
                    Line(a, 10.0f * k, 17.5f * k, 15.6f * k, 17.5f * k, th);
                    Line(a, 15.6f * k, 17.5f * k, 13.4f * k, 28.0f * k, th);
                    Line(a, 13.4f * k, 28.0f * k, 22.5f * k, 14.0f * k, th);
                    Line(a, 22.5f * k, 14.0f * k, 16.6f * k, 14.0f * k, th);
                    Line(a, 16.6f * k, 14.0f * k, 18.0f * k, 4.0f * k, th);
                    break;
                case Heart:
                    // The second lobe's range of 190..410 covers 190°..360° and then 0°..50°. The
                    // two straight lines join the lobes' outer ends to the tip at (16, 26.5).
                    Arc(a, 10.8f * k, 12f * k, 6f * k, 130f, 350f, th);
                    Arc(a, 21.2f * k, 12f * k, 6f * k, 190f, 410f, th);
                    Line(a, 5.2f * k, 13.5f * k, 16f * k, 26.5f * k, th);
                    Line(a, 26.8f * k, 13.5f * k, 16f * k, 26.5f * k, th);
                    break;
                case Pin:
                    // The head arc of 150..390 leaves out only 30°..150°, the part facing down.
                    // The two lines run from near the arc ends to the point at (16, 28).
                    Arc(a, 16f * k, 12.5f * k, 8f * k, 150f, 390f, th);
                    Line(a, 8.3f * k, 16.6f * k, 16f * k, 28f * k, th);
                    Line(a, 23.7f * k, 16.6f * k, 16f * k, 28f * k, th);
                    Ring(a, 16f * k, 12.2f * k, 3f * k, th);
                    break;
                case Slider:
                    Line(a, 4f * k, 9f * k, 28f * k, 9f * k, th);
                    Ring(a, 11f * k, 9f * k, 3.2f * k, th * 1.2f);
                    Line(a, 4f * k, 17f * k, 28f * k, 17f * k, th);
                    Ring(a, 21f * k, 17f * k, 3.2f * k, th * 1.2f);
                    Line(a, 4f * k, 25f * k, 28f * k, 25f * k, th);
                    Ring(a, 15f * k, 25f * k, 3.2f * k, th * 1.2f);
                    break;
                case Hand:
                    Line(a, 11f * k, 16f * k, 11f * k, 6f * k, th);
                    Line(a, 16f * k, 15f * k, 16f * k, 5f * k, th);
                    Line(a, 21f * k, 16f * k, 21f * k, 7f * k, th);
                    Line(a, 26f * k, 17f * k, 26f * k, 11f * k, th);
                    Line(a, 11f * k, 16f * k, 7f * k, 13f * k, th);
                    Line(a, 26f * k, 17f * k, 26f * k, 24f * k, th);
                    Arc(a, 18.5f * k, 24f * k, 7.5f * k, 0f, 180f, th);
                    Line(a, 11f * k, 24f * k, 11f * k, 16f * k, th);
                    break;
                case Gun:
                    Line(a, 4f * k, 12f * k, 24f * k, 12f * k, th);
                    Line(a, 24f * k, 12f * k, 28f * k, 15f * k, th);
                    Line(a, 8f * k, 12f * k, 8f * k, 21f * k, th);
                    Line(a, 8f * k, 21f * k, 12f * k, 21f * k, th);
                    Line(a, 12f * k, 12f * k, 12f * k, 21f * k, th);
                    Line(a, 16f * k, 12f * k, 16f * k, 18f * k, th);
                    break;
                case Sparkle:
                    Line(a, 16f * k, 4f * k, 16f * k, 28f * k, th);
                    Line(a, 4f * k, 16f * k, 28f * k, 16f * k, th);
                    Line(a, 8.5f * k, 8.5f * k, 23.5f * k, 23.5f * k, th * 0.7f);
                    Line(a, 23.5f * k, 8.5f * k, 8.5f * k, 23.5f * k, th * 0.7f);
                    break;
                case Coin:
                    Ring(a, 16f * k, 16f * k, 10.5f * k, th);
                    Ring(a, 16f * k, 16f * k, 7f * k, th * 0.8f);
                    Line(a, 16f * k, 11f * k, 16f * k, 21f * k, th);
                    break;
                case Shirt:
                    Line(a, 11f * k, 6f * k, 6f * k, 9f * k, th);
                    Line(a, 21f * k, 6f * k, 26f * k, 9f * k, th);
                    Line(a, 6f * k, 9f * k, 8.5f * k, 15f * k, th);
                    Line(a, 26f * k, 9f * k, 23.5f * k, 15f * k, th);
                    Line(a, 11f * k, 6f * k, 11f * k, 26f * k, th);
                    Line(a, 21f * k, 6f * k, 21f * k, 26f * k, th);
                    Line(a, 11f * k, 26f * k, 21f * k, 26f * k, th);
                    Line(a, 11f * k, 6f * k, 16f * k, 9.5f * k, th);
                    Line(a, 21f * k, 6f * k, 16f * k, 9.5f * k, th);
                    break;
                case Paw:
                    // Ellipse takes no thickness because it fills its whole interior, which gives
                    // a solid pad under the four ring toes.
                    Ellipse(a, 16f * k, 21f * k, 6.5f * k, 5.5f * k);
                    Ring(a, 7.5f * k, 11.5f * k, 2.8f * k, th);
                    Ring(a, 13.5f * k, 7f * k, 2.8f * k, th);
                    Ring(a, 20.5f * k, 7f * k, 2.8f * k, th);
                    Ring(a, 25.5f * k, 12f * k, 2.8f * k, th);
                    break;
                case Skull:
                    // A 0..360 span reaches the full-circle check in Arc, so this is drawn by
                    // Ring.
                    Arc(a, 16f * k, 13f * k, 9.5f * k, 0f, 360f, th);
                    // 0°..180° is the lower half on the y-down grid, which gives a thinner arc
                    // under the cranium.
                    Arc(a, 16f * k, 15f * k, 9.5f * k, 0f, 180f, th * 0.6f);
                    Line(a, 9f * k, 15f * k, 9f * k, 22f * k, th);
                    Line(a, 23f * k, 15f * k, 23f * k, 22f * k, th);
                    Line(a, 9f * k, 22f * k, 23f * k, 22f * k, th);
                    Ellipse(a, 12.3f * k, 14f * k, 2.3f * k, 3f * k);
                    Ellipse(a, 19.7f * k, 14f * k, 2.3f * k, 3f * k);
                    Line(a, 13.5f * k, 22f * k, 13.5f * k, 26.5f * k, th * 0.8f);
                    Line(a, 18.5f * k, 22f * k, 18.5f * k, 26.5f * k, th * 0.8f);
                    break;
                case Truck:
                    RoundedRect(a, 3.5f * k, 9f * k, 14f * k, 11f * k, 2f * k, th);
                    Line(a, 17.5f * k, 12f * k, 22f * k, 12f * k, th);
                    Line(a, 22f * k, 12f * k, 26f * k, 16f * k, th);
                    Line(a, 26f * k, 16f * k, 26f * k, 20f * k, th);
                    Line(a, 17.5f * k, 20f * k, 26f * k, 20f * k, th);
                    Line(a, 3.5f * k, 20f * k, 9f * k, 20f * k, th);
                    Ring(a, 9.5f * k, 22.5f * k, 3.2f * k, th);
                    Ring(a, 21f * k, 22.5f * k, 3.2f * k, th);
                    break;
                case Box:
                    Line(a, 16f * k, 4f * k, 27f * k, 10f * k, th);
                    Line(a, 27f * k, 10f * k, 27f * k, 22f * k, th);
                    Line(a, 27f * k, 22f * k, 16f * k, 28f * k, th);
                    Line(a, 16f * k, 28f * k, 5f * k, 22f * k, th);
                    Line(a, 5f * k, 22f * k, 5f * k, 10f * k, th);
                    Line(a, 5f * k, 10f * k, 16f * k, 4f * k, th);
                    Line(a, 5f * k, 10f * k, 16f * k, 16f * k, th);
                    Line(a, 27f * k, 10f * k, 16f * k, 16f * k, th);
                    Line(a, 16f * k, 16f * k, 16f * k, 28f * k, th);
                    break;
                case Flag:
                    Line(a, 8f * k, 4f * k, 8f * k, 28f * k, th);
                    Line(a, 8f * k, 5.5f * k, 25f * k, 9f * k, th);
                    Line(a, 25f * k, 9f * k, 8f * k, 14f * k, th);
                    break;
                case Icons.Ban:
                    Ring(a, 16f * k, 16f * k, 10.5f * k, th);
                    Line(a, 8.6f * k, 23.4f * k, 23.4f * k, 8.6f * k, th);
                    break;
                case Key:
                    Ring(a, 10f * k, 11f * k, 5.5f * k, th);
                    Line(a, 14f * k, 15f * k, 27f * k, 28f * k, th);
                    Line(a, 22f * k, 23f * k, 24.5f * k, 20.5f * k, th);
                    Line(a, 25.5f * k, 26.5f * k, 28f * k, 24f * k, th);
                    break;
                case Palette:
                    Arc(a, 16f * k, 16f * k, 10.5f * k, 30f, 330f, th);
                    Ring(a, 11f * k, 10.5f * k, 2.2f * k, th);
                    Ring(a, 17f * k, 7.5f * k, 2.2f * k, th);
                    Ring(a, 23f * k, 12f * k, 2.2f * k, th);
                    Line(a, 21f * k, 22f * k, 25.5f * k, 26.5f * k, th);
                    break;
                case Image:
                    RoundedRect(a, 4f * k, 6f * k, 24f * k, 20f * k, 3f * k, th);
                    Ring(a, 11f * k, 12f * k, 2.6f * k, th);
                    Line(a, 6f * k, 23f * k, 13f * k, 17f * k, th);
                    Line(a, 13f * k, 17f * k, 19f * k, 22f * k, th);
                    Line(a, 19f * k, 22f * k, 23f * k, 19f * k, th);
                    break;
                case Icons.Sound:
                    Line(a, 6f * k, 12f * k, 12f * k, 12f * k, th);
                    Line(a, 12f * k, 12f * k, 18f * k, 7f * k, th);
                    Line(a, 18f * k, 7f * k, 18f * k, 25f * k, th);
                    Line(a, 18f * k, 25f * k, 12f * k, 20f * k, th);
                    Line(a, 12f * k, 20f * k, 6f * k, 20f * k, th);
                    Line(a, 6f * k, 20f * k, 6f * k, 12f * k, th);
                    // A negative start works because, for a non-negative span, the shift step only
                    // raises angles. A pixel at 0° is already at or above -50 and falls inside the
                    // range. A pixel at 170° is left unchanged and fails the upper bound of 50.
                    Arc(a, 18f * k, 16f * k, 4.5f * k, -50f, 50f, th * 0.9f);
                    Arc(a, 18f * k, 16f * k, 8f * k, -50f, 50f, th * 0.7f);
                    break;
                case Refresh:
                    // The 40..300 arc leaves the 300°..40° sector on the upper right open. The two
                    // lines after it form the arrowhead there.
                    Arc(a, 16f * k, 16f * k, 9.5f * k, 40f, 300f, th);
                    Line(a, 20.5f * k, 6f * k, 25.5f * k, 8.5f * k, th);
                    Line(a, 25.5f * k, 8.5f * k, 21.5f * k, 12.5f * k, th);
                    break;
                case Plus:
                    Line(a, 16f * k, 7f * k, 16f * k, 25f * k, th);
                    Line(a, 7f * k, 16f * k, 25f * k, 16f * k, th);
                    break;
                case Check:
                    Line(a, 6.5f * k, 16.5f * k, 13.5f * k, 23.5f * k, th * 1.2f);
                    Line(a, 13.5f * k, 23.5f * k, 26f * k, 8.5f * k, th * 1.2f);
                    break;
                case Chevron:
                    Line(a, 16f * k, 8.5f * k, 8.5f * k, 16f * k, th);
                    Line(a, 8.5f * k, 16f * k, 16f * k, 23.5f * k, th);
                    break;
                case Lock:
                    RoundedRect(a, 7f * k, 14f * k, 18f * k, 13f * k, 3f * k, th);
                    // The 180°..360° arc is the upper half-circle of radius 6, centred on the
                    // body's top edge at y = 14, so it forms the shackle.
                    Arc(a, 16f * k, 14f * k, 6f * k, 180f, 360f, th);
                    Ring(a, 16f * k, 20f * k, 1.8f * k, th);
                    break;
                case Star:
                    // Ten segments zig-zag between radius 12 and radius 5, and each segment ends
                    // where the next one starts. i = 0 goes from the outer point at 90°, which is
                    // (16, 28) because y is down, to the inner point at 126°. i = 1 goes from that
                    // inner point out to 162°.
                    for (int i = 0; i < 10; i++)
                    {
                        float ang = Mathf.PI / 2f + i * Mathf.PI / 5f;
                        float ang2 = ang + Mathf.PI / 5f;
                        float rOut = (i % 2 == 0 ? 12f : 5f) * k;
                        float rIn = (i % 2 == 0 ? 5f : 12f) * k;
                        Line(a,
                            16f * k + Mathf.Cos(ang) * rOut, 16f * k + Mathf.Sin(ang) * rOut,
                            16f * k + Mathf.Cos(ang2) * rIn, 16f * k + Mathf.Sin(ang2) * rIn,
                            th * 0.9f);
                    }
                    break;
                case Wand:
                    Line(a, 6f * k, 26f * k, 21f * k, 11f * k, th);
                    Line(a, 15f * k, 17f * k, 21f * k, 11f * k, th * 1.6f);
                    Line(a, 24f * k, 4f * k, 24f * k, 9f * k, th * 0.8f);
                    Line(a, 21.5f * k, 6.5f * k, 26.5f * k, 6.5f * k, th * 0.8f);
                    break;
                case Cross:
                    // The two rounded rectangles are outlined separately, so their edges cross
                    // inside the overlap rather than merging into one contour.
                    RoundedRect(a, 11.5f * k, 5f * k, 9f * k, 22f * k, 2f * k, th);
                    RoundedRect(a, 5f * k, 11.5f * k, 22f * k, 9f * k, 2f * k, th);
                    break;
                case Shield:
                    Line(a, 16f * k, 4f * k, 26.5f * k, 8f * k, th);
                    Line(a, 26.5f * k, 8f * k, 26.5f * k, 16f * k, th);
                    Arc(a, 16f * k, 16f * k, 10.5f * k, 0f, 180f, th);
                    Line(a, 5.5f * k, 8f * k, 5.5f * k, 16f * k, th);
                    Line(a, 5.5f * k, 8f * k, 16f * k, 4f * k, th);
                    Line(a, 16f * k, 12f * k, 16f * k, 20f * k, th * 0.8f);
                    Line(a, 12f * k, 16f * k, 20f * k, 16f * k, th * 0.8f);
                    break;
                // Any id without a case, including Dot, draws a filled disc of radius 4 grid units
                // at the centre.
                default:
                    Ellipse(a, 16f * k, 16f * k, 4f * k, 4f * k);
                    break;
            }
        }

        // ---- Rasterisation helpers --------------------------------------------

        private static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        /// <summary>
        /// Writes outside the 64x64 buffer are dropped, so shapes may run past the edge. Taking the
        /// max rather than the sum keeps overlapping strokes at no more than full coverage.
        /// </summary>
        private static void Put(float[] a, int x, int y, float v)
        {
            if (x < 0 || y < 0 || x >= Out || y >= Out) return;
            a[y * Out + x] = Mathf.Max(a[y * Out + x], Clamp01(v));
        }

        /// <summary>
        /// Each pixel centre is projected onto the segment, with the parameter clamped to 0..1,
        /// which gives the stroke round end caps. Coverage falls off linearly over one cell around
        /// distance t / 2.
        /// </summary>
        private static void Line(float[] a, float x0, float y0, float x1, float y1, float t)
        {
            float half = t * 0.5f;
            // The box is padded by t + 1 on every side. That covers the stroke's reach of half +
            // 0.5 cells, clipped to the buffer.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(x0, x1) - t - 1f));
            int maxX = Mathf.Min(Out - 1, Mathf.CeilToInt(Mathf.Max(x0, x1) + t + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(y0, y1) - t - 1f));
            int maxY = Mathf.Min(Out - 1, Mathf.CeilToInt(Mathf.Max(y0, y1) + t + 1f));
            float dx = x1 - x0, dy = y1 - y0;
            // The lower bound on len2 avoids dividing by zero for a zero-length segment. The
            // projection then sits at (x0, y0), and the result is a round dot.
            float len2 = Mathf.Max(dx * dx + dy * dy, 0.0001f);
            for (int py = minY; py <= maxY; py++)
            for (int qx = minX; qx <= maxX; qx++)
            {
                float cx = qx + 0.5f, cy = py + 0.5f;
                float t01 = Clamp01(((cx - x0) * dx + (cy - y0) * dy) / len2);
                float px = x0 + dx * t01, py2 = y0 + dy * t01;
                float dist = Mathf.Sqrt((cx - px) * (cx - px) + (cy - py2) * (cy - py2));
                // With t = 4.2 (half = 2.1), a centre 1.6 cells or less from the segment is fully
                // covered. At 2.1 cells it gets 0.5, and at 2.6 cells or more it gets 0.
                Put(a, qx, py, Clamp01(half + 0.5f - dist));
            }
        }

        /// <summary>
        /// The ellipse is filled solid. Its edge gets half coverage, and coverage reaches full half
        /// a cell inside.
        /// </summary>
        private static void Ellipse(float[] a, float cx, float cy, float rx, float ry)
        {
            int minX = Mathf.Max(0, Mathf.FloorToInt(cx - rx - 1f));
            int maxX = Mathf.Min(Out - 1, Mathf.CeilToInt(cx + rx + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(cy - ry - 1f));
            int maxY = Mathf.Min(Out - 1, Mathf.CeilToInt(cy + ry + 1f));
            for (int py = minY; py <= maxY; py++)
            for (int qx = minX; qx <= maxX; qx++)
            {
                float nx = (qx + 0.5f - cx) / rx, ny = (py + 0.5f - cy) / ry;
                // The distance is approximated by the normalised radius minus 1, scaled by the
                // smaller radius. For a circle this is exact. For a true ellipse the edge ramp is
                // sharpest along the longer axis.
                float sd = (Mathf.Sqrt(nx * nx + ny * ny) - 1f) * Mathf.Min(rx, ry);
                Put(a, qx, py, Clamp01(0.5f - sd));
            }
        }

        /// <summary>
        /// Only the band where the distance to the circle is under half + 0.5 receives coverage, so
        /// the ring's inside stays empty.
        /// </summary>
        private static void Ring(float[] a, float cx, float cy, float r, float t)
        {
            float half = t * 0.5f;
            int minX = Mathf.Max(0, Mathf.FloorToInt(cx - r - t - 1f));
            int maxX = Mathf.Min(Out - 1, Mathf.CeilToInt(cx + r + t + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(cy - r - t - 1f));
            int maxY = Mathf.Min(Out - 1, Mathf.CeilToInt(cy + r + t + 1f));
            for (int py = minY; py <= maxY; py++)
            for (int qx = minX; qx <= maxX; qx++)
            {
                // The value is the absolute distance from the pixel centre to the circle of radius
                // r, whether the pixel lies inside or outside it.
                float dist = Mathf.Abs(Mathf.Sqrt((qx + 0.5f - cx) * (qx + 0.5f - cx)
                                               + (py + 0.5f - cy) * (py + 0.5f - cy)) - r);
                Put(a, qx, py, Clamp01(half + 0.5f - dist));
            }
        }

        /// <summary>
        /// This uses the same normalised-radius approximation as Ellipse, but in absolute value, so
        /// it draws an outline instead of a fill. The box padding is a fixed 2 cells rather than
        /// one based on t.
        /// </summary>
        private static void EllipseRing(float[] a, float cx, float cy, float rx, float ry, float t)
        {
            float half = t * 0.5f;
            int minX = Mathf.Max(0, Mathf.FloorToInt(cx - rx - 2f));
            int maxX = Mathf.Min(Out - 1, Mathf.CeilToInt(cx + rx + 2f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(cy - ry - 2f));
            int maxY = Mathf.Min(Out - 1, Mathf.CeilToInt(cy + ry + 2f));
            for (int py = minY; py <= maxY; py++)
            for (int qx = minX; qx <= maxX; qx++)
            {
                float nx = (qx + 0.5f - cx) / rx, ny = (py + 0.5f - cy) / ry;
                // The scale by min(rx, ry) is exact along the shorter axis. Along the longer axis
                // a real offset d maps to d * min / max, so the stroke comes out wider there.
                float sd = Mathf.Abs(Mathf.Sqrt(nx * nx + ny * ny) - 1f) * Mathf.Min(rx, ry);
                Put(a, qx, py, Clamp01(half + 0.5f - sd));
            }
        }

        /// <summary>
        /// Pixels are kept only if their angle lies strictly between deg0 and deg1, measured in
        /// degrees on the y-down grid. Coverage is the same ring band as in Ring.
        /// </summary>
        private static void Arc(float[] a, float cx, float cy, float r,
                                float deg0, float deg1, float t)
        {
            // A span of about a full turn goes straight to Ring. This avoids a seam where the
            // strict angle test would otherwise leave a gap at deg0.
            if (Mathf.Abs(deg1 - deg0) >= 359.5f) { Ring(a, cx, cy, r, t); return; }
            float half = t * 0.5f;
            int minX = Mathf.Max(0, Mathf.FloorToInt(cx - r - t - 1f));
            int maxX = Mathf.Min(Out - 1, Mathf.CeilToInt(cx + r + t + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(cy - r - t - 1f));
            int maxY = Mathf.Min(Out - 1, Mathf.CeilToInt(cy + r + t + 1f));
            float span = deg1 - deg0;
            for (int py = minY; py <= maxY; py++)
            for (int qx = minX; qx <= maxX; qx++)
            {
                float dx = qx + 0.5f - cx, dy = py + 0.5f - cy;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                // For a non-negative span, whole turns are added until the angle is no longer
                // below deg0. deg1 may then exceed 360, and the test below still works.
                if (span >= 0f)
                {
                    while (ang < deg0) ang += 360f;
                }
                else
                {
                    while (ang > deg0) ang -= 360f;
                }
                // Both comparisons are strict, so a pixel exactly on either end angle is left out.
                if (ang > deg0 && ang < deg1)
                    Put(a, qx, py, Clamp01(half + 0.5f - Mathf.Abs(dist - r)));
            }
        }

        /// <summary>
        /// The rectangle is given by its top-left corner (x, y) and size (w, h). Only the outline
        /// is drawn, centred on the rounded border, with stroke width t.
        /// </summary>
        private static void RoundedRect(float[] a, float x, float y, float w, float h,
                                        float r, float t)
        {
            float x0 = x, y0 = y, x1 = x + w, y1 = y + h;
            float half = t * 0.5f;
            int minX = Mathf.Max(0, Mathf.FloorToInt(x0 - t - 1f));
            int maxX = Mathf.Min(Out - 1, Mathf.CeilToInt(x1 + t + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(y0 - t - 1f));
            int maxY = Mathf.Min(Out - 1, Mathf.CeilToInt(y1 + t + 1f));
            // hx and hy are the half-extents of the inner straight-edged box. If r is larger than
            // half a side, they clamp to 0 and the shape becomes a stadium or a circle.
            float hx = Mathf.Max(0f, (x1 - x0) * 0.5f - r);
            float hy = Mathf.Max(0f, (y1 - y0) * 0.5f - r);
            float cx = (x0 + x1) * 0.5f, cy = (y0 + y1) * 0.5f;
            for (int py = minY; py <= maxY; py++)
            for (int qx = minX; qx <= maxX; qx++)
            {
                float px = Mathf.Abs(qx + 0.5f - cx) - hx;
                float py2 = Mathf.Abs(py + 0.5f - cy) - hy;
                float ox = Mathf.Max(px, 0f), oy = Mathf.Max(py2, 0f);
                // This is the usual rounded-box signed distance: the distance outside the inner
                // box plus the inside term, minus r. For Save's outer box (buffer 10..54, r = 9),
                // the pixel centre (32.5, 10.5) gives px = -12.5 and py2 = 8.5. That yields sd =
                // 8.5 - 9 = -0.5, which is within the stroke band, so the pixel is fully covered.
                float sd = Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(px, py2), 0f) - r;
                Put(a, qx, py, Clamp01(half + 0.5f - Mathf.Abs(sd)));
            }
        }
    }
}
