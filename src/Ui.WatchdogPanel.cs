/*
 * Draws the watchdog overlay and runs its menus. Each frame, DrawWatchdog projects the hovered or
 * locked target's bounds into screen brackets and picks one view: a crosshair pill, the target
 * panel, the list of active features, or the bottom-right entry count. For the panel and list
 * menus, a Build step refills the shared _rows list, then MenuInput moves the cursor, adjusts
 * sliders or fires row actions from mouse wheel and buttons, and DrawMenu lays out and paints the
 * same _rows. The cursor (_wdCur), the per-page cursor memory and the open-animation timer
 * _wdOpenT carry across frames. ImeTick takes IME and blocks movement only while a menu text field
 * is focused.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
namespace HostToolkit;

internal static partial class Ui
{
    // GUIUtility.textFieldInput only turns true while a GUI text field is focused. It is looked up
    // through reflection (public or non-public); if it can't be found we fail open (assume editing).
    static bool TextEditing()
    {
        // The reflection lookup runs once; _tfiTried keeps a missing property from being searched
        // for again on every call.
        if (!_tfiTried)
        {
            _tfiTried = true;
            _tfi = typeof(GUIUtility).GetProperty("textFieldInput",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }
        if (_tfi == null) return true;
        try { return (bool)_tfi.GetValue(null, null)!; }
        catch { return true; }
    }

    // Only drive IME while a menu window is open, and only over a focused text field. It is released
    // only if it was taken here, and left alone while the game chat is active.
    internal static void ImeTick()
    {
        // Both a focused control and text-field input are required, so a focused button alone does
        // not turn IME on.
        bool want = (Open || Ai.OverlayOpen) && GUIUtility.keyboardControl != 0 && TextEditing();
        var kb = Keyboard.current;
        if (want)
        {
            Input.imeCompositionMode = IMECompositionMode.On;
            kb?.SetIMEEnabled(true);
            // Marks the IME as taken here so the else branch releases it only once, and only if
            // this code turned it on.
            _imeOwned = true;
        }
        else if (_imeOwned)
        {
            _imeOwned = false;
            // While the game chat is active, the IME is left on for it, but ownership is still
            // dropped so later ticks do not retry.
            if (!(ChatManager.instance && ChatManager.instance.chatActive))
            {
                Input.imeCompositionMode = IMECompositionMode.Off;
                kb?.SetIMEEnabled(false);
            }
        }
        // Runs on every tick while typing with a 0.1 argument, so movement stays held for as long
        // as a text field is being edited.
        if (want && InputManager.instance) InputManager.instance.DisableMovement(0.1f);
    }

    /// <summary>
    /// Tints the shared white texture and restores GUI.color afterwards, so later GUI calls are not
    /// left tinted.
    /// </summary>
    static void Fill(Rect r, Color c) { var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o; }
    static Color Alpha(Color c, float a) { c.a = a; return c; }
    /// <summary>
    /// Draws the four edges of width t inside r, so the outline never extends past the rect.
    /// </summary>
    static void Frame(Rect r, Color c, float t)
    { Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c); Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c); }

    static void Brackets(Rect r, Color c, float t, float len)
    {
        // Caps each arm at half of the shorter side so opposite corners cannot overlap. For
        // example, a 20×60 rect with len 14 gets arms of 10.
        len = Mathf.Min(len, Mathf.Min(r.width, r.height) / 2f);
        // Each line draws one corner as a horizontal and a vertical bar, in the order top-left,
        // top-right, bottom-left, bottom-right.
        Fill(new Rect(r.x, r.y, len, t), c); Fill(new Rect(r.x, r.y, t, len), c);
        Fill(new Rect(r.xMax - len, r.y, len, t), c); Fill(new Rect(r.xMax - t, r.y, t, len), c);
        Fill(new Rect(r.x, r.yMax - t, len, t), c); Fill(new Rect(r.x, r.yMax - len, t, len), c);
        Fill(new Rect(r.xMax - len, r.yMax - t, len, t), c); Fill(new Rect(r.xMax - t, r.yMax - len, t, len), c);
    }

    /// <summary>
    /// Returns false when there is no camera, when no corner is in front of the camera, or when the
    /// projection is unreasonably large. Otherwise it returns the padded screen box of the
    /// candidate's world bounds in GUI units.
    /// </summary>
    static bool ScreenRect(WdCand c, float scale, out Rect rect)
    {
        rect = default;
        var cam = Esp.GameCam(); if (!cam) return false;
        var b = c.Box();
        var min = new Vector3(float.MaxValue, float.MaxValue); var max = new Vector3(float.MinValue, float.MinValue);
        int shown = 0;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose the sign on x, y and z, so i from 0 to 7 visits all
            // eight corners of the bounds.
            var p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var vp = cam.WorldToViewportPoint(p);
            // Skips corners behind the camera or closer than 0.1, where the viewport projection is
            // not usable.
            if (vp.z <= 0.1f) continue;
            shown++;
            // Viewport y runs from the bottom, GUI y from the top, so y is flipped. Dividing by
            // scale converts pixels to the scaled GUI space.
            var x = vp.x * Screen.width / scale; var y = (1f - vp.y) * Screen.height / scale;
            min = Vector3.Min(min, new Vector3(x, y)); max = Vector3.Max(max, new Vector3(x, y));
        }
        if (shown == 0) return false;
        const float pad = 4f;
        rect = Rect.MinMaxRect(min.x - pad, min.y - pad, max.x + pad, max.y + pad);
        // A box wider or taller than 1.2 screens means the target wraps the camera, so no brackets
        // are drawn instead of a huge frame.
        if (rect.width > Screen.width / scale * 1.2f || rect.height > Screen.height / scale * 1.2f) return false;
        return true;
    }

    // ---- gameplay pills ----------------------------------------------------
    static void CrossPill(float x, float y, WdKind kind, string? key, string text, string? hint)
    {
        // Pill at (x, y): a kind-coloured border ring, a dot, an optional key cap, the text, and
        // an optional hint strip under it.
        SkinStyles();
        var kc = KindColor(kind);
        // This first KeyCap call, with the drawing flag false, is used only for its returned
        // width, so the pill can be sized before anything is painted.
        var capW = key != null ? KeyCap(0, 0, key, false, true) : 0f;
        // Width is 18 for the dot area, plus the cap and an 8 gap, plus the text and 16 of
        // padding, clamped to 110..380. A 60-wide text with no key gives 94, which becomes 110.
        var w = Mathf.Clamp(18f + (capW > 0f ? capW + 8f : 0f) + TextW(_wdTitle, text) + 16f, 110f, 380f);
        var r = new Rect(x, y, w, 32f);
        RShadow(r, 16);
        // A slightly larger rect in the kind colour, drawn before the glass body, shows as a 1.5
        // px coloured border.
        RFill(new Rect(r.x - 1.5f, r.y - 1.5f, r.width + 3f, r.height + 3f), Alpha(kc, 0.95f), 17);
        RFill(r, Alpha(WdGlass, 0.96f), 16);
        RFill(new Rect(r.x + 10f, r.y + 12f, 8f, 8f), kc, 4);
        var tx = r.x + 26f;
        if (capW > 0f) { KeyCap(tx, r.y + 6f, key!, true, true); tx += capW + 8f; }
        WdText(new Rect(tx, r.y, r.xMax - tx - 8f, r.height), text, _wdTitle, WdInk);
        if (hint != null)
        {
            // The hint strip background follows the hint's width up to 360, while its text rect is
            // a fixed 360.
            var hw = Mathf.Min(360f, TextW(_wdSmall, hint) + 18f);
            RFill(new Rect(r.x + 6f, r.yMax + 4f, hw, 18f), Alpha(WdGlass, 0.85f), 9);
            WdText(new Rect(r.x + 10f, r.yMax + 4f, 360f, 18f), hint, _wdSmall, WdInk);
        }
    }

    static void DrawWatchdog(float sw, float sh, float scale)
    {
        // Hidden while the watchdog is unusable or the main menu is open. Resetting _wdOpenT here
        // makes the panel replay its open animation when it comes back.
        if (!Watchdog.Usable || Open) { _wdOpenT = 0f; return; }
        WdStyles(); SkinStyles();

        var locked = Watchdog.LockedState;
        var hover = Watchdog.Hover;
        // True when the target panel or the list view would be on screen. It drives the open
        // animation and hides hover outlines.
        bool menuOpen = locked != null || Watchdog.ListOpen;

        if (Event.current.type == EventType.Repaint)
        {
            // Ramps from 0 to 1 over 0.22 s of Dt while a menu is up, and drops straight to 0 when
            // none is, so only opening is animated.
            _wdOpenT = menuOpen ? Mathf.Min(1f, _wdOpenT + Dt / 0.22f) : 0f;
            // locked-target outline with its name tag; hover outlines stay subtle
            if (locked != null && !Watchdog.ListOpen)
            {
                // The lock stores only a key, so the candidate is looked up again each frame. If
                // it has gone, or is off screen, no outline is drawn.
                var lc = Watchdog.FindCand(locked.Key);
                if (lc != null && ScreenRect(lc, scale, out var lr))
                {
                    var lcol = Color.Lerp(Theme.Accent, KindColor(lc.Kind), 0.35f);
                    // Alpha pulses between 0.4 and 1.0 at 4 rad/s of unscaled time, so the pulse
                    // keeps going while game time is paused.
                    var pulse = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 4f);
                    Brackets(lr, Alpha(lcol, pulse), 2.5f, 14f);
                    var tw = Mathf.Clamp(TextW(_wdSmall, lc.Name) + 22f, 50f, 220f);
                    // The name tag sits 22 above the bracket box and is 18 high, so it clears the
                    // top edge by 4.
                    var trr = new Rect(lr.x, lr.y - 22f, tw, 18f);
                    RFill(trr, new Color(0f, 0f, 0f, 0.6f), 9);
                    RFill(new Rect(trr.x + 7f, trr.y + 6f, 6f, 6f), KindColor(lc.Kind), 3);
                    WdText(new Rect(trr.x + 12f, trr.y, trr.width - 12f, trr.height), lc.Name, _wdSmall, Color.white);
                }
            }
            // A hover outline is skipped when it would duplicate the locked target, and whenever a
            // menu is open.
            if (hover != null && (locked == null || locked.Key != hover.Key) && !menuOpen)
                if (ScreenRect(hover, scale, out var hr)) Brackets(hr, Alpha(KindColor(hover.Kind), 0.65f), 1.5f, 10f);
        }

        var cx = sw / 2f; var cy = sh / 2f;

        // Psi control wins over every other view: only the crosshair pill is drawn, and the list
        // and panel are not processed.
        if (Watchdog.PsiRunning)
        {
            if (Event.current.type == EventType.Repaint)
            {
                var name = Keys.KeyName(Watchdog.Key.Value);
                var dist = Mathf.RoundToInt(Watchdog.PsiDistance) + " m";
                // tiny pill by the crosshair, never the panel / list view
                CrossPill(cx + 28f, cy - 16f, WdKind.Enemy, null, L.T("念力控制") + "  " + Watchdog.PsiName + "  " + dist,
                    L.T("滚轮调前后") + " · " + name + " " + L.T("取消"));
            }
            return;
        }
        // The list view comes before the locked panel. The list and panel draws run for every
        // event type, while pills and the badge draw only on Repaint.
        if (Watchdog.ListOpen)
        {
            // big list view, anchored at the screen center
            DrawListMenu(cx, cy, sw, sh, scale);
            return;
        }
        if (locked != null)
        {
            DrawFPanel(locked, cx, cy, sw, sh, scale);
        }
        else if (hover != null && Event.current.type == EventType.Repaint)
        {
            CrossPill(cx + 28f, cy - 16f, hover.Kind, Keys.KeyName(Watchdog.Key.Value), hover.Name, null);
        }

        // The active-entry badge shows only when no target is locked, so it does not sit beside
        // the panel.
        var n = Watchdog.EntryCount();
        if (n > 0 && locked == null && Event.current.type == EventType.Repaint)
        {
            SkinStyles();
            var keyName = Keys.KeyName(Watchdog.ListKey.Value);
            var str = L.T("已启用") + "  " + n;
            var capW = KeyCap(0, 0, keyName, false, true);
            // Same sizing scheme as CrossPill, clamped to 120..260. It is anchored 16 from the
            // right edge and 128 above the bottom.
            var w = Mathf.Clamp(14f + capW + 8f + TextW(_wdTitle, str) + 16f, 120f, 260f);
            var r = new Rect(sw - w - 16f, sh - 128f, w, 32f);
            RShadow(r, 16);
            // Border in Theme.Ok, drawn the same way as the pill border.
            RFill(new Rect(r.x - 1.5f, r.y - 1.5f, r.width + 3f, r.height + 3f), Alpha(Theme.Ok, 0.95f), 17);
            RFill(r, Alpha(WdGlass, 0.96f), 16);
            KeyCap(r.x + 10f, r.y + 6f, keyName, true, true);
            WdText(new Rect(r.x + 10f + capW + 8f, r.y, r.width - capW - 26f, r.height), str, _wdTitle, WdInk);
        }
    }

    // ---- panel rows --------------------------------------------------------
    static bool Selectable(Row r) => r.Kind != RowKind.Head && r.Kind != RowKind.Text;

    /// <summary>
    /// Appends to the shared _rows list and returns the row, so callers can set extra fields such
    /// as Key, V or Badge after the call.
    /// </summary>
    static Row R(RowKind k, string text, System.Action? click = null, bool on = false, bool danger = false)
    { var r = new Row { Kind = k, Text = text, Click = click, On = on, Danger = danger }; _rows.Add(r); return r; }

    /// <summary>
    /// Every sub-page starts with this row, which returns to page 0 of the same target.
    /// </summary>
    static void Back() => R(RowKind.Nav, "‹ " + L.T("返回"), () => Watchdog.GoPage(0));

    /// <summary>
    /// Rebuilt from scratch on every input pass, so toggle states and labels always reflect the
    /// current WdState. Kinds other than Enemy, Valuable and Head fall through to the player rows.
    /// </summary>
    static void BuildRows(WdState s)
    {
        _rows.Clear();
        switch (s.Kind)
        {
            case WdKind.Enemy: EnemyRows(s); break;
            case WdKind.Valuable: ValuableRows(s); break;
            case WdKind.Head: HeadRows(s); break;
            default: PlayerRows(s); break;
        }
    }

    /// <summary>
    /// Page 0 is the main list. Pages 1, 2 and 3 are control, lock and teleport, reached through
    /// the Nav rows at the bottom of page 0.
    /// </summary>
    static void EnemyRows(WdState s)
    {
        switch (Watchdog.Page)
        {
            case 1:
                Back();
                R(RowKind.Toggle, L.T("方向控制"), () => Watchdog.SetControl(s, true, !s.CtrlDir), s.CtrlDir);
                R(RowKind.Text, L.T("小键盘 ↑↓←→ 移动"));
                R(RowKind.Toggle, L.T("视角控制"), () => Watchdog.SetControl(s, false, !s.CtrlView), s.CtrlView);
                R(RowKind.Text, L.T("进入怪物视角，WASD 移动，U 退出"));
                R(RowKind.Toggle, L.T("念力控制"), () => Watchdog.SetPsi(s, !s.Psi), s.Psi);
                R(RowKind.Text, L.T("怪物变零重力，跟着准星飘，滚轮调前后；开启后面板收起，再按锁定键取消"));
                break;
            case 2:
                Back();
                R(RowKind.Btn, L.T("取消锁定"), () => { s.Lock = null; });
                R(RowKind.Head, L.T("玩家"));
                // Only players that are present, not dead, not disabled and allowed by
                // Act.CanTarget can be picked as a lock target.
                foreach (var p in Watchdog.Players().Where(x => x && !x.deadSet && !x.isDisabled && Act.CanTarget(x)))
                {
                    // Player lock keys are "p:" plus the player's sid, so they cannot collide with
                    // enemy candidate keys.
                    var k = "p:" + Net.SidOf(p);
                    R(RowKind.Pick, p.playerName, () => s.Lock = k, s.Lock == k);
                }
                R(RowKind.Head, L.T("怪物"));
                foreach (var c in Watchdog.EnemyCands(s.Key))
                {
                    var k = c.Key;
                    R(RowKind.Pick, c.Name, () => s.Lock = k, s.Lock == k);
                }
                break;
            case 3:
                Back();
                TeleportRows(s, p => Watchdog.TeleportEnemy(s, p));
                break;
            default:
                R(RowKind.Toggle, L.T("冻结"), () => s.Freeze = !s.Freeze, s.Freeze);
                R(RowKind.Btn, L.T("杀死"), () => Watchdog.KillEnemy(s), danger: true);
                R(RowKind.Toggle, L.T("致盲"), () => s.Blind = !s.Blind, s.Blind);
                R(RowKind.Toggle, L.T("无敌"), () => s.Invincible = !s.Invincible, s.Invincible);
                // The dot after "控制" marks that at least one of direction, view or psi control is
                // on, without opening the page.
                R(RowKind.Nav, L.T("控制") + (s.CtrlDir || s.CtrlView || s.Psi ? "  ●" : "") + "  ›", () => Watchdog.GoPage(1));
                R(RowKind.Nav, L.T("锁定") + (s.Lock != null ? "  " + Watchdog.LockName(s.Lock!) : "") + "  ›", () => Watchdog.GoPage(2));
                R(RowKind.Toggle, L.T("驯化"), () => s.Tame = !s.Tame, s.Tame);
                R(RowKind.Nav, L.T("传送") + "  ›", () => Watchdog.GoPage(3));
                break;
        }
    }

    /// <summary>
    /// Each destination's Pos() is evaluated at click time, not while the rows are built. An empty
    /// list gives one text row and no buttons.
    /// </summary>
    static void TeleportRows(WdState s, System.Action<Vector3> go)
    {
        var list = Watchdog.Dests(s);
        if (list.Count == 0) { R(RowKind.Text, L.T("进入关卡后可用")); return; }
        foreach (var d in list) { var dd = d; R(RowKind.Btn, dd.Name, () => go(dd.Pos())); }
    }

    static void PlayerRows(WdState s)
    {
        // Drops the two-character key prefix to get the sid. If no player has that sid, no rows
        // are added, and MenuInput returns on the empty list.
        var sid = s.Key[2..];
        var p = Watchdog.PlayerBySid(sid); if (!p) return;
        switch (Watchdog.Page)
        {
            case 1:
                Back();
                TeleportRows(s, v => Act.Teleport(p, v));
                break;
            case 2:
                Back();
                // Toggle states are read at build time, and each click reads PunishOn again before
                // flipping, so a stale label cannot toggle twice.
                for (int i = 0; i < Watchdog.PunishIdx.Length; i++)
                {
                    int idx = i;
                    R(RowKind.Toggle, L.T(Watchdog.PunishNames[i]), () => Watchdog.SetPunish(p, idx, !Watchdog.PunishOn(p, idx)), Watchdog.PunishOn(p, i));
                }
                // The screamer state is captured when the rows are built, and the click sets its
                // opposite.
                var scr = Sync.Has(Sync.ScreamerSet, sid);
                R(RowKind.Toggle, L.T("尖啸者锁定"), () => Act.Screamer(p, !scr), scr);
                break;
            default:
                R(RowKind.Toggle, L.T("冻结"), () => s.PFreeze = !s.PFreeze, s.PFreeze);
                R(RowKind.Toggle, L.T("念力控制"), () => Watchdog.SetPsi(s, !s.Psi), s.Psi);
                R(RowKind.Btn, L.T("杀死"), () => Watchdog.Kill(p), danger: true);
                R(RowKind.Btn, L.T("回血"), () => Watchdog.Heal(p));
                R(RowKind.Nav, L.T("传送") + "  ›", () => Watchdog.GoPage(1));
                R(RowKind.Nav, L.T("惩罚") + "  ›", () => Watchdog.GoPage(2));
                break;
        }
    }

    static void HeadRows(WdState s)
    {
        var p = Watchdog.PlayerBySid(s.Key[2..]); if (!p) return;
        R(RowKind.Btn, L.T("复活并回满血"), () => Watchdog.Revive(p));
    }

    static void ValuableRows(WdState s)
    {
        if (Watchdog.Page == 1)
        {
            Back();
            TeleportRows(s, p => Watchdog.TeleportValuable(s, p));
            return;
        }
        R(RowKind.Toggle, L.T("冻结"), () => s.VFreeze = !s.VFreeze, s.VFreeze);
        R(RowKind.Toggle, L.T("念力控制"), () => Watchdog.SetPsi(s, !s.Psi), s.Psi);
        // Shows the override price while one is set, otherwise the item's current value, or 0 when
        // there is no valuable.
        var shown = s.PriceOn ? s.Price : (s.Val ? s.Val.dollarValueCurrent : 0f);
        var pr = R(RowKind.Slider, L.T("价格") + "  " + Theme.C("$" + Mathf.RoundToInt(shown), s.PriceOn ? Theme.Gold : Theme.Grey));
        // Slider position is log base 10000 of price/100, so 100 maps to 0, 10,000 to 0.5 and
        // 1,000,000 to 1. Prices under 100 show at 0.
        pr.V = Mathf.Clamp01(Mathf.Log(Mathf.Max(shown, 100f) / 100f, 10000f));
        // Inverse mapping, rounded to a multiple of 100. For example, t = 0.5 gives 100·10000^0.5
        // = 10,000, and 10,000/100 = 100 rounds to 100, so the price is 10,000.
        pr.SetV = t => Watchdog.SetPriceUi(s, Mathf.Round(100f * Mathf.Pow(10000f, t) / 100f) * 100f);
        R(RowKind.Btn, L.T("恢复原价"), () => Watchdog.RestorePrice(s));
        R(RowKind.Btn, L.T("摧毁"), () => Watchdog.DestroyValuable(s), danger: true);
        R(RowKind.Nav, L.T("传送") + "  ›", () => Watchdog.GoPage(1));
    }

    // ---- panel menu: layout is computed from rows, draw lives in DrawMenu below;
    //      input: wheel = scroll or adjust slider, LMB = activate, RMB = back

    static int FirstSelectable(int from, int dir)
    {
        int n = _rows.Count;
        for (int i = 0; i < n; i++)
        {
            // Steps i rows from `from` in direction dir and wraps both ways. With n = 5, from = -1
            // and dir = -1, the first index is ((-1 % 5) + 5) % 5 = 4. If no row is selectable, it
            // returns 0.
            int idx = ((from + dir * i) % n + n) % n;
            if (Selectable(_rows[idx])) return idx;
        }
        return 0;
    }

    static void MenuInput(string menuKey, int page, System.Action? back)
    {
        if (_rows.Count == 0) return;
        // A new target key wipes all remembered rows. A page change on the same target stores the
        // old page's row first, and the new page restores its own row or starts at 0. Slider
        // adjust mode is always dropped on a change.
        if (_wdKeySeen != menuKey || _wdPageSeen != page)
        {
            // switching away from a page: remember the cursor row for it; entering a page, restore it
            if (_wdKeySeen == menuKey && _wdPageSeen >= 0) _wdCurByPage[_wdPageSeen] = _wdCur;
            else _wdCurByPage.Clear();
            _wdCur = _wdCurByPage.TryGetValue(page, out var rememberedRow) ? rememberedRow : 0;
            _wdKeySeen = menuKey; _wdPageSeen = page; _wdAdjust = false;
        }
        // The row list can shrink between frames, so the cursor is clamped, then moved forward
        // past heading and text rows.
        _wdCur = Mathf.Clamp(_wdCur, 0, _rows.Count - 1);
        if (!Selectable(_rows[_wdCur])) _wdCur = FirstSelectable(_wdCur, 1);
        var cur = _rows[_wdCur];

        float d = Input.mouseScrollDelta.y;
        if (_wdAdjust && cur.Kind == RowKind.Slider)
        {
            // In adjust mode each wheel notch moves the slider by 0.03 whatever the scroll
            // magnitude, and the value stays within 0..1.
            if (Mathf.Abs(d) > 0.01f) cur.SetV(Mathf.Clamp01(cur.V + Mathf.Sign(d) * 0.03f));
        }
        else if (Mathf.Abs(d) > 0.01f) _wdCur = FirstSelectable(_wdCur + (d > 0 ? -1 : 1), d > 0 ? -1 : 1);

        if (Input.GetMouseButtonDown(0))
        {
            // A left click on a slider only switches adjust mode on or off. The wheel then changes
            // the value instead of moving the cursor.
            if (cur.Kind == RowKind.Slider) _wdAdjust = !_wdAdjust;
            else if (cur.Click != null)
            {
                int pageBefore = page;
                cur.Click();
                // Saved under the page shown before the click, so returning from a page the click
                // opened puts the cursor back on this row.
                _wdCurByPage[pageBefore] = _wdCur;   // a click (incl. page nav) never loses your row
            }
        }
        if (Input.GetMouseButtonDown(1))
        {
            // A right click first leaves adjust mode. Only a second right click goes back, after
            // saving the row for this page.
            if (_wdAdjust) _wdAdjust = false;
            else if (back != null) { _wdCurByPage[page] = _wdCur; back(); }
        }
    }

    internal static void WatchdogPanelInput(WdState s)
    {
        BuildRows(s);
        // Right click on a sub-page returns to page 0. On page 0 it unlocks the target and closes
        // the panel.
        MenuInput(s.Key, Watchdog.Page, Watchdog.Page != 0 ? () => Watchdog.GoPage(0) : () => Watchdog.Unlock());
    }

    // ---- active-features list view ------
    static string? _wdListTarget => Watchdog.ListTarget;

    internal static void WatchdogListInput()
    {
        BuildListRows();
        var target = Watchdog.ListTarget;
        // The key includes the target, so opening a different entry starts with fresh cursor
        // memory. Page 1 is the entry detail and 0 the overview.
        MenuInput("list:" + target, target != null ? 1 : 0, target != null ? () => Watchdog.ListTarget = null : () => Watchdog.CloseList());
    }

    static void BuildListRows()
    {
        _rows.Clear();
        var list = Watchdog.Entries();
        var t = _wdListTarget;
        WdEntry? active = null;
        // If the chosen entry no longer exists, the target is cleared and the overview is built in
        // the same pass.
        if (t != null) { foreach (var e in list) if (e.Key == t) { active = e; break; } if (active == null) Watchdog.ListTarget = null; }

        if (active != null)
        {
            var e = active;
            // Every detail row carries the entry key.
            R(RowKind.Nav, "‹ " + L.T("返回"), () => Watchdog.ListTarget = null).Key = e.Key;
            R(RowKind.Head, e.Name).Key = e.Key;
            // One cancel button per active feature chip. Each calls that chip's own Cancel.
            foreach (var ch in e.Chips) { var c = ch; R(RowKind.Btn, c.Label + "   ✕", () => c.Cancel()).Key = e.Key; }
            R(RowKind.Btn, L.T("全部取消"), () => Watchdog.CancelAll(e), danger: true).Key = e.Key;
            // The feature-menu link is left out only for a player entry that has no current
            // candidate.
            if (e.Kind != WdKind.Player || Watchdog.CandOf(e.Key) != null)
                R(RowKind.Nav, L.T("打开功能菜单") + "  ›", () => Watchdog.Select(e.Key)).Key = e.Key;
        }
        else
        {
            // An empty overview is one text row, which draws the message but leaves nothing
            // selectable.
            if (list.Count == 0) { R(RowKind.Text, L.T("当前没有目标开着功能")); return; }
            foreach (var e in list)
            {
                // Each overview row opens its entry's detail page, shows its chip count as a badge
                // and is tinted by kind.
                var ee = e; var row = R(RowKind.Nav, ee.Name, () => Watchdog.ListTarget = ee.Key);
                row.Key = ee.Key; row.Badge = ee.Chips.Count.ToString(); row.Tint = KindColor(ee.Kind);
            }
        }
    }

    /// <summary>
    /// Text rows wrap at 212 per line, 14 per line plus 6. A 430-wide text needs ceil(2.03) = 3
    /// lines, which gives 48.
    /// </summary>
    static float RowH(Row r) => r.Kind switch
    {
        RowKind.Head => WdRow,
        RowKind.Text => 6f + Mathf.Max(1, Mathf.CeilToInt(TextW(_wdSmall, r.Text) / 212f)) * 14f,
        RowKind.Slider => 30f,
        _ => 30f,
    };

    /// <summary>
    /// Returns the exclusive end index of the rows that fit in bodyH from start, and their total
    /// height in used. The first row is always taken even if it alone is taller than bodyH.
    /// </summary>
    static int FitRows(int start, float bodyH, out float used)
    {
        used = 0f;
        int i = start;
        for (; i < _rows.Count; i++)
        {
            float h = RowH(_rows[i]);
            if (used + h > bodyH && i > start) break;
            used += h;
        }
        return i;
    }

    // Draws the rows built in _rows: title plate with an optional chip, the visible slice of rows
    // with the selected one highlighted, a scroll thumb and the hint rules at the bottom.
    static void DrawMenu(string title, string? sub, string? chip, Color chipColor,
                         (string key, string label)[] hints, float x, float y, float sw, float sh,
                         System.Action<Rect>? underlay)
    {
        // Measuring happens before the Repaint check, so the scroll offset is updated on every
        // event while painting happens only on Repaint.
        int n = _rows.Count; if (n == 0) return;
        SkinStyles();
        int sel = Mathf.Clamp(_wdCur, 0, n - 1);
        // The saved scroll is pulled back when the selection is above it, then moved forward one
        // row at a time until the selection falls inside the fitted slice.
        int start = Mathf.Clamp(Watchdog.Scroll, 0, n - 1);
        if (sel < start) start = sel;
        int endIdx = FitRows(start, WdBodyMax, out var used);
        while (sel >= endIdx && start < sel) { start++; endIdx = FitRows(start, WdBodyMax, out _); }
        Watchdog.Scroll = start;
        // Measured again to get `used` for the final start, because the loop above discards it.
        endIdx = FitRows(start, WdBodyMax, out used);

        const float hdrH = 46f;
        float rulesH = HintFlow(0, 0, 220f, hints, false) + ColGap;
        float h = hdrH + used + rulesH + 6f;
        // Keeps the panel fully on screen, with a 10 margin on the right and on the top and
        // bottom.
        x = Mathf.Min(x, sw - WdMenuW - 10f);
        y = Mathf.Clamp(y, 10f, sh - h - 10f);
        if (Event.current.type != EventType.Repaint) return;

        float op = Mathf.Clamp01(_wdOpenT);
        // Cubic ease-out of the open timer. _wdAlpha carries it to the draw helpers during this
        // draw and is reset to 1 at the end. The panel slides in from 14 to the right.
        float ease = 1f - Mathf.Pow(1f - op, 3f);
        _wdAlpha = ease;
        x += (1f - ease) * 14f;
        var rect = new Rect(x, y, WdMenuW, h);
        underlay?.Invoke(rect);
        RShadow(rect, 14);
        RFill(new Rect(rect.x - 1f, rect.y - 1f, rect.width + 2f, rect.height + 2f), new Color(1f, 1f, 1f, 0.16f), 15);          // edge
        RFill(rect, Alpha(WdGlass, 0.95f), 14);                                                                              // glass body

        // ---- title plate, plus the chip capsule (key or state text)
        var hdr = new Rect(rect.x, rect.y, rect.width, hdrH);
        RFill(hdr, new Color(1f, 1f, 1f, 0.05f), 14);
        RFill(new Rect(rect.x + 16f, rect.y + hdrH - 1f, rect.width - 32f, 1f), new Color(1f, 1f, 1f, 0.12f), 1);
        RFill(new Rect(rect.x + 16f, rect.y + hdrH - 2f, 28f, 2f), Alpha(Theme.Accent, 1f), 1);
        // A chip is 36..90 wide. The title rect shrinks by the chip width so the two do not
        // overlap.
        float chipW = string.IsNullOrEmpty(chip) ? 0f : Mathf.Clamp(TextW(_wdSmall, chip) + 14f, 36f, 90f);
        bool hasSub = !string.IsNullOrEmpty(sub);
        WdText(new Rect(rect.x + 16f, rect.y + (hasSub ? 6f : 11f), rect.width - 32f - chipW - 6f, 22f), title, _wdTitle, WdInk);
        if (hasSub) WdText(new Rect(rect.x + 16f, rect.y + 26f, rect.width - 32f - chipW, 16f), sub!, _wdSmall, WdDim);
        if (chipW > 0f)
        {
            var cr = new Rect(rect.xMax - chipW - 14f, rect.y + 12f, chipW, 20f);
            RFill(cr, Alpha(chipColor, 0.28f), 10);
            WdText(cr, chip!, _wdKey, Color.Lerp(chipColor, Color.white, 0.35f));
        }

        // ---- rows
        float yy = rect.y + hdrH + 2f;
        // Only the fitted slice is drawn, with each row inset by 8 and its height reduced by 2 to
        // leave a gap.
        for (int i = start; i < endIdx; i++)
        {
            float rh = RowH(_rows[i]);
            DrawRow(_rows[i], new Rect(rect.x + 8f, yy, rect.width - 16f, rh - 2f), i == sel);
            yy += rh;
        }

        // ---- scroll thumb
        if (n > endIdx - start)
        {
            float track = used - 4f;
            float th = Mathf.Max(18f, track * (endIdx - start) / n);
            // The thumb length follows the visible share, with a minimum of 18, and its offset
            // follows start over the largest possible start. For example, n = 10, 5 rows visible
            // and a 146 track give a 73 thumb at offset 73 when start = 5.
            float ty = (track - th) * ((float)start / (n - (endIdx - start)));
            RFill(new Rect(rect.xMax - 6f, rect.y + hdrH + 4f, 3f, track), new Color(1f, 1f, 1f, 0.08f), 2);
            RFill(new Rect(rect.xMax - 6f, rect.y + hdrH + 4f + ty, 3f, th), Alpha(Theme.Accent, 0.9f), 2);
        }

        // ---- hint rules: one dim row at the bottom
        RFill(new Rect(rect.x + 16f, rect.yMax - rulesH - 2f, rect.width - 32f, 1f), new Color(1f, 1f, 1f, 0.10f), 1);
        // The hint flow drawn here matches the one measured above with the drawing flag false, so
        // rulesH fits what is painted.
        HintFlow(rect.x + 14f, rect.yMax - rulesH + 6f, rect.width - 28f, hints, true);
        _wdAlpha = 1f;
    }
}
