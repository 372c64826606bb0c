/*
 * Draws the watchdog-styled parts of the menu with Unity's immediate-mode GUI and keeps the static
 * fields that the tabs of the partial WatchdogMenu reuse across frames. Rounded rectangles come
 * from textures generated in code, cached per radius and drawn nine-sliced; fills, text and line
 * icons all multiply their colour by the panel-wide _wdAlpha and restore GUI.color and GUI.matrix
 * afterwards. KeyCap and HintFlow use the same width formulas whether they draw or only measure,
 * so a measuring pass and the drawing pass agree. SkinStyles rebuilds a few styles only when the
 * theme or language changes. TabWatchdog lays out the watchdog settings tab: permission notices,
 * the enable switch, hotkeys, range slider, usage text and the list of targets with active
 * features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HostToolkit;

internal static partial class WatchdogMenu
{
    private static Vector2 _pos = new(-1f, -1f);
    /// <summary>
    /// Tabs and TabHints are parallel arrays matched by index, seven entries each.
    /// </summary>
    private static readonly string[] Tabs = { "自身", "玩家", "世界", "透视", "名单", "存档", "设置" };
    private static readonly string[] TabHints = { "传送 · 无限体力 · 无限跳跃 · 无限抓取范围 · 外观人人可用，其余需要房主权限", "身份 · 共享主机 · 踢封 · 传送 · 惩罚 · 控制", "卡车 · 房间 · 全局 · 提交点 · 怪物 · 生成 · 局内 · 关卡", "显示物品、怪物、玩家、提交点", "共享主机与封禁记录", "仅房主 · 读取 · 保存 · 重命名 · 备份", "语言 · 配色 · 快捷键 · 保存配置" };
    private static int _duration = 3;
    private static readonly HashSet<string> selectedSids = new();
    private static int _spawnCount = 1;
    private static int _enemyCount = 1;
    private static string _filter = "";
    private static string _enemyFilter = "";
    private static string _banInput = "";
    private static readonly List<KeyValuePair<string, float>> _toasts = new();
    private static float _scaleShown = -1f;
    private static float _scaleDrag = -1f;
    private static float _tabT = 1f;
    private static float _pillY = -1f;
    private static float _pillH = 36f;
    /// <summary>
    /// Holds the screen rectangles of up to 16 tabs.
    /// </summary>
    private static readonly Rect[] _tabRects = new Rect[16];
    // 文字宽度缓存：同一段字在同一帧会算很多次，缓存避免逐字扫 CharacterInfo
    private static readonly Dictionary<GUIStyle, Dictionary<string, float>> _textW = new();

    private static readonly Dictionary<GUIStyle, GUIStyle> _smallStyle = new();

    private static readonly GUIContent _tmpGc = new();

    internal static readonly Color CoColor = new Color32(170, 110, 250, 255);

    //记录目的地缓存写入的是哪一帧，跨帧失效
    private static int _destFrame = -1;
    /// <summary>
    /// Each value pairs a list of names with a list of position functions that are matched by
    /// index.
    /// </summary>
    private static readonly Dictionary<int, KeyValuePair<List<string>, List<PosFn>>> _destCache = new();

    // 按当前语言缓存选项名称数组，避免每帧 Select+ToArray 分配
    private static readonly string[][] _nameCache = new string[4][];
    /// <summary>
    /// A key of -1 marks a slot whose name array has not been built yet; there are four slots.
    /// </summary>
    private static readonly int[] _nameCacheKey = { -1, -1, -1, -1 };

    private static readonly string[] PlayerSubs = { "玩家", "控制", "惩罚" };
    private static readonly string[] WorldSubs = { "世界", "生成", "局内", "关卡" };
    private static readonly string[] SelfSubs = { "自身", "代币与服装", "看门狗" };

    // 各标签面板的临时状态，页面用 private static 字段，一处定义跨帧不丢
    private static int _colEdit = -1;
    private static string _objFilter = "";
    private static List<ObjRow> _objRows = new();
    private static int _objRowsKind = -1;
    // 设置面板临时选择，取消或关闭时复原
    private static int _pendingLang = -1;
    private static int _pendingTheme = -1;

    // 修改金额面板临时选择
    private static int _moneySpanIndex = 1;
    /// <summary>
    /// Indexed by _moneySpanIndex, whose default of 1 selects a step of 10000.
    /// </summary>
    private static readonly int[] MoneySpans = { 1000, 10000, 100000, 1000000 };

    // 调整本关面板临时状态
    private static float _lvlNum = 1f;

    private static int _moneyOriginal = 0;
    private static int _moneyPending = 0;
    private static bool _moneyEditing = false;
    private static string _moneyInput = "";
    private static double _moneyLastClick = 0;

    private static string _svText = "";

    // 竞技场页面写死的三种提示
    private static readonly string[] WipeInfo = {
        "和原版一样，先进竞技场，结束后回到大厅页面。存档还是原来的存档，没有被删，进大厅选它就能继续。",
        "先进竞技场，结束后自动回到死亡那一关的开始时重新挑战，存档不变。",
        "不进竞技场，直接回到死亡那一关的开始时重新挑战，存档不变。",
    };

    private sealed class ObjRow { public string Name; public string Info; public float Dist; public PhysGrabObject Pgo; public EnemyParent Enemy; public Vector3 Pos; }

    public delegate Vector3 PosFn();

    private static int _wdThemeStamp = -1;

    // 一帧里各行是什么，算出来存一份，事件处理直接用。
    private enum RowKind { Head, Toggle, Btn, Nav, Slider, Text, Pick }

    private sealed class Row
    {
        public RowKind Kind;
        public string Text;
        public bool On;
        public bool Danger;
        public Action Click;
        public float V;
        public Action<float> SetV;
        public string Key;
        public string Badge;
        public Color? Tint;
    }

    private static readonly List<Row> _rows = new(32);
    // 看门狗页面：切走再回来，位置和展开状态各归各的
    private static int _wdPageSeen = -1;
    private static readonly Dictionary<int, int> _wdCurByPage = new();
    // 看门狗页面：样式缓存，档位变了才重建一次
    private static int _wdWrapStamp = -1;

    private static readonly Dictionary<int, Texture2D> _wdRound = new();
    private static readonly Dictionary<int, GUIStyle> _wdRoundStyle = new();
    private static float _wdAlpha = 1f;

    // 浏览器风格 UI。
    private static readonly Color InkColor = new Color(0.97f, 0.97f, 0.98f, 1f);
    private static readonly Color DimColor = new Color(0.72f, 0.74f, 0.79f, 1f);
    private static readonly Color WdGlass = new Color(0.07f, 0.075f, 0.095f, 1f);

    // 圆角贴图，按半径缓存，不依赖资源包（和 Theme 同一思路）。
    private static GUIStyle RoundStyle(int r)
    {
        // A cached style is reused only while its background texture still exists; otherwise the
        // texture is generated again for that radius.
        if (_wdRoundStyle.TryGetValue(r, out var st) && st.normal.background) return st;
        // The texture side is 2r+4; for example, r = 8 gives a 20×20 texture with a 2-pixel
        // straight run between the corners.
        int s = r * 2 + 4;
        var t = new Texture2D(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color[s * s];
        float c = s / 2f;
        for (int y = 0; y < s; y++)
        for (int x = 0; x < s; x++)
        {
            // dx and dy are each pixel centre's distances beyond an inner square of half-size c-r,
            // which makes this a signed distance to the rounded edge.
            float dx = Mathf.Abs(x + 0.5f - c) - (c - r), dy = Mathf.Abs(y + 0.5f - c) - (c - r);
            // Inside the corner zones the distance is Euclidean, which gives round corners;
            // elsewhere the larger axis distance gives straight edges.
            float d = dx > 0 && dy > 0 ? Mathf.Sqrt(dx * dx + dy * dy) : Mathf.Max(dx, dy);
            // Alpha is r-d+0.5 clamped to 0..1, so it is fully opaque inside and fades over about
            // one pixel; with r = 8, a pixel at d = 8 gets 0.5.
            px[y * s + x] = new Color(1, 1, 1, Mathf.Clamp01(r - d + 0.5f));
        }
        t.SetPixels(px); t.Apply();
        _wdRound[r] = t;
        // A border of r+1 on every side keeps the corners unscaled while the middle stretches to
        // any rectangle size.
        var sty = new GUIStyle { border = new RectOffset(r + 1, r + 1, r + 1, r + 1), overflow = new RectOffset(0, 0, 0, 0), normal = { background = t } };
        _wdRoundStyle[r] = sty;
        return sty;
    }

    // 圆角填充：c 叠当前全局透明度。
    private static void RFill(Rect rect, Color c, int radius = 8)
    {
        // Invisible colours and rectangles under one pixel are skipped before any texture work
        // happens.
        if (c.a <= 0.001f || rect.width < 1 || rect.height < 1) return;
        // The radius is clamped to 1 through half the shorter side; for example, a 40×10 rectangle
        // asked for radius 8 gets 5.
        radius = Mathf.Clamp(radius, 1, Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) / 2f));
        // The alpha is multiplied by _wdAlpha so a fading panel fades its fills too; GUI.color is
        // put back afterwards, so callers see no change.
        var prev = GUI.color; c.a *= _wdAlpha; GUI.color = c;
        RoundStyle(radius).Draw(rect, GUIContent.none, false, false, false, false);
        GUI.color = prev;
    }

    private static void RShadow(Rect rect, int radius)
    {
        // Draws three layers from the outermost (grown by 9) to the innermost (grown by 3), each
        // at 0.07 alpha and shifted down by 3, so the overlap darkens toward the rectangle.
        for (int i = 3; i >= 1; i--)
        {
            float g = i * 3f;
            RFill(new Rect(rect.x - g, rect.y - g + 3f, rect.width + g * 2f, rect.height + g * 2f), new Color(0f, 0f, 0f, 0.07f), radius + (int)g);
        }
    }

    private static void WdText(Rect r, string text, GUIStyle st, Color c) { var prev = GUI.color; c.a *= _wdAlpha; GUI.color = c; GUI.Label(r, text, st); GUI.color = prev; }

    // 主题或语言变了就重建依赖 Theme.* 的样式（只切面板用得到的几种）。
    private static int _wdSkinStamp = -1;

    private static void SkinStyles()
    {
        // The theme is weighted by 8, so the stamp stays unique per theme and language pair only
        // while Lang is below 8.
        int stamp = Theme.Current * 8 + Localizer.Lang;
        // A null _wdTitle forces the first build even when the stamp matches.
        if (_wdTitle != null && stamp == _wdSkinStamp) return;
        _wdSkinStamp = stamp;
        _wdTitle = new GUIStyle(_wdLabel) { fontSize = 15, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0) };
        _wdKey = new GUIStyle(_wdSmall) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0) };
        _wdWrap = new GUIStyle(_wdSmall) { wordWrap = true, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow, padding = new RectOffset(2, 2, 2, 2) };
        _wdRight2 = new GUIStyle(_wdSmall) { alignment = TextAnchor.MiddleRight, padding = new RectOffset(0, 0, 0, 0) };
        WhiteInk(_wdTitle); WhiteInk(_wdKey); WhiteInk(_wdWrap); WhiteInk(_wdRight2);
    }

    // 状态标签里的类型配色：怪物=红、玩家=蓝、头颅=紫、贵重物品=橙金。
    private static Color KindColor(WdKind k)
        => k switch { WdKind.Enemy => new Color(1f, 0.42f, 0.38f), WdKind.Player => new Color(0.40f, 0.70f, 1f), WdKind.Head => new Color(0.75f, 0.55f, 1f), _ => new Color(1f, 0.80f, 0.30f) };

    private static string KindName(WdKind k)
        => k switch { WdKind.Enemy => Localizer.Translate("怪物"), WdKind.Player => Localizer.Translate("玩家"), WdKind.Head => Localizer.Translate("死亡头颅"), _ => Localizer.Translate("贵重物品") };

    // 返回按键宽度；draw=false 只量宽度不画（同一格按钮算两遍用同一个函数，避免两套公式飘走）。
    private static float KeyCap(float x, float y, string key, bool draw, bool strong = false)
    {
        // The width is at least 18, or WdRow when strong, and otherwise the text width plus
        // padding of 10 (14 when strong); callers pass draw=false to measure only.
        float w = Mathf.Max(strong ? WdRow : 18f, TextW(_wdKey, key) + (strong ? 14f : 10f));
        if (draw)
        {
            var r = new Rect(x, y, w, strong ? 20f : 16f);
            RFill(r, strong ? Alpha(Theme.Accent, 1f) : new Color(1f, 1f, 1f, 0.20f), strong ? 6 : 5);
            WdText(r, key, _wdKey, Color.white);
        }
        return w;
    }

    // 一组快捷键操作：[按键, 操作] 成对传入，放不下换行；返回总高度。
    private static float HintFlow(float x, float y, float width, (string key, string act)[] hints, bool draw)
    {
        float cx = x, cy = y;
        foreach (var (key, act) in hints)
        {
            float kw = Mathf.Max(18f, TextW(_wdKey, key) + 10f);
            float aw = TextW(_wdSmall, act) + 2f;
            // Wraps only when the cursor is not already at the start of a line, so an overlong
            // pair still takes its own line instead of wrapping forever.
            if (cx > x && cx + kw + 4f + aw > x + width) { cx = x; cy += 20f; }
            if (draw) { KeyCap(cx, cy, key, true); WdText(new Rect(cx + kw + 2f, cy - 1f, aw + 6f, 18f), act, _wdSmall, DimColor); }
            // The cursor advances by the key width, a 4 gap, the action width and 8 of spacing
            // between pairs.
            cx += kw + 4f + aw + 8f;
        }

        // The height is 20 per row used; two rows return 40.
        return cy + 20f - y;
    }

    // 小箭头用两根短横搭成，游戏字体没有 ‹ › ‖ ▷。
    private static void Chevron(Vector2 c, bool right, Color col, float size = 4f)
    {
        var m = GUI.matrix; var prev = GUI.color; col.a *= _wdAlpha; GUI.color = col;
        // The pivot sits half the size toward the pointing side; both strokes start at this pivot,
        // one turned by +a and one by -a, and form the tip there.
        var pivot = new Vector2(c.x + (right ? size * 0.5f : -size * 0.5f), c.y);
        float a = right ? 135f : 45f;
        GUIUtility.RotateAroundPivot(a, pivot); GUI.DrawTexture(new Rect(pivot.x, pivot.y - 0.75f, size * 1.4f, 1.5f), Texture2D.whiteTexture);
        // The matrix is reset before the second rotation so it is not added onto the first one.
        GUI.matrix = m; GUIUtility.RotateAroundPivot(-a, pivot); GUI.DrawTexture(new Rect(pivot.x, pivot.y - 0.75f, size * 1.4f, 1.5f), Texture2D.whiteTexture);
        GUI.matrix = m; GUI.color = prev;
    }

    private static void Cross(Vector2 c, Color col, float size = 4f)
    {
        var m = GUI.matrix; var prev = GUI.color; col.a *= _wdAlpha; GUI.color = col;
        // A plus sign drawn under a 45° rotation comes out as an ×.
        GUIUtility.RotateAroundPivot(45f, c);
        GUI.DrawTexture(new Rect(c.x - size, c.y - 0.75f, size * 2f, 1.5f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(c.x - 0.75f, c.y - size, 1.5f, size * 2f), Texture2D.whiteTexture);
        GUI.matrix = m; GUI.color = prev;
    }

    // 胶囊开关。
    private static void PillSwitch(Rect r, bool on, bool selected)
    {
        // The on state uses Theme.Ok; off is translucent white that is slightly brighter when the
        // row is selected.
        var bg = on ? Alpha(Theme.Ok, 0.95f) : new Color(1f, 1f, 1f, selected ? 0.30f : 0.20f);
        RFill(r, bg, Mathf.FloorToInt(r.height / 2f));
        // The knob's diameter is the height minus 4 and it is inset by 2, so it sits against the
        // right end when on and the left end when off.
        float d = r.height - 4f;
        RFill(new Rect(on ? r.xMax - d - 2f : r.x + 2f, r.y + 2f, d, d), Color.white, Mathf.FloorToInt(d / 2f));
    }

    private static void TabWatchdog()
    {
        WrapStyles();
        // Both notices fall through to the cards below, so the settings still show with or without
        // permission.
        if (!Net.OwnerCanAct)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(Theme.Colorize(Localizer.Translate("仅房主和房主权限可用  "), Theme.Orange) + Localizer.Translate("需要房主给你房主权限才能使用看门狗。"), _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            GUILayout.EndVertical();
        }
        else if (!Watchdog.IsHost)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(Theme.Colorize(Localizer.Translate("你不是主机  "), Theme.Orange) + Localizer.Translate("只能用一次性操作：杀死、回血、复活、传送、惩罚、摧毁；冻结、致盲、无敌、控制、锁定、驯化、念力、改价只有主机能用。"), _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            GUILayout.EndVertical();
        }
        CardBegin(Localizer.Translate("看门狗"), null);
        GUILayout.Label(Localizer.Translate("准星对准怪物、玩家、死亡头颅、贵重物品时，旁边显示快捷键；按下后锁定并出功能面板"), _wdNoteWrap, GUILayout.Width(ContentW - 60f));
        // The config value is copied into a local so it can go by ref, then written back.
        bool en = Watchdog.Enabled.Value; SelfRow(Localizer.Translate("启用看门狗"), Localizer.Translate("关闭后不再识别目标，已开的功能也会全部取消"), ref en); Watchdog.Enabled.Value = en;
        KeyRow(Localizer.Translate("锁定快捷键"), "wd", Watchdog.Key.Value);
        KeyRow(Localizer.Translate("已启用列表快捷键"), "wdl", Watchdog.ListKey.Value);
        Watchdog.Range.Value = SliderRow(Localizer.Translate("识别距离"), Watchdog.Range.Value, 5f, 100f, "{0:0} m", 40f);
        CardEnd();
        CardBegin(Localizer.Translate("使用说明"), null);
        GUILayout.Label(Localizer.Translate("1. 准星对准目标，按锁定键锁定，再按一次取消"), _wdBodyWrap, GUILayout.Width(ContentW - 60f));
        GUILayout.Label(Localizer.Translate("2. 锁定后不会出现鼠标：滚轮上下选择，左键确定，右键返回，再按一次锁定键退出"), _wdBodyWrap, GUILayout.Width(ContentW - 60f));
        GUILayout.Label(Localizer.Translate("3. 每个目标的功能各自独立；要看哪些目标开着功能、要取消，按已启用列表快捷键（默认 Y）呼出菜单，滚轮选、左键点"), _wdBodyWrap, GUILayout.Width(ContentW - 60f));
        GUILayout.Label(Localizer.Translate("提示：锁定键和发射快捷键相同时，指着目标时优先给看门狗"), _wdNoteWrap, GUILayout.Width(ContentW - 60f));
        CardEnd();
        CardBegin(Localizer.Translate("当前已启用"), null);
        // The entries are fetched once per draw and used both for the empty check and for the
        // rows.
        var ents = Watchdog.Entries(); if (ents.Count == 0) GUILayout.Label(Localizer.Translate("当前：无"), Theme.Small);
        foreach (var e in ents)
        {
            GUILayout.BeginHorizontal(Theme.Row);
            GUILayout.BeginVertical();
            GUILayout.Label(e.Name, Theme.Body, GUILayout.MaxWidth(ContentW - 220f));
            GUILayout.Label(string.Join("  ", e.Chips.Select(c => c.Label)), _wdNoteWrap, GUILayout.Width(ContentW - 220f));
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // Clicking cancels every active feature on that target in one go through
            // Watchdog.CancelAll.
            if (Btn(Localizer.Translate("全部取消"), Theme.BtnS, 90f)) Watchdog.CancelAll(e);
            GUILayout.EndHorizontal();
        }
        CardEnd();
    }
}
