/*
 * Draws the mod window's fun, lobby and log tabs, plus two on-screen markers for the pull and swap
 * targets. TabFun binds key rows, switches, chips and sliders straight to Fun's config entries,
 * writing each widget's result back on every GUI pass. DrawPullTarget and DrawSwapTarget draw only
 * on Repaint events while the window is closed, boxing the chosen target and labelling it with a
 * name pill. TabLobby drives LobbyBrowser through Refresh and Join, laying regions and rooms out
 * in two side-by-side scroll views; it narrows the shared _colW for each column and restores it
 * when both are drawn. TabLog builds player filter chips from ActLog entries and lists the
 * matching entries backwards from the end of the list, drawing at most 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit;

internal static partial class Ui
{
    // ==================================================================== 功能页
    private static void TabFun()
    {
        // Without owner rights a notice card explains the limit, and a non-host with rights is
        // told actions run on the host; either way the setting cards below are still drawn and
        // editable.
        if (!Net.OwnerCanAct)
        {
            UnityEngine.GUILayout.BeginVertical(Theme.CardS);
            UnityEngine.GUILayout.Label(Theme.C(L.T("仅房主和房主权限可用  "), Theme.Orange) +
                                       L.T("这些功能都由主机执行，需要房主给你房主权限。"), Theme.Small,
                UnityEngine.GUILayout.Width(ContentW - 60f));
            UnityEngine.GUILayout.Label(L.T("准星传送、翅膀常显、眼睛变色所有人都能用，不需要房主权限。"), Theme.Small,
                UnityEngine.GUILayout.Width(ContentW - 60f));
            UnityEngine.GUILayout.EndVertical();
        }
        else if (!Watchdog.IsHost)
        {
            UnityEngine.GUILayout.BeginVertical(Theme.CardS);
            UnityEngine.GUILayout.Label(Theme.C(L.T("你不是主机  "), Theme.Orange) +
                                       L.T("功能会发给当前主机执行，主机也要装 1.1.3 才行。"), Theme.Small,
                UnityEngine.GUILayout.Width(ContentW - 60f));
            UnityEngine.GUILayout.EndVertical();
        }

        Masonry(2, (230f, delegate
        {
            CardBegin(L.T("快捷键"), L.T("都可以改，Esc 取消，Backspace 清除"));
            // Each key row pairs a distinct string id with the current value of its bound key
            // entry.
            KeyRow(L.T("附身武器发射（按一下一个，按住全部）"), "funE", Fun.KeyAct.Value);
            KeyRow(L.T("万象天引（按住）"), "funZ", Fun.KeyPull.Value);
            KeyRow(L.T("神罗天征"), "funX", Fun.KeyPush.Value);
            KeyRow(L.T("无下限（开关）"), "funJ", Fun.KeyRepel.Value);
            KeyRow(L.T("无量空处（再按收起）"), "funK", Fun.KeyVoid.Value);
            KeyRow(L.T("天手力"), "funSwap", Fun.KeySwap.Value);
            KeyRow(L.T("准星传送"), "funDrill", Fun.KeyDrill.Value);
            CardEnd();
        }), (420f, delegate
        {
            CardBegin(L.T("附身武器"), L.T("开着时这些武器不能被拿、被拖、被收进物品栏；按发射键让它们攻击准星处"));
            FunSwitch(L.T("远程武器附身"), L.T("左右各三把漂浮的枪，一直朝向准星，穿透一切；按一下随机一把开火，按住全部开火；法杖直接发射"), Fun.OnGuns);
            if (Fun.OnGuns.Value)
            {
                UnityEngine.GUILayout.Label(L.T("附身的武器"), Theme.Small);
                // The array has 10 slots, and the loop fills indices 0 through Fun.GunMax from
                // Fire.Names; any slots past GunMax stay null.
                var zn = new string[10];
                for (var gi = 0; gi <= Fun.GunMax; gi++) zn[gi] = Fire.Names[gi];
                // The stored index is clamped into 0..GunMax before display, so a saved 12 with
                // GunMax 5 shows and is written back as 5.
                Fun.GunKind.Value = Theme.Chips(UnityEngine.Mathf.Clamp(Fun.GunKind.Value, 0, Fun.GunMax), L.TA(zn),
                    ContentW - 30f);
            }
            FunSwitch(L.T("近战武器附身"), L.T("左右各三把同一种近战武器，穿透一切；按一下派一把去准星处（最远 10 米）抡几下再回来，连按一把一把上，按住全部上"), Fun.OnMelee);
            if (Fun.OnMelee.Value)
            {
                UnityEngine.GUILayout.Label(L.T("附身的近战武器"), Theme.Small);
                // ItemChips receives the candidate list and the current name and returns the
                // chosen name, which goes straight back into the config entry.
                Fun.MeleeName.Value = ItemChips(Fun.MeleeItems(), Fun.MeleeName.Value);
            }
            FunSwitch(L.T("投掷物附身"), L.T("六个同一种投掷物绕着你转（1.3 米，顺时针匀速，幽灵状态不会碰到任何东西）；按一下发射飘到正前方的那一个，按住连续发射；发射后恢复正常，碰到东西立刻爆炸，炸完原地补一个"), Fun.OnThrow);
            if (Fun.OnThrow.Value)
            {
                UnityEngine.GUILayout.Label(L.T("附身的投掷物"), Theme.Small);
                Fun.ThrowName.Value = ItemChips(Fun.GrenadeItems(), Fun.ThrowName.Value);
            }
            CardEnd();
        }), (380f, delegate
        {
            CardBegin(L.T("技能"), L.T("每个技能单独开关，打开后才响应快捷键"));
            FunSwitch(L.T("万象天引"), L.T("按住快捷键，把准星指着的目标（怪物、玩家、物品、武器）吸到面前 1 米，松开放下"), Fun.OnPull);
            FunSwitch(L.T("神罗天征"), L.T("按一下，以你为中心向外爆发，把周围所有东西弹开，持续 3 秒，范围 6 米"), Fun.OnPush);
            FunSwitch(L.T("无下限"), L.T("按一下快捷键开启，再按一下关闭；开着时一直把靠近的东西推开，不让进入范围；范围会画出来"), Fun.OnRepel);
            if (Fun.OnRepel.Value)
                Fun.RepelR.Value = UnityEngine.Mathf.Round(SliderRow(L.T("无下限半径"), Fun.RepelR.Value, 1f, 10f, "{0:0} m", 3f));
            FunSwitch(L.T("无量空处"), L.T("在你按下的位置展开领域，里面除武器外的东西全部冻住，只有你能动；领域不会跟着你走"), Fun.OnVoid);
            FunSwitch(L.T("天手力"), L.T("按一下快捷键，和准星指着的目标（怪物、玩家、物品、武器）交换位置；目标同样由准星选中并画框"), Fun.OnSwap);
            FunSwitch(L.T("准星传送"),
                L.T("按一下快捷键，直接传送到准星指着的地面或物体表面；自己传自己，不需要房主权限"), Fun.OnDrill);
            if (Fun.OnDrill.Value)
                Fun.DrillR.Value =
                    UnityEngine.Mathf.Round(SliderRow(L.T("传送距离"), Fun.DrillR.Value, 5f, 100f, "{0:0} m", 40f));
            // This slider is drawn after the teleport slider, so it sits below every switch even
            // though its switch comes earlier.
            if (Fun.OnVoid.Value)
                Fun.VoidR.Value =
                    UnityEngine.Mathf.Round(SliderRow(L.T("无量空处半径"), Fun.VoidR.Value, 3f, 20f, "{0:0} m", 10f));
            CardEnd();
        }));
    }

    private static void DrawPullTarget(float scale)
    {
        // IMGUI sends several event types per frame, and drawing here only on Repaint keeps the
        // marker from being processed on layout and input passes.
        if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
        if (Ui.Open || !Fun.OnPull.Value) return;
        var c = Fun.PullTarget;
        // Nothing is drawn without a target or without owner rights, even if pull is switched on.
        if (c == null || !Net.OwnerCanAct) return;
        // Both style sets are prepared before _wdSmall is measured and used below.
        WdStyles();
        SkinStyles();
        // When ScreenRect yields no rectangle for the target, the marker is skipped for this
        // frame.
        if (!ScreenRect(c, scale, out var r)) return;
        // Items and props share one fixed cyan, and every other kind takes its color from
        // KindColor.
        var col = c.Kind == WdKind.Item || c.Kind == WdKind.Prop
            ? new UnityEngine.Color(0.50f, 0.90f, 1f)
            : KindColor(c.Kind);
        var held = Fun.PullHeldLocal;
        // While the pull is held locally, the brackets go fully opaque and thicker (2.5 instead of
        // 1.5 at alpha 0.7).
        Brackets(r, Alpha(col, held ? 1f : 0.7f), held ? 2.5f : 1.5f, 12f);
        var text = c.Name;
        // The pill is the text width plus 22, kept within 50..220: a 100 px name gives 122, and a
        // 10 px name is widened to 50.
        var tw = UnityEngine.Mathf.Clamp(TextW(_wdSmall, text) + 22f, 50f, 220f);
        // The 18 px pill sits 22 px above the box top, which leaves a 4 px gap.
        var pill = new UnityEngine.Rect(r.x, r.y - 22f, tw, 18f);
        RFill(pill, new UnityEngine.Color(0, 0, 0, 0.6f), 9);
        // The 6×6 dot with corner radius 3 starts 6 px down, so its centre lands at 9, halfway
        // down the 18 px pill.
        RFill(new UnityEngine.Rect(pill.x + 7f, pill.y + 6f, 6f, 6f), col, 3);
        WdText(new UnityEngine.Rect(pill.x + 12f, pill.y, pill.width - 12f, pill.height), text, _wdSmall,
            UnityEngine.Color.white);
    }

    private static void DrawSwapTarget(float scale)
    {
        if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
        // Swap's marker is suppressed whenever pull is enabled, so the two target markers never
        // draw at the same time.
        if (Ui.Open || !Fun.OnSwap.Value || Fun.OnPull.Value) return;
        var c = Fun.SwapTarget;
        if (c == null || !Net.OwnerCanAct) return;
        WdStyles();
        SkinStyles();
        if (!ScreenRect(c, scale, out var r)) return;
        var col = new UnityEngine.Color(0.45f, 0.95f, 1f);
        Brackets(r, Alpha(col, 0.85f), 1.8f, 12f);
        var text = "⇄ " + c.Name;
        // The same width rule as the pull pill applies here, but the cap is 240 to leave room for
        // the arrow prefix.
        var tw = UnityEngine.Mathf.Clamp(TextW(_wdSmall, text) + 22f, 50f, 240f);
        var pill = new UnityEngine.Rect(r.x, r.y - 22f, tw, 18f);
        RFill(pill, new UnityEngine.Color(0, 0, 0, 0.6f), 9);
        RFill(new UnityEngine.Rect(pill.x + 7f, pill.y + 6f, 6f, 6f), col, 3);
        WdText(new UnityEngine.Rect(pill.x + 12f, pill.y, pill.width - 12f, pill.height), text, _wdSmall,
            UnityEngine.Color.white);
    }

    // 延迟给颜色：999 以上或不大于 0 表示服务器没反应，100 以上偏红
    private static UnityEngine.Color PingColor(int ping)
    {
        // Tiers: over 999 or not positive is red, under 50 is green, 100 and up is orange, and
        // 50..99 falls through to yellow; for example, 75 gives yellow.
        if (ping > 999 || ping <= 0) return new UnityEngine.Color(0.80f, 0.20f, 0.20f);
        if (ping < 50) return new UnityEngine.Color(0.20f, 0.80f, 0.20f);
        if (ping >= 100) return new UnityEngine.Color(0.80f, 0.40f, 0.20f);
        return new UnityEngine.Color(0.80f, 0.80f, 0.20f);
    }

    // 直接拿 Photon 的延迟，可能为负数，都算 >999
    private static string PingText(int ping)
    {
        // Only 1..999 prints as a number, and 0, negatives and 1000+ all print ">999 ms", which
        // matches the red tier in PingColor.
        if (ping <= 999 && ping > 0) return ping + " ms";
        return ">999 ms";
    }

    // 详情：延迟，每个人装没装模组
    private static void LobbyDetail(LobbyBrowser.RoomRow room)
    {
        UnityEngine.GUILayout.Space(4f);
        // A room without info gets one notice line and no further detail.
        if (!room.HasInfo)
        {
            UnityEngine.GUILayout.Label(L.T("这个房间的房主没装 1.1.3 及以上版本的模组，读不到详情。"), Theme.Small);
            return;
        }

        // The level shown is at least 1, so a reported 0 displays as 1.
        var lvl = UnityEngine.Mathf.Max(1, room.LevelNum);
        var lv = string.IsNullOrEmpty(room.LevelName) ? L.T("大厅") : room.LevelName;
        UnityEngine.GUILayout.Label(
            L.F("关卡等级 {0}", lvl) + "   ·   " + L.T("所在关卡") + "：" + lv, Theme.Body);
        // An empty owner name or the placeholder "?" is shown as a dash.
        UnityEngine.GUILayout.Label(
            L.T("房主") + "：" + (string.IsNullOrEmpty(room.OwnerName) || room.OwnerName == "?" ? "—" : room.OwnerName),
            Theme.Body);
        UnityEngine.GUILayout.Label(L.F("房间内玩家（{0}）", room.People.Count), Theme.Small);
        // Each People entry maps a player name to whether that player has the mod, which picks the
        // badge.
        foreach (var kv in room.People)
        {
            HBegin();
            UnityEngine.GUILayout.Space(10f);
            UnityEngine.GUILayout.Label(kv.Key, Theme.Body, UnityEngine.GUILayout.MinWidth(120f),
                UnityEngine.GUILayout.ExpandWidth(false));
            if (kv.Value) Theme.BadgeL(L.T("装了模组"), Theme.Ok);
            else Theme.BadgeL(L.T("未装模组"), Theme.Grey);
            UnityEngine.GUILayout.FlexibleSpace();
            HEnd();
        }
    }

    private static void TabLobby()
    {
        // Busy is read once per draw and captured by both column delegates, so the two columns
        // agree within a frame.
        bool busy = LobbyBrowser.Busy;
        // The first visit with an idle browser and no regions triggers one automatic scan; the
        // flag is not cleared here, so this happens only once.
        if (!_lobbyAutoTried && LobbyBrowser.State == LobbyBrowser.Phase.Idle &&
            LobbyBrowser.Regions.Count == 0)
        {
            _lobbyAutoTried = true;
            LobbyBrowser.Refresh("");
        }

        // 区域和房间分两块背景，大窗口里一打开就分得清哪边是哪边
        Action drawRegions = delegate
        {
            CardBegin(L.T("服务器区域"), L.T("延迟越低越好；点一下切换，会重新读取该区域的房间"));
            HBegin();
            // Both buttons are disabled while busy, and the line after them sets GUI.enabled back
            // to true.
            UnityEngine.GUI.enabled = UnityEngine.GUI.enabled && !busy;
            if (Btn(L.T("重新测速"), Theme.BtnPrimary, 100f)) LobbyBrowser.Refresh("");
            // Room refresh needs a selected region; a click without one does nothing.
            if (Btn(L.T("刷新房间"), Theme.BtnS, 100f) &&
                !string.IsNullOrEmpty(LobbyBrowser.SelectedRegion)) LobbyBrowser.Refresh(LobbyBrowser.SelectedRegion);
            UnityEngine.GUI.enabled = true;
            UnityEngine.GUILayout.Space(8f);
            string status = "";
            // Phases not listed leave the status empty.
            switch (LobbyBrowser.State)
            {
                case LobbyBrowser.Phase.Connecting:
                    status = L.T("正在连接…");
                    break;
                case LobbyBrowser.Phase.ScanRegions:
                    status = L.T("正在测速…");
                    break;
                case LobbyBrowser.Phase.JoiningLobby:
                    status = L.T("正在读取房间…");
                    break;
                case LobbyBrowser.Phase.Error:
                    status = Theme.C(LobbyBrowser.Error, Theme.Danger);
                    break;
            }

            // A pending join replaces whatever phase status was chosen above.
            if (LobbyBrowser.PendingJoin) status = L.T("正在退出当前房间，回到主菜单后会自动加入");
            UnityEngine.GUILayout.Label(status, Theme.Small);
            UnityEngine.GUILayout.FlexibleSpace();
            HEnd();
            if (LobbyBrowser.Regions.Count == 0)
                UnityEngine.GUILayout.Label(busy ? L.T("正在测速…") : L.T("还没有区域数据"), Theme.Small);
            foreach (var region in LobbyBrowser.Regions)
            {
                bool sel = region.Code == LobbyBrowser.SelectedRegion;
                HBegin(Theme.Row);
                UnityEngine.GUILayout.Label(LobbyBrowser.RegionName(region.Code) + (sel
                        ? "  " + Theme.C(L.T("当前"), Theme.Ok)
                        : ""),
                    Theme.Body);
                UnityEngine.GUILayout.FlexibleSpace();
                UnityEngine.GUILayout.Label(Theme.C(PingText(region.Ping), PingColor(region.Ping)), Theme.Body,
                    UnityEngine.GUILayout.Width(90f));
                bool was = UnityEngine.GUI.enabled;
                // The switch button is disabled for the region already selected and while busy;
                // the prior enabled state is saved and restored around it.
                UnityEngine.GUI.enabled = was && !busy && !sel;
                if (Btn(sel ? L.T("已选择") : L.T("切换"), sel ? Theme.BtnGhost : Theme.BtnPrimary, 80f))
                    LobbyBrowser.Refresh(region.Code);
                UnityEngine.GUI.enabled = was;
                HEnd();
            }

            CardEnd();
        };
        Action drawRooms = delegate
        {
            CardBegin(L.T("公开房间"), L.T("和游戏里「服务器列表」一样：只显示公开房间，好友邀请的房间不在这里"));
            if (LobbyBrowser.InRoomNow)
                UnityEngine.GUILayout.Label(
                    Theme.C(L.T("你现在在房间里：加入别的房间会先退出当前房间（你是房主的话，房里的人会被带回主菜单）"), Theme.Danger), Theme.Small);
            HBegin();
            UnityEngine.GUILayout.Label(L.T("搜索"), Theme.Small);
            _lobbyFilter =
                UnityEngine.GUILayout.TextField(_lobbyFilter ?? "", UnityEngine.GUILayout.Width(FieldW(200f)));
            UnityEngine.GUILayout.FlexibleSpace();
            HEnd();
            // The filter is a case-insensitive substring test on DisplayName, so "abc" matches "My
            // ABC room"; a null name counts as empty and is hidden whenever the filter is not
            // empty.
            var show = LobbyBrowser.Rooms
                .Where(x =>
                    string.IsNullOrEmpty(_lobbyFilter) || (x.DisplayName ?? "").IndexOf(_lobbyFilter,
                        StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            if (show.Count == 0)
                UnityEngine.GUILayout.Label(busy ? L.T("读取中…") : L.T("这个区域现在没有公开房间"), Theme.Small);
            foreach (var room in show)
            {
                // Expanded rows are tracked across frames in _lobbyOpen, keyed by RoomName rather
                // than the display name.
                bool open = _lobbyOpen.Contains(room.RoomName);
                UnityEngine.GUILayout.BeginVertical(Theme.Row);
                UnityEngine.GUILayout.Label(
                    string.IsNullOrEmpty(room.DisplayName) ? L.T("（未命名房间）") : room.DisplayName, Theme.Body);
                HBegin();
                if (room.HasMod)
                    Theme.BadgeL(L.T("装了模组") + (string.IsNullOrEmpty(room.ModVersion)
                            ? ""
                            : " v" + room.ModVersion),
                        Theme.Ok);
                else Theme.BadgeL(L.T("未检测到模组"), Theme.Grey);
                UnityEngine.GUILayout.Label(room.Players + "/" + room.Max, Theme.Body,
                    UnityEngine.GUILayout.MinWidth(40f), UnityEngine.GUILayout.ExpandWidth(false));
                UnityEngine.GUILayout.FlexibleSpace();
                if (Btn(open ? L.T("收起") : L.T("详情"), Theme.BtnGhost, 60f))
                {
                    if (open) _lobbyOpen.Remove(room.RoomName);
                    else _lobbyOpen.Add(room.RoomName);
                }

                bool wasE = UnityEngine.GUI.enabled;
                // Join is enabled only for an open room, while not busy and with no join already
                // pending; the earlier state is restored after the button.
                UnityEngine.GUI.enabled =
                    wasE && room.Open && !busy && !LobbyBrowser.PendingJoin;
                // The confirm key includes RoomName so each room's join confirmation is tracked
                // separately.
                if (Confirm("lob:" + room.RoomName, room.Open ? L.T("加入") : L.T("已满/已关闭"),
                        room.Open ? Theme.BtnPrimary : Theme.BtnGhost, 100f))
                    LobbyBrowser.Join(room);
                UnityEngine.GUI.enabled = wasE;
                HEnd();
                // The details are drawn inside the row's vertical group, so they appear under that
                // room's header.
                if (open) LobbyDetail(room);
                UnityEngine.GUILayout.EndVertical();
            }

            UnityEngine.GUILayout.Label(L.T("「装了模组」只在房主用 1.0.8 及以上版本新开的公开房间里才能检测到；老房间和没装模组的房间都显示「未检测到」，不代表一定没装。"), Theme.Small);
            CardEnd();
        };
        // 左右两栏，一屏看完
        float total = ContentFull - ColGap;
        // The left column takes 38% of total, floored and kept between SrW and 440, and the right
        // takes the rest minus another ColGap; with total 1000 and SrW under 380, lw is 380 and rw
        // is 620 − ColGap.
        float lw = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Floor(total * 0.38f), SrW, 440f);
        float rw = total - lw - ColGap;
        float h = _lobbyH;
        // 两栏各自一个滚动框，内容高了也只在框里滚，拖动不影响面板大小
        float oldW = _colW;
        UnityEngine.GUILayout.BeginHorizontal();
        UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.Width(lw), UnityEngine.GUILayout.Height(h));
        _lobbyScrollA = UnityEngine.GUILayout.BeginScrollView(_lobbyScrollA, false, false,
            UnityEngine.GUILayout.Width(lw), UnityEngine.GUILayout.Height(h));
        _colW = lw - 18f;
        drawRegions();
        UnityEngine.GUILayout.EndScrollView();
        UnityEngine.GUILayout.EndVertical();
        UnityEngine.GUILayout.Space(ColGap);
        UnityEngine.GUILayout.BeginVertical(UnityEngine.GUILayout.Width(rw), UnityEngine.GUILayout.Height(h));
        _lobbyScrollB = UnityEngine.GUILayout.BeginScrollView(_lobbyScrollB, false, false,
            UnityEngine.GUILayout.Width(rw), UnityEngine.GUILayout.Height(h));
        _colW = rw - 18f;
        drawRooms();
        UnityEngine.GUILayout.EndScrollView();
        UnityEngine.GUILayout.EndVertical();
        UnityEngine.GUILayout.EndHorizontal();
        _colW = oldW;
    }

    private static void TabLog()
    {
        FullWidth(delegate
        {
            CardBegin(L.T("功能日志"), L.T("主机收到别人的操作会记下来并同步给所有人"));
            // Distinct sids are collected in first-seen order, each chip taking the name on the
            // first entry for that sid; chip 0 is the "all" entry.
            var subs = new List<string>();
            var chipNames = new List<string> { L.T("全部") };
            foreach (var x in ActLog.Items)
                if (!subs.Contains(x.Sid))
                {
                    subs.Add(x.Sid);
                    chipNames.Add(x.Name);
                }

            // IndexOf gives −1 for an empty or stale filter, which maps to chip 0; a filter
            // matching the second sid maps to chip 2.
            int cur = System.Math.Max(0, subs.IndexOf(ActLog.FilterSid) + 1);
            int ni = Theme.Chips(cur, chipNames.ToArray(), ContentW - 30f);
            // Chip 0 clears the filter, and chip n selects subs[n-1].
            if (ni != cur && ni >= 0) ActLog.FilterSid = ni == 0 ? "" : subs[ni - 1];
            // 「别人用功能时弹通知」放在这里——功能开关区专管开关，这个是旁观场景设置
            if (Plugin.LogNotify != null)
                SwitchRow(L.T("别人用功能时弹通知"), L.T("其他玩家使用模组功能时，屏幕顶部弹一条提示"), Plugin.LogNotify.Value,
                    v => Plugin.LogNotify.Value = v);
            HBegin();
            if (Btn(L.T("清空日志"), Theme.BtnGhost, 100f))
            {
                // The filter is reset together with the list, so it cannot point at a sid that no
                // longer has entries.
                ActLog.Items.Clear();
                ActLog.FilterSid = "";
            }

            UnityEngine.GUILayout.FlexibleSpace();
            HEnd();
            CardEnd();
        });
        // The filtered list is built outside the card delegates because both the count header and
        // the row list use it.
        var show = ActLog.Items.Where(x => string.IsNullOrEmpty(ActLog.FilterSid) || x.Sid == ActLog.FilterSid)
            .ToList();
        FullWidth(delegate
        {
            CardBegin(L.T("记录"), L.F("共 {0} 条", show.Count));
            _logScroll = UnityEngine.GUILayout.BeginScrollView(_logScroll, UnityEngine.GUILayout.Height(520f));
            if (show.Count == 0)
                UnityEngine.GUILayout.Label(Theme.C(L.T("还没有记录。别人在房间里用模组的功能时会出现在这里。"), Theme.Sub), Theme.Small);
            // The walk goes from the last match backwards and stops after 200 rows; with 350
            // matches, indices 349 down to 150 are shown.
            for (int i = 0, n = show.Count - 1; n >= 0 && i < 200; n--, i++)
            {
                var it = show[n];
                HBegin(Theme.Row);
                // T is read as Unix seconds and shown in local time as HH:mm:ss.
                var dt = System.DateTimeOffset.FromUnixTimeSeconds(it.T);
                dt = dt.ToLocalTime();
                UnityEngine.GUILayout.Label(Theme.C(dt.ToString("HH:mm:ss"), Theme.Sub), Theme.Small,
                    UnityEngine.GUILayout.Width(70f));
                UnityEngine.GUILayout.Label(
                    Theme.C(it.Name, Theme.Gold) +
                    (it.Sid == "00000000000000000" ? "  " + Rainbow(L.T("HostToolkit 作者"), UnityEngine.Time.unscaledTime) : ""),
                    Theme.Body, UnityEngine.GUILayout.Width(190f), UnityEngine.GUILayout.ExpandWidth(false));
                // The op label from ActLog is passed through L.T, so it is translated.
                UnityEngine.GUILayout.Label(L.T(ActLog.Label(it.Op)), Theme.Body,
                    UnityEngine.GUILayout.ExpandWidth(false));
                UnityEngine.GUILayout.FlexibleSpace();
                HEnd();
            }

            UnityEngine.GUILayout.EndScrollView();
            CardEnd();
        });
    }

    // 彩虹字直接按时间走，每个字都是一次内嵌颜色
    internal static string Rainbow(string s, float t)
    {
        // Null or empty input returns an empty string.
        if (string.IsNullOrEmpty(s)) return "";
        // Each character becomes 24 characters of markup, so the 16-per-character capacity is only
        // an initial size.
        var sb = new System.Text.StringBuilder(s.Length * 16);
        for (int i = 0; i < s.Length; i++)
        {
            // Hue is (t·0.25 + i·0.045) wrapped to 0..1, so the colors cycle every 4 seconds and
            // neighbouring characters sit 0.045 apart; at t=2 and i=3 the hue is 0.635.
            var c = UnityEngine.Color.HSVToRGB(UnityEngine.Mathf.Repeat(t * 0.25f + i * 0.045f, 1f), 0.8f, 1f);
            sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(s[i]).Append("</color>");
        }

        return sb.ToString();
    }

    // 把模组制作者标出来：名字后面加彩虹字，按 sid 精确匹配
    internal static string NameWithBadge(PlayerAvatar p, string nameKey)
    {
        // A non-null nameKey is translated and used as the name; otherwise the player's name is
        // used, or "?" when p is missing.
        var raw = nameKey != null ? L.T(nameKey) : (p ? p.playerName : "?");
        // The badge is added only for a present player whose sid equals the fixed constant.
        if (!p || Net.SidOf(p) != "00000000000000000") return raw;
        return raw + "  " + Rainbow(L.T("HostToolkit 作者"), UnityEngine.Time.unscaledTime);
    }

    // 房间设置栏的「房间等级」：关着返回 0，打开时至少为 1
    private static int LvlNumArg() => !_lvlSetNum ? 0 : UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(_lvlNum));
}
