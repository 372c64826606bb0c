/*
 * Draws a scaled, animated IMGUI admin window with a tab sidebar, a stack of short toast messages
 * at the top of the screen, and shared layout helpers the tabs build on. Draw runs on every GUI
 * event. It applies pending work on Layout, sets a scale matrix, and advances the open and tab
 * animations only on Repaint. It then draws toasts, the watchdog panel and, while visible, the
 * window, whose Window callback lays out the header, the sidebar and the current tab. Need decides
 * which tabs are usable: a locked tab is still drawn but disabled. Several caches (text widths,
 * smaller styles, destination lists, name arrays) avoid per-frame allocation and are reset by a
 * skin change, a new frame, or a change of count and language.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

internal static partial class WatchdogMenu
{
    /// <summary>
    /// The requested state; the window keeps drawing after this turns false until _openT fades out,
    /// see Visible.
    /// </summary>
    public static bool Open;
    /// <summary>
    /// Sizes in unscaled GUI units; the matrix built in Draw multiplies them by the UI scale.
    /// </summary>
    private const float WindowWidth = 920, WindowHeight = 660, SideW = 168, HeadH = 56;
    private static float ContentW => WindowWidth - SideW - 44; // 708
    private static int _tab;
    private static Vector2 _scroll;
    private static Vector2 _gridScroll;
    private static int _dest, _selfDest, _spawnKind, _spawnIdx, _spawnDest, _enemyIdx, _enemyWhere;

    /// <summary>
    /// Open progress from 0 to 1, moved only on Repaint: about 0.32 s to open and 0.16 s to close.
    /// </summary>
    private static float _openT;

    private static GUISkin _cacheSkin;
    private static int _subPlayers, _subWorld, _subSelf;
    private static GUIStyle _num, _gridOff, _gridOn;
    private static GUISkin _gridSkin;
    private static int _objKind;
    /// <summary>
    /// Set to null whenever the tab changes, so a pending confirmation never carries over to
    /// another page.
    /// </summary>
    private static string _confirmKey;
    private static float _confirmUntil;
    private const int MaxObjRows = 80;
    private static float _objRowsT;
    private static string _objRowsFilter;
    private static bool _moneyDragging;
    private static float _moneyDragX;
    private static int _moneyDragValue;
    private static double _moneyDragAccumulated;
    private static bool _lvlSetNum;
    private static bool _moneyInitialized;
    private static string _moneySave;
    private static string _svRename, _svRestore, _svPick;
    private const float WdRow = 24, WatchdogWidth = 214;
    private const int WdVisible = 7;
    private static GUIStyle _wdLabel, _wdSmall, _wdBtn;
    private static float _wdLockT;
    private static int _wdCur;
    private static bool _wdAdjust;
    private static string _wdKeySeen;
    private const float WdMenuW = 248, WdBodyMax = 252;
    private static float _wdOpenT;
    private static bool _wdOpenSeen;
    private static GUIStyle _wdBodyWrap, _wdNoteWrap, _wdTitle, _wdKey, _wdWrap, _wdRight2;

    /// <summary>
    /// When Act.ReplyTo is set, the message is sent to that player as a "toast" command and logged,
    /// and nothing is queued locally. Otherwise it is queued with an expiry 4 seconds of unscaled
    /// time ahead.
    /// </summary>
    public static void Toast(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return;

        // 主机在帮玩家操作 → 结果发回他自己的屏幕
        if (Act.ReplyTo != null)
        {
            Net.SendCmd(Act.ReplyTo, "toast", msg);
            Plugin.Log.LogInfo($"[HostToolkit] → {Act.ReplyTo.NickName}: {msg}");
            return;
        }

        _toasts.Add(new(msg, Time.unscaledTime + 4f));
        // A sixth toast evicts the oldest, so at most five are ever queued.
        if (_toasts.Count > 5) _toasts.RemoveAt(0);
        Plugin.Log.LogInfo($"[HostToolkit] {msg}");
    }

    /// <summary>
    /// A positive configured UiScale wins. Zero or below means automatic: screen height over 1080,
    /// clamped to 0.75..2. For example 1440 px gives 1.333, and 720 px gives 0.667, which clamps to
    /// 0.75.
    /// </summary>
    private static float TargetScale()
    {
        var v = Plugin.UiScale.Value;
        return v > 0 ? v : Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
    }

    /// <summary>
    /// Lazily starts the shown scale at the target on first use; after that it returns the eased
    /// value that ScaleTick keeps.
    /// </summary>
    private static float Scale() => _scaleShown > 0 ? _scaleShown : (_scaleShown = TargetScale());

    /// <summary>
    /// Eases the shown scale toward the target. While a scale drag is active (_scaleDrag &gt; 0) it
    /// freezes the animation, and it commits the dragged value to the config once the left mouse
    /// button is up.
    /// </summary>
    private static void ScaleTick(float sOld)
    {
        // -1 marks that no drag is active.
        if (_scaleDrag > 0 && !Input.GetMouseButton(0)) { Plugin.UiScale.Value = _scaleDrag; _scaleDrag = -1f; }
        var tgt = TargetScale();
        if (_scaleDrag > 0 || Mathf.Abs(_scaleShown - tgt) < 0.0005f) { if (_scaleDrag <= 0) _scaleShown = tgt; return; }
        var cur = Theme.Ease(_scaleShown, tgt, 14f);
        if (Mathf.Abs(cur - tgt) < 0.002f) cur = tgt; // 指数衍变永远到不了，收尾这里
        // Keeps the window centre fixed on screen: the centre in GUI units times the old scale is
        // its screen position, and dividing by the new scale gives the new GUI position. A centre
        // at 560 going from scale 1 to 2 becomes 280. A negative _pos.x means the window is not
        // placed yet, so it is left alone.
        if (_pos.x >= 0) _pos = (_pos + new Vector2(WindowWidth, WindowHeight) / 2) * sOld / cur - new Vector2(WindowWidth, WindowHeight) / 2;
        _scaleShown = cur;
    }

    /// <summary>
    /// Capped at 0.05 s so a frame hitch cannot jump an animation forward.
    /// </summary>
    static float DeltaTime => Mathf.Min(Time.unscaledDeltaTime, 0.05f);
    /// <summary>
    /// Overshoot curve: 0 at t=0, 1 at t=1, and about 1.025 at t=0.5, which gives the small pop.
    /// </summary>
    static float BackOut(float t) { t = Mathf.Clamp01(t) - 1; return 1 + 2.2f * t * t * t + 1.2f * t * t; }
    /// <summary>
    /// Smoothstep: eases in and out between 0 and 1.
    /// </summary>
    static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3 - 2 * t); }
    public static bool Visible => Open || _openT > .001f;

    /// <summary>
    /// Saves the skin, matrix and colour first and restores them at the end, so other GUI code
    /// drawn afterwards is unaffected.
    /// </summary>
    public static void Draw()
    {
        // Pending changes are applied only on Layout, so the following Layout and Repaint passes
        // see the same set of controls.
        if (Event.current.type == EventType.Layout) ApplyPending();

        Theme.Init();
        var oldSkin = GUI.skin;
        var oldMat = GUI.matrix;
        var oldCol = GUI.color;
        GUI.skin = Theme.Skin;
        Keys.CaptureGui();

        // Eased once per frame on Layout, passing the previous shown scale so ScaleTick can
        // re-anchor the window.
        if (Event.current.type == EventType.Layout) ScaleTick(Scale());
        var s = Scale();
        var k = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1));
        GUI.matrix = k;
        // Screen size in scaled GUI units, used for centring and clamping.
        var sw = Screen.width / s;
        var sh = Screen.height / s;

        // 开合交给 Repaint：这是 IMGUI 里唯一一次可靠的帧推进
        if (Event.current.type == EventType.Repaint) { _openT = Mathf.MoveTowards(_openT, Open ? 1f : 0f, DeltaTime / (Open ? .32f : .16f)); _tabT = Mathf.MoveTowards(_tabT, 1, DeltaTime / .25f); }

        DrawToasts(sw);
        DrawWatchdog(sw, sh, s);
        if (Visible)
        {
            // The first time the window is shown, it is centred.
            if (_pos.x < 0) _pos = new Vector2((sw - WindowWidth) / 2, (sh - WindowHeight) / 2);
            // Keeps the window on screen; Max(0, …) pins it to 0 when the screen is smaller than
            // the window.
            _pos.x = Mathf.Clamp(_pos.x, 0, Mathf.Max(0, sw - WindowWidth));
            _pos.y = Mathf.Clamp(_pos.y, 0, Mathf.Max(0, sh - WindowHeight));

            // 打开：弹一下 0.90→1.00；关闭：从 1.00 收缩到 0.94 再消失
            float scl = Open ? Mathf.LerpUnclamped(0.9f, 1f, BackOut(_openT)) : Mathf.Lerp(0.94f, 1f, _openT);
            var c0 = _pos + new Vector2(WindowWidth / 2, WindowHeight / 2);
            // Scales around the window centre: move the centre to the origin, scale, move it back,
            // all under the base scale k.
            GUI.matrix = k * Matrix4x4.TRS(c0, Quaternion.identity, Vector3.one)
                           * Matrix4x4.Scale(new Vector3(scl, scl, 1)) * Matrix4x4.TRS(-c0, Quaternion.identity, Vector3.one);
            GUI.color = new(1, 1, 1, Smooth(_openT));
            // Disabled while closing, so a fading window does not react to clicks.
            var was = GUI.enabled; GUI.enabled = Open;
            var dragged = GUI.Window(0x484D47, new Rect(_pos.x, _pos.y, WindowWidth, WindowHeight), Window, GUIContent.none, Theme.Window);
            GUI.enabled = was;
            // 动画刚结束才吸附，否则每一帧中途都在改基准位点会粘着移动
            if (Open && Mathf.Abs(scl - 1f) < 0.002f) _pos = new Vector2(Mathf.Round(dragged.position.x), Mathf.Round(dragged.position.y));
        }
        GUI.color = oldCol; GUI.matrix = oldMat; GUI.skin = oldSkin;
    }

    // 顶部提示。4 秒后消失，淡出时不占位子
    private static void DrawToasts(float sw)
    {
        // Expired toasts are removed by walking backwards, so removing one does not skip the next.
        for (var i = _toasts.Count - 1; i >= 0; i--) if (Time.unscaledTime > _toasts[i].Value) _toasts.RemoveAt(i);
        var y = 22f;
        var old = GUI.color;
        foreach (var t in _toasts)
        {
            // Age is rebuilt from the expiry minus the fixed 4 s lifetime that Toast sets.
            var age = Time.unscaledTime - (t.Value - 4f);
            var left = t.Value - Time.unscaledTime;
            // 进：从上方弹一下；出：上推一点点淡出
            var inP = BackOut(age / .45f);
            var outP = Smooth(left / .35f);
            // Fades in over the first 0.15 s and out over the last 0.35 s.
            var alpha = Mathf.Clamp01(age / .15f) * outP;
            // Measured text plus 24 px of padding, clamped to 200..720.
            var w = Mathf.Clamp(Theme.ToastS.CalcSize(new GUIContent(t.Key)).x + 24, 200, 720);
            var oy = Mathf.LerpUnclamped(-56, 0, inP) - (1 - outP) * 14;
            var r = new Rect((sw - w) / 2, y + oy, w, 40);
            GUI.color = new(0, 0, 0, .25f * alpha);
            GUI.Box(new Rect(r.x + 1, r.y + 3, r.width, r.height), GUIContent.none, Theme.ToastS);
            GUI.color = new(1, 1, 1, alpha);
            GUI.Box(r, t.Key, Theme.ToastS);
            // The slot height shrinks as the toast fades: it stays a full 48 px while outP ≥ 2/3
            // and reaches 0 at the end, so the toasts below slide up.
            y += 48 * Mathf.Clamp01(outP * 1.5f);
        }
        GUI.color = old;
    }

    /// <summary>
    /// Tabs 0, 3 and 6 are always usable, tabs 4 and 5 need the room owner, and the rest follow
    /// Net.OwnerCanAct. The result only disables and marks a tab; it stays selectable.
    /// </summary>
    private static bool Need(int tab)
        => tab == 0 || tab == 3 || tab == 6 // 自己的 / 看效果，不管房还是单机都能点
           ? true
           : tab == 4 || tab == 5 ? Net.IsRoomOwner         // 名单和存档绑定房主登录，房主权限也不能动
           : Net.OwnerCanAct;

    // ——————————————————————————————— 窗口 ———————————————————————————————
    private static void Window(int id)
    {
        var role = Net.MyRole;

        GUILayout.BeginArea(new Rect(0, 0, WindowWidth, HeadH), Theme.HeaderBar);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label(Localizer.Translate("房间管理"), Theme.H1);
        GUILayout.Label("HostToolkit v1.0.7  ·  " + Localizer.Format("{0} 开关", Plugin.MenuKey.Value), Theme.Small);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        RoleChip(role);
        GUILayout.Space(8);
        GUILayout.BeginVertical();
        GUILayout.Space(4);
        if (GUILayout.Button("×", Theme.Close)) Plugin.SetOpen(false);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        // 左侧导航
        GUILayout.BeginArea(new Rect(8, 64, 160, 588), Theme.SideBar);
        // 滑动胶囊
        if (Event.current.type == EventType.Repaint && _tabRects[_tab].height > 0)
        {
            var r = _tabRects[_tab];
            _pillY = _pillY < 0 ? r.y : Theme.Ease(_pillY, r.y, 20f);
            _pillH = r.height;
            Theme.TabPill.Draw(new Rect(r.x, _pillY, r.width, _pillH), false, false, false, false);
        }
        for (var i = 0; i < Tabs.Length; i++)
        {
            var name = Localizer.Translate(Tabs[i]);
            if (!Need(i)) name += "  " + Theme.Colorize(Localizer.Translate("锁"), i == _tab ? Color.white : Theme.Grey);
            // The selected style is used only once the pill is within 8 px; while it slides, the
            // button stays plain so the pill shows.
            var onT = i == _tab && Mathf.Abs(_pillY - _tabRects[i].y) < 8; // 滑动中交给胶囊画
            if (GUILayout.Button(name, onT ? Theme.TabSel : Theme.TabBtn))
            { if (_tab != i) { _scroll = Vector2.zero; _gridScroll = Vector2.zero; _tabT = 0f; _confirmKey = null; } _tab = i; }
            // Rects are recorded only on Repaint, because GetLastRect does not hold real rects
            // during Layout.
            if (Event.current.type == EventType.Repaint) _tabRects[i] = GUILayoutUtility.GetLastRect();
        }
        GUILayout.FlexibleSpace();
        GUILayout.Label(RoomLine(), Theme.Small);
        GUILayout.EndArea();

        // 右侧内容。换标签页时整片淡入、右滑浮起
        var p = Smooth(_tabT);
        var prevCol = GUI.color;
        GUI.color = new(prevCol.r, prevCol.g, prevCol.b, prevCol.a * Mathf.Lerp(.15f, 1f, p));
        // The content starts 18 px to the right and settles at x=180 as p reaches 1, with alpha
        // rising from 15%.
        GUILayout.BeginArea(new Rect(Mathf.Round(180 + (1 - p) * 18), 64, ContentW + 24, 588));
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localizer.Translate(Tabs[_tab]), Theme.H1);
        GUILayout.Space(8);
        GUILayout.Label(Localizer.Translate(TabHints[_tab]), Theme.Small);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(4);

        var open = Need(_tab);
        if (!open) LockBanner();

        _scroll = GUILayout.BeginScrollView(_scroll);
        // A locked tab's controls are still laid out but disabled, under the banner.
        var was = GUI.enabled; GUI.enabled = open;
        switch (_tab)
        {
            case 0: TabSelfMenu(); break;
            case 1: TabPlayersMenu(); break;
            case 2: TabWorldMenu(); break;
            case 3: TabEsp(); break;
            case 4: TabLists(); break;
            case 5: TabSaves(); break;
            case 6: TabSettings(); break;
        }
        GUI.enabled = was;
        GUILayout.EndScrollView();
        GUILayout.EndArea();
        GUI.color = prevCol;
        // 只让标题栏能拖，不然滚动条会把窗口拖走
        GUI.DragWindow(new Rect(0, 0, WindowWidth - 50, HeadH));
    }

    private static void LockBanner()
    {
        GUILayout.BeginVertical(Theme.CardS);
        // Chooses the reason text by tab, with a generic line for the rest.
        var why = _tab == 3 ? Localizer.Translate("需要房主给你共享主机后才能使用透视。")
                : _tab == 4 ? Localizer.Translate("名单只有开房间的房主能管理。")
                : _tab == 5 ? Localizer.Translate("存档只有开房间的房主能管理，房主权限也不行。")
                : Localizer.Translate("这一页需要房主或房主权限。");
        GUILayout.Label(Theme.Colorize(Localizer.Translate("已锁定  "), Theme.Danger) + why, Theme.Body);
        GUILayout.EndVertical();
    }

    private static void RoleChip(Role role)
    {
        GUILayout.BeginVertical();
        GUILayout.Space(8);
        switch (role)
        {
            // Shows that the host is being retrieved when in multiplayer but not the Photon master
            // client.
            case Role.Owner: Theme.BadgeL(!Net.Multiplayer || PhotonNetwork.IsMasterClient ? Localizer.Translate("房主") : Localizer.Translate("房主 · 取回主机中"), Theme.Gold); break;
            // The expiry comes from this player's own grant; it is empty when no grant is found.
            case Role.CoOwner: { var e = Net.RoomGrants.TryGetValue(Net.MySid, out var g) ? Store.ExpiryText(g.Expiry) : ""; Theme.BadgeL(Localizer.Translate("房主权限") + " · " + e, CoColor); break; }
            case Role.Shared: { var e = Net.RoomGrants.TryGetValue(Net.MySid, out var g) ? Store.ExpiryText(g.Expiry) : ""; Theme.BadgeL(Localizer.Translate("共享主机") + " · " + e, Theme.Blue); break; }
            case Role.Normal: Theme.BadgeL(Localizer.Translate("普通玩家"), Theme.Grey); break;
            default: Theme.BadgeL(Localizer.Translate("未在游戏中"), Theme.Grey); break;
        }
        GUILayout.EndVertical();
    }

    private static string RoomLine()
    {
        if (!Net.Multiplayer) return Localizer.Translate("单机模式");
        if (!Net.InRoom) return Localizer.Translate("未在房间");
        // Needs a current room; a missing master client shows "?".
        return Localizer.Format("房主：{0}\n主机：{1}\n人数：{2}",
            Net.OwnerName, PhotonNetwork.MasterClient?.NickName ?? "?", PhotonNetwork.CurrentRoom.PlayerCount);
    }

    // ——————————————————————————————— 组件 ———————————————————————————————
    private static void CardBegin(string title, string hint = null)
    {
        GUILayout.BeginVertical(Theme.CardS);
        GUILayout.BeginHorizontal();
        GUILayout.Label(title, Theme.H2);
        if (hint != null) { GUILayout.Space(6); GUILayout.Label(hint, Theme.Small); }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(4);
    }

    private static void CardEnd() => GUILayout.EndVertical();

    // 每帧每个按钮都要一次 CalcSize，有缓存记录就不用，换皮肤才清
    internal static float TextW(GUIStyle st, string text)
    {
        // Widths are cached per style, then per text. A new Theme.Skin instance clears this cache
        // and the small-style cache.
        if (_cacheSkin != Theme.Skin) { _cacheSkin = Theme.Skin; _textW.Clear(); _smallStyle.Clear(); }
        if (!_textW.TryGetValue(st, out var map)) _textW[st] = map = [];
        if (!map.TryGetValue(text, out var w))
        {
            // A style's map that grows past 1500 entries is cleared in one go instead of trimmed.
            if (map.Count > 1500) map.Clear(); // 速率很低，到上限就重置
            // One GUIContent is reused for measuring, so no new one is allocated per call.
            _tmpGc.text = text;
            map[text] = w = st.CalcSize(_tmpGc).x;
        }
        return w;
    }

    // 缩一级字号再试一次。裁掉字会看着像 bug
    static GUIStyle SmallOf(GUIStyle st)
    {
        if (!_smallStyle.TryGetValue(st, out var s))
        {
            // A fontSize of 0 means the default, taken as 13, giving 11; the result never goes
            // below 9. Horizontal padding is capped at 6 and text is clipped. The result is cached
            // per source style.
            var fs = st.fontSize > 0 ? st.fontSize : 13;
            s = new GUIStyle(st) { fontSize = Mathf.Max(9, fs - 2), padding = new RectOffset(Mathf.Min(st.padding.left, 6), Mathf.Min(st.padding.right, 6), st.padding.top, st.padding.bottom), clipping = TextClipping.Clip };
            _smallStyle[st] = s;
        }
        return s;
    }

    /// <summary>
    /// With no width, the button takes its natural size. If the text fits in w, it is drawn at w;
    /// otherwise the smaller style is used at the larger of w and its measured width plus 2, so the
    /// button may grow past w.
    /// </summary>
    private static bool Btn(string text, GUIStyle style = null, float w = -1)
    {
        style ??= Theme.BtnS;
        if (w <= 0) return GUILayout.Button(text, style);
        if (TextW(style, text) <= w) return GUILayout.Button(text, style, GUILayout.Width(w));
        var s = SmallOf(style);
        return GUILayout.Button(text, s, GUILayout.Width(Mathf.Max(w, TextW(s, text) + 2)));
    }

    private static List<PlayerAvatar> Others() => [.. Admin.Players().Where(p => !p.isLocal)];
    /// <summary>
    /// Stored ids can belong to players who left or can no longer be targeted; only current,
    /// targetable ones count.
    /// </summary>
    private static List<PlayerAvatar> SelectedAvatars() => [.. Others().Where(p => selectedSids.Contains(Net.SidOf(p)) && Act.CanTarget(p))];
    private static List<PlayerAvatar> Targetable() => [.. Others().Where(Act.CanTarget)];

    private static void RoleBadge(Role r)
    {
        switch (r)
        {
            case Role.Owner: Theme.BadgeL(Localizer.Translate("房主"), Theme.Gold, 64); break;
            case Role.CoOwner: Theme.BadgeL(Localizer.Translate("房主权限"), CoColor, 64); break;
            case Role.Shared: Theme.BadgeL(Localizer.Translate("共享主机"), Theme.Blue, 64); break;
            default: Theme.BadgeL(Localizer.Translate("普通玩家"), Theme.Grey, 64); break;
        }
    }

    private static string HpText(PlayerAvatar p)
    {
        if (p.deadSet) return Theme.Colorize(Localizer.Translate("死亡"), Theme.Danger);
        // The health test uses Unity's object truthiness, so a missing or destroyed component
        // shows nothing.
        return p.playerHealth ? Theme.Colorize($"{p.playerHealth.health}/{p.playerHealth.maxHealth}", Theme.Ok) : "";
    }

    private static void PlayerPicker()
    {
        var all = Others();
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localizer.Translate("选择目标玩家") + "  " + Theme.Colorize(Localizer.Format("已选 {0} / {1}", SelectedAvatars().Count, all.Count), Theme.Sub), Theme.Body);
        GUILayout.FlexibleSpace();
        if (Btn(Localizer.Translate("全选"), Theme.BtnGhost, 60))
            foreach (var p in all) if (Act.CanTarget(p)) selectedSids.Add(Net.SidOf(p));
        if (Btn(Localizer.Translate("清空"), Theme.BtnGhost, 60)) selectedSids.Clear();
        GUILayout.EndHorizontal();
        if (all.Count == 0) { GUILayout.Label(Localizer.Translate("房间里还没有其他玩家"), Theme.Small); return; }
        var x = 0f; var w = ContentW - 30;
        GUILayout.BeginHorizontal();
        foreach (var p in all)
        {
            var sid = Net.SidOf(p);
            var can = Act.CanTarget(p);
            var on = can && selectedSids.Contains(sid);
            var label = (on ? "✓ " : can ? "" : "🔒 ") + p.playerName + "  " + (p.deadSet ? Localizer.Translate("死亡") : p.playerHealth ? $"{p.playerHealth.health}HP" : "");
            var style = on ? Theme.ChipOn : Theme.Chip;
            var chipW = TextW(style, label) + 6;
            // Wrapping is done by hand from the summed cached widths. The first chip on a row
            // never wraps, even if it is wider than the row.
            if (x > 0 && x + chipW > w) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); x = 0; }
            var was = GUI.enabled;
            GUI.enabled = was && can;
            var clicked = GUILayout.Button(label, style);
            GUI.enabled = was;
            // A player with an empty id cannot be toggled.
            if (clicked && !string.IsNullOrEmpty(sid))
            { if (on) selectedSids.Remove(sid); else selectedSids.Add(sid); }
            x += chipW;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Built once per frame for each flag combination (bit 1 carts, bit 2 short truck label).
    /// Copies are returned, so callers cannot change the cache.
    /// </summary>
    private static List<string> Dests(out List<PosFn> fns, bool carts, bool truckLabelShort = false)
    {
        if (_destFrame != Time.frameCount)
        {
            _destFrame = Time.frameCount;
            _destCache.Clear();
        }
        var key = (carts ? 1 : 0) | (truckLabelShort ? 2 : 0);
        if (!_destCache.TryGetValue(key, out var cached))
        {
            var l = BuildDests(out var f, carts, truckLabelShort);
            cached = new(l, f);
            _destCache[key] = cached;
        }
        fns = [.. cached.Value];
        return [.. cached.Key];
    }

    // 名字表每帧重建会产生大量垃圾，按数量和语言缓存
    private static string[] CachedNames(int slot, int count, System.Func<string[]> build)
    {
        // Folds count and language into one key, for example 12 names in language 1 give 97; a
        // change in either rebuilds the array.
        var key = count * 8 + Localizer.Lang;
        if (_nameCache[slot] == null || _nameCacheKey[slot] != key) { _nameCache[slot] = build(); _nameCacheKey[slot] = key; }
        return _nameCache[slot];
    }
    private static string[] SpawnNames(int kind)
    {
        // Kind 0 uses slot 0 and kind 2 uses slot 3; any other kind falls through to items in slot
        // 1.
        if (kind == 0) { var l = Admin.ValuablePrefabs(); return CachedNames(0, l.Count, () => [.. l.Select(Admin.ValuableName)]); }
        if (kind == 2) { var l = Admin.TokenSetups(); return CachedNames(3, l.Count, () => [.. l.Select(x => Admin.TokenName(x.rarity))]); }
        var a = Admin.Items(); return CachedNames(1, a.Count, () => [.. a.Select(Admin.ItemName)]);
    }

    /// <summary>
    /// Labels and position functions are parallel lists with matching indexes; "in front of me" is
    /// always first at index 0.
    /// </summary>
    private static List<string> BuildDests(out List<PosFn> fns, bool carts, bool truckLabelShort)
    {
        var l = new List<string> { Localizer.Translate("我面前") };
        fns = [() => Admin.MyFront(2)];
        var t = Admin.TruckPos();
        // The truck entry appears only when a truck position exists, and its value is captured
        // once.
        if (t != null) { l.Add(truckLabelShort ? Localizer.Translate("卡车") : Localizer.Translate("卡车出生点")); var tv = t.Value; fns.Add(() => tv); }
        // Extraction and cart positions are worked out when the function is called, not when the
        // list is built; numbering starts at 1.
        var i = 1; foreach (var e in Admin.Extractions()) { l.Add(Localizer.Format("提交点 {0}", i++)); var e0 = e; fns.Add(() => Admin.ExtractionFront(e0)); }
        if (carts) { var j = 1; foreach (var c in Admin.Carts()) { l.Add(Localizer.Format("推车 {0}", j++)); var c0 = c; fns.Add(() => Admin.CartSide(c0)); } }
        return l;
    }

    /// <summary>
    /// Writes the switch result straight back through the ref flag.
    /// </summary>
    private static void SelfRow(string title, string desc, ref bool v)
    {
        GUILayout.BeginHorizontal(Theme.Row);
        GUILayout.BeginVertical();
        GUILayout.Label(title, Theme.Body);
        GUILayout.Label(desc, Theme.Small);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        v = Theme.Switch(v);
        GUILayout.EndHorizontal();
    }

    // 开关位（房主之间同步）
    private static void GlobalRow(string title, string desc, int bit)
    {
        // Reads the current shared bit; a change is sent through Act.Global instead of being set
        // here.
        var v = Sync.Get(bit);
        SwitchRow(title, desc + "  " + Theme.Colorize(Localizer.Translate("（房主之间同步）"), Theme.Sub), v, nv => Act.Global(bit, nv));
    }
}
