/*
 * Draws two tabs of the host toolkit's immediate-mode Unity GUI: the lists tab, which shows
 * shared-host grants and permanent bans, and the AI assistant tab with its chat panel and sub
 * pages. It also provides helpers that the assistant calls to search, describe and open menu
 * features. AiHits ranks catalog entries, and AiFindFeature, AiOpenFeature and AiPathOf turn those
 * hits into text or navigation. TabAi picks a sub page. AiChatPanel then stacks a header,
 * permission chips, the scrolling AiMessages list and AiInputRow, and it temporarily overrides the
 * shared _colW while its body is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HostToolkit
{
    internal static partial class Ui
    {
        /// <summary>
        /// Draws one key-binding row. The row counts as capturing only while Keys.Capturing equals
        /// its id, so at most one row at a time shows the "press a key" prompt.
        /// </summary>
        static void KeyRow(string title, string id, KeyCode k)
        {
            HBegin(Theme.Row);
            GUILayout.Label(title, Theme.BodyWrap, GUILayout.Width(TextColW(190f, 120f)));
            GUILayout.FlexibleSpace();
            bool cap = Keys.Capturing == id;
            // The style is primary while capturing, ghost when the key is unbound (KeyCode.None),
            // and small otherwise. Clicking again while capturing cancels the capture instead of
            // restarting it.
            if (Btn(cap ? L.T("请按键…") : Keys.KeyName(k), cap ? Theme.BtnPrimary : k == KeyCode.None ? Theme.BtnGhost : Theme.BtnS, 120f))
            {
                if (cap) Keys.Capturing = null; else Keys.StartCapture(id);
            }
            HEnd();
        }

        static void TabLists()
        {
            // Two-column masonry. Each tuple pairs a float with the callback that draws one card.
            Masonry(2, (240f, () =>
            {
                CardBegin(L.T("共享主机 / 房主权限"), L.T("保存在房主电脑上，对你以后开的房间一直有效"));
                if (Store.Grants.Count == 0) GUILayout.Label(L.T("暂无"), Theme.Small);
                // Iterates a snapshot of the values, so the loop is not enumerating Store.Grants
                // itself if the revoke button's handler changes it.
                foreach (var g in Store.Grants.Values.ToList())
                {
                    GUILayout.BeginVertical(Theme.Row);
                    HBegin();
                    // Level 2 gets the co-owner badge; any other level is shown as a shared host.
                    RoleBadge(g.Level == 2 ? Role.CoOwner : Role.Shared);
                    GUILayout.Label(g.Name, Theme.Body, GUILayout.MinWidth(100f), GUILayout.ExpandWidth(false));
                    GUILayout.Label(Store.ExpiryText(g.Expiry), Theme.Body);
                    GUILayout.FlexibleSpace();
                    if (Btn(L.T("撤销"), Theme.BtnS, HeadH)) Net.RevokeShared(g.Sid);
                    HEnd();
                    GUILayout.Label(g.Sid, Theme.Small);
                    GUILayout.EndVertical();
                }
                CardEnd();
            }), (SrW, () =>
            {
                CardBegin(L.T("永久封禁"), L.T("按 SteamID，进你开的房间会被自动踢出"));
                if (Store.Bans.Count == 0) GUILayout.Label(L.T("暂无"), Theme.Small);
                foreach (var b in Store.Bans.Values.ToList())
                {
                    GUILayout.BeginVertical(Theme.Row);
                    HBegin();
                    GUILayout.Label(b.Name, Theme.Body, GUILayout.MinWidth(100f), GUILayout.ExpandWidth(false));
                    // Time holds Unix seconds and is converted to the viewer's local time zone for
                    // display.
                    var when = DateTimeOffset.FromUnixTimeSeconds(b.Time).ToLocalTime();
                    GUILayout.Label(when.ToString("yyyy-MM-dd HH:mm"), Theme.Small);
                    GUILayout.FlexibleSpace();
                    if (Btn(L.T("解封"), Theme.BtnS, HeadH)) Net.Unban(b.Sid);
                    HEnd();
                    GUILayout.Label(b.Sid, Theme.Small);
                    GUILayout.EndVertical();
                }
                GUILayout.Space(6f);
                HBegin();
                GUILayout.Label(L.T("按 SteamID 封禁"), Theme.Body, GUILayout.MinWidth(120f), GUILayout.ExpandWidth(false));
                // The input is limited to 20 characters and coalesced from null so the first frame
                // has a string to edit.
                _banInput = GUILayout.TextField(_banInput ?? "", 20, GUILayout.Width(FieldW(200f)));
                if (Btn(L.T("封禁"), Theme.BtnDanger, HeadH))
                {
                    var v = _banInput.Trim();
                    // Accepts only whitespace-trimmed text that parses as ulong and is above
                    // 76561190000000000. For example "76561198000000001" passes, while "12345" or
                    // "abc" shows the toast and leaves the input intact for editing.
                    if (ulong.TryParse(v, out var u) && u > 76561190000000000UL)
                    {
                        Act.Ban(v, L.T("手动添加"));
                        // The box is cleared only after a successful ban.
                        _banInput = "";
                    }
                    else Toast(L.T("SteamID 应该是 17 位数字（7656119 开头）"));
                }
                GUILayout.FlexibleSpace();
                HEnd();
                GUILayout.Label(L.T("数据文件：BepInEx\\config\\HostToolkit\\hostdata.txt"), Theme.Small);
                CardEnd();
            }));
        }

        // ---------------- AI 助理 ----------------

        static List<Hit> AiHits(string q)
        {
            // Builds the catalog before every search. The result is ordered as exact matches, then
            // prefix matches, then substring matches, with duplicates removed.
            BuildCatalog();
            var out_ = new List<Hit>();
            // Matching is case-insensitive. A null or blank query returns an empty list without
            // scanning.
            q = (q ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return out_;
            var exact = new List<Hit>();
            var pre = new List<Hit>();
            var sub = new List<Hit>();
            foreach (var h in Catalog)
            {
                // Each entry is tested against its translated name, its raw name and its alias.
                // The alias counts only for prefix and substring matches, never for exact ones.
                var n = L.T(h.Name).ToLowerInvariant();
                var raw = h.Name.ToLowerInvariant();
                var a = (h.Alias ?? "").ToLowerInvariant();
                // Insert(0) puts later exact matches ahead of earlier ones, so exact hits come out
                // in reverse catalog order. Prefix and substring hits keep catalog order.
                if (n == q || raw == q) exact.Insert(0, h);
                else if (n.StartsWith(q) || raw.StartsWith(q) || a.StartsWith(q)) pre.Add(h);
                else if (n.Contains(q) || raw.Contains(q) || a.Contains(q)) sub.Add(h);
            }
            // Dedup keys on Tab, Sub and Name and keeps the first occurrence. An entry that
            // appears twice is therefore listed at its best rank.
            foreach (var h in exact.Concat(pre).Concat(sub))
                if (!out_.Any(x => x.Tab == h.Tab && x.Sub == h.Sub && x.Name == h.Name)) out_.Add(h);
            return out_;
        }

        /// <summary>
        /// Finds the first group tab whose tab and sub indexes match the hit and returns "Group
        /// &gt; Page", or just the group name when no page label exists.
        /// </summary>
        static string AiPathOf(Hit h)
        {
            for (int gr = 0; gr < GrpCount; gr++)
                for (int i = 0; i < GrpTabs[gr].Length; i++)
                {
                    // A negative Sub acts as a wildcard, so the first position holding that tab
                    // wins, in group order.
                    var sub = h.Sub < 0 ? GrpSubs[gr][i] : h.Sub;
                    if (GrpTabs[gr][i] != h.Tab || GrpSubs[gr][i] != sub) continue;
                    var g = L.T(GrpNames[gr]);
                    // A page array may be shorter than its tab array. Those positions yield the
                    // group name alone.
                    var pg = GrpPages[gr].Length > i ? L.T(GrpPages[gr][i]) : "";
                    return g + (pg.Length > 0 ? " > " + pg : "");
                }
            // Fallback when no group lists the tab: the tab's own name, or an empty string when
            // Tab is past the end of Tabs.
            return L.T(h.Tab < Tabs.Length ? Tabs[h.Tab] : "");
        }

        internal static string AiFindFeature(string q)
        {
            var hits = AiHits(q);
            // The reply is plain text for the assistant, not for the UI.
            if (hits.Count == 0) return "No menu feature matches '" + q + "'. Try another keyword (the menu search also takes English and Chinese).";
            // At most 12 hits are returned, one per line, each giving the raw name (usable with
            // open_feature), its translation and its menu path.
            return string.Join("\n", hits.Take(12).Select(h =>
                "name=\"" + h.Name + "\" (" + L.T(h.Name) + ") — menu path: " + AiPathOf(h)));
        }

        internal static string AiOpenFeature(string name)
        {
            var hits = AiHits(name);
            // AiDeny signals a refused tool call. Otherwise the best-ranked hit, hits[0], is the
            // one opened.
            if (hits.Count == 0) throw new AiDeny("NOT FOUND: no menu feature matches '" + name + "'. Call find_feature first.");
            var h = hits[0];
            // Opens the menu first if it is closed, so Jump lands on a visible page.
            if (!Open) Plugin.SetOpen(true);
            Ai.CloseOverlay();          // 单开悬浮窗的时候，open_feature 也能把菜单翻出来，否则打开了个看不见的窗口
            Jump(h);
            return "ok: opened the menu at " + AiPathOf(h) + " and highlighted '" + L.T(h.Name) + "' for 3 seconds";
        }

        internal static void AiGoChat()
        {
            // Page 6, sub 0 is the chat sub page, which TabAi draws by default.
            GoPage(6, 0);
            // FocusInput and OpenedAt are read by AiInputRow, which waits 0.15 s after this moment
            // before grabbing keyboard focus.
            Ai.FocusInput = true;
            Ai.OpenedAt = Time.unscaledTime;
        }

        // StatsManager 里的键名是 playerUpgrade<短名>，升级页那张表按的是短名。
        internal static bool AiUpgradeExists(string shortName)
        {
            var stats = StatsManager.instance;
            // Unity's object-to-bool check returns false while StatsManager has no live instance,
            // so the lookup is skipped.
            return stats && stats.dictionaryOfDictionaries.ContainsKey("playerUpgrade" + shortName);
        }

        /// <summary>
        /// Lists every dictionary whose key starts with playerUpgrade, with its short name, display
        /// name and the local player's level (Net.MySid).
        /// </summary>
        internal static string AiUpgradesText()
        {
            var stats = StatsManager.instance;
            if (!stats) return "Upgrade data not loaded yet.";
            var outLines = new List<string>();
            foreach (var k in stats.dictionaryOfDictionaries.Keys)
                if (k.StartsWith("playerUpgrade"))
                    outLines.Add("short_name=" + UpgradeShort(k) + " (" + UpgradeName(k) + ") level " + UpgradeLevel(k, Net.MySid));
            return outLines.Count == 0 ? "No upgrades." : string.Join("\n", outLines);
        }

        static void TabAi()
        {
            // _aiSubLast holds the previous frame's sub page. Leaving chat (0) for another sub
            // page collapses expanded thinking items.
            if (_subAi != 0 && _aiSubLast == 0) Ai.CollapseThinking();
            _aiSubLast = _subAi;
            // While the assistant is disabled, only the memory sub page (3) stays reachable; every
            // other sub page shows this enable card and returns.
            if (!Ai.S.Enabled && _subAi != 3)
            {
                CardBegin(L.T("AI 助手"), L.T("现在是关闭的"));
                GUILayout.Label(L.T("AI 助手已关闭。打开后可以聊天、让它帮你找功能、替你执行功能。"), Theme.BodyWrap);
                if (Btn(L.T("打开 AI 助手"), Theme.BtnPrimary, 150f)) { Ai.S.Enabled = true; Ai.MarkSettings(); }
                CardEnd();
                return;
            }
            switch (_subAi)
            {
                case 1: AiApiPage(); break;
                case 2: AiVoicePage(); break;
                case 3: AiMemoryPage(); break;
                // Sub 0 and any unknown index draw the chat panel.
                default: AiChatPanel(ContentFull - ColGap, _aiH, false); break;
            }
        }

        // overlay=false 是「对话」页，overlay=true 是从普通界面打开的悬浮窗，两处共用同一份设置。
        static void AiChatPanel(float w, float h, bool overlay)
        {
            // _colW is swapped for the panel's width plus 6 and put back after EndVertical, so the
            // caller's column width is preserved.
            var sv = _colW;
            _colW = w + 6f;
            // Message text width leaves 78 px for the avatar and padding, with a floor of 160.
            float tw = Mathf.Max(160f, w - 78f);
            GUILayout.BeginVertical(GUILayout.Width(w), GUILayout.Height(h));
            HBegin();
            GUILayout.Label(Theme.C(Ai.AiName, Theme.Accent) + "  " + Theme.C("AI", Theme.Sub), Theme.H2,
                GUILayout.ExpandWidth(false));
            GUILayout.Space(8f);
            // Status priority: recording first, then the assistant's busy status, then speech
            // recognition, else nothing.
            string busyTxt = AiVoice.Capturing ? L.T("在听…松开按键发送") :
                Ai.Busy ? Ai.Status : AiVoice.Recognizing ? L.T("正在识别…") : "";
            if (busyTxt.Length > 0) GUILayout.Label(Theme.C(busyTxt, Theme.Sub), Theme.Small, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (Btn(AiVoice.Capturing ? L.T("结束录音") : L.T("麦克风"),
                AiVoice.Capturing ? Theme.BtnDanger : Theme.BtnS, 84f)) AiVoice.ToggleManual();
            if (Confirm("ai-clear-chat", L.T("清空聊天"), Theme.BtnGhost, 84f)) Ai.ClearChat();
            if (overlay && Btn(L.T("关闭"), Theme.BtnGhost, 56f)) Ai.CloseOverlay();
            HEnd();
            // Chip index 0 is full permission, 1 is review and 2 is chat only. The setting is
            // saved only when the index changes.
            int perm = Theme.Chips(Ai.S.Perm, new[] { L.T("完全权限"), L.T("审核权限"), L.T("仅聊天") }, w - 30f,
                new[] { Theme.ChipPurple, Theme.ChipGreen, Theme.ChipOn });
            if (perm != Ai.S.Perm) { Ai.S.Perm = perm; Ai.MarkSettings(); }
            GUILayout.Label(Theme.C(L.T(Ai.PermHint(Ai.S.Perm)), Theme.Sub) + "   " +
                Theme.C(L.T("存档") + ": " + Ai.CurrentLabel, Theme.Sub), Theme.Small, GUILayout.Width(w - 20f));
            // Space is reserved for the header, chips and input row. For example, h = 600 in the
            // chat page gives rowH 122 and a list height of 600 - 122 - 52 = 426, with a floor of
            // 120.
            float rowH = 118f + (overlay ? 0f : 4f);
            float raw = Mathf.Max(120f, h - rowH - 52f);
            // The jump is applied only during the Layout event. The oversized y is then left to
            // the scroll view to pull back to the bottom of the content, and the flag is cleared
            // so it fires once.
            if (Ai._scrollToEnd && Event.current.type == EventType.Layout)
            {
                Ai.Scroll.y = 1000000f;
                Ai._scrollToEnd = false;
            }
            Ai.Scroll = GUILayout.BeginScrollView(Ai.Scroll, GUILayout.Height(raw), GUILayout.Width(w));
            AiMessages(tw);
            GUILayout.EndScrollView();
            AiInputRow(w);
            GUILayout.EndVertical();
            _colW = sv;
        }

        // 每条回答挂的 token 数和耗时
        static string AiStatLine(AiItem it)
        {
            // Returns null when stats are hidden or every value is zero, and the caller then draws
            // no line.
            if (!Ai.S.ShowStats) return null;
            var parts = new List<string>();
            if (it.OutTokens > 0) parts.Add(L.F("输出 {0} tok", it.OutTokens));
            if (it.InTokens > 0) parts.Add(L.F("输入 {0}", it.InTokens));
            if (it.CachedTokens > 0)
            {
                // The hit rate divides by InTokens, or by CachedTokens when InTokens is 0. If
                // cached exceeds input, input is taken to exclude the cache. For example 1000 in
                // and 800 cached gives 80%, while 200 in and 800 cached gives den 1000, also 80%.
                var den = it.InTokens > 0 ? it.InTokens : it.CachedTokens;
                if (it.CachedTokens > den) den = it.InTokens + it.CachedTokens;
                parts.Add(L.F("命中 {0}%", Mathf.RoundToInt(100f * it.CachedTokens / Mathf.Max(1, den))));
            }
            // Milliseconds are shown as seconds with one decimal, e.g. 2345 becomes "2.3s".
            if (it.Ms > 0f) parts.Add((it.Ms / 1000f).ToString("0.0") + "s");
            return parts.Count > 0 ? string.Join(" · ", parts.ToArray()) : null;
        }

        static void AiMessages(float tw)
        {
            var items = Ai.Items;
            // 只渲染最后一段，前面的折叠成一行
            int skip = Mathf.Max(0, items.Count - MaxObjRows);
            // With no history, shows a greeting. If the API is not configured, it adds the reason
            // and a button to the API page (6, 1).
            if (items.Count == 0)
            {
                GUILayout.BeginVertical(Theme.Row, GUILayout.Width(tw + 40));
                GUILayout.Label(L.F("你好，我是{0}。", Ai.AiName), Theme.Body, GUILayout.Width(tw));
                GUILayout.Label(L.T("可以直接问我游戏和模组的问题，也可以让我替你操作，比如「把血回满」「刷 3 个怪物」「提交点在哪」「把所有贵重物品送到提交点」。按住 V 说话，按 F2 呼出或关闭这个窗口。"),
                    Theme.Small, GUILayout.Width(tw));
                GUILayout.EndVertical();
                if (!Ai.Configured(out var why))
                {
                    GUILayout.BeginVertical(Theme.Row, GUILayout.Width(tw + 40));
                    GUILayout.Label(Theme.C(L.T("还没配置好：") + why, Theme.Orange), Theme.Body, GUILayout.Width(tw));
                    if (Btn(L.T("去配置接口"), Theme.BtnPrimary, 120f)) GoPage(6, 1);
                    GUILayout.EndVertical();
                }
                return;
            }
            // One line stands in for all hidden older items.
            if (skip > 0)
                GUILayout.Label(Theme.C(L.F("更早的 {0} 条记录已隐藏", skip), Theme.Sub), Theme.Small,
                    GUILayout.Width(tw));
            for (int i = skip; i < items.Count; i++)
            {
                var it = items[i];
                // Dispatches on the role string. Unknown roles fall to small grey text.
                switch (it.Role)
                {
                    case "user":
                        GUILayout.BeginVertical(Theme.Row, GUILayout.Width(tw + 40));
                        GUILayout.Label(Theme.C(L.T("你"), Theme.Accent), Theme.Small, GUILayout.Width(tw));
                        GUILayout.Label(it.Text, Theme.BodyWrap, GUILayout.Width(tw));
                        GUILayout.EndVertical();
                        break;

                    case "ai":
                        GUILayout.BeginHorizontal(Theme.Row, GUILayout.Width(tw + 40));
                        var ar = GUILayoutUtility.GetRect(46f, 46f, GUILayout.Width(46f), GUILayout.Height(46f));
                        // The rect is reserved on every event but the avatar is drawn only on
                        // Repaint, so Layout and Repaint see the same controls.
                        if (Event.current.type == EventType.Repaint)
                        {
                            var at = AiArt.Avatar();
                            if (at) GUI.DrawTexture(ar, at, ScaleMode.ScaleToFit);
                        }
                        GUILayout.BeginVertical(GUILayout.Width(tw - 54));
                        GUILayout.Label(Theme.C(Ai.AiName, Theme.Gold), Theme.Small, GUILayout.Width(tw - 54));
                        GUILayout.Label(it.Text, Theme.BodyWrap, GUILayout.Width(tw - 54));
                        var stat = AiStatLine(it);
                        if (stat != null) GUILayout.Label(Theme.C(stat, Theme.Sub), Theme.Small, GUILayout.Width(tw - 54));
                        GUILayout.EndVertical();
                        GUILayout.EndHorizontal();
                        break;

                    case "think":
                        // Skipping happens before any group opens, so hidden thinking leaves
                        // layout groups balanced.
                        if (!Ai.S.ShowThinking) continue;
                        // 思考过程平时只占一行，要看的时候点开
                        GUILayout.BeginVertical(Theme.Row, GUILayout.Width(tw + 40));
                        // Toggling writes to the item itself, so the expanded state persists
                        // across frames.
                        if (Btn((it.Open ? "▾ " : "▸ ") + it.Text, Theme.BtnGhost, Mathf.Max(90f, tw - ColGap)))
                            it.Open = !it.Open;
                        if (it.Open && !string.IsNullOrEmpty(it.Detail))
                            GUILayout.Label(Theme.C(it.Detail, Theme.Sub), Theme.BodyWrap, GUILayout.Width(tw - 20));
                        GUILayout.EndVertical();
                        break;

                    case "act":
                        GUILayout.BeginHorizontal(Theme.Row, GUILayout.Width(tw + 40));
                        var r = GUILayoutUtility.GetRect(22f, 30f, GUILayout.Width(22f), GUILayout.Height(30f));
                        // Uses the "wand" icon when none is set, tinted by whether the action
                        // succeeded.
                        if (Event.current.type == EventType.Repaint) Skin2.Icon(string.IsNullOrEmpty(it.Icon) ? "wand" : it.Icon,
                            new Rect(r.x, r.y + 4f, 20f, 20f), it.Ok ? Theme.Ok : Theme.Danger);
                        GUILayout.BeginVertical(GUILayout.Width(tw - 40));
                        GUILayout.Label(Theme.C(it.Text, it.Ok ? Theme.Text : Theme.Danger) + "  " +
                            Theme.C(it.Ok ? L.T("已执行") : L.T("没有执行"), it.Ok ? Theme.Ok : Theme.Danger),
                            Theme.Body, GUILayout.Width(tw - 40));
                        if (!string.IsNullOrEmpty(it.Detail))
                            GUILayout.Label(Theme.C(it.Detail, Theme.Sub), Theme.Small, GUILayout.Width(tw - 40));
                        GUILayout.EndVertical();
                        GUILayout.EndHorizontal();
                        break;

                    case "err":
                        GUILayout.BeginVertical(Theme.Row, GUILayout.Width(tw + 40));
                        GUILayout.Label(Theme.C(L.T("出错了"), Theme.Danger), Theme.Small, GUILayout.Width(tw));
                        GUILayout.Label(Theme.C(it.Text, Theme.Danger), Theme.BodyWrap, GUILayout.Width(tw));
                        GUILayout.EndVertical();
                        break;

                    default:
                        GUILayout.Label(Theme.C(it.Text, Theme.Sub), Theme.Small, GUILayout.Width(tw));
                        break;
                }
            }
            // The approval card follows the list. Answer 1 means approve and 2 means reject.
            if (Ai.ApprovalPending)
            {
                GUILayout.BeginVertical(Theme.Row, GUILayout.Width(tw + 40));
                GUILayout.Label(Theme.C(L.T("等你确认"), Theme.Orange) + "  " + Ai.Pending.Title, Theme.Body, GUILayout.Width(tw));
                if (!string.IsNullOrEmpty(Ai.Pending.Detail))
                    GUILayout.Label(Theme.C(Ai.Pending.Detail, Theme.Sub), Theme.Small, GUILayout.Width(tw));
                HBegin();
                if (Btn(L.T("同意 (Z)"), Theme.BtnPrimary, 90f)) Ai.Pending.Answer = 1;
                if (Btn(L.T("拒绝 (X)"), Theme.BtnDanger, 90f)) Ai.Pending.Answer = 2;
                HEnd();
                GUILayout.EndVertical();
            }
        }

        static void AiInputRow(float w)
        {
            var ev = Event.current;
            // Enter is handled before the TextField is drawn, and Use() consumes it so the field
            // never receives it.
            bool inInput = GUI.GetNameOfFocusedControl() == "ai.input";
            bool enterDown = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter);
            // 不判 compositionString 的话，中文 IME 候选窗上的确认键会把没拼完的半截当整句发出去
            if (enterDown && inInput && string.IsNullOrEmpty(Input.compositionString))
            {
                ev.Use();
                // While busy, Enter is still swallowed but nothing is sent.
                if (!Ai.Busy) Ai.Send(Ai.Draft);
            }
            HBegin();
            // This name must match the focus checks above and below.
            GUI.SetNextControlName("ai.input");
            Ai.Draft = GUILayout.TextField(Ai.Draft ?? "", 800, GUILayout.Width(Mathf.Max(120f, w - 180f)));
            if (Ai.Busy) { if (Btn(L.T("停止"), Theme.BtnDanger, 70f)) Ai.Cancel(); }
            else { if (Btn(L.T("发送"), Theme.BtnPrimary, 70f)) Ai.Send(Ai.Draft); }
            HEnd();
            // Focus is retried every frame once 0.15 s has passed since opening, and the flag is
            // cleared only after the control actually holds focus.
            if (Ai.FocusInput && Time.unscaledTime - Ai.OpenedAt > 0.15f)
            {
                GUI.FocusControl("ai.input");
                if (GUI.GetNameOfFocusedControl() == "ai.input") Ai.FocusInput = false;
            }
        }

        // ---------------- AI 子页 ----------------

        static void AiApiPage()
        {
            FullWidth(() =>
            {
                CardBegin(L.T("接口配置"), L.T("每一类选一个服务商，填密钥，点「测试」看通不通、多快"));
                GUILayout.Label(L.T("同一家的聊天、语音合成、语音识别共用一个密钥，选另一类时会自动沿用。"), Theme.Small);
                GUILayout.Label(Theme.C(L.T("密钥、聊天记录和记忆都存在 %APPDATA%\\HostToolkit\\ai 里。%APPDATA% 是这台 Windows 电脑登录用户（用户名）的目录，每台电脑不一样，不在游戏文件夹和模组文件夹里，把游戏打包给别人也不会带出去。这台电脑上的实际位置：") + "\n" + Ai.Root, Theme.Orange), Theme.Small);
                CardEnd();
            });
            // One card per role: chat, speech synthesis (tts) and speech recognition (stt).
            Masonry(3, (470f, () => AiRoleCard("chat")), (470f, () => AiRoleCard("tts")), (470f, () => AiRoleCard("stt")));
        }

        /// <summary>
        /// Edits the caller's field through ref. pass selects a masked field, widths have a floor
        /// of 100, and settings are marked dirty only when the text changes.
        /// </summary>
        static void AiField(string label, ref string v, bool pass, float w)
        {
            GUILayout.Label(label, Theme.Small, GUILayout.Width(Mathf.Max(100f, w)));
            string nv = pass ? GUILayout.PasswordField(v ?? "", '•', GUILayout.Width(Mathf.Max(100f, w)))
                             : GUILayout.TextField(v ?? "", GUILayout.Width(Mathf.Max(100f, w)));
            if (nv != v) { v = nv; Ai.MarkSettings(); }
        }
    }
}
