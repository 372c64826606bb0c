// Stand-in for UnityEngine.Texture / Texture2D / ImageConversion (Unity engine): a pixel array in memory; LoadImage reads the PNG/JPEG size and keeps the bytes (no decoding, the pixels stay blank).
using System;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        Color[] px;
        internal byte[] encoded;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        static Texture2D white;
        public static Texture2D whiteTexture => white ? white : white = WhiteTex();
        static Texture2D WhiteTex() { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); var c = new Color[16]; Array.Fill(c, Color.white); t.SetPixels(c); return t; }
        Color[] Px() => px != null && px.Length == width * height ? px : px = new Color[width * height];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Px()[y * width + x] = color; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, Px(), Math.Min(colors.Length, width * height)); }
        public void SetPixels32(Color32[] colors) { var p = Px(); for (int i = 0; i < p.Length && i < colors.Length; i++) p[i] = colors[i]; }
        public Color GetPixel(int x, int y) => width * height == 0 ? Color.clear : Px()[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f; int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y); float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        /// <summary>
        /// Does nothing in this stub, whereas Unity's Apply uploads the changed pixels to the GPU;
        /// here SetPixel and SetPixels already change the array that GetPixel reads.
        /// </summary>
        public void Apply() { }
    }

    public static partial class ImageConversion
    {
        // Width and height from a PNG IHDR or a JPEG SOFn header; other data is refused like an undecodable image.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            int w = 0, h = 0;
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G') { w = Be(data, 16, 4); h = Be(data, 20, 4); }
            else if (data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 9 < data.Length && data[i] == 0xFF;)
                {
                    int m = data[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = Be(data, i + 5, 2); w = Be(data, i + 7, 2); break; }
                    i += 2 + Be(data, i + 2, 2);
                }
            if (w <= 0 || h <= 0) return false;
            tex.width = w; tex.height = h; tex.encoded = data;
            return true;
        }
        static int Be(byte[] d, int at, int n) { int v = 0; for (int i = 0; i < n; i++) v = (v << 8) | d[at + i]; return v; }
    }
}
