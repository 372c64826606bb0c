/*
 * Holds the shared state and helpers behind the toolkit's IMGUI window: window geometry and scale
 * easing, toasts, header banners, cards, wrapping button rows, player chips and destination lists.
 * Draw applies pending changes during the Layout event and then hands off to Draw2, which builds
 * pages from these helpers. The static fields persist across frames, so widgets read cached text
 * widths, per-frame destination lists and count-keyed name arrays instead of recomputing them.
 * OnOpened resets the prewarm counters, and Prewarm then fills scene-derived caches in small steps
 * every 0.2 seconds. Each HBegin needs a matching HEnd because HFit may close and reopen the
 * current horizontal group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

internal static partial class Ui
{
    #region Window shell (client01 metrics)

    /// <summary>
    /// Requested open state; Visible stays true while _openT is still above 0.001, so a closing
    /// animation can finish after this turns false.
    /// </summary>
    public static bool Open;
    /// <summary>
    /// Fixed unscaled size of the first window; ScaleTick uses half of it to find that window's
    /// center when the scale changes.
    /// </summary>
    private const float W = 920f,
        H = 660f,
        SideW = 168f,
        HeadH = 64f;

    private static bool _placed;
    private static Rect _contentArea;
    private static Vector2 _scroll, _gridScroll;
    private static int _dest, _selfDest;
    private static int _spawnKind, _spawnIdx, _spawnDest;
    private static int _enemyIdx, _enemyWhere;

    // 飘字停留的秒数
    private const float ToastLife = 3.6f;

    private static float _openT;
    // 打开后分步预热：先认刷怪名表，再补道具价格
    private static int _warmStep;
    private static float _warmAt;
    /// <summary>
    /// Index of the next valuable whose price Prewarm will compute; it advances by up to 12 per
    /// step.
    /// </summary>
    private static int _warmPrices;
    private static bool _exOpen;
    private static int _subPlayers, _subWorld, _subSelf;

    private static string _editName;   // 玩家页“显示为...”编辑中的内容
    private static bool _editJustOpened; // 开编辑行那一帧要把焦点抢过去

    private static GUIStyle _num, _gridOff, _gridOn;
    private static GUISkin _gridSkin;
    private static int _objKind;
    private static string _confirmKey;
    private static float _confirmUntil;
    private const int MaxObjRows = 80;
    private static float _objRowsT;
    private static string _objRowsFilter;
    private static int _subAi;
    private static bool _aiShowKey;
    private static Vector2 _aiMemScroll;
    private static bool _aiModelsWait, _aiModelsOk;
    private static GUIStyle _aiBody, _aiSmall;
    private static string _extCapture;
    private static bool _lobbyAutoTried;
    private static Vector2 _lobbyScrollA, _lobbyScrollB;
    private static Vector2 _logScroll;
    private static bool _lvlSetNum;
    private static string _moneySave;
    private static string _svRename, _svRestore, _svPick;
    private const float SrW = 300f;
    private const int MaxHits = 40;
    private static bool _searchFocus;
    private static string _hlTitle;
    private static float _hlUntil;
    private static bool _hlSeek;
    private static bool _seekPending;
    private static float _seekY;
    private static Rect _svRect;
    private static Vector2 _searchScroll;
    private static string _cardTitle;
    internal const int OverviewTab = -1;

    /// <summary>
    /// ScaleTick only moves the second window's position once this is set.
    /// </summary>
    private static bool _placed2;
    private static bool _sized2;
    private const float RailW = 204f;
    private const float HeaderH = 62f;
    private const float ColGap = 12f;
    private const float MinWinW = 1400f, MinWinH = 780f;
    private const int GrpCount = 7;
    private static int _gsub;
    internal static int Ui2ThemeIndex;
    private static bool _dragging;
    private static bool _resizing;
    private static Vector2 _dragMouse, _dragPos, _dragSize;
    private static GUIStyle _bannerStyle;
    private static bool _upOpen;

    private const float WdRow = 24f;
    private const float WdW = 214f;
    private const int WdVisible = 7;
    private static GUIStyle _wdLabel, _wdSmall, _wdBtn;
    private static bool _imeOwned;
    private static PropertyInfo _tfi;
    private static bool _tfiTried;
    private static int _wdCur;
    private static bool _wdAdjust;
    private static string _wdKeySeen;
    private const float WdMenuW = 248f;
    private const float WdBodyMax = 252f;
    private static float _wdOpenT;
    private static GUIStyle _wdBodyWrap, _wdNoteWrap;
    private static GUIStyle _wdTitle, _wdKey, _wdWrap, _wdRight2;

    /// <summary>
    /// Caps the requested width at ContentW minus 150, but never below 80; e.g. with ContentW 400 a
    /// request of 300 gives min(300, 250) = 250.
    /// </summary>
    internal static float FieldW(float w) => Mathf.Min(w, Mathf.Max(80f, ContentW - 150f));

    /// <summary>一行右侧还要挂按钮的输入框，给文本框的宽度：用内容区全宽减去右边按钮占的宽度。</summary>
    internal static float TextColW(float reserve, float min = 120f) => Mathf.Max(min, ContentW - reserve);

    /// <summary>名字列表的筛选框：常数宽也按内容区裁一下，更窄的窗口里不会顶过页右边</summary>
    internal static float ChipsW(float w) => Mathf.Min(w, ContentW - 30f);

    /// <summary>
    /// Inside a column (_colW &gt; 0) the usable width is the column width minus 6, e.g. 500 gives
    /// 494; otherwise it is the full content width minus the 12 column gap.
    /// </summary>
    internal static float ContentW { get { return _colW > 0f ? _colW - 6f : ContentFull - ColGap; } }

    public static void Toast(string msg)
    {
        // Null or empty messages are dropped before any reply, toast or log line.
        if (string.IsNullOrEmpty(msg)) return;
        // ReplyTo 有对象时是查询回复：这条消息要直接发给提问的人 SendCmd，不能在本机弹给自己看
        if (Act.ReplyTo != null)
        {
            Net.SendCmd(Act.ReplyTo, "toast", msg);
            Plugin.Log.LogInfo("[HostToolkit] → " + Act.ReplyTo.NickName + ": " + msg);
            return;
        }

        // The same text already on screen with more than 0.4 s left just gets its expiry pushed to
        // now + 3.6 s and is not added or logged again; if it is about to vanish, a new entry is
        // appended instead.
        float now = Time.unscaledTime;
        for (int i = 0; i < _toasts.Count; i++)
            if (_toasts[i].Key == msg)
            {
                if (_toasts[i].Value - now > 0.4f)
                {
                    _toasts[i] = new KeyValuePair<string, float>(msg, now + ToastLife);
                    return;
                }
            }

        _toasts.Add(new KeyValuePair<string, float>(msg, now + ToastLife));
        // New toasts go to the end, so removing index 0 keeps the four newest.
        if (_toasts.Count > 4) _toasts.RemoveAt(0);
        Plugin.Log.LogInfo("[HostToolkit] " + msg);
    }

    private static float TargetScale()
    {
        // A positive configured value is used as is; zero or below means automatic: screen height
        // over 1080, clamped to 0.75–2, e.g. 1440 gives 1.333 and 720 gives 0.75.
        float u = Plugin.UiScale.Value;
        if (u <= 0f) u = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        return u;
    }

    private static float Scale()
    {
        // On first use, or whenever the shown value is not positive, it jumps straight to the
        // target with no easing.
        if (_scaleShown <= 0f) _scaleShown = TargetScale();
        return _scaleShown;
    }

    /// <summary>比例变了就把居中的窗口顺着原来的中心换算一遍，拖动中先不动底板、松手再对齐，免得来回跳</summary>
    private static void ScaleTick(float sOld)
    {
        // Once the mouse button is released after a scale drag, the dragged value is written to
        // the config and the drag marker is reset to -1.
        if (_scaleDrag > 0f && !Input.GetMouseButton(0))
        {
            Plugin.UiScale.Value = _scaleDrag;
            _scaleDrag = -1f;
        }

        float t = TargetScale();
        // While a drag is active the shown scale stays frozen; when it is within 0.0005 of the
        // target it is set exactly and nothing moves.
        if (_scaleDrag > 0f || Mathf.Abs(_scaleShown - t) < 0.0005f)
        {
            if (_scaleDrag <= 0f) _scaleShown = t;
            return;
        }

        float next = Theme.Ease(_scaleShown, t, 14f);
        // Snapping within 0.002 stops the ease from creeping toward the target forever.
        if (Mathf.Abs(next - t) < 0.002f) next = t;
        if (_placed)
        {
            // Keeps the window center at the same screen pixel: c * sOld is its screen position,
            // and dividing by next gives the new GUI coordinate; e.g. center 500 at scale 1
            // becomes 400 at scale 1.25, which still draws at 500.
            var c = _pos + new Vector2(W, H) / 2f;
            _pos = (c * sOld / next) - new Vector2(W, H) / 2f;
        }

        if (_placed2)
        {
            var c2 = _pos2 + new Vector2(_w2, _h2) / 2f;
            _pos2 = (c2 * sOld / next) - new Vector2(_w2, _h2) / 2f;
        }

        _scaleShown = next;
    }

    #endregion

    #region Animation

    /// <summary>
    /// Clamped to 0.05 s so that after a hitch an animation advances at most one 20 fps frame.
    /// </summary>
    private static float Dt => Mathf.Min(Time.unscaledDeltaTime, 0.05f);

    /// <summary>
    /// Overshooting ease: t = 0 gives 1 − 2.2 + 1.2 = 0, t = 1 gives 1, and t = 0.5 gives 1 − 0.275
    /// + 0.3 = 1.025, so the value passes 1 before it settles.
    /// </summary>
    private static float BackOut(float t)
    {
        t = Mathf.Clamp01(t) - 1f;
        return 1f + (2.2f * t * t * t) + (1.2f * t * t);
    }

    /// <summary>平滑过渡，两头慢中间快。</summary>
    private static float Smooth(float t)
    {
        // Smoothstep; e.g. t = 0.25 gives 0.0625 × 2.5 = 0.15625 and t = 0.5 gives 0.5.
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    #endregion

    #region Draw

    public static bool Visible => Open || _openT > 0.001f;

    public static void Draw()
    {
        // IMGUI expects the same controls in the Layout pass and the events that follow it in a
        // frame, so pending changes are applied only at Layout.
        if (Event.current.type == EventType.Layout)
            ApplyPending();
        Draw2();
    }

    /// <summary>这一页现在能不能用</summary>
    private static bool Need(int tab)
    {
        // Tabs 0, 2, 3, 6, 7 and 8 are always usable, and so is any tab of 9 or more; tab 4 needs
        // the room owner, tab 5 the owner or a current save that Saves.IsStandIn accepts; tab 1
        // and negative tabs such as OverviewTab need Net.RoomOk.
        switch (tab)
        {
            case 0:
            case 2:
            case 3:
            case 6:
            case 7:
            case 8:
                return true;
            case 4: // 名单
                return Net.IsRoomOwner;
            case 5: // 存档
                return Net.IsRoomOwner || Saves.IsStandIn(Saves.Current);
            default:
                return tab >= 9 || Net.RoomOk;
        }
    }

    #endregion

    #region Header banner

    private static void HostModBanner()
    {
        // The update notice comes first and is shown even outside a room.
        if (Updater.Available)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(Theme.C(L.F("模组已发布更新（{0}），请前往设置页面直达模组主页或者自行前往进行更新！", Updater.Latest), Theme.Danger), Theme.BodyWrap);
            GUILayout.EndVertical();
        }

        // The remaining notices need a room with a known master client.
        if (!Net.InRoom || PhotonNetwork.MasterClient == null) return;
        // Returns after this warning, so the version notice below is never shown together with it.
        if (!Net.HostHasMod)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(Theme.C(L.T("房主没装本模组  "), Theme.Danger) +
                            L.T("房主没装本模组，房间管理、看门狗、刷怪、生成这些功能都不会生效。"),
                Theme.BodyWrap);
            GUILayout.EndVertical();
            return;
        }

        var v = Net.HostModVersion;
        // Compares the host's version with the literal "1.3.1"; an unknown (empty) host version
        // shows nothing.
        if (!string.IsNullOrEmpty(v) && v != "1.3.1")
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(
                Theme.C(L.F("你的版本 {0}，房主版本 {1}，部分功能可能不兼容", "1.3.1", v), Theme.Orange),
                Theme.Small);
            GUILayout.EndVertical();
        }
    }

    private static void LockBanner()
    {
        GUILayout.BeginVertical(Theme.CardS);
        string need;
        // The lock message depends on the current tab: 3, 4 and 5 have their own text, and every
        // other tab gets the generic one.
        if (_tab == 3) need = L.T("需要房主给你共享主机后才能使用透视。");
        else if (_tab == 4) need = L.T("名单只有开房间的房主能管理。");
        else if (_tab == 5) need = L.T("存档只有开房间的房主能管理，房主权限也不行。");
        else need = L.T("这一页需要房主或房主权限。");
        GUILayout.Label(Theme.C(L.T("已锁定  "), Theme.Danger) + need, Theme.BodyWrap);
        GUILayout.EndVertical();
    }

    private static string RoomLine()
    {
        // Single-player and not-in-room cases return a one-line label; in a room the text has
        // three lines, with "?" when the master client is missing.
        if (!Net.Multiplayer) return L.T("单机模式");
        if (!Net.InRoom) return L.T("未在房间");
        return L.F("房主：{0}\n主机：{1}（{2}）\n人数：{3}", Net.OwnerName,
            PhotonNetwork.MasterClient?.NickName ?? "?", L.T(Net.HostHasMod ? "主机装了模组" : "主机没装模组"),
            PhotonNetwork.CurrentRoom.PlayerCount);
    }

    #endregion

    #region Lifecycle hooks

    internal static void OnOpened()
    {
        // Restarts prewarm at step 0 with _warmAt 0, so the first step runs on the next Prewarm
        // call without waiting.
        _tabT = 1f;
        _warmStep = 0;
        _warmAt = 0f;
        _warmPrices = 0;
        _hlTitle = null;
    }

    internal static void OnClosed()
    {
        _hlTitle = null;
        ClearSearch();
    }

    internal static int CurrentTab => _tab;

    /// <summary>打开窗口后每 0.2 秒跑一步，把要扫场景的名表和道具价格先算一遍，平时点下拉框直接拿缓存</summary>
    private static void Prewarm()
    {
        // Steps 0–4 each fill one cache; the default branch prices valuables 12 per call until all
        // are done, then the step reaches 6 and Prewarm stops. E.g. 30 valuables take three calls
        // (12, 12, 6).
        if (!Open || _warmStep >= 6) return;
        if (Time.unscaledTime < _warmAt) return;
        _warmAt = Time.unscaledTime + 0.2f;
        try
        {
            switch (_warmStep)
            {
                case 0: Admin.ValuablePrefabs(); break;
                case 1: Admin.Items(); break;
                case 2: Lvl.Options(); break;
                case 3: Admin.AllEnemySetups(); break;
                case 4: Admin.TokenSetups(); break;
                default:
                    var vs = Admin.ValuablePrefabs();
                    int end = Mathf.Min(vs.Count, _warmPrices + 12);
                    for (int i = _warmPrices; i < end; i++) Admin.ValuablePrice(vs[i]);
                    _warmPrices = end;
                    // Returns before the step counter is incremented, so the next tick continues
                    // pricing at _warmPrices.
                    if (end < vs.Count) return;
                    break;
            }
        }
        catch { }

        // A step that throws is swallowed and still advances, so one failing lookup does not hold
        // back the later steps.
        _warmStep++;
    }

    #endregion

    #region Cards

    /// <summary>
    /// Opens a vertical card at least 200 wide and keeps its title so CardEnd can mark the finished
    /// card under it; every CardBegin needs a CardEnd.
    /// </summary>
    private static void CardBegin(string title, string hint = null)
    {
        _cardTitle = title;
        GUILayout.BeginVertical(Theme.CardS,
            GUILayout.Width(Mathf.Max(200f, (_colW > 0f ? _colW : ContentFull - ColGap) - 4f)));
        HBegin();
        if (Active)
        {
            var icon = GUILayoutUtility.GetRect(18f, 26f, GUILayout.Width(18f), GUILayout.Height(26f));
            if (Event.current.type == EventType.Repaint)
                Skin2.Icon(CardIcon(title), new Rect(icon.x, icon.y + 5f, 17f, 17f), Theme.Accent);
            GUILayout.Space(7f);
        }

        GUILayout.Label(title, Theme.H2, GUILayout.ExpandWidth(false));
        if (hint != null)
        {
            GUILayout.Space(6f);
            float tw = TextW(Theme.H2, title);
            // The hint may use what is left of the row after the title, but at least 160; e.g.
            // ContentW 600 and a 140-wide title leave 600 − 60 − 140 = 400.
            GUILayout.Label(hint, Theme.Small, GUILayout.MaxWidth(Mathf.Max(160f, ContentW - 60f - tw)));
        }

        GUILayout.FlexibleSpace();
        HEnd();
        GUILayout.Space(4f);
    }

    private static void CardEnd()
    {
        GUILayout.EndVertical();
        // After EndVertical the last rect is the whole card, so search highlighting covers the
        // full card.
        HlMark(_cardTitle, GUILayoutUtility.GetLastRect(), false);
    }

    #endregion

    #region Text metric cache

    // GUIStyle.CalcSize 很贵。
    // 同一个字符串，在同一种样式、同一个字号下，宽度永远一样，缓存住就不用再算了。
    private static GUISkin _cacheSkin;

    /// <summary>算字符串按样式画出来有多宽，同一个串同一份样式只算一次。</summary>
    internal static float TextW(GUIStyle st, string text)
    {
        // Widths depend on the fonts of the current skin, so a skin change empties both the width
        // cache and the small-style cache.
        if (_cacheSkin != Theme.Skin)
        {
            _cacheSkin = Theme.Skin;
            _textW.Clear();
            _smallStyle.Clear();
        }

        if (!_textW.TryGetValue(st, out var per))
        {
            per = new Dictionary<string, float>();
            _textW[st] = per;
        }

        if (!per.TryGetValue(text, out var w))
        {
            if (per.Count > 1500)
                per.Clear();                 // 防止按钮上显示的计时、计数之类的串一直涨
            // A shared GUIContent is filled in rather than creating a new one for each
            // measurement.
            _tmpGc.text = text;
            w = st.CalcSize(_tmpGc).x;
            per[text] = w;
        }

        return w;
    }

    /// <summary>
    /// Returns a cached copy of the style two points smaller (never below 9; an unset size counts
    /// as 13, giving 11) with clipped text; the cache is cleared together with the widths on a skin
    /// change.
    /// </summary>
    private static GUIStyle SmallOf(GUIStyle st)
    {
        if (!_smallStyle.TryGetValue(st, out var s))
        {
            int f = st.fontSize > 0 ? st.fontSize : 13;
            s = new GUIStyle(st)
            {
                fontSize = Mathf.Max(9, f - 2),
                // 左右内边距最多留 6
                padding = new RectOffset(Mathf.Min(st.padding.left, 6), Mathf.Min(st.padding.right, 6),
                    st.padding.top, st.padding.bottom),
                clipping = TextClipping.Clip
            };
            _smallStyle[st] = s;
        }

        return s;
    }

    #endregion

    #region Horizontal rows that wrap when full (client01 WoxHBegin/WoxFit)

    private static void HBegin(GUIStyle style = null, params GUILayoutOption[] opts)
    {
        // The pushed record keeps the style and options so HFit can reopen an identical group when
        // it wraps.
        _hrows.Push(new HRow { Style = style, Opts = opts });
        HOpen(style, opts);
    }

    private static void HOpen(GUIStyle style, GUILayoutOption[] opts)
    {
        if (style != null) GUILayout.BeginHorizontal(style, opts);
        else GUILayout.BeginHorizontal(opts);
    }

    private static void HEnd()
    {
        // The pop is guarded, so an HEnd without a tracked row still closes the horizontal group.
        if (_hrows.Count > 0)
            _hrows.Pop();
        GUILayout.EndHorizontal();
    }

    /// <summary>记下这一项大概多宽，这一行放不下了就先断开，下面接着摆。</summary>
    private static void HFit(float w)
    {
        // Outside an HBegin row, widths are not tracked and nothing wraps.
        if (!_hrows.TryPeek(out var r))
            return;
        // The first item in a row never breaks it, so an item wider than the row still gets a row
        // to itself. E.g. ContentW 400 allows 340; after two 150-wide items Used is 312, and a
        // 50-wide item would reach 362, so the row is closed first.
        float usable = ContentW - 60f;
        if (r.Used > 0f && r.Used + w > usable)
        {
            GUILayout.EndHorizontal();
            HOpen(r.Style, r.Opts);
            r.Used = 0f;
        }

        r.Used += w + 6f;
    }

    /// <summary>按钮文字比给的宽度还宽就换小一号字，宽度按文字撑开。</summary>
    private static bool Btn(string text, GUIStyle style = null, float w = -1f)
    {
        // With no width the button takes its text width plus 28; with a width that fits it is
        // fixed; otherwise the smaller style is used and the width grows to fit, e.g. w 60 with
        // small text 68 gives 70.
        style ??= Theme.BtnS;
        bool r;
        if (w <= 0f)
        {
            HFit(TextW(style, text) + 28f);
            r = GUILayout.Button(text, style);
        }
        else if (TextW(style, text) <= w)
        {
            HFit(w);
            r = GUILayout.Button(text, style, GUILayout.Width(w));
        }
        else
        {
            var sm = SmallOf(style);
            var ww = Mathf.Max(w, TextW(sm, text) + 2);
            HFit(ww);
            r = GUILayout.Button(text, sm, GUILayout.Width(ww));
        }

        // The button's rect is registered under its text for search highlighting.
        HlMark(text, GUILayoutUtility.GetLastRect());
        return r;
    }

    #endregion

    #region Multi-select pickers

    private static List<PlayerAvatar> Others()
    {
        return Admin.Players().Where(static p => !p.isLocal).ToList();
    }

    private static List<PlayerAvatar> SelectedAvatars()
    {
        // Selection is stored by id; ids of players who are no longer listed, or who are neither
        // targetable nor dead and aidable, are kept in _sel but left out here.
        return Others().Where(static p =>
            _sel.Contains(Net.SidOf(p)) &&
            (Act.CanTarget(p) || (p.deadSet && Act.CanAid(p)))).ToList();
    }

    private static System.Collections.Generic.List<PlayerAvatar> Aidable()
    {
        return Others().Where(Act.CanAid).ToList();
    }

    private static System.Collections.Generic.List<PlayerAvatar> SelectedAid()
    {
        return Others().Where(static p => _sel.Contains(Net.SidOf(p)) && Act.CanAid(p)).ToList();
    }

    private static List<PlayerAvatar> Targetable()
    {
        return Others().Where(Act.CanTarget).ToList();
    }

    #endregion

    #region Pieces

    private static void RoleBadge(Role r)
    {
        switch (r)
        {
            case Role.Owner:
                Theme.BadgeL(L.T("房主"), Theme.Gold, HeadH);
                break;
            case Role.CoOwner:
                Theme.BadgeL(L.T("房主权限"), CoColor, HeadH);
                break;
            case Role.Shared:
                Theme.BadgeL(L.T("共享主机"), Theme.Blue, HeadH);
                break;
            default:
                Theme.BadgeL(L.T("普通玩家"), Theme.Grey, HeadH);
                break;
        }
    }

    /// <summary>
    /// Zero or less shows a grey dash; under 60 ms is shown in the ok colour, 60–119 in gold and
    /// 120 or more in the danger colour, e.g. 85 ms is gold.
    /// </summary>
    private static string PingLabel(int ms)
    {
        if (ms <= 0) return Theme.C("—", Theme.Grey);
        return Theme.C(ms + " ms", ms < 60 ? Theme.Ok : ms < 120 ? Theme.Gold : Theme.Danger);
    }

    #endregion

    #region Player chip picker

    private static string HpText(PlayerAvatar p)
    {
        // Death is checked first; a player with no health component gets an empty string.
        if (p.deadSet) return Theme.C(L.T("死亡"), Theme.Danger);
        if (!p.playerHealth) return "";
        return Theme.C(p.playerHealth.health + "/" + p.playerHealth.maxHealth, Theme.Ok);
    }

    private static void PlayerPicker()
    {
        var others = Others();

        HBegin();
        GUILayout.Label(L.T("选择目标玩家") + "  " +
                        Theme.C(L.F("已选 {0} / {1}", SelectedAvatars().Count, others.Count), Theme.Sub), Theme.Body);
        GUILayout.FlexibleSpace();
        // Select-all adds only targetable players; dead players who can only be aided must be
        // clicked one by one.
        if (Btn(L.T("全选"), Theme.BtnGhost, 60))
            foreach (var p in others)
                if (Act.CanTarget(p)) _sel.Add(Net.SidOf(p));
        if (Btn(L.T("清空"), Theme.BtnGhost, 60)) _sel.Clear();
        HEnd();

        if (others.Count == 0)
        {
            GUILayout.Label(L.T("房间里还没有其他玩家"), Theme.Small);
            return;
        }

        // Chips wrap by hand against ContentW minus 30 instead of using HFit, each taking its text
        // width plus 6.
        float used = 0f, rowMax = ContentW - 30f;
        HBegin();
        foreach (var p in others)
        {
            var sid = Net.SidOf(p);
            // Unusable players keep any id left in _sel, but their chip shows as off with a lock
            // and cannot be clicked.
            bool usable = Act.CanTarget(p) || (p.deadSet && Act.CanAid(p));
            bool on = usable && _sel.Contains(sid);
            var hp = p.deadSet ? L.T("死亡") : p.playerHealth ? p.playerHealth.health + "HP" : "";
            if (p.deadSet && !Act.CanTarget(p) && Act.CanAid(p)) hp += " " + L.T("可救");
            // One hard-coded id gets an extra rainbow label driven by unscaled time.
            var label = (on ? "✓ " : usable ? "" : "🔒 ") + p.playerName + (Net.SidOf(p) == "76561190000000001" ? " " + Rainbow(L.T("HostToolkit 作者"), Time.unscaledTime) : "") + "  " + hp;
            var chip = on ? Theme.ChipOn : Theme.Chip;
            float cw = TextW(chip, label) + 6f;
            if (used > 0f && used + cw > rowMax)
            {
                GUILayout.FlexibleSpace();
                HEnd();
                HBegin();
                used = 0f;
            }

            var was = GUI.enabled;
            // GUI.enabled is restored after each chip, so disabling one chip does not affect the
            // controls drawn after it.
            GUI.enabled = was && usable;
            // An empty id is never added to or removed from the selection.
            if (GUILayout.Button(label, chip)
                && !string.IsNullOrEmpty(sid))
            {
                if (on) _sel.Remove(sid);
                else _sel.Add(sid);
            }

            GUI.enabled = was;
            used += cw;
        }

        GUILayout.FlexibleSpace();
        HEnd();
    }

    #endregion

    #region Destinations

    // 名字表按“要不要推车、卡车名用短的还是长的”分组缓存，一帧里所有调用共用一份
    private static List<string> Dests(out List<PosFn> fns, bool carts, bool truckLabelShort = false)
    {
        // The cache lives for one frame; the first call in a new frame empties it, so moved or new
        // carts and extractions show up on the next frame.
        if (_destFrame != Time.frameCount)
        {
            _destFrame = Time.frameCount;
            _destCache.Clear();
        }

        // The two flags are packed into bits (carts = 1, short truck label = 2), giving four
        // variants; e.g. carts with the short label is key 3.
        int k = (carts ? 1 : 0) | (truckLabelShort ? 2 : 0);
        if (!_destCache.TryGetValue(k, out var c))
        {
            var names = BuildDests(out var list, carts, truckLabelShort);
            c = new KeyValuePair<List<string>, List<PosFn>>(names, list);
            _destCache[k] = c;
        }

        // Copies are returned so callers can change their lists without altering the cached ones.
        fns = new List<PosFn>(c.Value);
        return new List<string>(c.Key);
    }

    private static string[] CachedNames(int slot, int count, System.Func<string[]> build)
    {
        // Only the count and the language value are checked: the key is count × 8 plus that value,
        // e.g. 25 entries with value 1 give 201, so the names are rebuilt when either changes.
        int key = count * 8 + L.Lang;
        if (_nameCache[slot] == null || _nameCacheKey[slot] != key)
        {
            _nameCache[slot] = build();
            _nameCacheKey[slot] = key;
        }

        return _nameCache[slot];
    }

    private static string[] SpawnNames(int kind)
    {
        // Kind 0 uses slot 0 for valuables, kind 2 uses slot 3 for tokens, and any other kind uses
        // slot 1 for items.
        if (kind == 0)
        {
            var l = Admin.ValuablePrefabs();
            return CachedNames(0, l.Count, () => l.Select(Admin.ValuableName).ToArray());
        }

        if (kind == 2)
        {
            var l = Admin.TokenSetups();
            return CachedNames(3, l.Count, () => l.Select(x => Admin.TokenName(x.rarity)).ToArray());
        }

        var items = Admin.Items();
        return CachedNames(1, items.Count, () => items.Select(Admin.ItemName).ToArray());
    }

    private static List<string> BuildDests(out List<PosFn> fns, bool carts, bool truckLabelShort)
    {
        // The name list and the position list stay parallel, with entry 0 always in front of the
        // player; callers pick the same index from both.
        var d = new List<string> { L.T("我面前") };
        fns = new List<PosFn> { () => Admin.MyFront() };

        var tr = Admin.TruckPos();
        if (tr != null)
        {
            d.Add(truckLabelShort ? L.T("卡车") : L.T("卡车出生点"));
            // The truck position is read once at build time, while the extraction and cart entries
            // are evaluated only when their function is called.
            var p = tr.Value;
            fns.Add(() => p);
        }

        var i = 1;
        foreach (var ex in Admin.Extractions())
        {
            d.Add(L.F("提交点 {0}", i++));
            // Each lambda captures its own extraction point.
            var x = ex;
            fns.Add(() => Admin.ExtractionFront(x));
        }

        if (carts)
        {
            i = 1;
            foreach (var c in Admin.Carts())
            {
                d.Add(L.F("推车 {0}", i++));
                var x = c;
                fns.Add(() => Admin.CartSide(x));
            }
        }

        return d;
    }

    #endregion

    #region Small framed rows used by several tabs

    private static void SelfRow(string title, string desc, ref bool v)
    {
        HBegin(Theme.Row);
        // The text column takes the content width minus 110 (at least 120), which leaves the
        // switch on the right; the new switch state is written back through v.
        GUILayout.BeginVertical(GUILayout.Width(TextColW(110)));
        GUILayout.Label(title, Theme.BodyWrap);
        GUILayout.Label(desc, Theme.Small);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        v = Theme.Switch(v);
        HEnd();
        HlMark(title, GUILayoutUtility.GetLastRect());
    }

    private static void GlobalRow(string title, string desc, int bit)
    {
        var v = Sync.Get(bit);
        // The value comes from the shared Sync bit, and a change goes through Act.Global instead
        // of being stored here.
        SwitchRow(title, desc + "  " + Theme.C(L.T("（房主之间同步）"), Theme.Sub), v, nv => Act.Global(bit, nv));
    }

    /// <summary>
    /// Returns the possibly changed value, which the caller must store; the default button puts def
    /// back, and fmt is applied to v with string.Format.
    /// </summary>
    private static float SliderRow(string title, float v, float min, float max, string fmt, float def)
    {
        HBegin(Theme.Row);
        GUILayout.Label(title, Theme.Body, GUILayout.MinWidth(110f), GUILayout.ExpandWidth(false));
        v = GUILayout.HorizontalSlider(v, min, max, GUILayout.ExpandWidth(true));
        GUILayout.Space(8f);
        GUILayout.Label(string.Format(fmt, v), Theme.Body, GUILayout.MinWidth(60f), GUILayout.ExpandWidth(false));
        if (Btn(L.T("默认"), Theme.BtnGhost, 52)) v = def;
        HEnd();
        HlMark(title, GUILayoutUtility.GetLastRect());
        return v;
    }

    #endregion
}
