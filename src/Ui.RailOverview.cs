/*
 * Draws the immediate-mode window chrome and the overview page. A left rail lists one item per
 * group above a save button and a room/role footer, and a header shows the breadcrumb, search box,
 * role pill and close button. A masonry layout places cards into columns by their estimated
 * height. The overview cards call into Act for healing, reviving, killing, kicking, banning and
 * global toggles, and they gate buttons by setting GUI.enabled and then restoring the incoming
 * value. Cards read the shared _colW width, which Masonry and FullWidth set and then restore; the
 * icon and style caches rebuild only when language or theme changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HostToolkit
{
    internal static partial class Ui
    {
        // ===== 侧栏 =====
        // 左侧导航栏：每组一项，选中的那项高亮
        private static void DrawRail()
        {
            // IMGUI runs this once per event (Layout, Repaint, MouseDown, …), so the custom shapes
            // are painted only on Repaint, while labels run on every event to keep layout
            // consistent.
            Event e = Event.current;
            // The rail is 198 px wide and inset 8 px from the top and left, and its height is _h2
            // minus 8 px margins at top and bottom.
            Rect rail = new Rect(8f, 8f, 198f, _h2 - 16f);
            if (e.type == EventType.Repaint)
            {
                // GUI.color is forced to white so the glass background draws untinted, then
                // restored so later controls keep the caller's tint.
                Color railWas = GUI.color;
                GUI.color = Color.white;
                Theme.GlassRail.Draw(rail, GUIContent.none, false, false, false, false);
                Skin2.Icon("wand", new Rect(rail.x + 16f, rail.y + 14f, 28f, 28f), Theme.Accent);
                GUI.color = railWas;
            }
            GUI.Label(new Rect(rail.x + 52f, rail.y + 10f, rail.width - 60f, 22f), L.T("房间管理"), Theme.H2);
            GUI.Label(new Rect(rail.x + 52f, rail.y + 32f, rail.width - 60f, 18f), "HostToolkit " + Net.ModVersion, Theme.Small);
            // Items start 68 px below the rail top, under the title and version lines, and each is
            // 76 px tall on an 80 px step, leaving a 4 px gap; for example, the third group (g =
            // 2) sits at rail.y + 228.
            float ry = rail.y + 68f;
            for (int g = 0; g < GrpCount; g++)
            {
                RailItem(new Rect(rail.x + ColGap - 4f, ry, rail.width - 16f, 76f), g);
                ry += 80f;
            }
            // The save button goes directly under the last item because ry has already been
            // advanced past it.
            RailSaveButton(rail, ry);
            // The room summary is anchored to the rail bottom, 92 px above it and 60 px tall, so
            // it stays in place whatever the number of groups.
            GUI.Label(new Rect(rail.x + 14f, rail.yMax - 92f, rail.width - 28f, 60f), RoomLine(), Theme.Small);
            // The colour is computed once so the status dot and the role name below share the same
            // colour.
            Color rc = RoleColor();
            if (e.type == EventType.Repaint)
            {
                Color was = GUI.color;
                GUI.color = rc;
                GUI.DrawTexture(new Rect(rail.x + 16f, rail.yMax - WdRow, 9f, 9f), Theme.Knob);
                GUI.color = was;
            }
            GUI.Label(new Rect(rail.x + 30f, rail.yMax - 31f, rail.width - 44f, 22f), Theme.C(L.T(RoleName()), rc), Theme.Small);
        }

        /// <summary>
        /// Draws the save-config button under the rail items, or skips it completely when its
        /// bottom would cross 100 px above the rail bottom, where the footer begins; with rail.yMax
        /// = 600 the button's yMax must stay at or below 500.
        /// </summary>
        private static void RailSaveButton(Rect rail, float y)
        {
            Event e = Event.current;
            Rect b = new Rect(rail.x + ColGap - 4f, y + 2f, rail.width - 16f, 34f);
            if (b.yMax > rail.yMax - 100f) return;
            // Hover is computed on every event, so the same value tints the repaint and gates the
            // click.
            bool hot = b.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                Color was = GUI.color;
                // Fill alpha is 0.28 when hovered and 0.16 otherwise, and the ring below uses 0.8
                // against 0.5.
                GUI.color = Skin2.With(Theme.Accent, hot ? 0.28f : 0.16f);
                Theme.RoundTo(b, 12f);
                GUI.color = Skin2.With(Theme.Accent, hot ? 0.8f : 0.5f);
                Theme.RingTo(b, 12f, 1f);
                GUI.color = was;
            }
            // A copy of Theme.Small is made so that centring and hover-bold do not change the
            // shared style.
            GUIStyle st = new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter, fontStyle = hot ? FontStyle.Bold : FontStyle.Normal };
            st.normal.textColor = Theme.Text;
            GUI.Label(b, L.T("保存配置"), st);
            // Only a left-button press inside the rect counts, and e.Use() consumes it so controls
            // handled later in the same event do not react too.
            if (e.type == EventType.MouseDown && e.button == 0 && hot)
            {
                // The bool returned by SaveAllConfig picks the success toast or the failure toast.
                Toast(Plugin.SaveAllConfig() ? L.T("配置已保存，下次启动游戏会自动读取")
                                             : L.T("保存失败，详情看 BepInEx 日志"));
                e.Use();
            }
        }

        // 侧栏副标题：列出这一组的子页，没有子页就用提示文字
        private static string RailSub(int g)
        {
            // GrpPages[g] holds the group's sub-page keys; with none, the group's hint is shown,
            // otherwise the translated names are joined, for example two pages give "A · B".
            string[] subs = GrpPages[g];
            if (subs.Length == 0)
            {
                return L.T(GrpHints[g]);
            }
            string[] zh = new string[subs.Length];
            for (int i = 0; i < subs.Length; i++)
            {
                zh[i] = L.T(subs[i]);
            }
            return string.Join(" · ", zh);
        }

        private static void RailItem(Rect r, int g)
        {
            Event e = Event.current;
            // _grp is the selected group index shared with the header and GoPage.
            bool isOn = _grp == g;
            bool hot = r.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                Color prev = GUI.color;
                // A selected item gets an accent fill (alpha 0.2 in light themes, 0.26 otherwise)
                // plus a 0.7 ring, a hovered item gets a faint text-coloured fill, and any other
                // item gets no background.
                if (isOn)
                {
                    GUI.color = Skin2.With(Theme.Accent, Theme.IsLight ? 0.2f : 0.26f);
                    Theme.RoundTo(r, 14f);
                    GUI.color = Skin2.With(Theme.Accent, 0.7f);
                    Theme.RingTo(r, 14f, 1f);
                }
                else if (hot)
                {
                    GUI.color = Skin2.With(Theme.Text, 0.07f);
                    Theme.RoundTo(r, 14f);
                }
                // The tint is restored before the icon because Icon takes its own colour argument.
                GUI.color = prev;
                Skin2.Icon(GrpIcons[g], new Rect(r.x + 14f, r.y + 10f, WdRow, WdRow), isOn ? Theme.Accent : Theme.Sub);
            }
            GUIStyle nm = new GUIStyle(Theme.Body) { fontStyle = isOn ? FontStyle.Bold : FontStyle.Normal };
            nm.normal.textColor = isOn ? Theme.Text : Theme.Sub;
            GUI.Label(new Rect(r.x + 46f, r.y + 8f, r.width - 54f, 28f), L.T(GrpNames[g]), nm);
            // The subtitle wraps at 11 px and clips to a 38 px box, so a long sub-page list is cut
            // off instead of spilling into the next item.
            GUIStyle sub = new GUIStyle(Theme.Small)
            {
                fontSize = 11,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip
            };
            sub.normal.textColor = isOn ? Theme.Text : Theme.Sub;
            GUI.Label(new Rect(r.x + ColGap, r.y + 36f, r.width - 18f, 38f), RailSub(g), sub);
            // A click selects the group and its first sub-page (index 0).
            if (e.type == EventType.MouseDown && e.button == 0 && hot)
            {
                GoPage(g, 0);
                e.Use();
            }
        }

        private static void DrawHeader()
        {
            Event e = Event.current;
            Rect search = HdrSearch();
            float x = 222f;
            // The group index is clamped to 0..6 before indexing GrpNames, GrpPages and GrpHints.
            string cur = L.T(GrpNames[Mathf.Clamp(_grp, 0, 6)]);
            string[] subs = GrpPages[Mathf.Clamp(_grp, 0, 6)];
            // The "›" breadcrumb is appended only when the group has sub-pages and _gsub is inside
            // that array.
            if (subs.Length > 0 && _gsub < subs.Length)
            {
                cur += "  " + Theme.C("›", Theme.Sub) + "  " + L.T(subs[_gsub]);
            }
            // Title and hint widths run from x = 222 to 8 px left of the search box, but never
            // below 100 px.
            GUI.Label(new Rect(x, 8f, Mathf.Max(100f, search.x - x - 8f), 30f), cur, Theme.H1);
            GUI.Label(new Rect(x + 2f, 38f, Mathf.Max(100f, search.x - x - 8f), 20f), L.T(GrpHints[Mathf.Clamp(_grp, 0, 6)]), Theme.Small);

            // The search, pill and close rects all come from the Hdr* helpers, so the drawn shapes
            // and hit areas line up.
            SearchBar(search);
            GUI.Label(HdrPill(), L.T(RoleName()), Theme.TintOn(RoleColor()));
            Rect cb = HdrClose();
            bool hot = cb.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                Color was = GUI.color;
                GUI.color = Skin2.With(Theme.Text, hot ? 0.14f : 0.07f);
                Theme.RoundTo(cb, 14f);
                GUI.color = was;
                Skin2.Icon("close", new Rect(cb.x + ColGap - 3f, cb.y + 9f, 14f, 14f), hot ? Theme.Text : Theme.Sub);
            }
            // Clicking close hides the window through Plugin.SetOpen(false) and consumes the
            // event.
            if (e.type == EventType.MouseDown && e.button == 0 && hot)
            {
                Plugin.SetOpen(false);
                e.Use();
            }
        }

        // 多列瀑布流（最多 maxCols）：每张卡放进当前最矮的那列，不同高紧挨着堆。
        // 每张卡传"估高"，绘制前就分好列。
        private static void Masonry(int maxCols, params (float, Action)[] cards)
        {
            // total is the content width minus one gap, and it is the width the single-column path
            // gives each card.
            float total = ContentFull - ColGap;
            // The column count starts at the smaller of the card count and maxCols (at least 1),
            // then drops while a column would be narrower than SrW; for three columns the width is
            // (total − 2·ColGap) / 3.
            int cols = Mathf.Clamp(cards.Length, 1, maxCols);
            while (cols > 1 && ((total - ColGap * (cols - 1)) / cols) < SrW)
            {
                cols--;
            }
            float keepW = _colW;
            // With one column, every card draws in order at full width, and _colW is put back to
            // the caller's value afterwards.
            if (cols <= 1)
            {
                _colW = total;
                for (int i = 0; i < cards.Length; i++)
                {
                    cards[i].Item2();
                }
                _colW = keepW;
                return;
            }
            // Flooring keeps the sum of the columns plus gaps from exceeding total.
            float colW = Mathf.Floor((total - ColGap * (cols - 1)) / cols);
            List<Action>[] buckets = new List<Action>[cols];
            float[] heights = new float[cols];
            for (int k = 0; k < cols; k++)
            {
                buckets[k] = new List<Action>();
            }
            // Greedy placement sends each card to the column with the lowest estimated height
            // (ties go to the lowest index) and adds its estimate plus 10 px. Overview's cards at
            // 120, 210, 200 and 320 with three columns go to 0, 1 and 2, and then the 320 card
            // goes to column 0, which was at 130.
            for (int i = 0; i < cards.Length; i++)
            {
                int pick = 0;
                for (int k = 1; k < cols; k++)
                {
                    if (heights[k] < heights[pick]) pick = k;
                }
                buckets[pick].Add(cards[i].Item2);
                heights[pick] += cards[i].Item1 + 10f;
            }
            // Heights here are only the callers' estimates; actual drawn heights do not feed back
            // into placement.
            GUILayout.BeginHorizontal();
            for (int k = 0; k < cols; k++)
            {
                if (k > 0) GUILayout.Space(ColGap);
                GUILayout.BeginVertical(GUILayout.Width(colW));
                // Each column sets _colW before its cards run, so cards size themselves to the
                // column; the caller's width is restored at the end.
                _colW = colW;
                for (int i = 0; i < buckets[k].Count; i++)
                {
                    buckets[k][i]();
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndHorizontal();
            _colW = keepW;
        }

        // 整行的大卡（表格、快捷操作）
        private static void FullWidth(Action draw)
        {
            // Cards drawn inside get the whole content width, and the previous _colW comes back
            // afterwards, so this can nest inside a Masonry column.
            float keep = _colW;
            _colW = ContentFull - ColGap;
            draw();
            _colW = keep;
        }

        // ===== 概览 =====
        private static void Overview()
        {
            // RoomOk gates every room-wide button and switch on this page.
            bool full = Net.RoomOk;
            Masonry(3,
                (120f, () =>
                {
                    CardBegin(L.T("概览"));
                    GUILayout.Label(Theme.C(L.T("你现在是  ") + L.T(RoleName()), RoleColor()), Theme.H2);
                    // The first failing condition chooses the message: not in a room, host without
                    // the mod, no owner permission, and otherwise full access.
                    string line = !Net.InRoom ? L.T("还没进房间。进房间后这里会显示玩家和快捷开关。")
                                         : !Net.HostHasMod ? L.T("房主没装本模组，下面这些快捷开关不会生效。")
                                         : !Net.OwnerCanAct ? L.T("你可以用自己、工具和设置；队伍与世界功能需要房主给你房主权限。")
                                         : L.T("你拥有房主权限，下面所有功能都能用。");
                    GUILayout.Label(line, Theme.BodyWrap);
                    CardEnd();
                }),
                (210f, () =>
                {
                    // prev is the incoming enabled state, and every change below ANDs with it and
                    // restores it, so a window that is already disabled stays disabled.
                    bool prev = GUI.enabled;
                    CardBegin(L.T("一键操作"));
                    GUILayout.BeginHorizontal();
                    // 回满血：给自己用，不需要房主权限
                    if (FxBtn(L.T("回满血"), "heart", Theme.Ok))
                    {
                        // Self-heal always keeps the incoming enabled state.
                        Act.Heal(Admin.Me);
                        Toast(L.T("已回满血"));
                    }
                    // 复活自己需要房主权限
                    bool was = GUI.enabled;
                    // Self-revive additionally requires OwnerCanAct.
                    GUI.enabled = was && Net.OwnerCanAct;
                    if (FxBtn(L.T("复活自己"), "refresh", Theme.Blue))
                    {
                        Act.Revive(Admin.Me);
                    }
                    GUI.enabled = was;
                    GUILayout.EndHorizontal();
                    // The two rows below also need RoomOk through full, until GUI.enabled is reset
                    // to prev.
                    GUI.enabled = prev && full;
                    GUILayout.BeginHorizontal();
                    if (FxBtn(L.T("全部满血"), "heart", Theme.Pick))
                    {
                        // Each target from Aidable() is healed in turn, and the toast is shown
                        // after the loop.
                        foreach (PlayerAvatar p in Aidable())
                        {
                            Act.Heal(p);
                        }
                        Toast(L.T("已给所有人回满血"));
                    }
                    if (FxBtn(L.T("全部复活"), "refresh", Theme.Blue))
                    {
                        foreach (PlayerAvatar p in Aidable())
                        {
                            Act.Revive(p);
                        }
                        Toast(L.T("已复活所有人"));
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (FxBtn(L.T("秒杀全部怪物"), "skull", Theme.Danger))
                    {
                        // The enemy actions show no toast from here.
                        Act.KillAllEnemies();
                    }
                    if (FxBtn(L.T("复活全部怪物"), "refresh", Theme.Purple))
                    {
                        Act.ReviveEnemies();
                    }
                    GUILayout.EndHorizontal();
                    GUI.enabled = prev;
                    CardEnd();
                }),
                (200f, () =>
                {
                    bool prev = GUI.enabled;
                    CardBegin(L.T("快速开关"), L.T("和世界页里的开关是同一个"));
                    // All four switches are disabled unless the room is OK, on top of the incoming
                    // enabled state.
                    GUI.enabled = prev && full;
                    // The bits 1, 2, 4 and 8 are separate flags, each read through Sync.Get and
                    // written through Act.Global by QuickSwitch.
                    QuickSwitch(L.T("全局零重力"), 1, "sparkle");
                    QuickSwitch(L.T("全局无限能量"), 2, "bolt");
                    QuickSwitch(L.T("贵重物品无重量"), 4, "wand");
                    QuickSwitch(L.T("贵重物品无敌"), 8, "shield");
                    GUI.enabled = prev;
                    CardEnd();
                }),
                (320f, () =>
                {
                    CardBegin(L.T("在场玩家"));
                    // With an empty list only the note is shown, since the loop body never runs.
                    List<PlayerAvatar> ps = Admin.Players();
                    if (ps.Count == 0)
                    {
                        GUILayout.Label(L.T("房间里还没有人"), Theme.Small);
                    }
                    foreach (PlayerAvatar p in ps)
                    {
                        GUILayout.BeginVertical(Theme.Row);
                        GUILayout.BeginHorizontal();
                        // The role comes from the player's sid looked up in Net.RoleOf.
                        RoleBadge(Net.RoleOf(Net.SidOf(p)));
                        GUILayout.Label(Theme.C(p.playerName, p.isLocal ? Theme.Accent : Theme.Text),
                                        Theme.Body, GUILayout.MaxWidth(Mathf.Max(80f, ContentW - 270f)));
                        GUILayout.Space(6f);
                        GUILayout.Label(HpText(p), Theme.Small);
                        GUILayout.FlexibleSpace();
                        // A mod version appears only when it is non-empty, in green when it equals
                        // this build's ModVersion and in orange otherwise.
                        string v = Net.ModVerOf(Net.PlayerOf(p));
                        if (v.Length > 0)
                        {
                            GUILayout.Label(Theme.C("v" + v, v == Net.ModVersion ? Theme.Ok : Theme.Orange), Theme.Small);
                            GUILayout.Space(8f);
                        }
                        GUILayout.Label(PingLabel(p.playerPing), Theme.Small);
                        GUILayout.EndHorizontal();
                        // The local player's row has no action buttons.
                        if (!p.isLocal)
                        {
                            OverviewPlayerActions(p);
                        }
                        GUILayout.EndVertical();
                    }
                    CardEnd();
                }));
        }

        // 在场玩家卡里的操作（房主权限）
        private static void OverviewPlayerActions(PlayerAvatar p)
        {
            // The sid drives the role check, the kick/ban permission and the Confirm keys below.
            string sid = Net.SidOf(p);
            Role r = Net.RoleOf(sid);
            bool prev = GUI.enabled;
            // Every flag folds in the incoming enabled state, so none of them can re-enable a
            // disabled window.
            bool roomOk = prev && Net.RoomOk;
            bool canTarget = roomOk && Act.CanTarget(p);
            bool aid = roomOk && Act.CanAid(p);
            // Kick and ban need a targetable player who is not in the Owner role and has a
            // non-empty sid.
            bool canKick = canTarget && r != Role.Owner && !string.IsNullOrEmpty(sid);
            HBegin();
            // 复活：对方死着才能点
            GUI.enabled = aid && p.deadSet;
            if (Btn(L.T("复活"), Theme.BtnPrimary, 56f))
            {
                Act.Revive(p);
            }
            GUI.enabled = canTarget;
            if (Btn(L.T("杀死"), Theme.BtnS, 56f))
            {
                Act.Kill(p);
            }
            GUI.enabled = aid;
            if (Btn(L.T("回血"), Theme.BtnS, 56f))
            {
                Act.Heal(p);
            }
            GUI.enabled = canKick;
            // The confirm key mixes action and sid, so each player's pending kick or ban is
            // tracked on its own.
            if (Confirm("ov-kick-" + sid, L.T("踢出"), Theme.BtnS, 56f))
            {
                Act.Kick(p);
            }
            // Ban shares kick's enabled state, since GUI.enabled is still canKick here.
            if (Confirm("ov-ban-" + sid, L.T("封禁"), Theme.BtnDanger, 56f))
            {
                Act.Ban(sid, p.playerName);
            }
            // The incoming enabled state is restored before the row closes.
            GUI.enabled = prev;
            HEnd();
        }

        private static void QuickSwitch(string title, int bit, string icon)
        {
            // The state is read from Sync on every call, so the switch always reflects the synced
            // value and keeps no local copy.
            bool on = Sync.Get(bit);
            GUILayout.BeginHorizontal(Theme.Row);
            // The 18×26 icon slot is reserved on every event so layout and repaint agree, while
            // the icon itself is painted only on Repaint.
            Rect ri = GUILayoutUtility.GetRect(18f, 26f, GUILayout.Width(18f), GUILayout.Height(26f));
            if (Event.current.type == EventType.Repaint)
            {
                Skin2.Icon(icon, new Rect(ri.x, ri.y + 5f, 16f, 16f), on ? Theme.Accent : Theme.Sub);
            }
            GUILayout.Space(6f);
            GUILayout.Label(title, Theme.Body);
            GUILayout.FlexibleSpace();
            // Only a change returned by Switch sends Act.Global, and the next frame displays
            // whatever Sync.Get then reports.
            bool now = Theme.Switch(on);
            if (now != on)
            {
                Act.Global(bit, now);
            }
            GUILayout.EndHorizontal();
        }

        // 带图标的快捷按钮
        internal static bool FxBtn(string text, string icon, Color col)
        {
            // The button stretches to share the row width at a fixed height of 34 px.
            Rect r = GUILayoutUtility.GetRect(60f, 34f, GUILayout.ExpandWidth(true), GUILayout.Height(34f));
            Event e = Event.current;
            bool hot = r.Contains(e.mousePosition);
            // The rect is custom, so GUI.enabled is checked explicitly to keep disabled buttons
            // from reporting a hit.
            bool hit = e.type == EventType.MouseDown && e.button == 0 && hot && GUI.enabled;
            if (e.type == EventType.Repaint)
            {
                Color prev = GUI.color;
                // Fill alpha is 0.34 hovered and 0.22 otherwise, halved when disabled, and the
                // ring's 0.5 drops to 0.2 when disabled.
                GUI.color = Skin2.With(col, (hot ? 0.34f : 0.22f) * (GUI.enabled ? 1f : 0.5f));
                Theme.RoundTo(r, 12f);
                GUI.color = Skin2.With(col, 0.5f * (GUI.enabled ? 1f : 0.4f));
                Theme.RingTo(r, 12f, 1f);
                GUI.color = prev;
                Skin2.Icon(icon, new Rect(r.x + 10f, r.y + (r.height - 16f) * 0.5f, 16f, 16f), col);
            }
            GUI.Label(new Rect(r.x + 32f, r.y, r.width - 36f, r.height), Theme.C(text, Theme.Text), Theme.Body);
            // DimIfOff gets the same rect and 12 px radius as the fill.
            DimIfOff(r, 12f);
            return hit;
        }

        // 卡片标题前的矢量图标：按标题关键词选一个。
        internal static string CardIcon(string title)
        {
            // 按语言和标题缓存匹配结果
            string key = L.Lang + ":" + title;
            // The cache key joins the language and the title, so each pair is matched once and
            // then returned from _cardIcons.
            if (_cardIcons.TryGetValue(key, out string hit))
            {
                return hit;
            }
            string icon = CardIconMatch(title);
            _cardIcons[key] = icon;
            return icon;
        }

        private static string CardIconMatch(string t)
        {
            // Rules are tested in order and the first keyword found wins, so a title matching two
            // rules gets the earlier icon; titles that match nothing get "dot".
            if (t.Contains("传送")) return "pin";
            if (t.Contains("状态") || t.Contains("开关")) return "bolt";
            if (t.Contains("外观") || t.Contains("服装") || t.Contains("代币")) return "shirt";
            if (t.Contains("看门狗")) return "paw";
            if (t.Contains("升级")) return "star";
            if (t.Contains("怪物") || t.Contains("刷怪")) return "skull";
            if (t.Contains("生成") || t.Contains("物品") || t.Contains("贵重")) return "box";
            if (t.Contains("关卡") || t.Contains("等级") || t.Contains("金钱")) return "flag";
            if (t.Contains("卡车") || t.Contains("房间")) return "truck";
            if (t.Contains("画面") || t.Contains("亮度") || t.Contains("去雾")) return "eye";
            if (t.Contains("授权") || t.Contains("权限") || t.Contains("共享")) return "shield";
            if (t.Contains("玩家") || t.Contains("目标")) return "users";
            if (t.Contains("控制") || t.Contains("惩罚")) return "ban";
            if (t.Contains("存档") || t.Contains("备份")) return "save";
            if (t.Contains("大厅") || t.Contains("区域")) return "door";
            if (t.Contains("快捷键")) return "key";
            if (t.Contains("配色") || t.Contains("主题") || t.Contains("界面")) return "palette";
            if (t.Contains("声音") || t.Contains("音效")) return "sound";
            if (t.Contains("更新")) return "refresh";
            if (t.Contains("配置")) return "gear";
            if (t.Contains("颜色") || t.Contains("显示")) return "eye";
            if (t.Contains("概览") || t.Contains("进来")) return "home";
            return "dot";
        }

        // ===== 主题配色（UI）=====
        private static void Theme2Card()
        {
            CardBegin(L.T("主题配色"));
            // 能放下几个放下几个，放不下就换行。
            int cols = Mathf.Max(2, Mathf.FloorToInt((ContentW - 30f) / 80f));
            // rows is the ceiling of Themes.Length / cols in integer arithmetic; for example, 7
            // themes in 5 columns give 2 rows, the second holding indices 5 and 6.
            for (int row = 0, rows = (Skin2.Themes.Length + cols - 1) / cols; row < rows; row++)
            {
                GUILayout.BeginHorizontal();
                for (int i = row * cols; i < Mathf.Min(Skin2.Themes.Length, (row + 1) * cols); i++)
                {
                    Theme.Palette p = Skin2.Themes[i];
                    // The selected swatch is the one matching Ui2ThemeIndex.
                    bool on = i == Ui2ThemeIndex;
                    GUILayout.BeginVertical(GUILayout.Width(76f));
                    Rect card = GUILayoutUtility.GetRect(72f, 48f, GUILayout.Width(72f), GUILayout.Height(48f));
                    if (Event.current.type == EventType.Repaint)
                    {
                        Color prev = GUI.color;
                        if (on)
                        {
                            // The selection ring is an accent rect 2 px larger on each side, drawn
                            // behind the swatch.
                            GUI.color = Theme.Accent;
                            Theme.RoundTo(new Rect(card.x - 2f, card.y - 2f, card.width + 4f, card.height + 4f), 13f);
                        }
                        // Each swatch previews the palette's background, card bar, accent chip and
                        // pick chip.
                        GUI.color = p.Bg;
                        Theme.RoundTo(card, 11f);
                        GUI.color = p.Card;
                        Theme.RoundTo(new Rect(card.x + 6f, card.y + 6f, card.width - ColGap, 14f), 6f);
                        GUI.color = p.Accent;
                        Theme.RoundTo(new Rect(card.x + 6f, card.y + 27f, 30f, 14f), 6f);
                        GUI.color = p.Pick;
                        Theme.RoundTo(new Rect(card.x + 40f, card.y + 27f, 22f, 14f), 6f);
                        GUI.color = prev;
                    }
                    // An invisible button covers the swatch, and clicking the current theme does
                    // nothing.
                    if (GUI.Button(card, GUIContent.none, GUIStyle.none) && !on)
                    {
                        RequestTheme2(i);
                    }
                    GUILayout.Label(on ? Theme.C(L.T(p.Name), Theme.Accent) : L.T(p.Name), Theme.Small);
                    GUILayout.EndVertical();
                }
                // Flexible space keeps a short last row left-aligned.
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            CardEnd();
        }

        private static void Theme2Section()
        {
            Theme2Card();
        }

        // ===== 升级 =====
        private static string UpgradeShort(string key)
        {
            // "playerUpgradeHealth" -> "Health"
            return key.Substring("playerUpgrade".Length);
        }

        /// <summary>
        /// dictionaryOfDictionaries maps an upgrade key to a sid-to-level table, and 0 is returned
        /// when the manager, the sid, the key or the sid's entry is missing.
        /// </summary>
        private static int UpgradeLevel(string key, string sid)
        {
            StatsManager sm = StatsManager.instance;
            if (!sm || string.IsNullOrEmpty(sid)
                || !sm.dictionaryOfDictionaries.TryGetValue(key, out Dictionary<string, int> d))
            {
                return 0;
            }
            return d.TryGetValue(sid, out int lv) ? lv : 0;
        }

        /// <summary>
        /// Unknown display names pass through unchanged.
        /// </summary>
        private static string UpgradeZh(string en)
        {
            switch (en)
            {
                case "Health": return "生命值";
                case "Stamina": return "体力";
                case "Extra Jump": return "额外跳跃";
                case "Tumble Launch": return "翻滚弹射";
                case "Tumble Climb": return "翻滚攀爬";
                case "Death Head Battery": return "死后头部电量";
                case "Map Player Count": return "地图玩家数量";
                case "Speed": return "冲刺速度";
                case "Strength": return "抓取力量";
                case "Range": return "抓取范围";
                case "Throw": return "投掷力量";
                case "Crouch Rest": return "蹲伏恢复";
                case "Tumble Wings": return "翻滚之翼";
                default: return en;
            }
        }

        /// <summary>
        /// With a display name, language 0 uses the UpgradeZh table and other languages go through
        /// L.T; without one, the key's suffix after the prefix is shown.
        /// </summary>
        private static string UpgradeName(string key)
        {
            StatsManager sm = StatsManager.instance;
            if (sm && sm.upgradesInfo.TryGetValue(key, out StatsManager.UpgradeInfo inf)
                && !string.IsNullOrEmpty(inf.displayName))
            {
                return L.Lang != 0 ? L.T(inf.displayName) : UpgradeZh(inf.displayName);
            }
            return UpgradeShort(key);
        }

        // 列出 StatsManager.dictionaryOfDictionaries 里以 "playerUpgrade" 开头的升级，
        // 按自己的 steamID 读等级。
        private static void UpgradeCard()
        {
            StatsManager sm = StatsManager.instance;
            string sid = Net.MySid;
            // Without a manager or the local sid the card is not drawn at all.
            if (!sm || string.IsNullOrEmpty(sid))
            {
                return;
            }
            List<string> owned = new List<string>();
            // Every key with the prefix is listed, including upgrades at level 0, which show in
            // grey.
            foreach (string k in sm.dictionaryOfDictionaries.Keys)
            {
                if (k.StartsWith("playerUpgrade"))
                {
                    owned.Add(k);
                }
            }
            // The card is opened directly with Theme.CardS instead of CardBegin, so it is closed
            // with EndVertical on both return paths.
            GUILayout.BeginVertical(Theme.CardS);
            HBegin();
            GUILayout.Label(L.T("道具升级"), Theme.H2, GUILayout.ExpandWidth(false));
            HlMark(L.T("道具升级"), GUILayoutUtility.GetLastRect());
            GUILayout.Space(6f);
            GUILayout.Label(L.F("共 {0} 项", owned.Count), Theme.Small, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (Btn(_upOpen ? L.T("收起") : L.T("展开"), _upOpen ? Theme.BtnS : Theme.BtnPrimary, 70f))
            {
                _upOpen = !_upOpen;
            }
            HEnd();
            // The collapsed view shows a short note and closes the vertical group before
            // returning, keeping Begin/End balanced.
            if (!_upOpen)
            {
                GUILayout.Label(L.T("已经拥有的升级和等级，展开后可以增加或减少；会同步给所有人并一起存档"), Theme.Small);
                GUILayout.EndVertical();
                return;
            }
            GUILayout.Label(L.T("已经拥有的升级和等级，可以增加或减少；会同步给所有人并一起存档"), Theme.Small);
            GUILayout.Space(4f);
            int shown = 0;
            foreach (string key in owned)
            {
                shown++;
                int lv = UpgradeLevel(key, sid);
                HBegin(Theme.Row);
                GUILayout.Label(UpgradeName(key), Theme.Body, GUILayout.MinWidth(110f), GUILayout.ExpandWidth(false));
                GUILayout.Label(Theme.C(L.F("{0} 级", lv), lv > 0 ? Theme.Ok : Theme.Grey), Theme.Body, GUILayout.Width(70f));
                GUILayout.FlexibleSpace();
                bool prev = GUI.enabled;
                // Minus is disabled at level 0, while plus is limited only by the incoming enabled
                // state.
                GUI.enabled = prev && lv > 0;
                if (Btn("−", Theme.BtnGhost, 30f))
                {
                    // Act.Upgrade receives the name with the prefix stripped and a delta of −1 or
                    // +1.
                    Act.Upgrade(UpgradeShort(key), -1);
                }
                GUI.enabled = prev;
                if (Btn("+", Theme.BtnPrimary, 30f))
                {
                    Act.Upgrade(UpgradeShort(key), 1);
                }
                HEnd();
            }
            // shown stays 0 only when no prefixed keys were found.
            if (shown == 0)
            {
                GUILayout.Label(L.T("读不到升级数据，进入关卡后再看"), Theme.Small);
            }
            GUILayout.EndVertical();
        }

        // ===== 窗口文字样式 =====
        // 单行文字：不换行，超出部分裁掉；主题或语言变了才重建。
        private static void WdStyles()
        {
            // Theme stamp and language are packed into one int as Stamp·8 + Lang; for example,
            // stamp 3 with language 1 gives 25, and any change rebuilds the styles.
            int theme = Theme.Stamp * 8 + L.Lang;
            if (_wdLabel != null && theme == _wdThemeStamp)
            {
                return;
            }
            _wdThemeStamp = theme;
            // Both label styles are single-line, clipped and left-padded 8 px, at 13 px and 11 px.
            _wdLabel = new GUIStyle(Theme.Body)
            {
                fontSize = 13,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                padding = new RectOffset(8, 4, 0, 0),
                wordWrap = false
            };
            _wdSmall = new GUIStyle(Theme.Small)
            {
                fontSize = 11,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                padding = new RectOffset(8, 4, 0, 0),
                wordWrap = false
            };
            // Both styles get white text in every state, and the borderless button style built
            // next has null backgrounds for normal, hover and active.
            WhiteInk(_wdLabel);
            WhiteInk(_wdSmall);
            // 无底按钮
            _wdBtn = new GUIStyle(GUIStyle.none)
            {
                normal = { background = null },
                hover = { background = null },
                active = { background = null }
            };
        }

        // 所有状态的文字都设成白色。
        private static void WhiteInk(GUIStyle st)
        {
            // All eight normal, hover, active and focused states, plus their on-variants, are set,
            // so no state falls back to the base style's text colour.
            Color w = Color.white;
            st.normal.textColor = w;
            st.hover.textColor = w;
            st.active.textColor = w;
            st.focused.textColor = w;
            st.onNormal.textColor = w;
            st.onHover.textColor = w;
            st.onActive.textColor = w;
            st.onFocused.textColor = w;
        }
    }
}
