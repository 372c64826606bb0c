/*
 * Draws three parts of the toolkit window: the levels tab, the saves tab and the feature-search
 * bar. The levels tab packs cards into a 3-column masonry layout from (estimated height, draw
 * callback) pairs, and the saves tab draws two settings cards and then one card per save. Each
 * save card can open a rename row or a restore panel; which one is open, and which saves are
 * selected, is kept in static fields that survive across frames. Every save action reports through
 * SvResult, which treats an empty return as success. The search bar builds a fixed catalog once
 * and refilters only when the typed text changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostToolkit
{
    internal static partial class Ui
    {
        private static void TabLevels()
        {
            // Without a RunManager, or when not in game, only a placeholder card is drawn and the
            // rest of the tab is skipped.
            var rm = RunManager.instance;
            if (!rm || !Lvl.InGame())
            {
                CardBegin(L.T("当前关卡"), null);
                GUILayout.Label(L.T("进入游戏后可用"), Theme.Small);
                CardEnd();
                return;
            }
            var opts = Lvl.Options();
            // Each entry pairs a guessed card height with its draw call so Masonry can balance
            // columns before anything is drawn.
            var blocks = new List<(float h, Action draw)>(); // 一张卡片一块，交给瀑布流排
            // 当前关卡自己一张卡
            blocks.Add((130f, () =>
            {
                CardBegin(L.T("当前关卡"), null);
                GUILayout.Label(Lvl.NameOf(rm.levelCurrent) + "   " + Theme.C(L.F("等级 {0}", Lvl.CurrentNumber()), Theme.Sub), Theme.Body);
                GUILayout.Space(4);
                HBegin();
                // The reload and the group switch buttons below both pass LvlNumArg(), so the
                // level-number card's setting applies to either action.
                if (Confirm("lvl:reload", L.T("重新加载本关卡"), Theme.BtnPrimary, 150f)) Act.ReloadLevel(LvlNumArg());
                GUILayout.FlexibleSpace();
                HEnd();
                GUILayout.Label(L.T("重新加载的就是现在这个关卡，不会随机换图"), Theme.Small);
                CardEnd();
            }));
            // 金钱：输入框和按钮放一起
            blocks.Add((130f, () =>
            {
                CardBegin(L.T("金钱"), L.T("双击金额直接输入，回车确认后点「设置」生效"));
                var now = Admin.GetMoney();
                // The pending and original amounts are re-seeded only when the current save
                // changes; "restore" therefore returns to the money seen when this save was first
                // shown, not the last value set.
                if (_moneySave != Saves.Current) { _moneySave = Saves.Current; _moneyPending = now; _moneyOriginal = now; }
                HBegin();
                GUILayout.Label(L.T("当前金钱"), Theme.Body, GUILayout.ExpandWidth(false));
                GUILayout.Label(Theme.C("$" + now, Theme.Gold), Theme.Body, GUILayout.ExpandWidth(false));
                GUILayout.FlexibleSpace();
                HEnd();
                HBegin();
                GUILayout.Label(L.T("改为"), Theme.Body, GUILayout.ExpandWidth(false));
                // The editable amount is capped at 999999999 and stays pending until "set" is
                // pressed.
                _moneyPending = MoneyBox("money", _moneyPending, 999999999);
                GUILayout.FlexibleSpace();
                HEnd();
                HBegin();
                if (Btn(L.T("设置"), Theme.BtnPrimary, HeadH)) Act.SetMoney(_moneyPending);
                // Restore resets the edit field and also writes the original amount back to the
                // game in one click.
                if (Btn(L.T("还原"), Theme.BtnGhost, HeadH)) { _moneyPending = _moneyOriginal; Act.SetMoney(_moneyOriginal); }
                GUILayout.FlexibleSpace();
                HEnd();
                CardEnd();
            }));
            // 道具升级 / 提交点
            blocks.Add((140f, () => { UpgradeCard(); }));
            blocks.Add((150f, () => { WorldExtractionCard(); }));
            // 等级：一个开关 + 等级
            blocks.Add((150f, () =>
            {
                CardBegin(L.T("等级"), L.T("切换关卡或重新加载时一起生效"));
                // Turning the switch on seeds the counter from the live level number, so enabling
                // it alone changes nothing.
                SwitchRow(L.T("同时设置等级"), L.T("打开后，下面的等级会跟着一起改"), _lvlSetNum, v => { _lvlSetNum = v; if (v) _lvlNum = Lvl.CurrentNumber(); });
                if (_lvlSetNum)
                {
                    HBegin();
                    GUILayout.Label(L.T("等级"), Theme.Body, GUILayout.MinWidth(36f), GUILayout.ExpandWidth(false));
                    // The counter is kept within 1..9999.
                    _lvlNum = Counter("lvl", Mathf.RoundToInt(_lvlNum), 1, 9999, false);
                    GUILayout.FlexibleSpace();
                    HEnd();
                }
                CardEnd();
            }));
            // 切换关卡：每组一张卡，3 路瀑布流
            for (int g = 0; g < Lvl.GroupNames.Length; g++)
            {
                // The loop variable is copied because C# for-loop closures share one variable;
                // without the copy, every card's lambda would read the final g and index past
                // GroupNames.
                int grp = g;
                var inGroup = opts.Where(o => o.Group == grp).ToList();
                if (inGroup.Count == 0) continue;
                // Height grows with row count, for example 3 levels give 60 + 3 × 40 = 180.
                blocks.Add((60f + inGroup.Count * 40f, () =>
                {
                    CardBegin(L.T(Lvl.GroupNames[grp]), L.T("点两次切换，所有人会一起过去"));
                    foreach (var o in inGroup)
                    {
                        bool cur = o.Level == rm.levelCurrent;
                        HBegin(Theme.Row);
                        GUILayout.Label(o.Name + (cur ? "  " + Theme.C(L.T("当前"), Theme.Ok) : ""), Theme.Body);
                        GUILayout.FlexibleSpace();
                        // The confirm key includes the level name so each row has its own
                        // two-click state.
                        if (Confirm("lvl:" + o.Level.name, L.T("切换"), Theme.BtnS, 110f)) Act.GotoLevel(o.Level.name, LvlNumArg());
                        HEnd();
                    }
                    CardEnd();
                }));
            }
            Masonry(3, blocks.ToArray());
        }
        // ---- 存档 ----
        private static void SvResult(string err, string ok)
        {
            // Saves methods return an error string, and an empty or null one counts as success, so
            // the toast shows either the error or the success text.
            Toast(string.IsNullOrEmpty(err) ? ok : err);
        }
        private static string WhereName(int w)
        {
            // Locations 1 and 2 have names of their own; any other value is shown as a level.
            switch (w) { case 1: return L.T("商店"); case 2: return L.T("卡车大厅"); default: return L.T("关卡"); }
        }
        private static string BakName(Saves.Bak b)
        {
            string t = b.Time.ToString("yyyy-MM-dd HH:mm:ss");
            switch (b.Kind)
            {
                case "auto": return L.T("自动备份（上一次存档前）") + "  ·  " + t;
                case "manual": return L.T("手动备份") + "  ·  " + t;
                case "pre": return L.T("还原前的存档") + "  ·  " + t;
                // Kinds other than auto, manual and pre fall back to the backup's number N.
                default: return L.F("旧备份 #{0}", b.N) + "  ·  " + t;
            }
        }
        private static void TabSaves()
        {
            var ss = Saves.List();
            // Selections are pruned every frame so names of deleted or renamed saves don't inflate
            // the "delete selected" count.
            _svSel.RemoveWhere(n => ss.All(s => s.Name != n)); // 选中的存档没了就移除
            var cur = Saves.Current;
            // When Saves.IsStandIn reports the current save, a warning card explains that progress
            // is being written to this machine rather than the host's.
            if (Saves.IsStandIn(cur))
            {
                GUILayout.BeginVertical(Theme.CardS);
                GUILayout.Label(Theme.C(L.T("警示：你正在代存房主的存档  "), Theme.Danger) + L.F("房主不在，你接管了房间，进度现在存在你自己的电脑上（存档「{0}」），不在房主的电脑上。", cur), Theme.BodyWrap, GUILayout.Width(ContentW - 60));
                GUILayout.Label(L.T("房主回来拿回主机后，他继续写的是他电脑上那份旧存档，不会包含你接管期间的进度。想保住这段进度，请把这个存档文件交给房主，或者让房主之后读取它。"), Theme.Small, GUILayout.Width(ContentW - 60));
                GUILayout.EndVertical();
            }
            Masonry(2, (230f, () =>
            {
                CardBegin(L.T("全员阵亡后"), L.T("不管选哪一项，存档都不会被删"));
                // The stored mode is clamped to 0..2 so it always indexes the three chips and
                // WipeInfo.
                int m = Mathf.Clamp(Plugin.WipeMode.Value, 0, 2);
                m = Theme.Chips(m, new[] { L.T("进竞技场，然后回大厅"), L.T("进竞技场，然后自动重启关卡"), L.T("跳过竞技场，直接重启关卡") }, ContentW - 30);
                Plugin.WipeMode.Value = m;
                GUILayout.Label(L.T(WipeInfo[m]), Theme.Small);
                CardEnd();
            }), (260f, () =>
            {
                CardBegin(L.T("自动存档"), L.T("退出房间或关闭游戏时，会自动保存当前存档"));
                if (Saves.AutoPaused)
                {
                    GUILayout.Label(Theme.C(L.T("已暂停  "), Theme.Danger) + Saves.PausedWhy, Theme.BodyWrap);
                    GUILayout.Label(L.T("为了不把坏数据写进存档，出问题后不会自动存档。可以先恢复备份，或者确认没事后手动恢复。"), Theme.Small);
                    HBegin();
                    if (Confirm("sv:resume", L.T("忽略并恢复自动存档"), Theme.BtnS, 170f)) Saves.ResumeAuto();
                    GUILayout.FlexibleSpace();
                    HEnd();
                }
                else
                {
                    // A default DateTime means no auto save has happened yet, so no timestamp is
                    // shown.
                    string when = Saves.LastAuto == default(DateTime) ? "" : "  " + Theme.C(L.F("上次自动存档：{0}", Saves.LastAuto.ToString("yyyy-MM-dd HH:mm:ss")), Theme.Sub);
                    GUILayout.Label(Theme.C(L.T("正常"), Theme.Ok) + when, Theme.Body);
                }
                GUILayout.Label(L.F("当前存档：{0}", string.IsNullOrEmpty(cur) ? L.T("无") : cur), Theme.Small);
                // The slider value is rounded to a whole count between 1 and 30.
                Plugin.BackupMax.Value = Mathf.RoundToInt(SliderRow(L.T("手动备份保留数量"), Plugin.BackupMax.Value, 1f, 30f, "{0:0}", 5f));
                HBegin();
                if (Btn(L.T("立即保存当前存档"), Theme.BtnPrimary, 170f)) SvResult(Saves.SaveNow(), L.T("已保存"));
                if (Btn(L.T("刷新列表"), Theme.BtnS, 110f)) Saves.MarkDirty();
                GUILayout.FlexibleSpace();
                HEnd();
                HBegin();
                if (Btn(L.T("全选"), Theme.BtnGhost, 80f)) { _svSel.Clear(); foreach (var s in ss) _svSel.Add(s.Name); }
                if (Btn(L.T("取消全选"), Theme.BtnGhost, 100f)) _svSel.Clear();
                // GUI.enabled is saved and restored around the button so disabling it doesn't leak
                // into later controls.
                bool on2 = GUI.enabled;
                GUI.enabled = on2 && _svSel.Count > 0;
                if (Confirm("sv:del:multi", L.F("删除选中（{0}）", _svSel.Count), Theme.BtnDanger, 150f))
                {
                    int gone = 0; string err = null;
                    // Deletes run over a copy of the selection; successes are counted, and only
                    // the last error is kept for the toast.
                    foreach (var n in _svSel.ToList())
                    {
                        var e = Saves.Delete(n);
                        if (string.IsNullOrEmpty(e)) gone++; else err = e;
                    }
                    // Open rename and restore panels are closed because they may point at saves
                    // that no longer exist.
                    _svSel.Clear(); _svRestore = null; _svRename = null;
                    SvResult(err, L.F("已删除 {0} 个存档", gone));
                }
                GUI.enabled = on2;
                GUILayout.FlexibleSpace();
                HEnd();
                CardEnd();
            }));
            if (ss.Count == 0) { CardBegin(L.T("存档"), null); GUILayout.Label(L.T("没有找到存档"), Theme.Small); CardEnd(); return; }
            // The loop runs over a copy, so it doesn't depend on the list staying unchanged while
            // the cards act on saves.
            foreach (var s in ss.ToList()) SaveCard(s, s.Name == cur);
        }
        private static void SaveCard(Saves.Info s, bool isCur)
        {
            GUILayout.BeginVertical(Theme.CardS);
            HBegin();
            bool on = _svSel.Contains(s.Name);
            if (Btn(on ? "✓" : "○", on ? Theme.BtnPrimary : Theme.BtnGhost, 34f))
            {
                if (on) _svSel.Remove(s.Name); else _svSel.Add(s.Name);
            }
            GUILayout.Label(s.Team, Theme.H2);
            if (isCur) { GUILayout.Space(6); GUILayout.Label(Theme.C(L.T("当前"), Theme.Ok), Theme.Small); }
            GUILayout.FlexibleSpace();
            GUILayout.Label(s.Name, Theme.Small);
            HEnd();
            // A save can be loaded only if its main file exists and could be read; a save with
            // only backups left still gets a card.
            bool canLoad = s.HasMain && !s.Bad;
            if (!s.HasMain)
                GUILayout.Label(Theme.C(L.T("存档文件已经不存在，只剩备份"), Theme.Danger), Theme.Body);
            else if (s.Bad)
                GUILayout.Label(Theme.C(L.T("这个存档读不出来"), Theme.Danger), Theme.Body);
            else
                GUILayout.Label(L.F("等级 {0}  ·  {1}  ·  资金 ${2}K", s.Level, WhereName(s.Where), s.Currency), Theme.Body);
            if (s.Time != default(DateTime))
                GUILayout.Label(L.F("保存时间：{0}", s.Time.ToString("yyyy-MM-dd HH:mm:ss")), Theme.Small);
            if (canLoad)
                GUILayout.Label(L.F("最后一次存档时在场的玩家：{0}", string.IsNullOrEmpty(s.Players) ? L.T("无") : s.Players), Theme.Small);
            GUILayout.Space(4);
            HBegin();
            bool wasOn = GUI.enabled;
            // This disabled state also covers the rename and backup buttons, until it is reset for
            // the restore button.
            GUI.enabled = wasOn && canLoad;
            if (Confirm("sv:load:" + s.Name, L.T("读取"), Theme.BtnPrimary, 110f))
                SvResult(Saves.Load(s.Name), L.T("已读取存档，所有人会一起进入"));
            // Clicking rename again on the same save closes the row, and the text box starts from
            // the team name.
            if (Btn(L.T("重命名"), Theme.BtnS, 100f)) { _svRename = _svRename == s.Name ? null : s.Name; _svText = s.Team; }
            if (Btn(L.T("备份"), Theme.BtnS, 90f)) SvResult(Saves.ManualBackup(s.Name), L.T("已备份"));
            // Restore depends only on whether backups exist, so a missing or unreadable save can
            // still be recovered.
            GUI.enabled = wasOn && s.Backups.Count > 0;
            // Opening or closing the restore panel clears any backup picked earlier.
            if (Btn(L.T("恢复备份"), Theme.BtnS, 110f)) { _svRestore = _svRestore == s.Name ? null : s.Name; _svPick = null; }
            GUI.enabled = wasOn;
            if (Confirm("sv:del:" + s.Name, L.T("删除"), Theme.BtnDanger, 80f))
            {
                SvResult(Saves.Delete(s.Name), L.T("已删除存档"));
                // Panels tied to this save are closed whatever Delete returned.
                if (_svRestore == s.Name) _svRestore = null;
                if (_svRename == s.Name) _svRename = null;
            }
            GUILayout.FlexibleSpace();
            HEnd();
            if (_svRename == s.Name)
            {
                HBegin(Theme.Row);
                GUILayout.Label(L.T("新名字"), Theme.Body);
                _svText = GUILayout.TextField(_svText ?? "", 60, GUILayout.Width(FieldW(260f)));
                if (Btn(L.T("确定"), Theme.BtnPrimary, 80f))
                {
                    var e = Saves.Rename(s.Name, _svText);
                    SvResult(e, L.T("已重命名"));
                    // The rename row stays open on failure so the name can be corrected.
                    if (string.IsNullOrEmpty(e)) _svRename = null;
                }
                if (Btn(L.T("取消"), Theme.BtnGhost, 80f)) _svRename = null;
                GUILayout.FlexibleSpace();
                HEnd();
            }
            if (_svRestore == s.Name) RestorePanel(s, isCur);
            GUILayout.EndVertical();
        }
        private static void RestorePanel(Saves.Info s, bool isCur)
        {
            GUILayout.BeginVertical(Theme.CardS);
            // The pick is stored as a path and looked up again in this save's backups; if it isn't
            // found, the list view is shown instead of the confirm step.
            var pick = _svPick == null ? null : s.Backups.FirstOrDefault(b => b.Path == _svPick);
            if (pick == null)
            {
                GUILayout.Label(L.T("选择要恢复的备份"), Theme.H2);
                int shown = 0;
                foreach (var b in s.Backups)
                {
                    // At most 12 backups are listed; with 15 backups, the note below reports the 3
                    // not shown.
                    if (shown >= 12) break;
                    shown++;
                    HBegin(Theme.Row);
                    GUILayout.Label(BakName(b), Theme.Body);
                    GUILayout.FlexibleSpace();
                    if (Btn(L.T("选择"), Theme.BtnS, 80f)) _svPick = b.Path;
                    HEnd();
                }
                if (s.Backups.Count > shown)
                    GUILayout.Label(L.F("还有 {0} 个更早的备份没有列出", s.Backups.Count - shown), Theme.Small);
            }
            else
            {
                GUILayout.Label(L.F("确定用这个备份替换存档「{0}」吗？", s.Team), Theme.H2);
                GUILayout.Label(BakName(pick), Theme.Body);
                GUILayout.Label(L.T("替换前会先把现在的存档留一份，叫「还原前的存档」。"), Theme.Small);
                if (isCur)
                    GUILayout.Label(Theme.C(L.T("这是正在玩的存档，恢复后会马上重新读取，并重新加载关卡。"), Theme.Danger), Theme.Small);
                HBegin();
                if (Btn(L.T("确认恢复"), Theme.BtnDanger, 120f))
                {
                    var e = Saves.Restore(s.Name, pick.Path);
                    SvResult(e, L.T("已恢复备份"));
                    // Both the panel and the pick are cleared only on success, so a failed restore
                    // leaves the confirm step on screen.
                    if (string.IsNullOrEmpty(e)) { _svRestore = null; _svPick = null; }
                }
                if (Btn(L.T("返回"), Theme.BtnGhost, 100f)) _svPick = null;
                GUILayout.FlexibleSpace();
                HEnd();
            }
            GUILayout.EndVertical();
        }
        // ---- 功能搜索 ----
        private static void AddHit(int tab, string name, string alias = "", int sub = -1)
        {
            // Sub is the index of a section inside the tab, and -1 marks an entry with no section.
            Catalog.Add(new Hit { Name = name, Alias = alias, Tab = tab, Sub = sub });
        }
        private static void BuildCatalog()
        {
            // The catalog is filled only once, on the first search-bar draw; later calls return
            // immediately.
            if (Catalog.Count > 0) return;
            // Each row holds a tab index, a display name, alias words stored with the entry, and a
            // section index. The rows with empty aliases at the end name the sections themselves.
            var rows = new (int tab, string name, string alias, int sub)[]
            {
                (0, "传送自己", "teleport tp 传送", 0),
                (0, "无敌", "god invincible", 0),
                (0, "无限体力", "stamina", 0),
                (0, "怪物无视", "noaggro 仇恨", 0),
                (0, "僵硬", "stiff", 0),
                (0, "回满血", "heal 治疗", 0),
                (0, "复活自己", "revive", 0),
                (0, "飞行穿墙", "fly 飞行", 0),
                (0, "无限跳跃", "jump 跳跃", 0),
                (0, "移动速度", "speed", 0),
                (0, "冲刺速度", "sprint", 0),
                (0, "蹲行速度", "crouch", 0),
                (0, "跳跃高度", "jump", 0),
                (0, "翻滚速度", "tumble", 0),
                (0, "无限抓取范围", "grab 抓取", 0),
                (0, "无限抓取力量", "grab strength 力量", 0),
                (0, "无后座", "recoil 武器", 0),
                (0, "无抖动", "shake 抖动", 0),
                (0, "连发", "autofire", 0),
                (0, "发射子弹", "fire 子弹", 0),
                (0, "自定义视野", "fov 视野", 0),
                (0, "第三人称", "thirdperson 视角", 0),
                (0, "彩虹变色", "rainbow", 0),
                (0, "翅膀常显", "wings", 0),
                (0, "自定义瞳孔", "pupil", 0),
                (0, "零重力法杖特效", "zgfx 特效", 0),
                (0, "代币", "token", 1),
                (0, "服装", "cosmetic", 1),
                (0, "看门狗", "watchdog", 2),
                (0, "远程武器附身", "guns 附身", 3),
                (0, "近战武器附身", "melee 附身", 3),
                (0, "投掷物附身", "throw 附身", 3),
                (0, "万象天引", "pull 吸引", 3),
                (0, "神罗天征", "push 弹开", 3),
                (0, "无下限", "repel 推开", 3),
                (0, "无量空处", "void 领域", 3),
                (0, "天手力", "swap 交换 位置", 3),
                (0, "准星传送", "drill teleport 传送 中键", 3),
                (1, "批量传送", "teleport 批量", 0),
                (1, "授权时长", "grant 权限", 0),
                (1, "玩家列表", "players", 0),
                (1, "一次性操作", "kill heal revive 杀 复活", 1),
                (1, "持续效果", "god stamina", 1),
                (1, "虚空循环", "void", 2),
                (1, "永久翻滚", "tumble", 2),
                (1, "自杀复活循环", "death", 2),
                (1, "尖啸者锁定", "screamer", 2),
                (1, "锁在我面前翻滚", "pin", 2),
                (2, "提交点", "extraction", 3),
                (2, "全局", "global", 0),
                (2, "全局零重力", "zerog 零重力", 0),
                (2, "全局无限能量", "energy 能量", 0),
                (2, "贵重物品无重量", "weight 重量", 0),
                (2, "贵重物品无敌", "invincible 无敌", 0),
                (2, "秒杀全部怪物", "kill 怪物", 0),
                (2, "复活全部怪物", "revive 怪物", 0),
                (2, "画面", "vision 亮度", 0),
                (2, "去雾", "fog", 0),
                (2, "提高地图亮度", "bright 亮度", 0),
                (2, "锁定卡车", "truck 发车", 0),
                (2, "锁定房间", "room", 0),
                (2, "强制发车", "next 发车", 0),
                (2, "选择物品", "spawn 生成", 1),
                (2, "刷怪", "enemy spawn", 1),
                (2, "类别", "objects 局内", 2),
                (2, "全部拉到我面前", "pull 拉", 2),
                (2, "当前关卡", "level 关卡", 3),
                (2, "重新加载本关卡", "reload 重新加载", 3),
                (2, "金钱", "money", 3),
                (2, "道具升级", "upgrade 升级", 3),
                (2, "等级", "level 等级", 3),
                (3, "透视", "esp", -1),
                (3, "显示内容", "esp 距离", -1),
                (3, "颜色", "color", -1),
                (4, "共享主机 / 房主权限", "grant 权限", -1),
                (4, "永久封禁", "ban 封禁", -1),
                (5, "全员阵亡后", "wipe 阵亡", -1),
                (5, "自动存档", "save 存档", -1),
                (6, "服务器区域", "region 区域 延迟", -1),
                (6, "公开房间", "lobby 房间", -1),
                (7, "扩展", "extension mod 其他模组 下载", -1),
                (8, "更新", "update", -1),
                (8, "配置", "save config 保存配置", -1),
                (8, "界面", "scale 缩放 语言 配色", -1),
                (8, "快捷键", "key 按键", -1),
                (0, "自身", "", 0),
                (0, "代币与服装", "", 1),
                (0, "娱乐", "", 3),
                (1, "玩家", "", 0),
                (1, "控制", "", 1),
                (1, "惩罚", "", 2),
                (2, "世界", "", 0),
                (2, "生成", "", 1),
                (2, "局内", "", 2),
                (2, "关卡", "", 3),
            };
            foreach (var row in rows) AddHit(row.tab, row.name, row.alias, row.sub);
        }
        private static float SrNow
        {
            // Outside Active the full SrW is used; otherwise the width shrinks with the window.
            // For example, if _w2 - RailW is 600, the width is 270, clamped to 190..SrW.
            get { return !Active ? SrW : Mathf.Clamp(_w2 - RailW - 330f, 190f, SrW); }
        }
        internal static bool SearchOpen
        {
            // SearchOpen needs text in the box; SearchTyping is also true while the empty field
            // has focus.
            get { return Open && !string.IsNullOrEmpty(_search); }
        }
        internal static bool SearchTyping
        {
            get { return Open && (!string.IsNullOrEmpty(_search) || _searchFocus); }
        }
        internal static void ContentRect(Rect r)
        {
            _svRect = r;
        }
        private static void SearchBar(Rect r)
        {
            BuildCatalog();
            var ev = Event.current;
            // The background and icon are painted only on Repaint, while the text field below must
            // see every event to take input.
            if (ev.type == EventType.Repaint)
            {
                Theme.SearchField.Draw(r, GUIContent.none, false, false, false, false);
                var keep = GUI.color;
                GUI.color = Theme.Sub;
                GUI.DrawTexture(new Rect(r.x + ColGap, r.y + (r.height - 14f) * 0.5f, 14f, 14f), Theme.SearchIcon);
                GUI.color = keep;
            }
            // The field leaves 36 units on the left for the icon and 34 on the right for the clear
            // button.
            var field = new Rect(r.x + 36f, r.y + 5f, r.width - 36f - 34f, r.height - 10f);
            // The control name lets the focus check below tell whether this field has keyboard
            // focus.
            GUI.SetNextControlName("hosttoolkit.search");
            string typed = GUI.TextField(field, _search ?? "", MaxObjRows, Theme.SearchInk);
            // Hits are refiltered only when the text actually changes, not on every frame.
            if (typed != _search) { _search = typed; FilterHits(); }
            _searchFocus = GUI.GetNameOfFocusedControl() == "hosttoolkit.search";
            if (string.IsNullOrEmpty(_search) && ev.type == EventType.Repaint)
                GUI.Label(field, L.T("搜索功能…"), Theme.SearchHint);
            if (!string.IsNullOrEmpty(_search))
            {
                var clear = new Rect(r.xMax - 30f, r.y + (r.height - 22f) * 0.5f, 22f, 22f);
                bool hover = clear.Contains(ev.mousePosition);
                if (ev.type == EventType.Repaint)
                {
                    var keep = GUI.color;
                    GUI.color = Skin2.With(Theme.Text, hover ? 0.18f : 0.1f);
                    Theme.RoundTo(clear, 11f);
                    GUI.color = keep;
                    Skin2.Icon("close", new Rect(clear.x + 6f, clear.y + 6f, 10f, 10f), Theme.Sub);
                }
                // A left click on the clear button clears the search and consumes the event so no
                // other control also handles the click.
                if (ev.type == EventType.MouseDown && ev.button == 0 && hover)
                {
                    ClearSearch();
                    ev.Use();
                }
            }
        }
        internal static void ClearSearch()
        {
            _search = "";
            _hits.Clear();
            _searchFocus = false;
            try
            {
                // FocusControl is only called when an IMGUI event is active, and any exception is
                // swallowed, so calling ClearSearch outside OnGUI still resets the state.
                if (Event.current != null) GUI.FocusControl("");
            }
            catch { }
        }
    }
}
