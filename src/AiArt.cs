/*
 * Supplies the textures for the assistant's avatar and ball: a lazily built 1x1 white texture and
 * a 64x64 soft circle, images embedded as manifest resources named ai_avatars.*, and image files
 * in an avatars folder under Ai.Root. Selection indices cover the embedded images first and the
 * folder images after them, and Count, Label and Avatar all rely on that layout. Avatar tries
 * Ai.S.AvatarPath, then the indexed image. AvatarRound crops that result into a circle and reuses
 * it until the source texture changes. Decoded textures are cached by path or resource name until
 * Clear destroys them.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace HostToolkit
{
    internal static class AiArt
    {
        /// <summary>
        /// Holds decoded textures keyed by trimmed file path (Load) or by resource name
        /// (LoadBuiltin), with both kinds of key in one map. Failed decodes are not stored, so they
        /// are tried again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        private static Texture2D _white;
        private static Texture2D _circle;
        /// <summary>
        /// Holds the result of the last folder scan; _scanDir is the folder it was made for and
        /// _scanAt is the unscaled time after which Images scans again.
        /// </summary>
        private static List<string> _files = new List<string>();
        private static string _scanDir = "";
        private static float _scanAt;
        /// <summary>
        /// Holds folder file hashes keyed by path, length and last write ticks, so an edited file
        /// gets a new key and is hashed again.
        /// </summary>
        private static readonly Dictionary<string, string> _fileMd5 = new Dictionary<string, string>();
        /// <summary>
        /// Holds the hashes of the embedded images, built once on first use; null means not built
        /// yet or reset by Clear.
        /// </summary>
        private static HashSet<string> _builtinMd5;
        private static List<string> _builtin;

        internal static string AvatarDir
        {
            get
            {
                // Each read creates the folder if it is missing; creation errors are ignored and
                // the path is still returned.
                string d = Path.Combine(Ai.Root, "avatars");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }

        internal static Texture2D White
        {
            get
            {
                // Unity's bool conversion is also false for a destroyed texture, so the texture is
                // rebuilt after Clear destroys it.
                if (!_white)
                {
                    _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    // DontSave keeps this runtime texture out of scene saving and unused-asset
                    // unloading, so it lives until it is destroyed explicitly.
                    _white.hideFlags = HideFlags.DontSave;
                    _white.SetPixel(0, 0, Color.white);
                    _white.Apply();
                }
                return _white;
            }
        }

        internal static Texture2D Circle
        {
            get
            {
                if (_circle) return _circle;
                int n = 64;
                _circle = new Texture2D(n, n, TextureFormat.RGBA32, false);
                _circle.hideFlags = HideFlags.DontSave;
                Color[] px = new Color[n * n];
                float c = (n - 1) * 0.5f;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                        // The -0.5 and +0.5 cancel, so alpha is clamp01(c - dist), which gives a
                        // one-pixel soft rim around centre c = 31.5. For example, dist 30 gives 1,
                        // dist 31 gives 0.5, and dist 31.5 or more (the corners) gives 0.
                        float a = Mathf.Clamp01(c - 0.5f - dist + 0.5f);
                        px[y * n + x] = new Color(1, 1, 1, a);
                    }
                _circle.SetPixels(px);
                _circle.Apply();
                return _circle;
            }
        }

        // image files inside the avatars folder (copies of embedded images are skipped)
        internal static List<string> Images()
        {
            string dir = AvatarDir;
            // Scans again when the folder path changed or when 2 seconds of unscaled time have
            // passed; between scans the same list instance is returned.
            if (dir != _scanDir || Time.unscaledTime >= _scanAt)
            {
                _scanDir = dir;
                _scanAt = Time.unscaledTime + 2f;
                var list = new List<string>();
                try
                {
                    if (Directory.Exists(dir))
                        foreach (string f in Directory.GetFiles(dir))
                        {
                            string low = Path.GetExtension(f).ToLowerInvariant();
                            if (low == ".png" || low == ".jpg" || low == ".jpeg" || low == ".webp" || low == ".bmp")
                                list.Add(f);
                        }
                }
                catch { }
                // Ordinal sorting keeps the order independent of culture, so a saved index keeps
                // pointing at the same file.
                list.Sort(string.CompareOrdinal);
                // Drops folder files whose MD5 matches an embedded image, so a copied built-in
                // image is not listed twice.
                try { list.RemoveAll(SameAsBuiltin); } catch { }
                _files = list;
            }
            return _files;
        }

        // MD5 of a byte block as a hex string
        private static string Md5(byte[] data)
        {
            // BitConverter.ToString gives uppercase hex pairs separated by dashes; the embedded
            // and folder hashes both use this form, so they compare equal.
            using (var md5 = MD5.Create())
                return System.BitConverter.ToString(md5.ComputeHash(data));
        }

        private static HashSet<string> BuiltinMd5()
        {
            if (_builtinMd5 != null) return _builtinMd5;
            var set = new HashSet<string>();
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string r in Builtin())
                    using (var s = asm.GetManifestResourceStream(r))
                    {
                        if (s == null) continue;
                        byte[] b = new byte[s.Length]; int done = 0;
                        // Stream.Read may return fewer bytes than asked for, so the loop repeats
                        // until the buffer is full or the stream ends.
                        while (done < b.Length) { int k = s.Read(b, done, b.Length - done); if (k <= 0) break; done += k; }
                        set.Add(Md5(b));
                    }
            }
            catch { }
            _builtinMd5 = set;
            return set;
        }

        private static bool SameAsBuiltin(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return false;
                // Only the hash is cached, and the key changes when size or write time changes.
                // For example, resaving a file gives new ticks, so it is hashed again.
                string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string m;
                if (!_fileMd5.TryGetValue(key, out m)) { m = Md5(File.ReadAllBytes(path)); _fileMd5[key] = m; }
                return BuiltinMd5().Contains(m);
            }
            catch { return false; }
        }

        // Images embedded in the DLL (resources named ai_avatars.*) ->
        // always available even if the avatars folder is empty
        internal static List<string> Builtin()
        {
            // Manifest resource names of a loaded assembly do not change, so the list is built
            // once, and Clear leaves it in place.
            if (_builtin != null) return _builtin;
            var list = new List<string>();
            try
            {
                foreach (string n in System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames())
                    if (n.StartsWith("ai_avatars.")) list.Add(n);
            }
            catch { }
            list.Sort(string.CompareOrdinal);
            _builtin = list;
            return list;
        }

        internal static Texture2D LoadBuiltin(string resource)
        {
            if (string.IsNullOrEmpty(resource)) return null;
            Texture2D t;
            if (Cache.TryGetValue(resource, out t)) return t;
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (s == null) return null;
                    byte[] b = new byte[s.Length];
                    int got = 0;
                    while (got < b.Length) { int k = s.Read(b, got, b.Length - got); if (k <= 0) break; got += k; }
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to match the
                    // decoded image.
                    t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    t.hideFlags = HideFlags.DontSave;
                    // If decoding fails, the texture is destroyed and nothing is cached.
                    if (!ImageConversion.LoadImage(t, b)) { Object.Destroy(t); return null; }
                    t.wrapMode = TextureWrapMode.Clamp;
                    Cache[resource] = t;
                    return t;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Gives the size of the shared index range: embedded images first, then folder images.
        /// </summary>
        internal static int Count() { return Builtin().Count + Images().Count; }

        internal static string Label(int index)
        {
            var bi = Builtin();
            if (index >= 0 && index < bi.Count)
            {
                string n = System.IO.Path.GetFileNameWithoutExtension(bi[index]);
                return n.Length > 12 ? n.Substring(0, 12) : n;
            }
            var imgs = Images();
            // For example, with 3 embedded images, index 4 becomes j = 1, the second folder image.
            int j = index - bi.Count;
            if (j >= 0 && j < imgs.Count)
            {
                string n = System.IO.Path.GetFileNameWithoutExtension(imgs[j]);
                return n.Length > 12 ? n.Substring(0, 12) : n;
            }
            // Out-of-range indices get a 1-based number, so index 9 shows "10".
            return (index + 1).ToString();
        }

        // Avatar image: custom path -> selected image (embedded/folder)
        internal static Texture2D Avatar()
        {
            // The custom path comes first; if it is blank or fails to load, selection falls
            // through to the indexed image.
            if (!string.IsNullOrWhiteSpace(Ai.S.AvatarPath))
            {
                var t = Load(Ai.S.AvatarPath);
                if (t) return t;
            }
            var bi = Builtin();
            var imgs = Images();
            // An index past the embedded images picks a folder image when there is one.
            if (bi.Count > 0 && (Ai.S.AvatarIndex < bi.Count || imgs.Count == 0))
            {
                // For example, with 3 embedded images, no folder images and AvatarIndex 7, the
                // index clamps to 2, the last embedded image.
                int i = Mathf.Clamp(Ai.S.AvatarIndex, 0, bi.Count - 1);
                var t = LoadBuiltin(bi[i]);
                if (t) return t;
            }
            if (imgs.Count > 0)
            {
                // For example, with 3 embedded images, 2 folder images and AvatarIndex 4, this
                // picks imgs[1]; AvatarIndex 9 also clamps to imgs[1].
                int i = Mathf.Clamp(Ai.S.AvatarIndex - bi.Count, 0, imgs.Count - 1);
                var t = Load(imgs[i]);
                if (t) return t;
            }
            return null;
        }

        // Avatar cut into a circle (square crop + alpha mask)
        private static Texture2D _roundTex;
        private static Texture2D _roundSrc;

        internal static Texture2D AvatarRound()
        {
            var src = Avatar();
            if (!src) return null;
            // Reuses the round texture while Avatar keeps returning the same texture object.
            if (_roundSrc == src && _roundTex) return _roundTex;
            try
            {
                int w = src.width, h = src.height;
                int s = Mathf.Min(w, h);
                // Output size is the shorter side clamped to 32..256; for example, a 640x480
                // source gives s = 480, n = 256, ox = 80 and oy = 0.
                int n = Mathf.Clamp(s, 32, 256);
                int ox = (w - s) / 2, oy = (h - s) / 2;
                var dst = new Color[n * n];
                float c = (n - 1) * 0.5f;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Maps the centre of each output pixel into the centred square and then
                        // into 0..1 UV space. For x = 0 in the 640x480 case this gives (80 +
                        // 0.9375) / 640, about 0.127.
                        float fx = (ox + (x + 0.5f) * s / n) / w;
                        float fy = (oy + (y + 0.5f) * s / n) / h;
                        Color col = src.GetPixelBilinear(Mathf.Clamp01(fx), Mathf.Clamp01(fy));
                        float dist = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                        // The alpha edge here is half transparent exactly at radius c and fully
                        // opaque one half pixel inside it.
                        float a = Mathf.Clamp01(c - dist + 0.5f);
                        col.a *= a;
                        dst[y * n + x] = col;
                    }
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
                t.hideFlags = HideFlags.DontSave;
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels(dst);
                t.Apply();
                // The old round texture is destroyed only after the new one is built, so a
                // throwing build keeps the previous one.
                if (_roundTex) Object.Destroy(_roundTex);
                _roundTex = t;
                _roundSrc = src;
                return t;
            }
            catch { return src; }
        }

        internal static Texture2D Load(string path)
        {
            // Trims whitespace and then surrounding quotes, so a pasted quoted path still loads;
            // the trimmed path is the cache key.
            path = (path ?? "").Trim().Trim('"');
            if (path.Length == 0) return null;
            Texture2D t;
            if (Cache.TryGetValue(path, out t)) return t;
            try
            {
                if (!File.Exists(path)) return null;
                byte[] b = File.ReadAllBytes(path);
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.hideFlags = HideFlags.DontSave;
                if (!ImageConversion.LoadImage(t, b)) { Object.Destroy(t); return null; }
                t.wrapMode = TextureWrapMode.Clamp;
                Cache[path] = t;
                return t;
            }
            catch { return null; }
        }

        internal static void Clear()
        {
            if (_white) Object.Destroy(_white);
            if (_circle) Object.Destroy(_circle);
            _white = null;
            _circle = null;
            // Destroys every cached texture, embedded ones included, before emptying the map.
            foreach (var t in Cache.Values) if (t) Object.Destroy(t);
            Cache.Clear();
            _files = new List<string>();
            // An empty folder path never equals AvatarDir, so the next Images call scans again
            // immediately.
            _scanDir = "";
            _scanAt = 0f;
            _builtinMd5 = null;
            _fileMd5.Clear();
        }
    }
}
