/*
 * Draws the watchdog overlay and its settings tab with Unity IMGUI: beams from a menu panel to a
 * target's screen point, the per-target and enabled-list menus, menu rows, and small shapes.
 * TargetPoint maps a candidate's world position to a clamped screen point. DrawRay turns that
 * point into a glow beam, a core beam, moving dots, a halo and an optional name tag. DrawFPanel
 * and DrawListMenu pass DrawRay to DrawMenu as a callback that receives the menu box. The painters
 * RFill, Beam, WdText, Chevron and Cross multiply alpha by the shared _wdAlpha and restore
 * GUI.color, and GUI.matrix where they rotate. Rounded fills use per-radius textures cached in
 * _wdRound and _wdRoundStyle, and text styles are rebuilt when a stamp built from Theme.Stamp and
 * L.Lang changes.
 */
using System;
using UnityEngine;

namespace HostToolkit;

/// <summary>Game-style UI: cool colours, roomy layout, in-game Chinese labels.</summary>
// ═══ 看门狗 ═════════════════════════════════════════════════════════════════
// 不碰客户端的准星，只把指向怪物/玩家/头颅/道具的射线用 GUI 画出来，附带按键提示。
// 选中的目标会更亮。
// ═══════════════════════════════════════════════════════════════════════════
internal static partial class Ui
{
    // Key-cap hints shown at the bottom of a menu; a slider being adjusted has no "back".
    private static (string, string)[] MenuHints(string exitKey, bool adjusting)
    {
        string wheel = L.T("滚轮");
        // When not adjusting there are four pairs (select, confirm, back, exit); when adjusting,
        // select and confirm become adjust and done, and the right-button pair is dropped.
        if (!adjusting)
            return new[] { (wheel, L.T("选择")), (L.T("左键"), L.T("确定")), (L.T("右键"), L.T("返回")), (exitKey, L.T("退出")) };
        return new[] { (wheel, L.T("调整")), (L.T("左键"), L.T("完成")), (exitKey, L.T("退出")) };
    }

    // Screen point of a target, clamped to the edges; targets behind the camera are mirrored.
    private static bool TargetPoint(WdCand c, float sw, float sh, out Vector2 p, out bool onScreen)
    {
        // Both outs are set first, so a false return still leaves them at zero and false.
        p = Vector2.zero;
        onScreen = false;
        var cam = Esp.GameCam();
        if (!cam || c == null) return false;
        Vector3 v = cam.WorldToViewportPoint(c.Pos());
        // Viewport y grows upward while GUI y grows downward, hence 1 - v.y.
        float x = v.x, y = 1f - v.y;
        if (v.z < 0f) { x = 1f - x; y = 1f - y; }
        // The on-screen test uses a wider window (0.02 to 0.98, 0.03 to 0.97) than the clamp below
        // (0.03 to 0.97, 0.05 to 0.95), so a point near an edge can count as on screen yet still
        // be pulled inward.
        onScreen = v.z > 0f && x >= 0.02f && x <= 0.98f && y >= 0.03f && y <= 0.97f;
        x = Mathf.Clamp(x, 0.03f, 0.97f);
        y = Mathf.Clamp(y, 0.05f, 0.95f);
        // Example: with sw 1920, sh 1080 and viewport (0.5, 0.25) in front of the camera, y
        // becomes 0.75 and the point is (960, 810).
        p = new Vector2(x * sw, y * sh);
        return true;
    }

    private static void Beam(Vector2 a, Vector2 b, Color c, float width)
    {
        Vector2 d = b - a;
        float len = d.magnitude;
        // Segments under 2 px are skipped, since they would show nothing useful.
        if (len < 2f) return;
        var m = GUI.matrix; var prev = GUI.color;
        c.a *= _wdAlpha; GUI.color = c;
        // Rotating the GUI matrix about a by the segment's angle turns the horizontal strip drawn
        // from a with length len into the segment a to b; subtracting width/2 centres the strip on
        // the line.
        GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
        GUI.DrawTexture(new Rect(a.x, a.y - width / 2f, len, width), Texture2D.whiteTexture);
        // Without this restore, every later IMGUI call this frame would stay rotated and tinted.
        GUI.matrix = m; GUI.color = prev;
    }

    private static void DrawRay(Vector2 from, WdCand cand, float sw, float sh, bool bright, bool tag)
    {
        // Nothing is drawn when there is no camera or candidate; the on-screen flag is not needed
        // here.
        if (!TargetPoint(cand, sw, sh, out var to, out _)) return;
        Color kind = KindColor(cand.Kind);
        // Selected rays blend the accent with 35% of the kind colour, and others use the kind
        // colour at 70% alpha; k then halves every later alpha for unselected rays.
        Color col = bright ? Color.Lerp(Theme.Accent, kind, 0.35f) : Alpha(kind, 0.7f);
        float k = bright ? 1f : 0.5f;
        Beam(from, to, Alpha(col, 0.14f * k), bright ? 7f : 4f);   // glow
        Beam(from, to, Alpha(col, 0.9f * k), bright ? 1.6f : 1f);  // core
        Vector2 d = to - from;
        float len = d.magnitude;
        if (len > 30f)
        {
            // Dots travelling along the beam
            Vector2 dir = d / len;
            // The start offset cycles through 0 to 60 with unscaled time, so the dots keep moving
            // when the time scale is zero. Example: unscaledTime 1.25 on a bright ray gives 150 %
            // 60 = 30, so dots sit at 30, 90, 150 and so on while t < len - 8.
            for (float t = Time.unscaledTime * (bright ? 120f : 70f) % 60f; t < len - 8f; t += 60f)
            {
                Vector2 q = from + dir * t;
                RFill(new Rect(q.x - 2f, q.y - 2f, 4f, 4f), Alpha(col, 0.9f * k), 2);
            }
        }
        // The pulse swings between 0 and 1 only on bright rays, so the halo radius runs from 9 to
        // 12 there and stays at 6 otherwise.
        float pulse = bright ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f) : 0f;
        float halo = (bright ? 9f : 6f) + pulse * 3f;
        RFill(new Rect(to.x - halo, to.y - halo, halo * 2f, halo * 2f), Alpha(col, (bright ? 0.18f : 0.1f) * k), (int)halo);
        RFill(new Rect(to.x - 3.5f, to.y - 3.5f, 7f, 7f), Alpha(col, k), 4);
        if (tag && cand.Name != null)
        {
            // The tag is text width plus 14 px, clamped to 40 to 200 px, and x keeps it at least 6
            // px inside both screen edges.
            float w = Mathf.Clamp(TextW(_wdSmall, cand.Name) + 14f, 40f, 200f);
            float x = Mathf.Clamp(to.x - w / 2f, 6f, sw - w - 6f);
            // In the lower half of the screen the tag sits 30 px above the point; otherwise it
            // sits 14 px below.
            float y = to.y > sh * 0.5f ? to.y - 30f : to.y + 14f;
            var r = new Rect(x, y, w, 18f);
            RFill(r, new Color(0, 0, 0, bright ? 0.6f : 0.4f), 9);
            RFill(new Rect(r.x + 6f, r.y + 6f, 6f, 6f), Alpha(kind, k), 3);
            WdText(new Rect(r.x + 10f, r.y, r.width - 10f, r.height), cand.Name, _wdSmall, bright ? Color.white : WdDim);
        }
    }

    private static void DrawFPanel(WdState s, float cx, float cy, float sw, float sh, float scale)
    {
        BuildRows(s);
        WdCand cand = Watchdog.FindCand(s.Key);
        // Page 0 gets no subtitle; every other page is named by PageName for this kind.
        string page = Watchdog.Page == 0 ? null : PageName(s.Kind, Watchdog.Page);
        // The callback starts the ray 22 px below the box's top-left corner, always bright and
        // with no tag.
        DrawMenu(s.Name, page, KindName(s.Kind), KindColor(s.Kind),
            MenuHints(Keys.KeyName(Watchdog.Key.Value), _wdAdjust), cx + 28f, cy - 20f, sw, sh,
            box => DrawRay(new Vector2(box.x, box.y + 22f), cand, sw, sh, true, false));
    }

    private static string PageName(WdKind kind, int page)
    {
        // Enemy pages: 1 is control, 2 is lock, any other is teleport. Player pages: 1 is
        // teleport, any other is punishment. Every other kind gets teleport whatever the page.
        if (kind == WdKind.Enemy)
            return page switch
            {
                1 => L.T("控制"),
                2 => L.T("锁定"),
                _ => L.T("传送")
            };
        if (kind == WdKind.Player)
            return page == 1 ? L.T("传送") : L.T("惩罚");
        return L.T("传送");
    }

    private static void DrawListMenu(float cx, float cy, float sw, float sh, float scale)
    {
        BuildListRows();
        var list = Watchdog.Entries();
        string target = Watchdog.ListTarget;
        // With a ListTarget that key is the selection; otherwise it is the key of the row at
        // _wdCur, clamped into range. With no target and no rows it stays null.
        string selKey = target;
        if (selKey == null && _rows.Count > 0)
            selKey = _rows[Mathf.Clamp(_wdCur, 0, _rows.Count - 1)].Key;
        WdEntry sel = null;
        // Every entry is scanned, so if keys repeat the last match wins.
        foreach (var en in list)
            if (en.Key == selKey) sel = en;
        // The title shows the entry's name only when a target is set and found; the count subtitle
        // appears only in the untargeted view with at least one entry.
        string title = sel != null && target != null ? sel.Name : L.T("已启用");
        string sub = target != null ? null
            : list.Count > 0 ? L.F("{0} 个目标开着功能", new object[] { list.Count }) : null;
        string kindName = sel != null && target != null ? KindName(sel.Kind) : null;
        // The tint follows the selected entry's kind even when no target is set.
        Color tint = sel != null ? KindColor(sel.Kind) : Theme.Accent;
        DrawMenu(title, sub, kindName, tint, MenuHints(Keys.KeyName(Watchdog.ListKey.Value), false),
            cx + 28f, cy - 20f, sw, sh, box =>
            {
                int n = 0;
                foreach (var en in list)
                {
                    // With a target set, only that entry's ray and brackets are drawn.
                    if (target != null && en.Key != target) continue;
                    WdCand cand = Watchdog.CandOf(en.Key);
                    // Entries with no current candidate are skipped and do not advance n, so the
                    // fan-out below counts only drawn rays.
                    if (cand == null) continue;
                    bool isSel = en.Key == selKey;
                    // Example: rays 0 to 5 start at +0, +4 and so on up to +20 px, and ray 6 wraps
                    // back to +0.
                    float y = box.y + 22f + n % 6 * 4f;   // fan out the start points a little
                    DrawRay(new Vector2(box.x, y), cand, sw, sh, isSel, true);
                    // Brackets are drawn only when ScreenRect yields a rectangle; the selected one
                    // is brighter, thicker and longer.
                    if (ScreenRect(cand, scale, out var sr))
                    {
                        Color kc = KindColor(cand.Kind);
                        Brackets(sr, Alpha(isSel ? Color.Lerp(Theme.Accent, kc, 0.35f) : kc, isSel ? 0.95f : 0.4f),
                            isSel ? 2.5f : 1.5f, isSel ? 14f : 9f);
                    }
                    n++;
                }
            });
    }

    private static void DrawRow(Row r, Rect rect, bool selected)
    {
        // Heading rows draw dim small text, then a faint 1 px rule from just past the text toward
        // the right edge, with a width never below zero.
        if (r.Kind == RowKind.Head)
        {
            WdText(new Rect(rect.x + 8f, rect.y + 4f, rect.width - 16f, 16f), r.Text, _wdSmall, WdDim);
            RFill(new Rect(rect.x + 8f + TextW(_wdSmall, r.Text) + 6f, rect.y + ColGap,
                Mathf.Max(0f, rect.width - TextW(_wdSmall, r.Text) - 30f), 1f), new Color(1, 1, 1, 0.1f), 1);
            return;
        }
        if (r.Kind == RowKind.Text)
        {
            WdText(new Rect(rect.x + 6f, rect.y, rect.width - ColGap, rect.height), r.Text, _wdWrap, WdDim);
            return;
        }
        // A back row is a Nav row whose text starts with ‹; the glyphs in the text are replaced by
        // drawn shapes further down.
        bool back = r.Kind == RowKind.Nav && r.Text.StartsWith("‹");
        Color bg;
        // The selected background is danger-red for danger rows, else the accent, slightly
        // stronger while a slider is being adjusted; picked rows get a faint accent, and all
        // others a faint white.
        if (selected)
            bg = r.Danger ? Alpha(Theme.Danger, 0.85f) : Alpha(Theme.Accent, _wdAdjust && r.Kind == RowKind.Slider ? 0.95f : 0.82f);
        else if (r.Kind == RowKind.Pick && r.On)
            bg = Alpha(Theme.Accent, 0.22f);
        else
            bg = new Color(1, 1, 1, 0.06f);
        RFill(rect, bg, 8);
        Color ink = selected ? Color.white : r.Danger ? new Color(1f, 0.5f, 0.46f) : WdInk;
        float tx = rect.x + ColGap;
        if (r.Tint.HasValue)
        {
            RFill(new Rect(tx, rect.y + rect.height / 2f - 3.5f, 7f, 7f), Alpha(r.Tint.Value, 1f), 4);
            tx += 14f;
        }
        string label = r.Text;
        if (back) label = label.TrimStart('‹', ' ');
        // Only these exact spaced suffixes are removed; the chevron, cross and dot are drawn as
        // shapes instead.
        label = label.Replace("  ›", "").Replace("   ✕", "").Replace("  ●", "");
        // The dot test reads r.Text, because the label no longer holds ●.
        bool dot = r.Text.Contains("●");
        // Right-hand space is kept for the control: 46 px for the switch, 30 px for a chevron,
        // cross or dot, otherwise ColGap. A badge adds its text width plus 18 px.
        float reserve = r.Kind == RowKind.Toggle ? 46f : r.Kind == RowKind.Nav || r.Kind == RowKind.Btn || r.Kind == RowKind.Pick ? 30f : ColGap;
        if (!string.IsNullOrEmpty(r.Badge)) reserve += TextW(_wdSmall, r.Badge) + 18f;
        if (back)
        {
            Chevron(new Vector2(rect.x + ColGap, rect.y + rect.height / 2f), false, selected ? Color.white : WdDim);
            tx += ColGap;
        }
        // Slider rows put their full text on a 16 px line at the top, leaving the bottom for the
        // track.
        if (r.Kind == RowKind.Slider)
            WdText(new Rect(rect.x + 4f, rect.y - 1f, rect.width - 8f, 16f), r.Text, _wdLabel, ink);
        else
            WdText(new Rect(tx - 8f, rect.y, rect.xMax - tx - reserve + 8f, rect.height), label, _wdLabel, ink);
        float mid = rect.y + rect.height / 2f;
        switch (r.Kind)
        {
            case RowKind.Toggle:
                PillSwitch(new Rect(rect.xMax - 40f, mid - 8f, 30f, 16f), r.On, selected);
                break;
            case RowKind.Nav:
                // Back rows only get the leading chevron drawn above.
                if (back) break;
                if (dot)
                    RFill(new Rect(rect.xMax - 34f, mid - 3f, 6f, 6f), Alpha(Theme.Ok, 1f), 3);
                if (!string.IsNullOrEmpty(r.Badge))
                {
                    float bw = TextW(_wdSmall, r.Badge) + ColGap;
                    var br = new Rect(rect.xMax - 26f - bw, mid - 9f, bw, 18f);
                    RFill(br, selected ? new Color(1, 1, 1, 0.25f) : new Color(1, 1, 1, 0.1f), 9);
                    WdText(br, r.Badge, _wdKey, Color.white);
                }
                Chevron(new Vector2(rect.xMax - 16f, mid), true, selected ? Color.white : WdDim);
                break;
            case RowKind.Btn:
                // The cross appears only when the row text holds ✕.
                if (r.Text.Contains("✕"))
                    Cross(new Vector2(rect.xMax - 18f, mid), selected ? Color.white : new Color(1f, 0.5f, 0.46f));
                break;
            case RowKind.Pick:
                if (r.On)
                    RFill(new Rect(rect.xMax - WdRow, mid - 5f, 10f, 10f), Alpha(Theme.Ok, 1f), 5);
                break;
            case RowKind.Slider:
                var track = new Rect(rect.x + ColGap, rect.yMax - 11f, rect.width - WdRow, 4f);
                RFill(track, new Color(1, 1, 1, selected ? 0.3f : 0.15f), 2);
                // The fill is track.width * V, never under 4 px, and the knob's left edge sits 6
                // px before that point. Example: a 200 px track with V 0.25 fills 50 px, and the
                // knob starts at track.x + 44.
                RFill(new Rect(track.x, track.y, Mathf.Max(4f, track.width * r.V), track.height), selected ? Color.white : Theme.Accent, 2);
                RFill(new Rect(track.x + track.width * r.V - 6f, track.y - 4f, ColGap, ColGap), Color.white, 6);
                break;
        }
    }

    private static void WrapStyles()
    {
        // Packs theme and language into one int; multiplying by 8 keeps them apart while L.Lang
        // stays below 8. Example: Stamp 3 and Lang 1 give 25.
        int stamp = Theme.Stamp * 8 + L.Lang;
        // Styles are rebuilt only when missing or when the stamp changed, not on every GUI pass.
        if (_wdBodyWrap != null && stamp == _wdWrapStamp) return;
        _wdWrapStamp = stamp;
        _wdBodyWrap = new GUIStyle(Theme.Body) { wordWrap = true, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft };
        _wdNoteWrap = new GUIStyle(Theme.Small) { wordWrap = true, clipping = TextClipping.Clip, alignment = TextAnchor.UpperLeft };
    }

    // A tab. Panels allow at most 2 columns; every group's switches are the tab's first
    // entries, optional values follow below — and cards are pairs (heading + explanation) read by 瀑布流.
    private static void TabWatchdog()
    {
        WrapStyles();
        // Without owner rights a warning card is shown; with rights but not host, a notice depends
        // on RemoteSupported. The cards below are drawn in every case.
        if (!Net.OwnerCanAct)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(
                Theme.C(L.T("仅房主和房主权限可用  "), Theme.Orange)
                + L.T("需要房主给你房主权限才能使用看门狗。"),
                _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            GUILayout.EndVertical();
        }
        else if (!Watchdog.IsHost)
        {
            GUILayout.BeginVertical(Theme.CardS);
            if (Watchdog.RemoteSupported)
                GUILayout.Label(
                    Theme.C(L.T("由房主代为执行  "), Theme.Ok)
                    + L.T("你不是主机，所有功能都会发给当前主机执行，操作手感和自己当主机时一样。"),
                    _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            else
                GUILayout.Label(
                    Theme.C(L.T("主机版本太旧  "), Theme.Danger)
                    + L.T("当前主机的模组版本不认识看门狗的远程功能，冻结、念力、控制、锁定、驯化、改价这些不会有反应。请让主机把模组更新到最新版本（至少 1.0.12）。"),
                    _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            GUILayout.EndVertical();
        }
        Masonry(2,
        (260f, () => {
            CardBegin(L.T("看门狗"), null);
            GUILayout.Label(L.T("准星对准怪物、玩家、死亡头颅、贵重物品时，旁边显示快捷键；按下后锁定并出功能面板"),
                _wdNoteWrap, GUILayout.Width(ContentW - 60f));
            // Copied into a local because SelfRow takes it by ref; the value is written back on
            // every pass.
            bool on = Watchdog.Enabled.Value;
            SelfRow(L.T("启用看门狗"), L.T("关闭后不再识别目标，已开的功能也会全部取消"), ref on);
            Watchdog.Enabled.Value = on;
            KeyRow(L.T("锁定快捷键"), "wd", Watchdog.Key.Value);
            KeyRow(L.T("已启用列表快捷键"), "wdl", Watchdog.ListKey.Value);
            Watchdog.Range.Value = SliderRow(L.T("识别距离"), Watchdog.Range.Value, 5f, 100f, "{0:0} m", 40f);
            CardEnd();
        }),
        (230f, () => {
            CardBegin(L.T("使用说明"), null);
            GUILayout.Label(L.T("1. 准星对准目标，按锁定键锁定，再按一次取消"),
                _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            GUILayout.Label(L.T("2. 锁定后不会出现鼠标：滚轮上下选择，左键确定，右键返回，再按一次锁定键退出"),
                _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            GUILayout.Label(L.T("3. 每个目标的功能各自独立；要看哪些目标开着功能、要取消，按已启用列表快捷键（默认 Y）呼出菜单，滚轮选、左键点"),
                _wdBodyWrap, GUILayout.Width(ContentW - 60f));
            GUILayout.Label(L.T("提示：锁定键和发射快捷键相同时，指着目标时优先给看门狗"),
                _wdNoteWrap, GUILayout.Width(ContentW - 60f));
            CardEnd();
        }),
        (200f, () => {
            CardBegin(L.T("当前已启用"), null);
            var entries = Watchdog.Entries();
            // An empty list shows a "none" line and no rows.
            if (entries.Count == 0)
                GUILayout.Label(L.T("当前：无"), Theme.Small);
            foreach (var en in entries)
            {
                HBegin(Theme.Row);
                GUILayout.BeginVertical();
                GUILayout.Label(en.Name, Theme.Body, GUILayout.MaxWidth(ContentW - 220));
                GUILayout.Label(string.Join("  ", System.Linq.Enumerable.Select(en.Chips, c => c.Label)), _wdNoteWrap,
                    GUILayout.Width(ContentW - 220));
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                // Cancels every function on this one entry.
                if (Btn(L.T("全部取消"), Theme.BtnS, 90f)) Watchdog.CancelAll(en);
                HEnd();
            }
            CardEnd();
        }));
    }

    private static GUIStyle RoundStyle(int r)
    {
        // A cached style is reused only while its texture is still alive; a destroyed Unity
        // texture tests false, so it gets rebuilt.
        if (_wdRoundStyle.TryGetValue(r, out var cached) && cached.normal.background) return cached;
        // Each side holds a corner of radius r plus a 4 px middle that the style can stretch.
        int size = r * 2 + 4;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color[size * size];
        float c = size / 2f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // dx and dy measure how far the pixel centre lies beyond an inner rectangle inset
                // by r.
                float dx = Mathf.Abs(x + 0.5f - c) - (c - r);
                float dy = Mathf.Abs(y + 0.5f - c) - (c - r);
                // In a corner region (both positive) the distance is Euclidean; elsewhere the
                // larger axis distance gives straight edges.
                float dist = dx > 0 && dy > 0 ? Mathf.Sqrt(dx * dx + dy * dy) : Mathf.Max(dx, dy);
                // Example: with r 4, a pixel at distance 4 gets alpha 0.5 and one at 3.5 gets full
                // alpha.
                float a = Mathf.Clamp01(r - dist + 0.5f);       // coverage → antialiased edge
                px[y * size + x] = new Color(1, 1, 1, a);
            }
        }
        tex.SetPixels(px); tex.Apply();
        _wdRound[r] = tex;
        // A border of r + 1 on each side keeps the corners unscaled while the middle stretches to
        // any rect size.
        var st = new GUIStyle
        {
            border = new RectOffset(r + 1, r + 1, r + 1, r + 1),
            overflow = new RectOffset(),
            normal = { background = tex }
        };
        _wdRoundStyle[r] = st;
        return st;
    }

    private static void RFill(Rect rect, Color c, int radius = 8)
    {
        // Skips invisible colours and rects thinner than 1 px.
        if (c.a <= 0.001f || rect.width < 1f || rect.height < 1f) return;
        // The radius is clamped to half the shorter side so the corners never overlap. Example: a
        // 30 by 10 rect asked for 8 gets 5. Each distinct radius builds and caches its own
        // texture.
        radius = Mathf.Clamp(radius, 1, Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) / 2f));
        var prev = GUI.color;
        c.a *= _wdAlpha; GUI.color = c;
        RoundStyle(radius).Draw(rect, GUIContent.none, false, false, false, false);
        GUI.color = prev;
    }

    // Drop shadow: stacked, falling off fast (a card should rest a little, not float).
    private static void RShadow(Rect rect, int radius)
    {
        // Three layers run from the outermost inward, with offsets 9, 6 and 3 px, each 0.07 alpha
        // and moved 3 px down, so overlaps darken toward the card.
        for (int i = 3; i >= 1; i--)
        {
            float off = i * 3f;
            RFill(new Rect(rect.x - off, rect.y - off + 3f, rect.width + off * 2f, rect.height + off * 2f),
                new Color(0, 0, 0, 0.07f), radius + (int)off);
        }
    }

    private static void WdText(Rect r, string text, GUIStyle st, Color c)
    {
        var prev = GUI.color;
        c.a *= _wdAlpha; GUI.color = c;
        GUI.Label(r, text, st);
        GUI.color = prev;
    }

    // Rebuilt whenever the theme or the language changes.
    private static void SkinStyles()
    {
        int stamp = Theme.Stamp * 8 + L.Lang;
        // _wdTitle serves as the null check for the whole set, which is rebuilt together from
        // _wdLabel and _wdSmall.
        if (_wdTitle != null && stamp == _wdSkinStamp) return;
        _wdSkinStamp = stamp;
        _wdTitle = new GUIStyle(_wdLabel) { fontSize = 15, fontStyle = FontStyle.Bold, padding = new RectOffset() };
        _wdKey = new GUIStyle(_wdSmall) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, padding = new RectOffset() };
        _wdWrap = new GUIStyle(_wdSmall) { wordWrap = true, alignment = TextAnchor.UpperLeft,
            clipping = TextClipping.Overflow, padding = new RectOffset(2, 2, 2, 2) };
        _wdRight2 = new GUIStyle(_wdSmall) { alignment = TextAnchor.MiddleRight, padding = new RectOffset() };
        WhiteInk(_wdTitle);
        WhiteInk(_wdKey);
        WhiteInk(_wdWrap);
        WhiteInk(_wdRight2);
    }

    // Tint per kind: enemies read as hostile, players friendly, head/item neutral.

    private static Color KindColor(WdKind k) => k switch
    {
        WdKind.Enemy => new Color(1f, 0.42f, 0.38f),
        WdKind.Player => new Color(0.40f, 0.70f, 1f),
        WdKind.Head => new Color(0.75f, 0.55f, 1f),
        _ => new Color(1f, 0.8f, 0.3f)
    };

    /// <summary>
    /// Any kind not listed, like the colour default, is treated as a valuable item.
    /// </summary>
    private static string KindName(WdKind k) => k switch
    {
        WdKind.Enemy => L.T("怪物"),
        WdKind.Player => L.T("玩家"),
        WdKind.Head => L.T("死亡头颅"),
        _ => L.T("贵重物品")
    };

    private static float KeyCap(float x, float y, string key, bool draw, bool strong = false)
    {
        // Strong caps are at least WdRow wide and plain caps at least 18 px, else text plus
        // padding. With draw false the call only measures.
        float w = Mathf.Max(strong ? WdRow : 18f, TextW(_wdKey, key) + (strong ? 14f : 10f));
        if (draw)
        {
            var r = new Rect(x, y, w, strong ? 20f : 16f);
            RFill(r, strong ? Alpha(Theme.Accent, 1f) : new Color(1, 1, 1, 0.2f), strong ? 6 : 5);
            WdText(r, key, _wdKey, Color.white);
        }
        return w;
    }

    // A row of key-cap + action hints, wrapped under each other.
    private static float HintFlow(float x, float y, float width, (string, string)[] hints, bool draw)
    {
        float ox = x, oy = y;
        foreach (var h in hints)
        {
            // Same width rule as a plain KeyCap, so the measured layout matches what is drawn.
            float kw = Mathf.Max(18f, TextW(_wdKey, h.Item1) + 10f);
            float aw = TextW(_wdSmall, h.Item2) + 2f;
            // Wraps to a new 20 px line when the pair will not fit, except at a line start, so an
            // oversized pair still gets placed.
            if (ox > x && ox + kw + 4f + aw > x + width) { ox = x; oy += 20f; }
            if (draw)
            {
                KeyCap(ox, oy, h.Item1, true);
                WdText(new Rect(ox + kw + 2f, oy - 1f, aw + 6f, 18f), h.Item2, _wdSmall, WdDim);
            }
            ox += kw + 4f + aw + 8f;
        }
        // Returns the height used, 20 px per line. Example: hints spread over two lines give 40.
        return oy + 20f - y;
    }

    // Chevrons/crosses are drawn as rotated strokes.
    private static void Chevron(Vector2 c, bool right, Color col, float size = 4f)
    {
        var m = GUI.matrix; var prev = GUI.color;
        col.a *= _wdAlpha; GUI.color = col;
        Vector2 pivot = new(c.x + (right ? size * 0.5f : -size * 0.5f), c.y);
        // Both strokes start at one pivot and are rotated by +a and -a, so 135 makes the arms open
        // to the left and point right, and 45 does the reverse.
        float a = right ? 135f : 45f;
        GUIUtility.RotateAroundPivot(a, pivot);
        GUI.DrawTexture(new Rect(pivot.x, pivot.y - 0.75f, size * 1.4f, 1.5f), Texture2D.whiteTexture);
        // The matrix is reset between strokes so the second rotation is not stacked on the first.
        GUI.matrix = m;
        GUIUtility.RotateAroundPivot(-a, pivot);
        GUI.DrawTexture(new Rect(pivot.x, pivot.y - 0.75f, size * 1.4f, 1.5f), Texture2D.whiteTexture);
        GUI.matrix = m; GUI.color = prev;
    }

    private static void Cross(Vector2 c, Color col, float size = 4f)
    {
        var m = GUI.matrix; var prev = GUI.color;
        col.a *= _wdAlpha; GUI.color = col;
        // One 45 degree rotation turns a horizontal and a vertical bar into an X.
        GUIUtility.RotateAroundPivot(45f, c);
        GUI.DrawTexture(new Rect(c.x - size, c.y - 0.75f, size * 2f, 1.5f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(c.x - 0.75f, c.y - size, 1.5f, size * 2f), Texture2D.whiteTexture);
        GUI.matrix = m; GUI.color = prev;
    }

    private static void PillSwitch(Rect r, bool on, bool selected)
    {
        var track = on ? Alpha(Theme.Ok, 0.95f) : new Color(1, 1, 1, selected ? 0.3f : 0.2f);
        // A radius of half the height rounds the ends fully; the knob is height - 4 square, inset
        // 2 px, and sits at the right when on. Example: 30 by 16 gives a 12 px knob at xMax - 14.
        RFill(r, track, Mathf.FloorToInt(r.height / 2));
        float kr = r.height - 4; float kx = on ? r.xMax - kr - 2 : r.x + 2;
        RFill(new Rect(kx, r.y + 2, kr, kr), Color.white, Mathf.FloorToInt(kr / 2));
    }
}
