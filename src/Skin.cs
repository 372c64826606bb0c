/*
 * Builds the UI colour themes and small IMGUI drawing helpers. It checks a package web API for
 * newer releases of this plugin and of a fixed list of companion plugins. It applies local fog and
 * ambient-light changes, and spreads asset, price and glyph pre-loading across many frames. Both
 * update checks run as coroutines on a caller-supplied MonoBehaviour, parse the reply with
 * Updater.ParseLatest and compare versions with Updater.IsNewer. Vision and Warm keep static state
 * between calls: Vision remembers the scene values it overrode so it can restore them, and Warm
 * advances one step per call through a fixed sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace HostToolkit
{
    /// <summary>
    /// Palette construction and GUI drawing helpers. Themes is built once, in its static
    /// initializer, through P, which runs every subtitle colour through the contrast check.
    /// </summary>
    internal static class Skin2
    {
        /// <summary>
        /// Shorthand for a Color32 from 0–255 ints; alpha defaults to fully opaque.
        /// </summary>
        private static Color32 C(int r, int g, int b, int a = 255) { return new Color32((byte)r, (byte)g, (byte)b, (byte)a); }

        /// <summary>
        /// Relative luminance in the WCAG style: each channel is linearised, then weighted
        /// 0.2126/0.7152/0.0722, giving 0 for black and 1 for white. Alpha is ignored.
        /// </summary>
        private static float Lum(Color c)
        {
            // Maps an sRGB channel to linear light: values up to 0.03928 are divided by 12.92, and
            // the rest go through the 2.4 power curve.
            float R(float v) { return v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f); }
            return 0.2126f * R(c.r) + 0.7152f * R(c.g) + 0.0722f * R(c.b);
        }
        /// <summary>
        /// Contrast ratio between two colours, from 1 (identical luminance) up to 21.
        /// </summary>
        private static float Ratio(Color a, Color b)
        {
            float l1 = Lum(a);
            float l2 = Lum(b);
            // Always divides the lighter value by the darker one, so argument order does not
            // matter. For example, white on black gives (1 + 0.05) / (0 + 0.05) = 21.
            return (Mathf.Max(l1, l2) + 0.05f) / (Mathf.Min(l1, l2) + 0.05f);
        }

        /// <summary>
        /// Pulls the subtitle colour toward the main text colour until it reaches the minimum
        /// contrast against the card. Each pass moves it 12% of the remaining distance, for at most
        /// 12 passes. After all 12, about 0.88^12 ≈ 22% of the original gap is left, so an
        /// unreachable target still ends close to the text colour.
        /// </summary>
        private static Color Readable(Color sub, Color text, Color card, float min)
        {
            Color bg = card;
            bg.a = 1f;
            // The loop tests contrast before each step, so a colour that already passes is
            // returned unchanged apart from its alpha.
            for (int i = 0; i < 12 && Ratio(sub, bg) < min; i++) sub = Color.Lerp(sub, text, 0.12f);
            sub.a = 1f;
            return sub;
        }

        /// <summary>
        /// Assembles one palette. Header and Side are derived from bg by mixing toward black on
        /// light themes or toward white on dark ones, and both keep bg's alpha. When deep is given,
        /// both use it directly.
        /// </summary>
        private static Theme.Palette P(string name, Color bg, Color card, Color row, Color accent, Color accent2, Color text, Color sub, bool light, Color? field = null, Color? deep = null)
        {
            // A minimum of 4.6:1 against the card colour keeps secondary text readable on every
            // theme, whatever subtitle colour was passed in.
            sub = Readable(sub, text, card, 4.6f);
            Color f = field ?? (light ? C(228, 228, 234) : C(18, 18, 21));
            // Header and side shades differ only in mix amount: 5%/9% on light themes and 7%/12%
            // on dark. For example, a dark bg red of 21 becomes 21 + 0.07 × (255 − 21) ≈ 37 for
            // the header.
            Color h = deep ?? Color.Lerp(bg, light ? Color.black : Color.white, light ? 0.05f : 0.07f);
            Color s = deep ?? Color.Lerp(bg, light ? Color.black : Color.white, light ? 0.09f : 0.12f);
            return new Theme.Palette
            {
                Name = name, Bg = bg, Header = new Color(h.r, h.g, h.b, bg.a), Side = new Color(s.r, s.g, s.b, bg.a), Card = card, Row = row,
                Btn = light ? C(226, 226, 232) : C(64, 64, 70),
                Accent = accent, Pick = accent2, Text = text, Sub = sub, Field = f, Light = light
            };
        }

        /// <summary>
        /// Twelve built-in themes; three are light. Arguments follow P's order: name, bg, card,
        /// row, accent, accent2, text, sub, light. None passes field or deep, so the defaults in P
        /// apply.
        /// </summary>
        public static readonly Theme.Palette[] Themes =
        {
            P("曜黑",   C(21, 21, 24, 246),   C(33, 33, 38, 245),   C(45, 45, 51),     C(10, 132, 255),  C(48, 176, 199),  C(245, 245, 248), C(150, 150, 158), false),
            P("晨雾",   C(242, 242, 247, 250), C(255, 255, 255, 252), C(239, 239, 244), C(0, 122, 255),  C(90, 200, 250),  C(28, 28, 31),   C(120, 120, 129), true),
            P("深空",   C(12, 16, 32, 248),   C(22, 28, 52, 246),   C(32, 40, 70),     C(100, 210, 255), C(110, 140, 255), C(236, 242, 255), C(130, 146, 178), false),
            P("松林",   C(17, 26, 22, 248),   C(27, 40, 33, 246),   C(38, 54, 45),     C(52, 199, 120),  C(140, 220, 120), C(240, 248, 242), C(140, 165, 150), false),
            P("樱花",   C(255, 245, 248, 250), C(255, 255, 255, 252), C(255, 238, 244), C(255, 92, 148),  C(255, 160, 190), C(60, 30, 40),   C(160, 120, 135), true),
            P("琥珀",   C(28, 22, 15, 248),   C(42, 34, 23, 246),   C(56, 45, 31),     C(255, 159, 10),  C(255, 204, 0),   C(252, 246, 236), C(170, 150, 122), false),
            P("紫罗兰", C(22, 17, 34, 248),   C(33, 26, 50, 246),   C(45, 36, 68),     C(175, 82, 222),  C(255, 120, 220), C(246, 240, 255), C(158, 142, 184), false),
            P("石墨",   C(13, 13, 14, 252),   C(24, 24, 26, 250),   C(35, 35, 38),     C(200, 205, 214), C(130, 200, 255), C(244, 244, 246), C(140, 140, 148), false),
            P("海浪",   C(10, 26, 34, 248),   C(16, 38, 50, 246),   C(24, 52, 66),     C(48, 176, 199),  C(64, 220, 200),  C(232, 248, 252), C(122, 158, 170), false),
            P("蜜桃",   C(255, 248, 244, 250), C(255, 255, 255, 252), C(255, 240, 232), C(255, 122, 69),  C(255, 179, 71),  C(58, 34, 26),   C(165, 130, 115), true),
            P("薄荷",   C(10, 26, 24, 248),   C(18, 40, 36, 246),   C(28, 54, 49),     C(30, 210, 170),  C(110, 230, 190), C(235, 252, 248), C(130, 168, 158), false),
            P("极光",   C(18, 14, 30, 248),   C(28, 24, 48, 246),   C(40, 34, 66),     C(120, 255, 210), C(255, 110, 180), C(242, 240, 255), C(148, 140, 180), false),
        };

        // ---------------- 图标 ----------------
        public static void Icon(string id, Rect r, Color c)
        {
            // Tints the icon texture through GUI.color and restores the previous colour so later
            // GUI calls are unaffected.
            Color keep = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Icons.Get(id));
            GUI.color = keep;
        }
        /// <summary>
        /// Lays out a fixed-width icon followed by a label that does not expand, with flexible
        /// space after it so the pair stays left-aligned.
        /// </summary>
        public static void IconLabel(string id, string text, GUIStyle st, Color c, float iconPx = 18f, float gap = 7f)
        {
            GUILayout.BeginHorizontal();
            // Reserves a slot 6 px taller than the icon so it sits vertically centred against the
            // text line.
            var r = GUILayoutUtility.GetRect(iconPx, iconPx + 6f, GUILayout.Width(iconPx), GUILayout.Height(iconPx + 6f));
            // Drawing only on Repaint avoids drawing during layout passes, where the rect is still
            // being measured. The offset is (r.height − iconPx) / 2, which is 3 px with the
            // defaults.
            if (Event.current.type == EventType.Repaint) Icon(id, new Rect(r.x, r.y + (r.height - iconPx) * 0.5f, iconPx, iconPx), c);
            GUILayout.Space(gap);
            GUILayout.Label(text, st, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        // ---------------- 绘图 ----------------
        public static void Tint(Rect r, Color c) { Color keep = GUI.color; GUI.color = c; Theme.Track.Draw(r, false, false, false, false); GUI.color = keep; }
        /// <summary>
        /// Fakes a blurred shadow with three dark rectangles, spread 3, 2 and 1 px around the rect
        /// and shifted 2 px down. Their alphas are 0.12, 0.24 and 0.36 times the given alpha, drawn
        /// outermost first, so they stack darker toward the centre.
        /// </summary>
        public static void SoftShadow(Rect r, float alpha)
        {
            for (int i = 3; i >= 1; i--)
            {
                Color c = new Color(0f, 0f, 0f, alpha * (0.12f * (4 - i)));
                Tint(new Rect(r.x - i, r.y - i + 2f, r.width + i * 2f, r.height + i * 2f), c);
            }
        }
        /// <summary>
        /// Alpha scales the existing alpha, while With replaces it outright.
        /// </summary>
        public static Color Alpha(Color c, float a) { c.a *= a; return c; }
        public static Color With(Color c, float a) { c.a = a; return c; }
    }

    // 自己维护一份扩展页列表，既能跳转又能查是不是最新。
    internal sealed class ExtMod
    {
        /// <summary>
        /// Ns and Pkg form the web addresses; Guid is the key looked up in the BepInEx chainloader
        /// to find the installed copy.
        /// </summary>
        public string Name, Desc, Ns, Pkg, Guid;
        /// <summary>
        /// Per-run status flags, reset at the start of each mod's check.
        /// </summary>
        public bool Done, Failed;
        public string Url { get { return "https://thunderstore.io/c/repo/p/" + Ns + "/" + Pkg + "/"; } }
        public string Api { get { return "https://thunderstore.io/api/experimental/package/" + Ns + "/" + Pkg + "/"; } }
        /// <summary>
        /// Stays empty until a check succeeds. A later failed check leaves the previous value in
        /// place.
        /// </summary>
        public string Latest = "";
    }

    internal static class Ext
    {
        /// <summary>
        /// Guards against overlapping check runs; cleared when CheckRoutine reaches its end.
        /// </summary>
        private static bool _running;

        // 同一时间只跑一轮检查。
        internal static void CheckAll(MonoBehaviour host)
        {
            // The !host test uses Unity's object truthiness, so a destroyed component is also
            // refused.
            if (_running || !host) return;
            _running = true;
            host.StartCoroutine(CheckRoutine());
        }
        internal static bool Checking { get { return _running; } }

        /// <summary>
        /// Checks the mods one after another, waiting for each request before starting the next.
        /// Progress is visible through each mod's Done and Failed flags.
        /// </summary>
        private static System.Collections.IEnumerator CheckRoutine()
        {
            foreach (var m in Mods)
            {
                m.Done = false;
                m.Failed = false;
                using (var req = UnityWebRequest.Get(m.Api))
                {
                    req.timeout = 15;
                    req.SetRequestHeader("Accept", "application/json");
                    yield return req.SendWebRequest();
                    // A transport failure and a reply with no usable version are handled the same
                    // way, as Failed.
                    string v = req.result == UnityWebRequest.Result.Success ? Updater.ParseLatest(req.downloadHandler.text) : "";
                    if (string.IsNullOrEmpty(v))
                    {
                        m.Failed = true;
                        Plugin.Log.LogInfo("[HostToolkit] 检查 " + m.Pkg + " 更新失败（不影响使用）");
                    }
                    else
                    {
                        m.Latest = v;
                    }
                    m.Done = true;
                }
                // Evaluated after every mod, so each outdated companion raises its own toast as
                // soon as it is checked.
                if (HasUpdate(m))
                    Ui.Toast(L.F("{0} 有新版本 {1}，到扩展页去更新", L.T(m.Name), m.Latest));
            }
            _running = false;
        }

        // 本机装的版本号，没装返回空。
        internal static string InstalledVersion(ExtMod m)
        {
            // Reads the version from the loaded plugin's metadata; a mod that is not loaded yields
            // an empty string.
            var info = Find(m.Guid);
            return info == null ? "" : info.Metadata.Version.ToString();
        }

        /// <summary>
        /// True only when the mod is installed, a remote version is known, and that version is
        /// strictly higher. For example, Latest "1.2.0" against installed "1.1.9" gives true.
        /// </summary>
        internal static bool HasUpdate(ExtMod m)
        {
            string mine = InstalledVersion(m);
            return mine.Length > 0 && !string.IsNullOrEmpty(m.Latest) && Updater.IsNewer(m.Latest, mine);
        }

        /// <summary>
        /// Returns null for an empty guid, for an unknown guid, and for any exception raised while
        /// reading the chainloader table.
        /// </summary>
        internal static BepInEx.PluginInfo Find(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            try
            {
                BepInEx.PluginInfo info;
                return BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) ? info : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fixed list of companion plugins shown on the extensions page and checked by CheckAll.
        /// </summary>
        internal static readonly ExtMod[] Mods = new ExtMod[]
        {
            new ExtMod { Name="复活区域",   Desc="死亡头颅放进提交点、卡车或推车里就立刻复活（仅房主）", Ns="Cytavo_H",       Pkg="ReviveZones",      Guid="com.branonix.repo.revivezones" },
            new ExtMod { Name="蹲起回血",   Desc="蹲下再站起来时给自己回血，只在你自己的电脑上生效",     Ns="Cytavo_H",       Pkg="CrouchHeal",       Guid="com.branonix.repo.crouchheal" },
            new ExtMod { Name="稳定视角",   Desc="去掉镜头晃动、倾斜和转向延迟，翻滚和起身更快",         Ns="CytaVo_branonix",  Pkg="SteadyCam",        Guid="com.branonix.repo.steadycam" },
            new ExtMod { Name="常驻地图",   Desc="一直显示的透明小地图，按 M 打开全屏地图，可平移缩放、换楼层、传送", Ns="Cytavo_H", Pkg="AlwaysMap", Guid="com.branonix.repo.alwaysmap" },
            new ExtMod { Name="商店机器人情绪", Desc="让商店机器人永远打折或永远拒绝你的商品（仅房主）", Ns="Branonix_mod", Pkg="ShopkeeperMood", Guid="com.branonix.repo.shopkeepermood" },
        };
    }

    internal static class Updater
    {
        internal const string PageUrl = "https://thunderstore.io/c/repo/p/CytaVo_HQ/HostToolkit/";
        private const string ApiUrl = "https://thunderstore.io/api/experimental/package/CytaVo_HQ/HostToolkit/";
        /// <summary>
        /// Unlike Ext.CheckAll, this check can run only once per session, even if it failed.
        /// </summary>
        private static bool _started;

        /// <summary>
        /// Idle before the first check, Checking while the request is in flight, then one of the
        /// three outcomes.
        /// </summary>
        internal enum Phase { Idle, Checking, UpToDate, Available, Failed }
        internal static Phase State = Phase.Idle;
        internal static string Latest = "";
        internal static string Error = "";
        internal static bool Available { get { return State == Phase.Available; } }

        internal static void CheckOnce(MonoBehaviour host)
        {
            if (_started || !host) return;
            _started = true;
            host.StartCoroutine(Check());
        }

        private static System.Collections.IEnumerator Check()
        {
            // Set before the request starts so the UI can show progress while the coroutine waits.
            State = Phase.Checking;
            using (var req = UnityWebRequest.Get(ApiUrl))
            {
                req.timeout = 15;
                req.SetRequestHeader("Accept", "application/json");
                yield return req.SendWebRequest();
                // On transport errors, the error text is kept for display and the coroutine ends
                // with Latest unchanged.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    State = Phase.Failed;
                    Error = req.error ?? "";
                    Plugin.Log.LogInfo("[HostToolkit] 检查更新失败（不影响使用）: " + Error);
                    yield break;
                }
                // A successful reply can still fail here if the body has no purely numeric
                // version.
                string latest = ParseLatest(req.downloadHandler.text);
                if (string.IsNullOrEmpty(latest))
                {
                    State = Phase.Failed;
                    Error = "bad response";
                    yield break;
                }
                Latest = latest;
                // The local version is a fixed string here, so it must be updated alongside the
                // package version for this comparison to stay correct.
                State = IsNewer(latest, "1.3.1") ? Phase.Available : Phase.UpToDate;
                Plugin.Log.LogInfo("[HostToolkit] 检查更新：本机 1.3.1，网站 " + latest + "，" + (State == Phase.Available ? "有新版本" : "已是最新"));
            }
        }

        // 只去 latest 那一段里找版本号，避免被别的字段干扰。
        internal static string ParseLatest(string json)
        {
            if (string.IsNullOrEmpty(json)) return "";
            int li = json.IndexOf("\"latest\"", StringComparison.Ordinal);
            if (li < 0) return "";
            // Searches only after the "latest" key, so version_number fields that appear earlier
            // in the body are skipped.
            int vi = json.IndexOf("\"version_number\"", li, StringComparison.Ordinal);
            if (vi < 0) return "";
            // Starts one character past the closing quote of the key, skipping the colon in a
            // compact body, then takes the next quote as the start of the value.
            int quote = json.IndexOf('"', vi + "\"version_number\"".Length + 1);
            if (quote < 0) return "";
            int end = json.IndexOf('"', quote + 1);
            if (end < 0) return "";
            string v = json.Substring(quote + 1, end - quote - 1).Trim();
            // Any character other than a digit or a dot rejects the whole value, so "1.4.0-beta"
            // returns "". An empty value also comes back as "", which callers treat as failure.
            foreach (char ch in v) if (!char.IsDigit(ch) && ch != '.') return "";
            return v;
        }

        /// <summary>
        /// Compares up to four dot-separated numeric parts; missing or unparsable parts count as 0.
        /// For example, "1.10" against "1.9" is newer because 10 &gt; 9, and "1.3" against "1.3.0"
        /// is equal, so the result is false.
        /// </summary>
        internal static bool IsNewer(string site, string mine)
        {
            string[] sa = site.Split('.');
            string[] sb = mine.Split('.');
            for (int k = 0; k < 4; k++)
            {
                int x = 0, y = 0;
                if (k < sa.Length) int.TryParse(sa[k], out x);
                if (k < sb.Length) int.TryParse(sb[k], out y);
                if (x != y) return x > y;
            }
            return false;
        }

        /// <summary>
        /// Exceptions from opening the browser are logged as a warning instead of propagating into
        /// the GUI code.
        /// </summary>
        internal static void OpenPage()
        {
            try { Application.OpenURL(PageUrl); }
            catch (Exception ex) { Plugin.Log.LogWarning("[HostToolkit] 打开主页失败: " + ex.Message); }
        }
    }

    // ============================================================
    // 看得远 —— 去雾、提亮。
    // 这只是改自己画面里的东西，别人看不到你动没动过。
    // ============================================================
    internal static class Vision
    {
        /// <summary>
        /// Bound by Init, which must run before Apply or ResetDefaults touches these entries.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> NoFog, BrightOn;
        internal static BepInEx.Configuration.ConfigEntry<float> Bright;

        internal static void Init(BepInEx.Configuration.ConfigFile cfg)
        {
            NoFog = cfg.Bind("9.画面", "去雾", false, "关掉雾，远处看得清楚，只影响自己");
            BrightOn = cfg.Bind("9.画面", "提高地图亮度", false, "在游戏环境光上再提亮，只影响自己");
            // The config range limits the multiplier to 1–6; Apply clamps to the same range again.
            Bright = cfg.Bind("9.画面", "亮度", 1.5f, new BepInEx.Configuration.ConfigDescription("倍数，1 = 原版", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 6f)));
        }

        /// <summary>
        /// These values match the defaults passed to Bind in Init.
        /// </summary>
        internal static void ResetDefaults()
        {
            NoFog.Value = false; BrightOn.Value = false; Bright.Value = 1.5f;
        }

        /// <summary>
        /// True only in level, shop, lobby or arena runs; outside these, Apply changes nothing.
        /// </summary>
        private static bool InWorld { get { return SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby() || SemiFunc.RunIsArena(); } }

        /// <summary>
        /// Each Touched flag records that the matching saved value holds the scene's own setting,
        /// captured before the first override.
        /// </summary>
        private static bool _fogTouched, _fogWas;
        private static bool _ambTouched;
        private static Color _ambWas;

        /// <summary>
        /// Keeps no per-frame history; each call re-applies the options against the saved
        /// originals, so it can be called every frame.
        /// </summary>
        internal static void Apply()
        {
            // Leaving the world forgets the captured fog and ambient state, so the next scene's own
            // settings are recorded fresh.
            if (!InWorld) { _fogTouched = false; _ambTouched = false; return; }

            if (NoFog.Value)
            {
                // Saves the original fog state only once, so later calls cannot save the
                // already-disabled value as the original.
                if (!_fogTouched) { _fogWas = RenderSettings.fog; _fogTouched = true; }
                // Writes only when fog is on, so repeated calls do not keep rewriting the same
                // setting.
                if (RenderSettings.fog) RenderSettings.fog = false;
                // 只在视野太近时把远裁面往外推一点。
                Camera cam = Esp.GameCam();
                // Raises the far clip plane to 600 only when it is shorter, and only while no
                // spectate camera instance exists.
                if (cam && cam.farClipPlane < 600f && !SpectateCamera.instance) cam.farClipPlane = 600f;
            }
            else if (_fogTouched)
            {
                // Restores the saved fog state when the option is turned off, then forgets it.
                RenderSettings.fog = _fogWas;
                _fogTouched = false;
            }

            if (BrightOn.Value)
            {
                // 用环境光打亮，再往上叠一点。
                float k = Mathf.Clamp(Bright.Value, 1f, 6f);
                // As with fog, the scene's ambient colour is captured only on the first change.
                if (!_ambTouched) { _ambWas = RenderSettings.ambientLight; _ambTouched = true; }
                // Always scales the saved original, not the current value, so repeated calls do
                // not compound the brightening.
                Color amb = _ambWas;
                // Adds a flat lift on top of the multiplier. For example, with k = 1.5 the lift is
                // 0.06, so a channel of 0.2 becomes 0.2 × 1.5 + 0.06 = 0.36. At k = 6 the lift
                // alone is 0.6, and most channels clamp at 1.
                float lift = (k - 1f) * 0.12f;
                RenderSettings.ambientLight = new Color(Mathf.Clamp01(amb.r * k + lift), Mathf.Clamp01(amb.g * k + lift), Mathf.Clamp01(amb.b * k + lift), amb.a);
            }
            else if (_ambTouched)
            {
                // Restores the captured ambient colour and clears the flag so the next scene's
                // value is captured fresh.
                RenderSettings.ambientLight = _ambWas;
                _ambTouched = false;
            }
        }
    }

    /// <summary>
    /// Spreads start-up loading over many frames. Tick runs a step machine in which each call does
    /// a small, bounded amount of work; GuiTick handles the glyph cache during repaint events.
    /// </summary>
    internal static class Warm
    {
        /// <summary>
        /// _step selects the current stage. _next delays retries, and _tries counts retries of
        /// stage 2.
        /// </summary>
        private static bool _done;
        private static int _step;
        private static float _next;
        private static int _tries;
        private static System.Collections.Generic.List<string> _iconIds;
        private static int _iconIdx;

        /// <summary>
        /// No warm-up work starts until 8 seconds of unscaled time have passed.
        /// </summary>
        private const float StartAt = 8f;

        // 预热那几百次加载有时会把主线程卡住一瞬间，
        // 看上去就是开面板卡一下。这里记一下实际卡了多久、当时在发生什么。
        private static float _hitchAt;

        /// <summary>
        /// Logs at most one hitch per second, and only while the panel is open and a frame took
        /// longer than 0.3 s.
        /// </summary>
        internal static void Tick()
        {
            if (Ui.Open && Time.unscaledDeltaTime > 0.3f && Time.unscaledTime - _hitchAt > 1f)
            {
                _hitchAt = Time.unscaledTime;
                Plugin.Log.LogInfo("[HostToolkit] 卡顿 " + Time.unscaledDeltaTime.ToString("0.00") + " 秒，当前页 " + Ui.CurrentTab + "，预热步骤 " + (_done ? "完成" : _step.ToString()));
            }

            // The hitch logging above runs on every call; the work below is gated by completion,
            // the start delay and any retry delay.
            if (_done || Time.unscaledTime < StartAt || Time.unscaledTime < _next) return;
            switch (_step)
            {
                // Stage 0 only spends one call before the real work starts.
                case 0: _step++; return;
                // Loads one icon per call while the UI is active; otherwise the icon stage is
                // skipped entirely.
                case 1:
                    if (Ui.Active)
                    {
                        if (_iconIds == null) _iconIds = IconIds();
                        if (_iconIdx < _iconIds.Count) { Icons.Get(_iconIds[_iconIdx++]); return; }
                    }
                    _step++; return;
                // 对象要等游戏装完菜单才有，没有就隔两秒再试。
                case 2:
                    // Waits in 2-second intervals until both game managers exist.
                    if (!RunManager.instance || !StatsManager.instance) { _next = Time.unscaledTime + 2f; return; }
                    // These calls are made for their loading side effects; their return values are
                    // not used here.
                    Admin.ValuablePrefabs();
                    Admin.Items();
                    Lvl.Options();
                    // While no valuable prefabs are found, the stage retries every 2 s. Because
                    // _tries is incremented before the test, it retries 14 times (about 28 s) and
                    // then moves on regardless.
                    if (Admin.ValuablePrefabs().Count == 0 && ++_tries < 15) { _next = Time.unscaledTime + 2f; return; }
                    _step++; return;
                // Stages 3, 5 and default complete in one call; stages 4 and 6 stay current until
                // their own method advances _step.
                case 3: CollectPaths(); _step++; return;
                case 4: Pump(); return;
                case 5: Admin.AllEnemySetups(); _step++; return;
                case 6: Prices(); return;
                default: _done = true; return;
            }
        }

        /// <summary>
        /// Collects the values of all public string constants on Icons by reflection, so every
        /// declared icon id is warmed without a separate list.
        /// </summary>
        private static System.Collections.Generic.List<string> IconIds()
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (var f in typeof(Icons).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (f.IsLiteral && f.FieldType == typeof(string)) list.Add((string)f.GetRawConstantValue());
            }
            return list;
        }

        private static System.Collections.Generic.List<string> _paths;
        private static int _pathIdx;
        private static int _priceIdx;

        /// <summary>
        /// Deduplicates resource paths across valuables and enemy spawn objects. Any exception
        /// stops collection but keeps whatever was gathered up to that point.
        /// </summary>
        private static void CollectPaths()
        {
            _paths = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>();
            try
            {
                foreach (PrefabRef r in Admin.ValuablePrefabs()) AddPath(r, seen);
                // 怪物没有统一目录，只能从场景里的 EnemySetup 收集能刷出来的东西。
                foreach (EnemySetup s in Resources.FindObjectsOfTypeAll<EnemySetup>())
                {
                    // Skips destroyed setups and setups with no spawn list.
                    if (!s || s.spawnObjects == null) continue;
                    foreach (PrefabRef r in s.spawnObjects) AddPath(r, seen);
                }
            }
            catch { }
        }

        /// <summary>
        /// Skips null or invalid references, empty paths and paths under the AssetBundles/ prefix.
        /// </summary>
        private static void AddPath(PrefabRef r, System.Collections.Generic.HashSet<string> seen)
        {
            if (r == null || !r.IsValid()) return;
            string p = r.ResourcePath;
            if (string.IsNullOrEmpty(p) || p.StartsWith("AssetBundles/")) return;
            if (seen.Add(p)) _paths.Add(p);
        }

        /// <summary>
        /// Async load requests currently in flight; finished ones are pruned at the start of each
        /// Pump call.
        /// </summary>
        private static readonly System.Collections.Generic.List<ResourceRequest> _reqs = new System.Collections.Generic.List<ResourceRequest>();

        // 用异步请求，最多同时六个，一边预热一边继续画菜单。
        private static void Pump()
        {
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = _reqs.Count - 1; i >= 0; i--)
            {
                if (_reqs[i].isDone) _reqs.RemoveAt(i);
            }
            while (_reqs.Count < 6 && _pathIdx < _paths.Count)
            {
                // If starting a load throws, the index still advances, so that path is skipped
                // instead of retried forever.
                try { _reqs.Add(Resources.LoadAsync<GameObject>(_paths[_pathIdx])); } catch { }
                _pathIdx++;
            }
            // Advances only when every path has been issued and every request has finished.
            if (_reqs.Count == 0 && _pathIdx >= _paths.Count) _step++;
        }

        // 宝物面板会读每个物件的价格，这里提前分批读一遍，每帧最多 3 毫秒。
        // 只读游戏原本的数值，从不写回去。
        private static void Prices()
        {
            // _priceIdx carries over between calls, so each call resumes where the previous one
            // stopped.
            System.Collections.Generic.List<PrefabRef> all = Admin.ValuablePrefabs();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Uses a 3 ms budget per call; one slow item can still push a single call past it.
            while (_priceIdx < all.Count && clock.ElapsedMilliseconds < 3)
            {
                Admin.ValuablePrice(all[_priceIdx++]);
            }
            if (_priceIdx >= all.Count) _step++;
        }

        /// <summary>
        /// _gi walks every style/chunk combination once across repaints; _glyphDone stops all
        /// further work.
        /// </summary>
        private static bool _glyphDone;
        private static System.Collections.Generic.List<string> _chunks;
        private static int _gi;

        // GUI 开始绘制后，用透明颜色把界面用到的字在各个样式下各画一遍，
        // 提前填好字形缓存，免得第一次打开页面时卡一下。
        internal static void GuiTick()
        {
            // Works only during Repaint events, and starts 4 s after Tick's start time.
            if (_glyphDone || Event.current == null || Event.current.type != EventType.Repaint) return;
            if (Time.unscaledTime < StartAt + 4f) return;
            // If building the theme fails, glyph warm-up is abandoned for the session rather than
            // retried every frame.
            if (Theme.Body == null)
            {
                // 页还没开过就没有样式，先把主题建起来。
                try { Ui.WarmInit(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[HostToolkit] 预热主题失败：" + ex.Message); _glyphDone = true; }
                return;
            }
            if (_chunks == null) BuildChunks();

            // 每次重绘只画一种样式、一段字形，不会一下子积太多顶点。
            GUIStyle[] styles =
            {
                Theme.Body, Theme.Small, Theme.H1, Theme.H2, Theme.BtnS, Theme.TabBtn, Theme.Chip, Theme.ToastS,
            };
            // Styles vary fastest: with 8 styles, _gi = 10 draws chunk 1 in style index 2 (H1).
            int total = _chunks.Count * styles.Length;
            if (_gi >= total) { _glyphDone = true; return; }

            GUIStyle st = styles[_gi % styles.Length];
            string run = _chunks[_gi / styles.Length];
            _gi++;
            // A null style still consumes its slot, so the sequence always reaches its end.
            if (st == null) return;

            Color keep = GUI.color;
            // Zero alpha keeps the text invisible while the label draw still requests the glyphs
            // from the font.
            GUI.color = new Color(1f, 1f, 1f, 0f);
            GUI.Label(new Rect(0f, 0f, 3000f, 300f), run, st);
            GUI.color = keep;
        }

        // 先把界面会用到的非 ASCII 字收进一份字符集，再按段切开。
        private static void BuildChunks()
        {
            var set = new System.Collections.Generic.HashSet<char>();
            foreach (string s in L.AllText(L.Lang))
            {
                if (string.IsNullOrEmpty(s)) continue;
                foreach (char c in s)
                {
                    // Only non-ASCII, non-control characters are collected; ASCII is covered by
                    // the fixed first chunk.
                    if (c > 127 && !char.IsControl(c)) set.Add(c);
                }
            }
            var all = new System.Collections.Generic.List<char>(set);
            all.Sort();

            _chunks = new System.Collections.Generic.List<string>(); // ASCII 单独一段放在最前
            _chunks.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,:;!?()[]+-*/%$#@&_=<>~'\"");
            const int PerChunk = 40; // 每种样式每批控制在一千个顶点以内
            for (int i = 0; i < all.Count; i += PerChunk)
            {
                int n = Math.Min(PerChunk, all.Count - i);
                _chunks.Add(new string(all.GetRange(i, n).ToArray()));
            }
        }
    }
}
