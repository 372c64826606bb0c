/*
 * Draws the player-control and world pages, the pinned sub-page chip bar, the extraction-point
 * card and the enemy-spawn card, plus the double-click number editors and chip grids those pages
 * reuse. The draw methods read live state from Admin, Net and Vision on every IMGUI event and turn
 * button presses into Act calls. Owner-gated cards save GUI.enabled, AND their own condition onto
 * it and restore it afterwards, so later controls are not left greyed out. MoneyBox and Counter
 * share one edit session in _editName, _editText and _editJustOpened, so only one number box is in
 * text mode at a time; PinnedSubMenu clears that session when the sub-page changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

internal static partial class Ui
{
    /// <summary>
    /// The target picker fills the full width, and the two cards below it share a two-column
    /// Masonry. Single-target kill uses SelectedAvatars, while revive and heal use SelectedAid, so
    /// the two kinds of action can reach different sets of players. The "all" row uses Targetable
    /// and Aidable in the same way.
    /// </summary>
    private static void TabControl()
    {
        FullWidth(() =>
        {
            CardBegin(L.T("目标"));
            PlayerPicker();
            CardEnd();
        });

        Masonry(2,
            (210f, () =>
            {
                CardBegin(L.T("一次性操作"));
                HBegin();
                if (FxBtn(L.T("杀死"), "skull", Theme.Danger)) foreach (var p in SelectedAvatars()) Act.Kill(p);
                if (FxBtn(L.T("复活"), "refresh", Theme.Blue)) foreach (var p in SelectedAid()) Act.Revive(p);
                if (FxBtn(L.T("回满血"), "heart", Theme.Ok)) foreach (var p in SelectedAid()) Act.Heal(p);
                HEnd();
                HBegin();
                if (FxBtn(L.T("全部杀死"), "skull", Theme.Danger)) foreach (var p in Targetable()) Act.Kill(p);
                if (FxBtn(L.T("全部复活"), "refresh", Theme.Blue)) foreach (var p in Aidable()) Act.Revive(p);
                if (FxBtn(L.T("全部满血"), "heart", Theme.Pick)) foreach (var p in Aidable()) Act.Heal(p);
                HEnd();
                CardEnd();
            }),
            (260f, () =>
            {
                CardBegin(L.T("持续效果"));
                // Each flag row gets an Admin flag object, and the on/off state is kept there
                // rather than in this page.
                FlagRow(L.T("无敌"), L.T("主机端挡掉伤害并自动回血"), Admin.God);
                FlagRow(L.T("怪物无视"), L.T("怪物看不见、不追这个玩家"), Admin.NoAggro);
                FlagRow(L.T("无限体力"), L.T("对方也要装本模组才生效"), Admin.Stamina);
                CardEnd();
            }));
    }

    /// <summary>
    /// The switch is compared with the incoming value v, and set is called only when the user
    /// actually flips it, so the setter does not run on every frame.
    /// </summary>
    private static void SwitchRow(string title, string desc, bool v, Action<bool> set)
    {
        HBegin(Theme.Row);
        // 文字放不下就自动换行，不能把右侧的开关挤出去
        GUILayout.BeginVertical(GUILayout.Width(TextColW(110f, 120f)));
        GUILayout.Label(title, Theme.BodyWrap);
        GUILayout.Label(desc, Theme.Small);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        var on = Theme.Switch(v);
        if (on != v) set(on);
        HEnd();
        // This runs after HEnd, so GetLastRect returns the rect of the row group that was just
        // closed, and the highlight marks the whole row.
        HlMark(title, GUILayoutUtility.GetLastRect(), true);
    }

    // ================================================================= 世界
    // 全局类与怪物/卡车 仅房主可用；画面效果属于单机视觉，人人可调
    private static void TabWorld()
    {
        // worldPrev keeps the enabled state the caller passed in. Each card ANDs its own condition
        // onto it and then puts it back, so one card's gating never affects the next card.
        var worldPrev = GUI.enabled;
        // This banner only informs the user. The actual disabling comes from the Net.RoomOk check
        // inside each gated card.
        if (!Net.OwnerCanAct)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(Theme.C(L.T("以下功能需要房主权限  "), Theme.Orange)
                + L.T("「画面」所有人都能用，其余全局、怪物、卡车与房间需要房主给你房主权限。"), Theme.BodyWrap);
            GUILayout.EndVertical();
        }
        Masonry(3,
            (230f, () =>
            {
                GUI.enabled = worldPrev && Net.RoomOk;
                CardBegin(L.T("全局"), L.T("对房间里所有人和物体生效"));
                // The last arguments on these rows are distinct powers of two (1, 2, 4, 8), and no
                // two rows share a value.
                GlobalRow(L.T("全局零重力"), L.T("所有物体、怪物、玩家失重漂浮（没装模组的玩家身边会跟着一台零重力无人机，他们可以自己开关，关了也照样跟着，无人机只有在你关掉全局零重力后才消失）"), 1);
                GlobalRow(L.T("全局无限能量"), L.T("所有武器和道具的电量一直是满的"), 2);
                GUILayout.Space(4);
                Theme.Divider();
                GUILayout.Label(L.T("贵重物品"), Theme.H2);
                GlobalRow(L.T("贵重物品无重量"), L.T("所有贵重物品轻得像纸"), 4);
                GlobalRow(L.T("贵重物品无敌"), L.T("摔不坏、撞不掉价"), 8);
                CardEnd();
                GUI.enabled = worldPrev;
            }),
            (120f, () =>
            {
                GUI.enabled = worldPrev && Net.RoomOk;
                CardBegin(L.T("怪物"));
                HBegin();
                if (FxBtn(L.T("秒杀全部怪物"), "skull", Theme.Danger)) Act.KillAllEnemies();
                if (FxBtn(L.T("复活全部怪物"), "refresh", Theme.Purple)) Act.ReviveEnemies();
                HEnd();
                CardEnd();
                GUI.enabled = worldPrev;
            }),
            (220f, () =>
            {
                GUI.enabled = worldPrev;    // 画面是本机的事，不受房主权限影响
                CardBegin(L.T("画面"), L.T("只改你自己看到的画面，不影响别人"));
                SwitchRow(L.T("去雾"), L.T("关掉游戏里的雾，远处看得清楚"), Vision.NoFog.Value, v => Vision.NoFog.Value = v);
                SwitchRow(L.T("提高地图亮度"), L.T("在游戏环境光上再提亮，暗的地方也能看清"), Vision.BrightOn.Value, v => Vision.BrightOn.Value = v);
                // 滑动时按 0.1 一格吸附
                if (Vision.BrightOn.Value) Vision.Bright.Value = Mathf.Round(SliderRow(L.T("亮度"), Vision.Bright.Value, 1f, 6f, "{0:0.0}x", 1.5f) * 10f) / 10f;
                CardEnd();
            }),
            (220f, () =>
            {
                GUI.enabled = worldPrev && Net.RoomOk;
                CardBegin(L.T("卡车与房间"));
                SwitchRow(L.T("锁定卡车"), L.T("开启后谁都没法发车"), Net.TruckLocked, v => Act.TruckLock(v));
                // 这个开关是“锁”不是“开”：开着表示房间不让新人进
                var locked = Net.InRoom && !PhotonNetwork.CurrentRoom.IsOpen;
                // The switch shows "locked", so the value passed to RoomOpen is inverted:
                // switching it on calls RoomOpen(false).
                SwitchRow(L.T("锁定房间"), L.T("开启后新玩家进不来"), locked, v => Act.RoomOpen(!v));
                HBegin();
                if (Btn(L.T("强制发车"), Theme.BtnS, 110f))
                {
                    // A forced start is refused with a toast while the truck lock is on, instead
                    // of calling NextLevel.
                    if (Net.TruckLocked) Toast(L.T("先关掉「锁定卡车」再强制发车"));
                    else Act.NextLevel();
                }
                GUILayout.FlexibleSpace();
                HEnd();
                CardEnd();
                GUI.enabled = worldPrev;
            }));
        GUI.enabled = worldPrev;
    }

    // 世界专属卡片：提交点远程操控
    private static void WorldExtractionCard()
    {
        // Both early returns below call EndVertical first so that the BeginVertical here is always
        // matched. An unmatched begin would break IMGUI layout for the rest of the window.
        var exs = Admin.Extractions();
        GUILayout.BeginVertical(Theme.CardS);
        HBegin();
        GUILayout.Label(L.T("提交点"), Theme.H2, GUILayout.ExpandWidth(false));
        HlMark(L.T("提交点"), GUILayoutUtility.GetLastRect(), false);
        GUILayout.Space(6);
        GUILayout.Label(L.F("共 {0} 项", exs.Count), Theme.Small, GUILayout.ExpandWidth(false));
        GUILayout.FlexibleSpace();
        if (Btn(_exOpen ? L.T("收起") : L.T("展开"), _exOpen ? Theme.BtnS : Theme.BtnPrimary, 70f)) _exOpen = !_exOpen;
        HEnd();
        if (exs.Count == 0)
        {
            GUILayout.Label(L.T("进入关卡后可用"), Theme.Small);
            GUILayout.EndVertical();
            return;
        }
        if (!_exOpen)
        {
            GUILayout.Label(L.T("远程激活、关闭或立刻完成提交点，展开后显示每个提交点离你多远"), Theme.Small);
            GUILayout.EndVertical();
            return;
        }
        GUILayout.Label(L.T("远程激活，同一时间只能激活一个"), Theme.Small);
        GUILayout.Space(4);
        // Unity's bool conversion treats a missing or destroyed Me as false. In that case the
        // distances are measured from the world origin.
        var mePos = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
        for (var i = 0; i < exs.Count; i++)
        {
            var ex = exs[i];
            var st = Admin.ExtractionStatus(ex);
            // Mathf.RoundToInt rounds halves to the even integer, so a distance of 12.5 is shown
            // as 12 m and 13.5 as 14 m.
            var dist = Mathf.RoundToInt(Vector3.Distance(mePos, ex.transform.position));
            GUILayout.BeginVertical(Theme.Row);
            HBegin();
            GUILayout.Label(L.F("提交点 {0}", i + 1) + "  "
                + Theme.C(Admin.ExtractionStatusName(ex), st == 2 ? Theme.Grey : st == 1 ? Theme.Ok : Theme.Sub), Theme.Body);
            GUILayout.FlexibleSpace();
            GUILayout.Label(Theme.C(dist + " m", Theme.Gold), Theme.Body);
            HEnd();
            HBegin();
            // 当前状态不允许的操作按钮变灰
            var prev = GUI.enabled;
            GUI.enabled = prev && Admin.CanActivateExtraction(ex);
            if (Btn(L.T("激活"), Theme.BtnPrimary, 72f)) Act.ActivateExtraction(ex);
            GUI.enabled = prev && Admin.CanCloseExtraction(ex);
            // Close and finish pass the row index i, while activate passes ex. These two buttons
            // therefore rely on i naming the same extraction to Act that it names in this list.
            if (Btn(L.T("关闭"), Theme.BtnS, 72f)) Act.CloseExtraction(i);
            GUI.enabled = prev && Admin.CanFinishExtraction(ex);
            if (Btn(L.T("立刻完成"), Theme.BtnPrimary, 96f)) Act.FinishExtraction(i);
            GUI.enabled = prev;
            GUILayout.FlexibleSpace();
            HEnd();
            GUILayout.EndVertical();
        }
        GUILayout.EndVertical();
    }

    // ================================================================= 固定面板

    private static void PinnedSubMenu()
    {
        string[] subs;
        int cur;
        // Only tabs 0, 1 and 2 have sub-pages. Any other tab returns here, before anything is
        // drawn.
        switch (_tab)
        {
            default: return;
            case 0: subs = SelfSubs; cur = _subSelf; break;
            case 1: subs = PlayerSubs; cur = _subPlayers; break;
            case 2: subs = WorldSubs; cur = _subWorld; break;
        }
        // The palette is chosen by the same tab number as the switch above, so each tab's chip
        // labels and colours stay paired.
        var palette = _tab == 0 ? SelfSubCols : _tab == 1 ? PlayerSubCols : WorldSubCols;
        GUILayout.BeginVertical(Theme.CardS);
        var picked = Theme.ChipsTinted(cur, L.TA(subs), palette, ContentW - 30f);
        GUILayout.EndVertical();
        // When the chip selection is unchanged nothing is reset, so the scroll position and any
        // open number box survive a normal frame.
        if (picked == cur) return;
        // 子页面的滚动位置不能从旧页面带过去，否则会落在一个空白的区域上
        _scroll = _gridScroll = Vector2.zero;
        _confirmKey = null;
        // Clearing _editName closes any MoneyBox or Counter that was still in text mode on the old
        // page, and discards its uncommitted text.
        _editName = null;
        switch (_tab)
        {
            case 0: _subSelf = picked; break;
            case 1: _subPlayers = picked; break;
            // default covers tab 2, because every other tab has already returned above.
            default: _subWorld = picked; break;
        }
    }

    private static void TabPlayersMenu()
    {
        // Sub-page 0, and any value not listed here, falls through to TabPlayers.
        switch (_subPlayers)
        {
            case 1: TabControl(); break;
            case 2: TabPunish(); break;
            default: TabPlayers(); break;
        }
    }

    private static void TabWorldMenu()
    {
        // Sub-pages 1 to 3 are disabled as a whole unless Net.RoomOk holds. Sub-page 0 is left as
        // it is, because TabWorld gates its own cards and keeps the local visual card usable.
        var prev = GUI.enabled;
        if (_subWorld != 0)
        {
            GUI.enabled = prev && Net.RoomOk;
            if (!Net.OwnerCanAct)
            {
                GUILayout.BeginVertical(Theme.CardS);
                GUILayout.Label(Theme.C(L.T("需要房主权限  "), Theme.Orange)
                    + L.T("这一页的功能需要房主给你房主权限。"), Theme.BodyWrap);
                GUILayout.EndVertical();
            }
        }
        switch (_subWorld)
        {
            case 1: TabSpawn(); break;
            case 2: TabObjects(); break;
            case 3: TabLevels(); break;
            default: TabWorld(); break;
        }
        GUI.enabled = prev;
    }

    internal static void SetRoomOpen(bool open)
    {
        // Outside a room this returns silently, without changing anything or showing a toast.
        if (!Net.InRoom) return;
        PhotonNetwork.CurrentRoom.IsOpen = open;
        // 同时锁上 Steam 大厅，不然别人到 Steam 好友里还是能点进来
        try
        {
            var lobby = SteamLobbyManager.instance;
            // The Steam lobby is only touched when it exists, has a valid id and is owned by the
            // local Steam user. Any exception from this block is swallowed, so the Photon change
            // above still stands and the toast still appears.
            if (lobby && lobby.currentLobby.Id.IsValid && lobby.currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId))
                lobby.currentLobby.SetJoinable(open);
        }
        catch { }
        Toast(open ? L.T("房间已开放") : L.T("房间已锁定，新玩家进不来"));
    }

    // ---- 双击数字输入 ----
    // 默认只显示数字，双击后才换成能敲字的输入框，敲完回车或点别处结算
    private static int MoneyBox(string name, int v, int max)
    {
        // In display mode, a left double-click inside the box starts an edit session holding the
        // current value. In edit mode, Enter commits the text, or a Repaint that finds focus
        // elsewhere commits it. A value that fails to parse closes the editor and leaves v
        // unchanged.
        var ctrl = "mny_" + name;
        if (_editName == name)
        {
            GUI.SetNextControlName(ctrl);
            // With a 9-character limit, any all-digit entry (at most 999999999) fits in an int.
            // TryParse can only fail on text that is not a number, such as "abc".
            _editText = GUILayout.TextField(_editText, 9, GUILayout.Width(120), GUILayout.Height(26));
            // Focus is requested on the first Repaint after opening. The lost-focus test below
            // waits until _editJustOpened has been cleared, so the box is not closed before it has
            // ever been focused.
            if (_editJustOpened && Event.current.type == EventType.Repaint) { GUI.FocusControl(ctrl); _editJustOpened = false; }
            var ev = Event.current;
            var commit = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter);
            var lost = !_editJustOpened && ev.type == EventType.Repaint && GUI.GetNameOfFocusedControl() != ctrl;
            if (commit || lost)
            {
                // Worked example with max 5000: typing "-50" stores 0, and typing "9000" stores
                // 5000.
                if (int.TryParse(_editText, out var nv)) v = Mathf.Clamp(nv, 0, max);
                _editName = null;
                // The Enter key event is consumed so it does not reach other controls. A
                // lost-focus commit happens on a Repaint, which has nothing to consume.
                if (commit) ev.Use();
            }
        }
        else
        {
            var r = GUILayoutUtility.GetRect(120, 26, GUILayout.Width(120), GUILayout.Height(26));
            GUI.Box(r, "$" + v, Theme.ChipOn);
            var ev = Event.current;
            // ev.Use stops the double-click from also reaching controls drawn later in the same
            // event.
            if (ev.type == EventType.MouseDown && ev.button == 0 && ev.clickCount >= 2 && r.Contains(ev.mousePosition))
            {
                _editName = name;
                _editText = v.ToString();
                _editJustOpened = true;
                ev.Use();
            }
        }
        return v;
    }

    /// <summary>
    /// Pressing a button while the text field is open cancels the edit and drops the typed text, so
    /// the button acts on the value from before the edit. Every path, including a typed value,
    /// passes through the final clamp.
    /// </summary>
    private static int Counter(string name, int v, int min, int max, bool showLabel = true)
    {
        if (showLabel) GUILayout.Label(L.T("数量"), Theme.Body, GUILayout.MinWidth(36), GUILayout.ExpandWidth(false));
        // v may drop below min here because the clamp at the end repairs it. For example, with v
        // at 1 and min 1, this gives 0 and the method returns 1.
        if (Btn("−", Theme.BtnS, 32)) { v--; if (_editName == name) _editName = null; }
        _num ??= new GUIStyle(Theme.H2) { alignment = TextAnchor.MiddleCenter };
        var ctrl = "cnt_" + name;
        if (_editName == name)
        {
            GUI.SetNextControlName(ctrl);
            // The 6-character limit keeps typed entries short. An out-of-range number such as 999
            // is still accepted here and only clamped on return.
            _editText = GUILayout.TextField(_editText, 6, GUILayout.Width(60), GUILayout.Height(30));
            if (_editJustOpened && Event.current.type == EventType.Repaint) { GUI.FocusControl(ctrl); _editJustOpened = false; }
            var ev = Event.current;
            var commit = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter);
            var lost = !_editJustOpened && ev.type == EventType.Repaint && GUI.GetNameOfFocusedControl() != ctrl;
            if (commit || lost) { if (int.TryParse(_editText, out var nv)) v = nv; _editName = null; if (commit) ev.Use(); }
        }
        else
        {
            var r = GUILayoutUtility.GetRect(36, 30, GUILayout.Width(36), GUILayout.Height(30));
            GUI.Label(r, v.ToString(), _num);
            var ev = Event.current;
            if (ev.type == EventType.MouseDown && ev.button == 0 && ev.clickCount >= 2 && r.Contains(ev.mousePosition))
            {
                _editName = name;
                _editText = v.ToString();
                _editJustOpened = true;
                ev.Use();
            }
        }
        if (Btn("+", Theme.BtnS, 32)) { v++; if (_editName == name) _editName = null; }
        // Worked example with max 20: v at 15 becomes 25 after +10 and is returned as 20.
        if (Btn("+10", Theme.BtnGhost, 44)) { v += 10; if (_editName == name) _editName = null; }
        return Mathf.Clamp(v, min, max);
    }

    // ---- 刷怪 ----

    private static void SpawnEnemyCard()
    {
        CardBegin(L.T("刷怪"));
        // The card stops early, showing only a hint, when no enemy setups are known yet or when
        // Admin says spawning is not currently allowed.
        var setups = Admin.AllEnemySetups();
        if (setups.Count == 0) { GUILayout.Label(L.T("还没有读到怪物数据，进入一次关卡后就能刷"), Theme.Small); CardEnd(); return; }
        if (!Admin.EnemySpawnAllowed()) { GUILayout.Label(L.T("场景还没加载完，稍后再刷怪"), Theme.Small); CardEnd(); return; }
        HBegin();
        GUILayout.Label(L.T("刷怪"), Theme.Body, GUILayout.MinWidth(40), GUILayout.ExpandWidth(false));
        _enemyFilter = GUILayout.TextField(_enemyFilter ?? "", GUILayout.Width(FieldW(180)));
        GUILayout.Label(L.T("搜索"), Theme.Small);
        GUILayout.FlexibleSpace();
        HEnd();
        var idx = new List<int>();   // 过滤后，对应 setups 的下标
        // 缓存名字数组，不然每帧都要重新算一遍
        var names = CachedNames(2, setups.Count, () => setups.Select(Admin.EnemySetupName).ToArray());
        for (var i = 0; i < names.Length; i++)
            if (string.IsNullOrEmpty(_enemyFilter) || names[i].IndexOf(_enemyFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                idx.Add(i);
        if (idx.Count > 0)
        {
            // _enemyIdx is a setups index, so it is first mapped to a position in the filtered
            // list. If the filter hides it, the first match is highlighted and written back.
            // Example: with idx [3, 7] and _enemyIdx 5, sel becomes -1, then 0, and _enemyIdx
            // becomes 3.
            var sel = idx.IndexOf(_enemyIdx);
            sel = Mathf.Max(0, sel);
            sel = Theme.Chips(sel, idx.Select(i => names[i]).ToArray(), ContentW - 30f);
            _enemyIdx = idx[Mathf.Clamp(sel, 0, idx.Count - 1)];
        }
        GUILayout.Space(4);
        HBegin();
        GUILayout.Label(L.T("刷在"), Theme.Small, GUILayout.MinWidth(30), GUILayout.ExpandWidth(false));
        _enemyWhere = Theme.Chips(_enemyWhere, new[] { L.T("我面前"), L.T("地图随机") }, ChipsW(220), new[] { Theme.ChipGreen, Theme.ChipPurple });
        HEnd();
        HBegin();
        _enemyCount = Counter("enemy", _enemyCount, 1, 20);
        GUILayout.Space(10);
        // When nothing matches the filter, the block above is skipped. _enemyIdx then keeps its
        // previous value, and this button still spawns that enemy.
        if (Btn(L.F("刷出 {0}", names[_enemyIdx]), Theme.BtnPrimary, 200))
        {
            var setup = setups[_enemyIdx];
            for (var k = 0; k < _enemyCount; k++)
            {
                // The random-point mode draws a fresh level point for each enemy. The front mode
                // scatters the enemies around one point 3 units ahead, passing k and the total
                // count.
                var pos = _enemyWhere == 1 ? Admin.RandomLevelPoint() : Admin.Scatter(Admin.MyFront(3f), k, _enemyCount);
                Act.SpawnEnemy(setup, pos);
            }
            Toast(L.F("刷了 {0} 只 {1}", _enemyCount, names[_enemyIdx]));
        }
        GUILayout.FlexibleSpace();
        HEnd();
        CardEnd();
    }

    private static void GridStyles()
    {
        // The clipped styles are rebuilt when they are missing or when Theme.Skin has changed, so
        // the grids follow a skin switch.
        if (_gridOff == null || _gridSkin != Theme.Skin)
        {
            _gridSkin = Theme.Skin;
            // 名字太长时裁掉，不换行
            _gridOff = new GUIStyle(Theme.Chip) { clipping = TextClipping.Clip, wordWrap = false };
            _gridOn = new GUIStyle(Theme.ChipOn) { clipping = TextClipping.Clip, wordWrap = false };
        }
    }

    // 多列选择网格
    // cur 是 idx 里的下标，返回选中的新下标；groupOf 非 null 时按 groupOf 的值分组，
    // 每组从新的一行开始，分组名走 groupNames
    private static int ChipGrid(int cur, List<int> idx, string[] names, int cols,
        Func<int, int> groupOf = null, string[] groupNames = null)
    {
        GridStyles();
        // Worked example: with ContentW at 650 and 4 columns, (650 - 50) / 4 is 150, so each cell
        // is 146 wide.
        var cell = Mathf.Floor((ContentW - 50f) / cols) - 4f;
        var rowOpen = false;
        var lastGroup = -1;
        var col = 0;
        // cur and the return value are positions in idx, while names is indexed by the setup index
        // k.
        for (var i = 0; i < idx.Count; i++)
        {
            var k = idx[i];
            var g = groupOf != null ? groupOf(k) : 0;
            // lastGroup starts at -1, so the first item gets a header unless its group is -1. Any
            // open row is closed first so that each group starts on a new line. The group number
            // is clamped into groupNames.
            if (groupOf != null && g != lastGroup)
            {
                if (rowOpen) { GUILayout.FlexibleSpace(); HEnd(); rowOpen = false; }
                lastGroup = g;
                GUILayout.Space(4);
                GUILayout.Label(L.T(groupNames[Mathf.Clamp(g, 0, groupNames.Length - 1)]), Theme.Small);
            }
            if (!rowOpen) { HBegin(); rowOpen = true; col = 0; }
            if (GUILayout.Button(names[k], i == cur ? _gridOn : _gridOff, GUILayout.Width(cell)))
                cur = i;
            // A row closes after cols buttons. The flexible space keeps short rows packed to the
            // left.
            if (++col >= cols) { GUILayout.FlexibleSpace(); HEnd(); rowOpen = false; }
        }
        // This closes a trailing partial row so that every HBegin is matched.
        if (rowOpen) { GUILayout.FlexibleSpace(); HEnd(); }
        return cur;
    }

    // 选项下面再压一行金色小字（subs），没有内容时留空行占位
    private static int ChipGridSub(int cur, List<int> idx, string[] names, string[] subs, int cols)
    {
        GridStyles();
        var cell = Mathf.Floor((ContentW - 50f) / cols) - 4f;
        // Rows are cut every cols items with no grouping. Each cell stacks its button above a
        // label 14 high. Empty or missing sub texts draw a single space, so every cell keeps the
        // same height and the rows stay aligned.
        for (var start = 0; start < idx.Count; start += cols)
        {
            HBegin();
            for (var i = start; i < start + cols && i < idx.Count; i++)
            {
                var k = idx[i];
                GUILayout.BeginVertical(GUILayout.Width(cell));
                if (GUILayout.Button(names[k], i == cur ? _gridOn : _gridOff, GUILayout.Width(cell))) cur = i;
                var s = subs != null && k < subs.Length ? subs[k] : "";
                GUILayout.Label(string.IsNullOrEmpty(s) ? " " : Theme.C(s, Theme.Gold), Theme.Small,
                    GUILayout.Width(cell), GUILayout.Height(14));
                GUILayout.EndVertical();
            }
            GUILayout.FlexibleSpace();
            HEnd();
        }
        return cur;
    }
}
