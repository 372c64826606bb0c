/*
 * Draws the main toolkit window with IMGUI. Draw2 sets the skin and a uniform scale matrix,
 * advances the open and tab animations on Repaint, draws the always-on overlays, then the window
 * and toasts, and restores the GUI state it changed. Window2 handles sizing, clamping, the open
 * and close pop, corner resizing and header dragging, with mouse tracking done in DragTick during
 * Layout. Content2 draws the page chosen by _tab and the sub-index set through GoPage. Search hits
 * jump to a page through Jump, after which HlMark flashes the target and asks Content2 to scroll
 * to it.
 */
using System.Linq;
using UnityEngine;

namespace HostToolkit;

internal static partial class Ui
{
    #region Window shell (new layout)

    // 只剩全新界面（Draw 只画 Draw2）：字号 +2、卡片图标、全新界面配色都按它来
    internal static bool Active => true;

    /// <summary>内容区（侧栏右边、标题栏下面）去掉滚动条后的宽度</summary>
    internal static float ContentFull => _w2 - RailW - 44f;

    /// <summary>
    /// Bit field: bit 1 set means the right edge moves and bit 2 the bottom edge; a clear bit means
    /// the left or top edge moves.
    /// </summary>
    private static int _corner; // 正在拖的角：1 = 右边，2 = 下边

    private static void Draw2()
    {
        var e = Event.current;
        WarmInit();
        // Skin, matrix and colour are saved here and restored at the end, so later OnGUI code sees
        // them unchanged.
        var oldSkin = GUI.skin;
        var oldMat = GUI.matrix;
        var oldCol = GUI.color;
        GUI.skin = Theme.Skin;
        Keys.CaptureGui();
        if (e.type == EventType.Layout)
        {
            ScaleTick(Scale());
            Prewarm();
        }

        float s = Scale();
        var k = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
        GUI.matrix = k;
        // Screen size in scaled GUI units; at scale 1.5 a 1920-wide screen is 1280 wide.
        float sw = Screen.width / s, sh = Screen.height / s;
        if (e.type == EventType.Repaint)
        {
            // Advanced only on Repaint, so the animation moves once per frame however many events
            // arrive; opening takes 0.32 s and closing 0.16 s.
            _openT = Mathf.MoveTowards(_openT, Open ? 1f : 0f, Dt / (Open ? 0.32f : 0.16f));
            _tabT = Mathf.MoveTowards(_tabT, 1f, Dt / 0.25f);
        }

        // 菜单关着时也要画的：看门狗、异能准星、AI 消息、AI 球、AI 悬浮窗（各自判断要不要画）
        DrawWatchdog(sw, sh, s);
        DrawPullTarget(s);
        DrawSwapTarget(s);
        DrawAiFeed(sw, sh);
        AiBall.Draw(sw, sh);
        DrawAiOverlay(sw, sh);
        if (Visible) Window2(sw, sh, k);
        // Window2 leaves its pop-scale matrix behind, so the plain scale matrix is put back before
        // the toasts are drawn on top.
        GUI.matrix = k;
        GUI.color = oldCol;
        DrawToasts(sw);
        GUI.color = oldCol;
        GUI.matrix = oldMat;
        GUI.skin = oldSkin;
    }

    private static void Window2(float sw, float sh, Matrix4x4 k)
    {
        var e = Event.current;
        // The saved size is read from config once; after that the in-memory size is what counts
        // until a resize ends.
        if (!_sized2)
        {
            _sized2 = true;
            _w2 = Plugin.Ui2W.Value;
            _h2 = Plugin.Ui2H.Value;
        }

        // Drag tracking polls Input during Layout only, so it runs once per frame instead of once
        // per event.
        if (e.type == EventType.Layout && (_dragging || _resizing)) DragTick(sw, sh);
        // 不小于 MinWinW × MinWinH，屏幕比这还小就贴着屏幕
        _w2 = Mathf.Clamp(_w2, Mathf.Min(MinWinW, sw - 16f), sw - 16f);
        _h2 = Mathf.Clamp(_h2, Mathf.Min(MinWinH, sh - 16f), sh - 16f);
        if (!_placed2)
        {
            _placed2 = true;
            _pos2 = new Vector2((sw - _w2) / 2f, (sh - _h2) / 2f);
        }

        // Keeps the whole window on screen; Max(0, …) covers a window as wide as the screen.
        _pos2.x = Mathf.Clamp(_pos2.x, 0f, Mathf.Max(0f, sw - _w2));
        _pos2.y = Mathf.Clamp(_pos2.y, 0f, Mathf.Max(0f, sh - _h2));

        // 打开：0.90→1.00 弹一下；关闭：缩到 0.94 淡出
        float scl = Open ? Mathf.LerpUnclamped(0.9f, 1f, BackOut(_openT)) : Mathf.Lerp(0.94f, 1f, _openT);
        Vector3 c0 = _pos2 + new Vector2(_w2, _h2) / 2f;
        // Translating to the window centre, scaling and translating back makes the pop scale about
        // the centre instead of the top-left corner.
        GUI.matrix = k * Matrix4x4.TRS(c0, Quaternion.identity, Vector3.one)
                       * Matrix4x4.Scale(new Vector3(scl, scl, 1f)) * Matrix4x4.TRS(-c0, Quaternion.identity, Vector3.one);
        var col = GUI.color;
        GUI.color = new Color(col.r, col.g, col.b, col.a * Smooth(_openT));
        bool was = GUI.enabled;
        // While closing, the window still fades out but ignores input.
        GUI.enabled = was && Open;
        // Captured before drawing because controls turn a handled MouseDown into Used.
        bool click = e.type == EventType.MouseDown;

        GUILayout.BeginArea(new Rect(_pos2.x, _pos2.y, _w2, _h2));
        var win = new Rect(0f, 0f, _w2, _h2);
        if (e.type == EventType.Repaint) Theme.GlassWin.Draw(win, GUIContent.none, false, false, false, false);
        if (click && e.button == 0 && Open && win.Contains(e.mousePosition))
        {
            // 四个角按住拖动缩放
            var m = e.mousePosition;
            // Each corner is an 18-unit square; a press must be near both a vertical and a
            // horizontal edge to count.
            bool l = m.x < 18f, r = m.x > _w2 - 18f, t = m.y < 18f, b = m.y > _h2 - 18f;
            if ((l || r) && (t || b))
            {
                _resizing = true;
                _corner = (r ? 1 : 0) | (b ? 2 : 0);
                Grab();
                // Checked and consumed before the rail, header and content are drawn, so no
                // control under a corner receives the press.
                e.Use();
            }
        }

        DrawRail();
        DrawHeader();
        Content2();
        // 标题栏空白处按住拖动窗口
        if (e.type == EventType.MouseDown && e.button == 0 && Open && e.mousePosition.y < HeaderH && win.Contains(e.mousePosition))
        {
            _dragging = true;
            Grab();
            e.Use();
        }

        GUILayout.EndArea();
        // 有控件接住了这次按下（按钮、开关、侧栏…）才响一声
        if (click && e.type == EventType.Used && !_dragging && !_resizing) UiFx.Sound();
        GUI.enabled = was;
        GUI.color = col;
    }

    private static Vector2 MouseGui() =>
        new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / Scale();

    private static void Grab()
    {
        // DragTick measures everything from this starting snapshot rather than step by step.
        _dragMouse = MouseGui();
        _dragPos = _pos2;
        _dragSize = new Vector2(_w2, _h2);
    }

    private static void DragTick(float sw, float sh)
    {
        // Releasing the button ends both modes; only a resize is written to config, never the
        // position.
        if (!Input.GetMouseButton(0))
        {
            // 松手才写进配置，下次启动还是这个大小
            if (_resizing)
            {
                Plugin.Ui2W.Value = _w2;
                Plugin.Ui2H.Value = _h2;
            }

            _dragging = _resizing = false;
            return;
        }

        var d = MouseGui() - _dragMouse;
        if (_dragging)
        {
            _pos2 = _dragPos + d;
            return;
        }

        bool r = (_corner & 1) != 0, b = (_corner & 2) != 0;
        _w2 = Mathf.Clamp(_dragSize.x + (r ? d.x : -d.x), Mathf.Min(MinWinW, sw - 16f), sw - 16f);
        _h2 = Mathf.Clamp(_dragSize.y + (b ? d.y : -d.y), Mathf.Min(MinWinH, sh - 16f), sh - 16f);
        // 拖左边或上边时对边不动
        _pos2 = new Vector2(r ? _dragPos.x : _dragPos.x + _dragSize.x - _w2, b ? _dragPos.y : _dragPos.y + _dragSize.y - _h2);
    }

    private static void Content2()
    {
        var e = Event.current;
        // 换页时整片淡入、从右边滑进来
        float p = Smooth(_tabT);
        var pc = GUI.color;
        // The page fades up from 15% opacity and slides in from 18 units to the right as _tabT
        // runs from 0 to 1.
        GUI.color = new Color(pc.r, pc.g, pc.b, pc.a * Mathf.Lerp(0.15f, 1f, p));
        _contentArea = new Rect(Mathf.Round(RailW + 18f + (1f - p) * 18f), HeaderH + 6f, _w2 - RailW - 32f, _h2 - HeaderH - 18f);
        GUILayout.BeginArea(_contentArea);
        HostModBanner();
        if (SearchOpen) SearchHits();
        else
        {
            SubPages();
            // The overview is always usable; other tabs depend on Need.
            bool open = _tab == OverviewTab || Need(_tab);
            if (!open) LockBanner();
            _scroll = GUILayout.BeginScrollView(_scroll);
            // 锁住的页照样画，只是全部不能点
            bool was = GUI.enabled;
            GUI.enabled = was && open;
            switch (_tab)
            {
                case OverviewTab: Overview(); break;
                case 0:
                    // Tab 0 has four sub-pages chosen by _subSelf, and any other value shows
                    // TabSelf.
                    if (_subSelf == 1) TabCosmetics();
                    else if (_subSelf == 2) TabWatchdog();
                    else if (_subSelf == 3) TabFun();
                    else TabSelf();
                    break;
                case 1: TabPlayersMenu(); break;
                case 2: TabWorldMenu(); break;
                case 3: TabEsp(); break;
                case 4: TabLists(); break;
                case 5: TabSaves(); break;
                case 6: TabLobby(); break;
                case 7: TabExtensions(); break;
                case 8: TabSettings(); break;
                case 9: TabAi(); break;
                case 10: TabLog(); break;
            }

            GUI.enabled = was;
            GUILayout.EndScrollView();
            // 搜索跳过来的卡片：HlMark 量到位置后滚过去
            if (_seekPending && e.type == EventType.Repaint)
            {
                _seekPending = false;
                _scroll.y = Mathf.Max(0f, _seekY - 8f);
            }
        }

        GUILayout.EndArea();
        GUI.color = pc;
    }

    // 当前组的二级页签（与所属组同色）
    private static void SubPages()
    {
        int g = Mathf.Clamp(_grp, 0, GrpCount - 1);
        if (GrpPages[g].Length == 0) return;
        // Only groups 1–4 have chip colours; every other group passes null.
        var cols = g == 1 ? PageColsSelf : g == 2 ? PageColsTeam : g == 3 ? PageColsWorld : g == 4 ? PageColsTools : null;
        GUILayout.BeginVertical(Theme.CardS);
        int picked = Theme.ChipsTinted(_gsub, L.TA(GrpPages[g]), cols, ContentFull - 30f);
        GUILayout.EndVertical();
        // Only a changed selection navigates, so redrawing the same chip keeps scroll and state.
        if (picked != _gsub) GoPage(g, picked);
    }

    /// <summary>打开第 g 组的第 page 页：按 GrpTabs/GrpSubs 换到对应标签和二级页</summary>
    private static void GoPage(int g, int page)
    {
        g = Mathf.Clamp(g, 0, GrpCount - 1);
        // Clamped to the group's own page count, so a stale index cannot run past GrpTabs.
        page = Mathf.Clamp(page, 0, GrpTabs[g].Length - 1);
        if (g != _grp || page != _gsub)
        {
            // 子页面的滚动位置不能从旧页面带过去
            _scroll = _gridScroll = Vector2.zero;
            _confirmKey = null;
            _editName = null;
            // Resetting _tabT replays the fade and slide in Content2.
            _tabT = 0f;
        }

        _grp = g;
        _gsub = page;
        _tab = GrpTabs[g][page];
        int sub = GrpSubs[g][page];
        // Each tab remembers its own sub-page; tabs other than 0, 1, 2 and 9 ignore the sub value.
        if (_tab == 0) _subSelf = sub;
        else if (_tab == 1) _subPlayers = sub;
        else if (_tab == 2) _subWorld = sub;
        else if (_tab == 9) _subAi = sub;
    }

    private static string RoleName()
    {
        switch (Net.MyRole)
        {
            case Role.Owner: return "房主";
            case Role.CoOwner: return "房主权限";
            case Role.Shared: return "共享主机";
            case Role.Normal: return "普通玩家";
            default: return "未在游戏中";
        }
    }

    private static Color RoleColor()
    {
        switch (Net.MyRole)
        {
            case Role.Owner: return Theme.Gold;
            case Role.CoOwner: return CoColor;
            case Role.Shared: return Theme.Blue;
            // Normal players and anyone not in a game get grey.
            default: return Theme.Grey;
        }
    }

    // 标题栏右侧从右往左：× · 身份胶囊 · 搜索框
    private static Rect HdrClose() => new Rect(_w2 - 48f, 15f, 32f, 32f);

    private static Rect HdrPill()
    {
        // The pill width follows the translated role name, so the search box position shifts with
        // it.
        float w = TextW(Theme.TintOn(RoleColor()), L.T(RoleName())) + 4f;
        return new Rect(HdrClose().x - 10f - w, 15f, w, 32f);
    }

    private static Rect HdrSearch()
    {
        float w = SrNow;
        // The search box takes its current width SrNow and ends 12 units left of the pill.
        return new Rect(HdrPill().x - 12f - w, 13f, w, 36f);
    }

    #endregion

    #region Search

    private static void FilterHits()
    {
        _hits.Clear();
        // Capped at MaxHits, and the scroll resets so a new query starts at the top.
        _hits.AddRange(AiHits(_search).Take(MaxHits));
        _searchScroll = Vector2.zero;
    }

    private static void SearchHits()
    {
        Hit go = null;
        _searchScroll = GUILayout.BeginScrollView(_searchScroll);
        CardBegin(L.T("搜索"));
        if (_hits.Count == 0) GUILayout.Label(L.T("没有找到"), Theme.Small);
        foreach (var h in _hits)
            if (GUILayout.Button(L.T(h.Name) + "   " + Theme.C(AiPathOf(h), Theme.Sub), Theme.TabBtn))
                go = h;
        CardEnd();
        GUILayout.EndScrollView();
        // 列表画完再跳（跳转会清空命中表）
        if (go != null) Jump(go);
    }

    /// <summary>打开命中项所在的页，把那张卡片或那一行闪 3 秒，并滚到它那里</summary>
    private static void Jump(Hit h)
    {
        for (int g = 0; g < GrpCount; g++)
            for (int i = 0; i < GrpTabs[g].Length; i++)
            {
                // A hit with Sub < 0 matches any sub-page of its tab; the first matching group and
                // page win, and when nothing matches the search stays open.
                if (GrpTabs[g][i] != h.Tab || (h.Sub >= 0 && GrpSubs[g][i] != h.Sub)) continue;
                GoPage(g, i);
                _hlTitle = L.T(h.Name);
                _hlUntil = Time.unscaledTime + 3f;
                // _hlSeek makes the first HlMark repaint record the position to scroll to.
                _hlSeek = true;
                ClearSearch();
                return;
            }
    }

    /// <summary>标题正是搜索跳过来的那项时闪烁标记：行填色，整张卡片（row = false）描边</summary>
    private static void HlMark(string title, Rect r, bool row = true)
    {
        // Only Repaint carries final rects, so the mark is checked and drawn only then.
        if (_hlTitle == null || title != _hlTitle || Event.current.type != EventType.Repaint) return;
        if (Time.unscaledTime > _hlUntil)
        {
            _hlTitle = null;
            return;
        }

        if (_hlSeek)
        {
            _hlSeek = false;
            _seekPending = true;
            _seekY = r.y;
        }

        var was = GUI.color;
        // Alpha pulses between 0.1 and 1.0 times the current alpha, about 1.4 times a second.
        float a = (0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 9f)) * was.a;
        GUI.color = Skin2.With(Theme.Accent, (row ? 0.25f : 0.9f) * a);
        if (row) Theme.RoundTo(r, 10f);
        else Theme.RingTo(r, 16f, 2f);
        GUI.color = was;
    }

    #endregion

    #region Style hooks

    /// <summary>不能点的控件盖一层淡色</summary>
    internal static void DimIfOff(Rect r, float radius)
    {
        if (GUI.enabled || Event.current.type != EventType.Repaint) return;
        var was = GUI.color;
        GUI.color = Skin2.With(Theme.Card, 0.45f * was.a);
        Theme.RoundTo(r, radius);
        GUI.color = was;
    }

    // 先记下请求，在 TickStyle 里（两帧之间）换配色
    internal static void RequestTheme2(int t)
    {
        t = Mathf.Clamp(t, 0, Skin2.Themes.Length - 1);
        // A value of -1 in _pending2Theme means no request, and asking for the current theme
        // queues nothing.
        if (t != Ui2ThemeIndex) _pending2Theme = t;
    }

    private static void ApplySkin2(int t)
    {
        Ui2ThemeIndex = Mathf.Clamp(t, 0, Skin2.Themes.Length - 1);
        Theme.Set(Skin2.Themes[Ui2ThemeIndex]);
    }

    /// <summary>每帧 Update 里调：输入法开关、换全新界面配色</summary>
    internal static void TickStyle()
    {
        ImeTick();
        // Applied here, outside OnGUI, so no frame draws half in one theme and half in the other.
        if (_pending2Theme < 0) return;
        int t = _pending2Theme;
        _pending2Theme = -1;
        ApplySkin2(t);
        // 写进配置，下次启动还是这套配色
        Plugin.Ui2Theme.Value = t;
    }

    // 顶部提示，淡出时不占位子
    private static void DrawToasts(float sw)
    {
        float now = Time.unscaledTime;
        for (int i = _toasts.Count - 1; i >= 0; i--)
            if (now > _toasts[i].Value) _toasts.RemoveAt(i);
        float y = 22f;
        var old = GUI.color;
        foreach (var t in _toasts)
        {
            // Each toast holds its text and expiry time; its age is now minus the creation time,
            // which is the expiry minus ToastLife.
            float age = now - (t.Value - ToastLife), left = t.Value - now;
            // 进：从上方弹一下；出：上推一点淡出
            float outP = Smooth(left / 0.35f);
            // Fades in over 0.15 s and out over the last 0.35 s.
            float alpha = Mathf.Clamp01(age / 0.15f) * outP;
            float w = Mathf.Clamp(TextW(Theme.ToastS, t.Key) + 24f, 200f, 720f);
            // Slides down from 56 units above over 0.45 s, then drifts up 14 units while fading
            // out.
            float oy = Mathf.LerpUnclamped(-56f, 0f, BackOut(age / 0.45f)) - (1f - outP) * 14f;
            var r = new Rect((sw - w) / 2f, y + oy, w, 40f);
            if (Event.current.type == EventType.Repaint)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.25f * alpha);
                // The shadow is the toast style drawn black at a quarter of the alpha, offset one
                // unit right and three down.
                Theme.ToastS.Draw(new Rect(r.x + 1f, r.y + 3f, r.width, r.height), GUIContent.none, false, false, false, false);
            }

            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Box(r, t.Key, Theme.ToastS);
            // The slot shrinks once outP falls below 2/3, so the toasts below move up while this
            // one fades.
            y += 48f * Mathf.Clamp01(outP * 1.5f);
        }

        GUI.color = old;
    }

    #endregion

    #region Self › tokens & cosmetics

    private static void TabCosmetics()
    {
        CardBegin(L.T("代币"), L.T("刷代币或删除代币"));
        // 数量在按钮前读一次，这一帧点的下一帧才显示
        int tok = Admin.GetTokenCount();
        GUILayout.Label(L.F("当前拥有 {0} 个代币", tok), Theme.Body);
        GUILayout.Space(4f);
        HBegin();
        if (Btn(L.T("普通代币 +1"), Theme.BtnS, 120f)) { Admin.AddToken(0); Toast(L.T("添加了 1 个普通代币")); }
        if (Btn(L.T("罕见代币 +1"), Theme.BtnS, 120f)) { Admin.AddToken(1); Toast(L.T("添加了 1 个罕见代币")); }
        if (Btn(L.T("稀有代币 +1"), Theme.BtnS, 120f)) { Admin.AddToken(2); Toast(L.T("添加了 1 个稀有代币")); }
        if (Btn(L.T("超稀有代币 +1"), Theme.BtnPrimary, 130f)) { Admin.AddToken(3); Toast(L.T("添加了 1 个超稀有代币")); }
        GUILayout.FlexibleSpace();
        HEnd();
        HBegin();
        // Single removal needs at least one token, and clearing all is offered only when there are
        // two or more.
        if (tok > 0 && Btn(L.T("删除最后 1 个代币"), Theme.BtnDanger, 150f))
        { Admin.RemoveToken(); Toast(L.T("删除了 1 个代币")); }
        if (tok > 1 && Confirm("cosm:cleartoken", L.T("删除全部代币"), Theme.BtnDanger, 130f))
        { Admin.ClearAllTokens(); Toast(L.T("已删除全部代币。重新进入商店后生效。")); }
        GUILayout.FlexibleSpace();
        HEnd();
        CardEnd();

        CardBegin(L.T("服装"), L.T("解锁或取消解锁全部服装"));
        int unlocked = Admin.GetUnlockedCount(), total = Admin.GetTotalCosmeticsCount();
        GUILayout.Label(L.F("已解锁 {0} / {1} 件服装", unlocked, total), Theme.Body);
        GUILayout.Space(4f);
        HBegin();
        if (Confirm("cosm:unlock", L.T("解锁全部服装"), Theme.BtnPrimary, 130f))
        { Admin.UnlockAllCosmetics(); Toast(L.T("已解锁全部服装")); }
        // Reset is offered only when something is unlocked.
        if (unlocked > 0 && Confirm("cosm:reset", L.T("取消全部解锁"), Theme.BtnDanger, 130f))
        { Admin.ResetCosmetics(); Toast(L.T("已取消全部解锁")); }
        GUILayout.FlexibleSpace();
        HEnd();
        CardEnd();
    }

    #endregion
}
