/*
 * Holds the shared static state of the IMGUI panel: window positions and sizes, the chosen tab,
 * group and sub-page, search and filter text, selections, hover previews, animation progress and
 * caches used while drawing. Several arrays run in parallel: names, hints, icons, page lists and
 * colours are read with the same index, so they must keep the same length and order. Every field
 * is static and shared across the partial class, so a value set while drawing one frame is still
 * there the next frame. Cache fields such as _destFrame and _nameCacheKey record what their cached
 * data was built for.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>界面（纯 IMGUI）。</summary>
    internal static partial class Ui
    {
        /// <summary>
        /// Starts at (-1, -1) like _pos2, whose own comment marks -1 as not yet placed.
        /// </summary>
        static Vector2 _pos = new Vector2(-1, -1);
        static int _tab = -1;          // -1 = 未选择；进入游戏不预选，由玩家自己挑
        // 按和墙上闪电按钮一致的顺序排列，方便配合着用。
        static readonly string[] Tabs = { "自身", "玩家", "世界", "透视", "名单", "存档", "大厅", "扩展", "设置" };
        /// <summary>
        /// TabHints runs in step with Tabs: entry i describes Tabs[i], so adding a tab means adding
        /// a hint at the same position.
        /// </summary>
        static readonly string[] TabHints =
        {
            "传送 · 状态 · 外观，其余需要房主权限",   // 自身 · 仅传送可用
            "身份 · 共享主机 · 踢封 · 传送 · 惩罚 · 控制",            // 玩家
            "画面人人可用 · 全局 · 怪物 · 生成 · 局内 · 关卡需要房主权限", // 世界 · 画面可用
            "显示物品、怪物、玩家、提交点",      // 透视
            "共享主机与封禁记录",                // 名单
            "仅房主 · 读取 · 保存 · 重命名 · 备份", // 存档
            "主菜单、大厅、游戏里都能用 · 区域延迟 · 公开房间 · 一键加入", // 大厅 · 主界面可用
            "我的其他模组 · 下载 · 直接改配置",  // 扩展
            "语言 · 配色 · 快捷键 · 保存配置",    // 设置
        };

        static int _duration = 3;        // 全局选中的控制秒数
        /// <summary>
        /// A HashSet keyed by string, so picking the same player twice keeps a single entry.
        /// </summary>
        static readonly HashSet<string> _sel = new HashSet<string>(); // 多选玩家
        static int _spawnCount = 1;      // 生成命令的份数（商店、植物）
        static int _enemyCount = 1;      // 生成命令的份数（敌人）
        static string _filter = "";      // 生成 · 商店 搜索词
        static string _enemyFilter = "";  // 生成 · 敌人 搜索词
        static string _banInput = "";    // 输入 SteamID 要屏蔽的玩家
        /// <summary>
        /// Each toast pairs its message with a float, and the List keeps them in the order they
        /// were added.
        /// </summary>
        static readonly List<KeyValuePair<string, float>> _toasts = new List<KeyValuePair<string, float>>(); // 操作反馈（自动消失）

        static float _scaleShown = -1f;  // 当前局该用的界面缩放（进入游戏时按窗口大小定一次）
        static float _scaleDrag = -1f;   // 拖动滑块时的临时值，越界也跟着手走
        static float _tabT = 1f;         // 切换标签的动画进度
        static float _pillY = -1f;       // 选中芯片的位置（预览时现场量出来的）
        static float _pillH = 36f;       // 选中芯片的高度
        /// <summary>
        /// Sixteen slots cover more than the nine names in Tabs and every tab number used in
        /// GrpTabs, the largest being 10.
        /// </summary>
        static readonly Rect[] _tabRects = new Rect[16]; // 量出来的每个芯片位置（未量出来的就是 0）

        // 每次重画都重算每个按钮的宽度太慢，按样式 + 文字缓存起来。
        static readonly Dictionary<GUIStyle, Dictionary<string, float>> _textW = new Dictionary<GUIStyle, Dictionary<string, float>>();
        static readonly Dictionary<GUIStyle, GUIStyle> _smallStyle = new Dictionary<GUIStyle, GUIStyle>(); // 由大字号样式派生出的小字号版本
        /// <summary>
        /// One shared GUIContent reused instead of allocating a new one each time; because it is
        /// shared, its content must be set right before each use.
        /// </summary>
        static readonly GUIContent _tmpGc = new GUIContent();
        /// <summary>
        /// A stack of HRow records, so a row pushed inside another comes off before the outer one.
        /// </summary>
        static readonly Stack<HRow> _hrows = new Stack<HRow>();
        internal static readonly Color CoColor = new Color32(170, 110, 250, 255);

        /// <summary>
        /// Starts at -1, a value no real frame count takes, so nothing counts as cached before the
        /// first fill.
        /// </summary>
        static int _destFrame = -1;
        /// <summary>
        /// Each int key maps to two lists, display names and PosFn delegates that return a
        /// position.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<List<string>, List<PosFn>>> _destCache
            = new Dictionary<int, KeyValuePair<List<string>, List<PosFn>>>();
        // 商店 / 植物 / 敌人 / 物品 的名字列表只受各自注册数量影响（注册最后才发生、之后不变），
        // 过去每帧在「绘制 + 计数 + 分页」各取一次 —— 结果数组每帧约 2500 个新字符串给 GC 收，
        // 游戏卡死一两秒后只剩 1~2 帧 —— 高质量重启后 GC 整代回收的节奏与 1 Hz 的上报对上了。
        static readonly string[][] _nameCache = new string[4][];
        /// <summary>
        /// Each key starts at -1, which no registration count can equal, so the first request
        /// builds its list; a stored count that differs from the current one marks the list as
        /// stale.
        /// </summary>
        static readonly int[] _nameCacheKey = { -1, -1, -1, -1 };

        /// <summary>
        /// EyePaletteNames and EyePaletteCols are parallel, twelve each: name i labels colour i, so
        /// both must change together.
        /// </summary>
        static readonly string[] EyePaletteNames = { "白", "黑", "红", "橙", "黄", "绿", "青", "蓝", "紫", "粉", "金", "棕" };
        static readonly Color[] EyePaletteCols =
        {
            Color.white, Color.black,
            new Color(1f, 0.18f, 0.18f), new Color(1f, 0.54f, 0.12f), new Color(1f, 0.88f, 0.30f),
            new Color(0.23f, 0.89f, 0.42f), new Color(0.23f, 0.89f, 0.84f), new Color(0.23f, 0.48f, 1f),
            new Color(0.63f, 0.36f, 1f), new Color(1f, 0.36f, 0.66f), new Color(1f, 0.82f, 0.30f),
            new Color(0.55f, 0.29f, 0.17f),
        };
        // 二级页签按子化重排，对象是旧的内部下标（总表里自身1·自身2·自身3·控制/生成·传送/局内·局内画面排到前面）
        static readonly string[] PlayerSubs = { "玩家", "控制", "惩罚" };
        static readonly string[] WorldSubs = { "世界", "生成", "局内", "关卡" };
        static readonly string[] SelfSubs = { "自身", "代币与服装", "看门狗", "娱乐" };
        // 二级页签与所属标签同色（Q47）；自身首页低调，其余三页都有自己的颜色（Q59）
        static readonly Color[] SelfSubCols = { new Color32(235, 235, 240, 255), Theme.Gold, Theme.Blue, Theme.Ok };
        static readonly Color[] PlayerSubCols = { Theme.Blue, Theme.Purple, Theme.Danger };
        static readonly Color[] WorldSubCols = { new Color32(235, 235, 240, 255), Theme.Ok, Theme.Orange, new Color32(10, 132, 255, 255) };

        static string _editText = "";
        static int _colEdit = -1;

        static string _objFilter = "";
        static List<ObjRow> _objRows = new List<ObjRow>();
        /// <summary>
        /// -1 records that _objRows has not been built for any kind yet.
        /// </summary>
        static int _objRowsKind = -1;

        static int _pendingLang = -1;     // 悬停预览：语言（-1 = 没有悬停，True = 英文）→ 按钮、标题立刻换（在本帧如实出现）（Q46）
        static int _pendingTheme = -1;    // 悬停预览：配色（0 = 金色 1 = 昼间……9 = 钻石；-1 = 没有悬停）（Q49）

        static readonly string[] AiSubs = { "聊天", "接口配置", "语音", "记忆与权限" };
        static float _aiH = 420f;
        static string _aiOpenProv = "";
        /// <summary>
        /// _aiTest, _aiTestOk and _aiTesting share one string key, holding text, a pass flag and
        /// membership respectively for the same entry.
        /// </summary>
        static readonly Dictionary<string, string> _aiTest = new Dictionary<string, string>();
        static readonly Dictionary<string, bool> _aiTestOk = new Dictionary<string, bool>();
        static readonly HashSet<string> _aiTesting = new HashSet<string>();
        static int _aiSubLast = -1;
        static string _aiModelsMsg = "";
            static readonly string[] AiStyleKeys = { "lively", "catgirl", "cool", "grumpy", "custom" };
        static int _aiStamp = -1;

                static readonly Dictionary<string, bool> _extOpen = new Dictionary<string, bool>();
        static readonly Dictionary<string, string> _extBuf = new Dictionary<string, string>();

        static string _lobbyFilter = "";
        static float _lobbyH = 420f;
        static readonly HashSet<string> _lobbyOpen = new HashSet<string>(); // 可折叠分区（공개 / 친구 展开记忆）

        static float _lvlNum = 1f;        // 设置关卡 输入框里的关卡编号（从 1 起）
        static int _moneyOriginal = 0;    // 打开关卡页时记下的原始金额 —— 输入框是编辑用的草稿，不落地
        static int _moneyPending = 0;     // 等『提交金额』的待提交金额 —— 房主离开关卡前才发出去
        static string _svText = "";        // 存档 —— 新建存档名 / 重命名输入框
        static readonly HashSet<string> _svSel = new HashSet<string>(); // 存档 —— 开启复选框（Q40）

        // 存档 —— 「重新开始本轮」单选方案的简介（Q40）
        static readonly string[] WipeInfo =
        {
            "和原版一样，先进竞技场，结束后回到大厅页面。存档还是原来的存档，没有被删，进大厅选它就能继续。",
            "先进竞技场，结束后自动回到死亡那一关的开始时重新挑战，存档不变。",
            "不进竞技场，直接回到死亡那一关的开始时重新挑战，存档不变。",
        };

        // — Q57 入口重画：搜索命中目录（别名转拼音、数字容忍左右空格、不分大小写 —— 与 Avatar.Search 同一份规则）
        //   条目：芯片显示名、别名、跳到哪页；跳到绝不关闭界面（蓝图 · 搜索）
        static readonly List<Hit> Catalog = new List<Hit>();
        /// <summary>
        /// _hits is a separate list from Catalog, so filtering by _search can refill it without
        /// touching the catalog entries.
        /// </summary>
        static string _search = "";
        static readonly List<Hit> _hits = new List<Hit>();
        /// <summary>
        /// Default panel width and height, 1360 by 820.
        /// </summary>
        static float _w2 = 1360f, _h2 = 820f;
        static Vector2 _pos2 = new Vector2(-1f, -1f);   // -1 = 进游戏时按显示器居中
        static float _colW = -1f;                        // 操作列宽度，双击分割条复位（Q59）

        // 六组（蓝图原序）：每组 { 组内第几个二级页签 · 组名 · 要高亮哪个页签 }
        static readonly string[] GrpNames = { "概览", "自己", "队伍", "世界", "工具", "设置", "AI" };
        /// <summary>
        /// GrpHints, GrpIcons, GrpPages, GrpTabs and GrpSubs each hold seven entries indexed like
        /// GrpNames, so a new group needs an entry in all of them.
        /// </summary>
        static readonly string[] GrpHints =
        {
            "身份 · 常用操作 · 在线玩家", "状态 · 飞行 · 武器 · 视野 · 外观",
            "列表 · 复活 · 权限 · 惩罚", "全局 · 生成 · 局内 · 关卡",
            "透视 · 名单 · 存档 · 大厅", "配色 · 声音 · 快捷键 · 语言", "聊天 · 接口配置 · 语音 · 记忆与权限",
        };
        static readonly string[] GrpIcons = { "home", "user", "users", "globe", "wrench", "gear", "sparkle" };
        static readonly string[][] GrpPages = {
            new string[0], // 概览没有下面的二级标签
            new[] { "角色", "代币与服装", "看门狗", "异能" },
            new[] { "玩家", "控制", "惩罚" },
            new[] { "世界", "生成", "局内", "关卡" },
            new[] { "透视", "名单", "存档", "大厅", "扩展", "日志" },
            new string[0], // 设置单页直出
            new[] { "聊天", "接口配置", "语音", "记忆与权限" },
        };
        /// <summary>
        /// For group g and page p, GrpTabs[g][p] gives the top-level tab and GrpSubs[g][p] the
        /// sub-page inside it. Example: tools (index 4), page 3 is 大厅 and maps to tab 6, sub 0,
        /// since new int[6] is all zeros. World (index 3), page 2 is 局内 and maps to tab 2, sub 2.
        /// The self group's new int[4] sends all four pages to tab 0 with subs 0 to 3. The overview
        /// and settings groups list no page names but still hold one tab entry each.
        /// </summary>
        static readonly int[][] GrpTabs = {
            new[] { OverviewTab },
            new int[4], new[] { 1, 1, 1 }, new[] { 2, 2, 2, 2 }, new[] { 3, 4, 5, 6, 7, 10 }, new[] { 8 }, new[] { 9, 9, 9, 9 },
        };
        static readonly int[][] GrpSubs = { new[] { 0 }, new[] { 0, 1, 2, 3 }, new[] { 0, 1, 2 }, new[] { 0, 1, 2, 3 }, new int[6], new[] { 0 }, new[] { 0, 1, 2, 3 } };
        static int _grp = -1; // -1 = 按当前标签推导；点组芯片该组第一页才设 0

        // 各二级标签同色（Q47 / Q59）
        static readonly Color[] PageColsSelf = { new Color32(235, 235, 240, 255), Theme.Gold, Theme.Blue, Theme.Ok };
        static readonly Color[] PageColsTeam = { Theme.Blue, Theme.Purple, Theme.Danger };
        static readonly Color[] PageColsWorld = { new Color32(235, 235, 240, 255), Theme.Ok, Theme.Orange, Theme.Pick };
        /// <summary>
        /// Six colours, one per page of the tools group in GrpPages.
        /// </summary>
        static readonly Color[] PageColsTools = { new Color32(90, 169, 255, 255), Theme.Gold, Theme.Purple, Theme.Pick, Theme.Orange, Theme.Ok };
        static int _pending2Theme = -1; // 悬停预览中的配色（蓝图 · 情境上下文，与目录那边同一状态）

        // — 功能列表 16' —
        static int _bannerStamp = -1;    // 横幅上次按版本记下的日期，没变就不重写
        static readonly Dictionary<string, string> _cardIcons = new Dictionary<string, string>(); // 公开房间卡片每一张自己的图标（按号码）

        // 看门狗 —— 每一秒的控制量 / 都按当前配色重算（Q49）
        static int _wdThemeStamp = -1;

        // — Ui M4 再编排：整块界面改一行一行的 Row 再画（Q58）—
        static readonly List<Row> _rows = new List<Row>(32);

        // 看门狗 —— 不许重画的时候换那块缩放的蒙版（Q61）；切页要重开排布，换页光点也要跟着开始淡入
        static int _wdPageSeen = -1;
        static readonly Dictionary<int, int> _wdCurByPage = new Dictionary<int, int>();

        static int _wdWrapStamp = -1;
        static readonly Dictionary<int, Texture2D> _wdRound = new Dictionary<int, Texture2D>();
        static readonly Dictionary<int, GUIStyle> _wdRoundStyle = new Dictionary<int, GUIStyle>();
        static float _wdAlpha = 1f;

        // 画上去的字自带原版的黑底衬度（WdChip* 底 0.05/0.07/0.085）
        static readonly Color WdInk = new Color(0.970f, 0.970f, 0.980f, 1f);
        static readonly Color WdDim = new Color(0.720f, 0.740f, 0.790f, 1f);
        // 描边 / 小标题 —— 半透明白看着挺细，落在深灰底上几乎看不出来；直接用带色的不透明灰（Q61）
        static readonly Color WdGlass = new Color(0.070f, 0.075f, 0.095f, 1f);
        static int _wdSkinStamp = -1;

        /// <summary>
        /// Records one row's style, layout options and a running float, Used.
        /// </summary>
        class HRow { public GUIStyle Style; public GUILayoutOption[] Opts; public float Used; }

        class ObjRow
        {
            public string Name;
            public string Info;
            public float Dist;
            public PhysGrabObject Pgo;
            public EnemyParent Enemy;
            public Vector3 Pos;
        }

        /// <summary>
        /// Tab and Sub together name the page a catalog entry leads to; Sub stays -1 unless an
        /// entry sets it.
        /// </summary>
        class Hit { public string Name, Alias; public int Tab; public int Sub = -1; }
        // 行类型决定画什么、怎么计高：一个芯片 / 一个按钮 / 一个滑块 / 一行字（Q58）
        enum RowKind { Head, Toggle, Btn, Nav, Slider, Text, Pick }
        /// <summary>
        /// One entry of _rows. Which fields matter depends on Kind: V and SetV apply to sliders,
        /// while On, Danger and Badge apply to chips.
        /// </summary>
        class Row
        {
            public RowKind Kind;
            public string Text;          // 行标题 / 芯片字 / 按钮字
            public bool On;              // 芯片：开没开
            public bool Danger;          // 芯片：着重色要用粉红
            public Action Click;
            public float V;              // 滑块当前值
            public Action<float> SetV;   // 滑块松手后怎么落地
            public string Key;           // 只有本行用 VLabel 出那三位小数时 —— 抓取力：也是下名单拒绝它的键（Q62）
            public string Badge;         // 芯片胶囊里的状态词（Q49）
            public Color? Tint;          // 行内换色芯片整个都填这个色（蓝图 Q60 行内换色）
        }

        /// <summary>
        /// The delegate type stored in _destCache, one per destination name, returning that
        /// destination's position when called.
        /// </summary>
        public delegate Vector3 PosFn();
    }
}
