/*
 * Draws an IMGUI host menu with save-slot cards, the cosmetics tab and the in-world watchdog
 * overlay, and builds the selectable row list for the watchdog panel. SaveCard and RestorePanel
 * keep their open or closed state in shared statics (_svRename, _svRestore, _svPick) that hold a
 * save name or backup path, so only one card can be renaming or restoring at a time. DrawWatchdog
 * runs for every GUI event, draws outlines and pills only during Repaint, and hands off to the psi
 * pill, the list menu or the locked-entity panel in that order of priority. BuildRows clears _rows
 * and refills it from the entity kind and Watchdog.Page, where page 0 is the main list and higher
 * pages begin with a back row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HostToolkit
{
    internal static partial class WatchdogMenu
    {
        /// <summary>
        /// Draws one card per save, and isCur marks the loaded one. Clicking Rename or Restore a
        /// second time on the same card closes it, because the shared field goes back to null.
        /// </summary>
        static void SaveCard(Saves.Info s, bool isCur)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.BeginHorizontal();
            GUILayout.Label(s.Team, Theme.H2);
            if (isCur) { GUILayout.Space(6); GUILayout.Label(Theme.Colorize(Localizer.Translate("当前"), Theme.Ok), Theme.Small); }
            GUILayout.FlexibleSpace();
            GUILayout.Label(s.Name, Theme.Small);
            GUILayout.EndHorizontal();

            // Load and the player line need a main file that can be read. For example, HasMain
            // false shows the backup-only message and leaves Load greyed out.
            bool danger = s.HasMain && !s.IsUnreadable;
            if (!s.HasMain)
                GUILayout.Label(Theme.Colorize(Localizer.Translate("存档文件已经不存在，只剩备份"), Theme.Danger), Theme.Body);
            else if (s.IsUnreadable)
                GUILayout.Label(Theme.Colorize(Localizer.Translate("这个存档读不出来"), Theme.Danger), Theme.Body);
            else
                GUILayout.Label(Localizer.Format("等级 {0}  ·  {1}  ·  资金 ${2}K", s.Level, WhereName(s.Where), s.Currency), Theme.Body);

            // DateTime.MinValue is treated as "no time known", so the timestamp line is left out.
            if (s.Time != DateTime.MinValue)
                GUILayout.Label(Localizer.Format("保存时间：{0}", s.Time.ToString("yyyy-MM-dd HH:mm:ss")), Theme.Small);
            if (danger)
                GUILayout.Label(Localizer.Format("最后一次存档时在场的玩家：{0}",
                                    string.IsNullOrEmpty(s.Players) ? Localizer.Translate("无") : s.Players), Theme.Small);

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            bool e = GUI.enabled;
            GUI.enabled = e && danger;
            // The key includes the save name, so each card passes a distinct key to Confirm.
            if (Confirm("sv:load:" + s.Name, Localizer.Translate("读取"), Theme.BtnPrimary, 110f))
                SvResult(Saves.Load(s.Name), Localizer.Translate("已读取存档，所有人会一起进入"));
            if (Btn(Localizer.Translate("重命名"), Theme.BtnS, 100f))
            {
                // Only one save can be renaming at a time. The text field is reset to the team
                // name on every click, so earlier edits are thrown away.
                _svRename = _svRename == s.Name ? null : s.Name;
                _svText = s.Team;
            }
            if (Btn(Localizer.Translate("备份"), Theme.BtnS, 90f)) SvResult(Saves.ManualBackup(s.Name), Localizer.Translate("已备份"));
            // Restore is enabled only when backups exist. Clearing _svPick makes the panel open at
            // the list step, not the confirm step.
            GUI.enabled = e && s.Backups.Count > 0;
            if (Btn(Localizer.Translate("恢复备份"), Theme.BtnS, 110f))
            {
                _svRestore = _svRestore == s.Name ? null : s.Name;
                _svPick = null;
            }
            GUI.enabled = e;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            if (_svRename == s.Name)
            {
                GUILayout.BeginHorizontal(Theme.Row);
                GUILayout.Label(Localizer.Translate("新名字"), Theme.Body);
                // Input is capped at 60 characters, and a null buffer is drawn as empty.
                _svText = GUILayout.TextField(_svText ?? "", 60, GUILayout.Width(260f));
                if (Btn(Localizer.Translate("确定"), Theme.BtnPrimary, 80f))
                {
                    // Rename returns an error string, and null or empty means success. The editor
                    // closes only on success, so a failed attempt keeps the typed name.
                    string err = Saves.Rename(s.Name, _svText);
                    SvResult(err, Localizer.Translate("已重命名"));
                    if (string.IsNullOrEmpty(err)) _svRename = null;
                }
                if (Btn(Localizer.Translate("取消"), Theme.BtnGhost, 80f)) _svRename = null;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            // The restore panel is nested inside this card's vertical group.
            if (_svRestore == s.Name) RestorePanel(s, isCur);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Works in two steps: with no pick it lists backups, and with a pick it asks for
        /// confirmation. The pick is looked up again by path on every call, so a path that has left
        /// s.Backups falls back to the list.
        /// </summary>
        static void RestorePanel(Saves.Info s, bool isCur)
        {
            GUILayout.BeginVertical(Theme.CardS);
            Saves.BackupEntry pick = _svPick == null ? null
                : s.Backups.FirstOrDefault(b => b.Path == _svPick);
            if (pick == null)
            {
                GUILayout.Label(Localizer.Translate("选择要恢复的备份"), Theme.H2);
                int shown = 0;
                foreach (Saves.BackupEntry b in s.Backups)
                {
                    // At most 12 rows are shown. For example, 15 backups give 12 rows and a note
                    // that 3 older ones are not listed, so the order of s.Backups decides which 12
                    // appear.
                    if (shown >= 12) break;
                    shown++;
                    GUILayout.BeginHorizontal(Theme.Row);
                    GUILayout.Label(BakName(b), Theme.Body);
                    GUILayout.FlexibleSpace();
                    if (Btn(Localizer.Translate("选择"), Theme.BtnS, 80f)) _svPick = b.Path;
                    GUILayout.EndHorizontal();
                }
                if (s.Backups.Count > shown)
                    GUILayout.Label(Localizer.Format("还有 {0} 个更早的备份没有列出", s.Backups.Count - shown), Theme.Small);
            }
            else
            {
                GUILayout.Label(Localizer.Format("确定用这个备份替换存档「{0}」吗？", s.Team), Theme.H2);
                GUILayout.Label(BakName(pick), Theme.Body);
                GUILayout.Label(Localizer.Translate("替换前会先把现在的存档留一份，叫「还原前的存档」。"), Theme.Small);
                if (isCur)
                    GUILayout.Label(Theme.Colorize(Localizer.Translate("这是正在玩的存档，恢复后会马上重新读取，并重新加载关卡。"),
                                            Theme.Danger), Theme.Small);
                GUILayout.BeginHorizontal();
                if (Btn(Localizer.Translate("确认恢复"), Theme.BtnDanger, 120f))
                {
                    // On success both fields are cleared and the panel closes. On an error the
                    // confirm step stays open.
                    string err = Saves.Restore(s.Name, pick.Path);
                    SvResult(err, Localizer.Translate("已恢复备份"));
                    if (string.IsNullOrEmpty(err)) { _svRestore = null; _svPick = null; }
                }
                // Going back clears only the pick, so the list shows again while the panel stays
                // open.
                if (Btn(Localizer.Translate("返回"), Theme.BtnGhost, 100f)) _svPick = null;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        // ------------- cosmetics: tokens, outfits -------------

        static void TabSelfMenu()
        {
            // SubMenu returns the chosen index: 1 opens cosmetics, 2 opens watchdog, and any other
            // value opens the self tab.
            _subSelf = SubMenu(_subSelf, SelfSubs);
            if (_subSelf == 1) TabCosmetics();
            else if (_subSelf == 2) TabWatchdog();
            else TabSelf();
        }

        static void TabCosmetics()
        {
            CardBegin(Localizer.Translate("代币"), Localizer.Translate("刷代币或删除代币"));
            // The count is read once per pass, and the delete buttons' conditions use this
            // snapshot, so their visibility catches up on the next GUI pass after a click.
            int tok = Admin.GetTokenCount();
            GUILayout.Label(Localizer.Format("当前拥有 {0} 个代币", tok), Theme.Body);
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // The AddToken argument runs from 0 to 3, matching the four rarity buttons from left
            // to right.
            if (Btn(Localizer.Translate("普通代币 +1"), Theme.BtnS, 120f)) { Admin.AddToken(0); Toast(Localizer.Translate("添加了 1 个普通代币")); }
            if (Btn(Localizer.Translate("罕见代币 +1"), Theme.BtnS, 120f)) { Admin.AddToken(1); Toast(Localizer.Translate("添加了 1 个罕见代币")); }
            if (Btn(Localizer.Translate("稀有代币 +1"), Theme.BtnS, 120f)) { Admin.AddToken(2); Toast(Localizer.Translate("添加了 1 个稀有代币")); }
            if (Btn(Localizer.Translate("超稀有代币 +1"), Theme.BtnPrimary, 130f)) { Admin.AddToken(3); Toast(Localizer.Translate("添加了 1 个超稀有代币")); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Delete-last needs at least one token. Clear-all needs more than one and also goes
            // through Confirm.
            if (tok > 0 && Btn(Localizer.Translate("删除最后 1 个代币"), Theme.BtnDanger, 150f))
            { Admin.RemoveToken(); Toast(Localizer.Translate("删除了 1 个代币")); }
            if (tok > 1 && Confirm("cosm:cleartoken", Localizer.Translate("删除全部代币"), Theme.BtnDanger, 130f))
            { Admin.ClearAllTokens(); Toast(Localizer.Translate("已删除全部代币。重新进入商店后生效。")); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            CardEnd();

            CardBegin(Localizer.Translate("服装"), Localizer.Translate("解锁或取消解锁全部服装"));
            int unlocked = Admin.GetUnlockedCount(), total = Admin.GetTotalCosmeticsCount();
            GUILayout.Label(Localizer.Format("已解锁 {0} / {1} 件服装", unlocked, total), Theme.Body);
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (Confirm("cosm:unlock", Localizer.Translate("解锁全部服装"), Theme.BtnPrimary, 130f))
            { Admin.UnlockAllCosmetics(); Toast(Localizer.Translate("已解锁全部服装")); }
            // Reset is offered only when at least one item is unlocked.
            if (unlocked > 0 && Confirm("cosm:reset", Localizer.Translate("取消全部解锁"), Theme.BtnDanger, 130f))
            { Admin.ResetCosmetics(); Toast(Localizer.Translate("已取消全部解锁")); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            CardEnd();
        }

        // ------------- custom controls -------------

        /// <summary>Watchdog styles are cached and rebuilt only when the theme or
        /// language changes.</summary>
        static void WdStyles()
        {
            // Packs theme and language into one number, theme*8+lang. For example, theme 2 and
            // language 1 give 17, and the number stays unique while Lang is below 8.
            int stamp = (int)Theme.Current * 8 + Localizer.Lang;
            // A null _wdLabel forces the first build. After that, styles are rebuilt only when the
            // stamp changes.
            if (_wdLabel != null && stamp == _wdThemeStamp) return;
            _wdThemeStamp = stamp;
            // No word wrap and clipping mean long text is cut off at the rect edge instead of
            // growing the row.
            _wdLabel = new GUIStyle(Theme.Body) { fontSize = 13, alignment = TextAnchor.MiddleLeft,
                                                  clipping = TextClipping.Clip, padding = new RectOffset(8, 4, 0, 0),
                                                  wordWrap = false };
            _wdSmall = new GUIStyle(Theme.Small) { fontSize = 11, alignment = TextAnchor.MiddleLeft,
                                                   clipping = TextClipping.Clip, padding = new RectOffset(8, 4, 0, 0),
                                                   wordWrap = false };
            WhiteInk(_wdLabel);
            WhiteInk(_wdSmall);
            // Built from GUIStyle.none with null backgrounds in normal, hover and active, so
            // controls using it draw no default button background.
            _wdBtn = new GUIStyle(GUIStyle.none) { normal = { background = null },
                                                   hover = { background = null },
                                                   active = { background = null } };
        }

        /// <summary>
        /// Sets all eight states, including the on* states, so text stays white under hover, press
        /// and focus.
        /// </summary>
        static void WhiteInk(GUIStyle st)
        {
            Color c = Color.white;
            st.normal.textColor = c; st.hover.textColor = c; st.active.textColor = c; st.focused.textColor = c;
            st.onNormal.textColor = c; st.onHover.textColor = c; st.onActive.textColor = c; st.onFocused.textColor = c;
        }

        /// <summary>
        /// Tints Unity's white texture through GUI.color and restores the previous color, so later
        /// drawing is not tinted.
        /// </summary>
        static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        static Color Alpha(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Draws four strips of thickness t along the inside of r. The corners overlap.
        /// </summary>
        static void Frame(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>
        /// Draws L-shaped corners. len is capped at half the shorter side, so opposite corners
        /// never cross. For example, a 20x60 rect with len 14 gives len 10.
        /// </summary>
        static void Brackets(Rect r, Color c, float t, float len)
        {
            len = Mathf.Min(len, Mathf.Min(r.width, r.height) * 0.5f);
            Fill(new Rect(r.x, r.y, len, t), c); Fill(new Rect(r.x, r.y, t, len), c);
            Fill(new Rect(r.xMax - len, r.y, len, t), c); Fill(new Rect(r.xMax - t, r.y, t, len), c);
            Fill(new Rect(r.x, r.yMax - t, len, t), c); Fill(new Rect(r.x, r.yMax - len, t, len), c);
            Fill(new Rect(r.xMax - len, r.yMax - t, len, t), c); Fill(new Rect(r.xMax - t, r.yMax - len, t, len), c);
        }

        /// <summary>Screen-space bounding rect of an entity's collider, for drawn
        /// highlights. Accepts partially off-screen rects so a near-screen-edge
        /// entity still shows a frame for its visible portion instead of vanishing
        /// the instant its centre crosses the edge.</summary>
        static bool ScreenRect(WdCand c, float scale, out Rect rect)
        {
            // Returns false with an empty rect when there is no camera, no corner in front of it,
            // or the box would be oversized.
            rect = new Rect();
            Camera cam = VisualEsp.GameCam();
            if (!cam) return false;
            Bounds b = c.Box();
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue, float.MinValue);
            int front = 0;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z. For example, i=5 (binary 101)
                // gives (+x, -y, +z), so all 8 box corners are visited.
                Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 v = cam.WorldToViewportPoint(corner);
                // Corners behind or very near the camera (viewport z at most 0.1) are skipped,
                // because they would project to mirrored positions.
                if (v.z <= 0.1f) continue;
                front++;
                // Viewport y runs upward but GUI y runs downward, hence 1-v.y. Dividing by scale
                // converts pixels into the scaled GUI space.
                float x = v.x * Screen.width / scale, y = (1f - v.y) * Screen.height / scale;
                lo = Vector3.Min(lo, new Vector3(x, y));
                hi = Vector3.Max(hi, new Vector3(x, y));
            }
            if (front == 0) return false;
            const float pad = 4f;
            rect = Rect.MinMaxRect(lo.x - pad, lo.y - pad, hi.x + pad, hi.y + pad);
            // Rejects boxes wider or taller than 1.2 screens, such as when the camera sits inside
            // the collider. At 1920 wide and scale 1, widths over 2304 fail.
            if (rect.width > Screen.width / scale * 1.2f || rect.height > Screen.height / scale * 1.2f)
                return false;
            return true;
        }

        /// <summary>Keycap chip + label drawn beside the crosshair, with an optional
        /// small hint beneath.</summary>
        static void CrossPill(float x, float y, WdKind kind, string key, string text, string hint)
        {
            SkinStyles();
            Color accent = KindColor(kind);
            float capW = key != null ? KeyCap(0, 0, key, false, true) : 0f;
            float gap = capW > 0 ? capW + 8f : 0f;
            // Width is 18 of padding, plus key and gap, plus text, plus 16, clamped to 110–380.
            // For example, with no key and 60 of text it comes to 94, which rises to 110.
            float w = Mathf.Clamp(18f + gap + TextW(_wdTitle, text) + 16f, 110f, 380f);
            Rect r = new Rect(x, y, w, 32f);
            RShadow(r, 16);
            // The accent border comes from a rect 1.5 larger on each side with radius 17, with the
            // glass fill drawn over it at radius 16.
            RFill(new Rect(r.x - 1.5f, r.y - 1.5f, r.width + 3f, r.height + 3f), Alpha(accent, 0.95f), 17);
            RFill(r, Alpha(WdGlass, 0.96f), 16);
            RFill(new Rect(r.x + 10f, r.y + 12f, 8f, 8f), accent, 4);
            float lx = r.x + 26f;
            if (capW > 0)
            {
                KeyCap(lx, r.y + 6f, key, true, true);
                lx += capW + 8f;
            }
            WdText(new Rect(lx, r.y, r.xMax - lx - 8f, r.height), text, _wdTitle, InkColor);
            if (hint != null)
            {
                // The hint background is text width plus 18, capped at 360, and is placed 4 below
                // the pill.
                float hw = Mathf.Min(360f, TextW(_wdSmall, hint) + 18f);
                RFill(new Rect(r.x + 6f, r.yMax + 4f, hw, 18f), Alpha(WdGlass, 0.85f), 9);
                WdText(new Rect(r.x + 10f, r.yMax + 4f, 360f, 18f), hint, _wdSmall, InkColor);
            }
        }

        static void DrawWatchdog(float sw, float sh, float scale)
        {
            // When the watchdog is unusable or the menu is open, the open animation resets and
            // nothing is drawn.
            if (!Watchdog.Usable || Open)
            {
                _wdOpenT = 0f; _wdOpenSeen = false;
                return;
            }
            WdStyles();
            SkinStyles();

            WdState locked = Watchdog.LockedState;
            WdCand hover = Watchdog.Hover;
            Event e = Event.current;

            bool panelUp = locked != null || Watchdog.ListOpen;
            // Advanced only on Repaint, because OnGUI runs several events per frame. It goes from
            // 0 to 1 over 0.22 s, for example by 0.05 per frame at DeltaTime 0.011, and drops to 0
            // at once when no panel is up.
            if (e.type == EventType.Repaint)
                _wdOpenT = panelUp ? Mathf.Min(1f, _wdOpenT + DeltaTime / 0.22f) : 0f;

            if (e.type == EventType.Repaint)
            {
                // A locked entity stays outlined while its panel is open.
                if (locked != null && !Watchdog.ListOpen)
                {
                    // The locked entity is looked up by key each pass. If it is gone or
                    // off-screen, no outline is drawn.
                    WdCand lc = Watchdog.FindCand(locked.Key);
                    if (lc != null && ScreenRect(lc, scale, out Rect lr))
                    {
                        Color lc2 = Color.Lerp(Theme.Accent, KindColor(lc.Kind), 0.35f);
                        // Alpha pulses between 0.4 and 1.0 using unscaled time, so it keeps
                        // pulsing when the game is paused or slowed.
                        float puls = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 4f);
                        Brackets(lr, Alpha(lc2, puls), 2.5f, 14f);
                        float nw = Mathf.Clamp(TextW(_wdSmall, lc.Name) + 22f, 50f, 220f);
                        // The name tag sits 22 above the bracket's top edge, and its width is
                        // clamped to 50–220.
                        Rect tag = new Rect(lr.x, lr.y - 22f, nw, 18f);
                        RFill(tag, new Color(0f, 0f, 0f, 0.6f), 9);
                        RFill(new Rect(tag.x + 7f, tag.y + 6f, 6f, 6f), KindColor(lc.Kind), 3);
                        WdText(new Rect(tag.x + 12f, tag.y, tag.width - 12f, tag.height),
                               lc.Name, _wdSmall, Color.white);
                    }
                }
                // The hovered entity is not outlined twice when it is the locked one. Its brackets
                // are also hidden while any panel is up.
                if (hover != null && (locked == null || locked.Key != hover.Key))
                {
                    if (!panelUp && ScreenRect(hover, scale, out Rect r))
                        Brackets(r, Alpha(KindColor(hover.Kind), 0.65f), 1.5f, 10f);
                }
            }

            float cx = sw / 2f, cy = sh / 2f;

            // Psi mode takes priority over everything else. It draws its own pill and returns
            // before the list, the panel and the count badge.
            if (Watchdog.PsiRunning)
            {
                if (e.type == EventType.Repaint)
                {
                    string k = Keys.KeyName(Watchdog.Key.Value);
                    string what = Localizer.Translate("念力控制") + "  " + Watchdog.PsiName + "  "
                                  + Mathf.RoundToInt(Watchdog.PsiDistance) + " m";
                    CrossPill(cx + 28f, cy - 16f, WdKind.Enemy, null, what,
                              Localizer.Translate("滚轮调前后") + " · " + k + " " + Localizer.Translate("取消"));
                }
                return;
            }
            // The list menu returns early, so neither the hover pill nor the count badge is drawn
            // over it.
            if (Watchdog.ListOpen) { DrawListMenu(cx, cy, sw, sh, scale); return; }
            // Unlike the pills, DrawFPanel is called for every event type, not only Repaint.
            if (locked != null) { DrawFPanel(locked, cx, cy, sw, sh, scale); }
            else if (hover != null && e.type == EventType.Repaint)
                CrossPill(cx + 28f, cy - 16f, hover.Kind, Keys.KeyName(Watchdog.Key.Value),
                          hover.Name, null);

            // The enabled count only shows while no entity is locked.
            int n = Watchdog.EntryCount();
            // The badge is anchored at the bottom right, at x = sw - pw - 16 and y = sh - 128,
            // with its width clamped to 120–260.
            if (n > 0 && locked == null && e.type == EventType.Repaint)
            {
                SkinStyles();
                string k = Keys.KeyName(Watchdog.ListKey.Value);
                string label = Localizer.Translate("已启用") + "  " + n;
                float capW = KeyCap(0, 0, k, false, true);
                float pw = Mathf.Clamp(14f + capW + 8f + TextW(_wdTitle, label) + 16f, 120f, 260f);
                Rect pr = new Rect(sw - pw - 16f, sh - 128f, pw, 32f);
                RShadow(pr, 16);
                RFill(new Rect(pr.x - 1.5f, pr.y - 1.5f, pr.width + 3f, pr.height + 3f),
                      Alpha(Theme.Ok, 0.95f), 17);
                RFill(pr, Alpha(WdGlass, 0.96f), 16);
                KeyCap(pr.x + 10f, pr.y + 6f, k, true, true);
                WdText(new Rect(pr.x + 10f + capW + 8f, pr.y, pr.width - capW - 26f, pr.height), label,
                       _wdTitle, InkColor);
            }
        }

        // ------------- panel-mode FPS rows -------------

        static bool Selectable(Row r)
        {
            // Head and Text rows are labels only, and every other row kind can be selected.
            return r.Kind != RowKind.Head && r.Kind != RowKind.Text;
        }

        /// <summary>
        /// Rows are appended to the shared _rows in display order. The returned row lets callers
        /// adjust it further.
        /// </summary>
        static Row AddRow(RowKind k, string text, Action click = null, bool on = false, bool danger = false)
        {
            Row r = new Row { Kind = k, Text = text, Click = click, On = on, Danger = danger };
            _rows.Add(r);
            return r;
        }

        static void Back()
        {
            // The back row always returns to page 0.
            AddRow(RowKind.Nav, "‹ " + Localizer.Translate("返回"), () => Watchdog.GoPage(0));
        }

        static void BuildRows(WdState s)
        {
            // The list is rebuilt from scratch. Any kind other than Enemy, Valuable or Head falls
            // through to player rows.
            _rows.Clear();
            if ((s.Kind == WdKind.Enemy)) EnemyRows(s);
            else if ((s.Kind == WdKind.Valuable)) ValuableRows(s);
            else if ((s.Kind == WdKind.Head)) HeadRows(s);
            else PlayerRows(s);
        }

        static void EnemyRows(WdState s)
        {
            // Enemy pages are 0 for the main list, 1 for control, 2 for the lock target and 3 for
            // teleport.
            int pg = Watchdog.Page;
            if (pg == 1)
            {
                Back();
                // The second SetControl argument selects direction control when true and view
                // control when false.
                AddRow(RowKind.Toggle, Localizer.Translate("方向控制"), () => Watchdog.SetControl(s, true, !s.CtrlDir), s.CtrlDir);
                AddRow(RowKind.Text, Localizer.Translate("小键盘 ↑↓←→ 移动"));
                AddRow(RowKind.Toggle, Localizer.Translate("视角控制"), () => Watchdog.SetControl(s, false, !s.CtrlView), s.CtrlView);
                AddRow(RowKind.Text, Localizer.Translate("进入怪物视角，WASD 移动，U 退出"));
                AddRow(RowKind.Toggle, Localizer.Translate("念力控制"), () => Watchdog.SetPsi(s, !s.Psi), s.Psi);
                AddRow(RowKind.Text, Localizer.Translate("怪物变零重力，跟着准星飘，滚轮调前后；开启后面板收起，再按锁定键取消"));
                return;
            }
            if (pg == 2)
            {
                Back();
                AddRow(RowKind.Btn, Localizer.Translate("取消锁定"), () => s.Lock = null);
                AddRow(RowKind.Head, Localizer.Translate("玩家"));
                // Only living, enabled players are listed. Each closure captures its own key k
                // ("p:" plus the sid), so each row sets its own target.
                foreach (PlayerAvatar p in Watchdog.Players().Where(x => x && !x.deadSet && !x.isDisabled))
                {
                    string k = "p:" + Net.SidOf(p);
                    AddRow(RowKind.Pick, p.playerName, () => s.Lock = k, s.Lock == k);
                }
                AddRow(RowKind.Head, Localizer.Translate("怪物"));
                // The enemy's own key is passed when fetching lock candidates.
                foreach (WdCand c in Watchdog.EnemyCands(s.Key))
                {
                    string k = c.Key;
                    AddRow(RowKind.Pick, c.Name, () => s.Lock = k, s.Lock == k);
                }
                return;
            }
            if (pg == 3)
            {
                Back();
                TeleportRows(s, p => Watchdog.TeleportEnemy(s, p));
                return;
            }
            // The page checks above run before this test, so pages 1–3 draw whatever Full is. Only
            // the main page shrinks to kill and teleport.
            if (!Watchdog.Full)
            {
                AddRow(RowKind.Btn, Localizer.Translate("杀死"), () => Watchdog.KillEnemy(s), false, true);
                AddRow(RowKind.Nav, Localizer.Translate("传送") + "  ›", () => Watchdog.GoPage(3));
                AddRow(RowKind.Text, Localizer.Translate("冻结、致盲、无敌、控制、锁定、驯化只有主机能用"));
                return;
            }
            AddRow(RowKind.Toggle, Localizer.Translate("冻结"), () => s.Freeze = !s.Freeze, s.Freeze);
            AddRow(RowKind.Btn, Localizer.Translate("杀死"), () => Watchdog.KillEnemy(s), false, true);
            AddRow(RowKind.Toggle, Localizer.Translate("致盲"), () => s.Blind = !s.Blind, s.Blind);
            AddRow(RowKind.Toggle, Localizer.Translate("无敌"), () => s.Invincible = !s.Invincible, s.Invincible);
            // A dot marks the control row when any of direction, view or psi is on. The lock row
            // shows the current target's name.
            AddRow(RowKind.Nav, Localizer.Translate("控制") + (s.CtrlDir || s.CtrlView || s.Psi ? "  ●" : "") + "  ›", () => Watchdog.GoPage(1));
            AddRow(RowKind.Nav, Localizer.Translate("锁定") + (s.Lock != null ? "  " + Watchdog.LockName(s.Lock) : "") + "  ›", () => Watchdog.GoPage(2));
            AddRow(RowKind.Toggle, Localizer.Translate("驯化"), () => s.Tame = !s.Tame, s.Tame);
            AddRow(RowKind.Nav, Localizer.Translate("传送") + "  ›", () => Watchdog.GoPage(3));
        }

        static void TeleportRows(WdState s, Action<Vector3> go)
        {
            // An empty destination list produces a single hint row. Otherwise dd is copied for
            // each closure, and Pos() is evaluated at click time, not when the list is built.
            List<WdDest> ds = Watchdog.Dests(s);
            if (ds.Count == 0) { AddRow(RowKind.Text, Localizer.Translate("进入关卡后可用")); return; }
            foreach (WdDest d in ds)
            {
                WdDest dd = d;
                AddRow(RowKind.Btn, dd.Name, () => go(dd.Pos()));
            }
        }

        static void PlayerRows(WdState s)
        {
            string sid = s.Key.Substring(2);
            PlayerAvatar p = Watchdog.PlayerBySid(sid);
            if (!p) return;
            int pg = Watchdog.Page;

            if (pg == 1)
            {
                Back();
                TeleportRows(s, v => Act.Teleport(p, v));
                return;
            }
            if (pg == 2)
            {
                Back();
                // Names come from PunishNames by the same index, so that array must be at least as
                // long as PunishIdx. idx is copied for the closure, and the on-state is read at
                // build time.
                for (int i = 0; i < Watchdog.PunishIdx.Length; i++)
                {
                    int idx = i;
                    AddRow(RowKind.Toggle, Localizer.Translate(Watchdog.PunishNames[i]),
                           () => Watchdog.SetPunish(p, idx, !Watchdog.PunishOn(p, idx)), Watchdog.PunishOn(p, i));
                }
                // Screamer state is read once at build time, and the click sets the opposite of
                // that snapshot.
                bool ld = Admin.HasScreamerSid(sid);
                AddRow(RowKind.Toggle, Localizer.Translate("尖啸者锁定"), () => Act.Screamer(p, !ld), ld);
                return;
            }
            // Freeze and psi are added only when Full is set. Kill, heal and the two navigation
            // rows are always added.
            if (Watchdog.Full)
            {
                AddRow(RowKind.Toggle, Localizer.Translate("冻结"), () => s.PFreeze = !s.PFreeze, s.PFreeze);
                AddRow(RowKind.Toggle, Localizer.Translate("念力控制"), () => Watchdog.SetPsi(s, !s.Psi), s.Psi);
            }
            AddRow(RowKind.Btn, Localizer.Translate("杀死"), () => Watchdog.Kill(p), false, true);
            AddRow(RowKind.Btn, Localizer.Translate("回血"), () => Watchdog.Heal(p));
            AddRow(RowKind.Nav, Localizer.Translate("传送") + "  ›", () => Watchdog.GoPage(1));
            AddRow(RowKind.Nav, Localizer.Translate("惩罚") + "  ›", () => Watchdog.GoPage(2));
        }

        static void HeadRows(WdState s)
        {
            // A head entity offers only revive. The row list stays empty when its player is not
            // found.
            PlayerAvatar p = Watchdog.PlayerBySid(s.Key.Substring(2));
            if (!p) return;
            AddRow(RowKind.Btn, Localizer.Translate("复活并回满血"), () => Watchdog.Revive(p));
        }
    }
}
