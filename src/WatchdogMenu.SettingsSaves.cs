/*
 * Draws four tabs of an IMGUI menu: settings, access lists, levels and money, and saves. The whole
 * menu is rebuilt on every GUI event, so anything that must survive between events is kept in
 * static fields of the partial class, such as the scale drag preview, the pending language and
 * theme indices, and the money editor state. Language and palette choices are only recorded as
 * pending, and ApplyPending commits and persists them when it is called. Money edits change only
 * _moneyPending through the slider, step buttons or text box, and nothing reaches the game until
 * Act.SetMoney is called. Bans, grants, level changes, key bindings and saves are passed on to
 * Net, Act, Keys and Saves.
 */
using System;
using System.Linq;
using UnityEngine;

namespace HostToolkit
{
    internal static partial class WatchdogMenu
    {
        // ----------------------------------------------------------------
        // 设置页
        // ----------------------------------------------------------------

        static void TabSettings()
        {
            // SaveAllConfig reports success as a bool, and the toast picks its message from that
            // result.
            CardBegin(Localizer.Translate("配置"), Localizer.Translate("自身页的所有开关和数值、透视设置、界面缩放"));
            GUILayout.BeginHorizontal();
            if (Btn(Localizer.Translate("保存配置"), Theme.BtnPrimary, 120)) Toast(Plugin.SaveAllConfig()
                                                                   ? Localizer.Translate("配置已保存，下次启动游戏会自动读取")
                                                                   : Localizer.Translate("保存失败，详情看 BepInEx 日志"));
            // The Confirm control is keyed by the string "reset-cfg". Resetting changes only the
            // in-memory values, so the toast reminds the user that nothing is written until Save
            // is pressed.
            if (Confirm("reset-cfg", Localizer.Translate("恢复默认配置"), Theme.BtnS, 130))
            {
                Plugin.ResetConfigDefaults();
                Toast(Localizer.Translate("已恢复默认（还没保存，要保存请再点「保存配置」）"));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Localizer.Translate("不点保存的话，自身页的改动只在这次游戏里有效。"), Theme.Small);
            GUILayout.Label(Localizer.Translate("配置文件：BepInEx\\config\\HostToolkit\\settings.txt"), Theme.Small);
            CardEnd();

            CardBegin(Localizer.Translate("界面"), null);
            // A stored scale of 0 or below means automatic scaling, and the value label then shows
            // the auto text instead of a number.
            float s = Plugin.UiScale.Value;
            GUILayout.BeginHorizontal(Theme.Row);
            GUILayout.Label(Localizer.Translate("界面缩放"), Theme.Body, GUILayout.MinWidth(110), GUILayout.ExpandWidth(false));
            // While _scaleDrag is above 0 a drag is in progress and it holds the previewed value.
            // Otherwise the slider shows TargetScale().
            float shown = _scaleDrag > 0f ? _scaleDrag : TargetScale();
            Rect srect = GUILayoutUtility.GetRect(100f, 30f, GUILayout.ExpandWidth(true), GUILayout.Height(30f));
            Event se = Event.current;
            // The mouse-down is tested before the slider runs because HorizontalSlider consumes
            // that event. Seeding _scaleDrag here starts preview mode.
            if (se.type == EventType.MouseDown && srect.Contains(se.mousePosition)) _scaleDrag = shown;
            float n = GUI.HorizontalSlider(new Rect(srect.x, srect.y + 8f, srect.width, 14f), shown, 0.75f, 2.00f);
            // The drag value snaps to 0.05 steps, so 1.23 becomes 1.23*20 = 24.6, which rounds to
            // 25, giving 1.25.
            if (_scaleDrag > 0f) _scaleDrag = Mathf.Round(n * 20f) / 20f;     // 拖动时只量；0.05 一格，不管什么屏幕分辨率都看得出变化
            GUILayout.Space(8); GUILayout.Label(s <= 0f && _scaleDrag <= 0f ? Localizer.Translate("自动") : shown.ToString("0.00"), Theme.Body, GUILayout.MinWidth(60), GUILayout.ExpandWidth(false));
            bool auto = Btn(Localizer.Translate("自动"), Theme.BtnGhost, 52);
            GUILayout.EndHorizontal();
            GUILayout.Label(Localizer.Translate("拖动时先预览数值，松开鼠标后再平滑缩放"), Theme.Small);
            // There are three outcomes. Auto stores 0 and cancels any drag. A mouse-up during a
            // drag commits the previewed value, and rawType is used because the slider has already
            // marked the MouseUp event as used. Any other slider change outside a drag that moves
            // more than 0.005 is stored at once, snapped to 0.05.
            if (auto) { _scaleDrag = -1f; Plugin.UiScale.Value = 0f; }
            else if (_scaleDrag > 0f && se.rawType == EventType.MouseUp) { Plugin.UiScale.Value = _scaleDrag; _scaleDrag = -1f; }
            else if (_scaleDrag <= 0f && Mathf.Abs(n - shown) > 0.005f) Plugin.UiScale.Value = Mathf.Round(n * 20f) / 20f;
            GUILayout.Space(6); GUILayout.Label(Localizer.Translate("语言"), Theme.H2);
            // A different chip index is only recorded in _pendingLang. ApplyPending switches the
            // language later.
            int lg = Theme.Chips(Localizer.Lang, Localizer.Names, ContentW - 30); if (lg != Localizer.Lang) _pendingLang = lg;
            GUILayout.Space(6);
            GUILayout.Label(Localizer.Translate("配色"), Theme.H2);
            ThemePicker();

            CardEnd();

            CardBegin(Localizer.Translate("快捷键"), Localizer.Translate("点按键框后按下新按键；Esc 取消，Backspace 清除"));
            // The menu key gets its own row with the id "menu", separate from the bindings in
            // Keys.All.
            KeyRow(Localizer.Translate("打开 / 关闭菜单"), "menu", Plugin.MenuKey.Value);
            // grp remembers the previous binding's group, so a header is printed whenever the
            // group changes. Bindings of the same group therefore share a header only when they
            // are adjacent in Keys.All.
            string grp = null;
            foreach (var kb in Keys.All)
            {
                if (kb.Group != grp)
                {
                    grp = kb.Group;
                    GUILayout.Space(6);
                    GUILayout.Label(Theme.Colorize(Localizer.Translate(grp), Theme.Sub), Theme.Small);
                }
                KeyRow(Localizer.Translate(kb.Name), kb.Id, kb.Key.Value);
            }
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (Confirm("reset-keys", Localizer.Translate("清空全部快捷键"), Theme.BtnS, 150))
            {
                Keys.ResetDefaults();
                Toast(Localizer.Translate("快捷键已清空（菜单键恢复为 F6）"));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Localizer.Translate("快捷键改完会自动写入 BepInEx 配置文件。自身页的快捷键只有房主能用。"), Theme.Small);
            CardEnd();
        }

        /// <summary>记下要切换的语言，等这一帧画完开始准备下一帧</summary>
        public static void RequestLang(int l)
        {
            // A negative index is clamped to 0. A request for the language already active records
            // nothing.
            if (l < 0) l = 0;
            if (l != Localizer.Lang) _pendingLang = l;
        }

        public static void RequestTheme(int t)
        {
            // The index is clamped into the palette range, so 99 with 6 palettes becomes 5.
            // Requesting the current theme records nothing.
            if (t != Theme.Current) _pendingTheme = Mathf.Clamp(t, 0, Theme.Palettes.Length - 1);
        }

        /// <summary>把之前记下的语言 / 配色换上去</summary>
        static void ApplyPending()
        {
            // A value of -1 means nothing is pending. Each field is reset before it is applied, so
            // a request takes effect once.
            if (_pendingLang >= 0)
            {
                int l = _pendingLang; _pendingLang = -1;
                Localizer.Set(l);
                // The language is persisted as its code from Localizer.Codes rather than as the
                // index.
                Plugin.Language.Value = Localizer.Codes[l];
            }
            if (_pendingTheme >= 0)
            {
                int t = _pendingTheme; _pendingTheme = -1;
                Theme.Apply(t);
                Plugin.ThemeIndex.Value = t;
                _pillY = -1f;
            }
        }

        /// <summary>
        /// Each palette gets a 70x46 swatch over an invisible button. Clicking a swatch only
        /// records _pendingTheme.
        /// </summary>
        static void ThemePicker()
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Theme.Palettes.Length; i++)
            {
                var p = Theme.Palettes[i];
                bool cur = i == Theme.Current;
                GUILayout.BeginVertical(GUILayout.Width(74));
                // The rect is reserved on every event so the Layout and Repaint passes get the
                // same positions, while painting happens only on Repaint.
                Rect sw = GUILayoutUtility.GetRect(70, 46, GUILayout.Width(70), GUILayout.Height(46));
                if (Event.current.type == EventType.Repaint)
                {
                    Color bk = GUI.color;
                    // The current palette gets a border drawn first, using a rect grown by 2 px on
                    // every side (70x46 becomes 74x50), so it shows around the swatch.
                    if (cur)
                    {
                        GUI.color = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, bk.a);
                        Theme.Track.Draw(new Rect(sw.x - 2, sw.y - 2, sw.width + 4, sw.height + 4), false, false, false, false);
                    }
                    // The swatch layers are the background fill, a 58x14 card strip at the top,
                    // then a 30x13 accent block and a 22x13 pick block below it. Every colour
                    // keeps the alpha of the incoming GUI.color.
                    GUI.color = new Color(p.Bg.r, p.Bg.g, p.Bg.b, bk.a);
                    Theme.Track.Draw(sw, false, false, false, false);
                    GUI.color = new Color(p.Card.r, p.Card.g, p.Card.b, bk.a);
                    Theme.Track.Draw(new Rect(sw.x + 6, sw.y + 6, sw.width - 12, 14), false, false, false, false);
                    GUI.color = new Color(p.Accent.r, p.Accent.g, p.Accent.b, bk.a);
                    Theme.Track.Draw(new Rect(sw.x + 6, sw.y + 26, 30, 13), false, false, false, false);
                    GUI.color = new Color(p.Pick.r, p.Pick.g, p.Pick.b, bk.a);
                    Theme.Track.Draw(new Rect(sw.x + 40, sw.y + 26, 22, 13), false, false, false, false);
                    // GUI.color is restored so later controls are not tinted.
                    GUI.color = bk;
                }
                // Clicking the palette that is already current does nothing.
                if (GUI.Button(sw, GUIContent.none, GUIStyle.none)) { if (!cur) _pendingTheme = i; }
                GUILayout.Label(cur ? Theme.Colorize(Localizer.Translate(p.Name), Theme.Accent) : Localizer.Translate(p.Name), Theme.Small);
                GUILayout.EndVertical();
                // The row breaks after the fourth palette (i == 3), so the first four swatches
                // share the first row and the rest go on the second.
                if (i == 3) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The button toggles capture for this id. While capturing, it shows the prompt in the
        /// primary style, and an unbound key (KeyCode.None) is shown with the ghost style.
        /// </summary>
        static void KeyRow(string title, string id, KeyCode k)
        {
            GUILayout.BeginHorizontal(Theme.Row);
            GUILayout.Label(title, Theme.Body);
            GUILayout.FlexibleSpace();
            bool cap = Keys.Capturing == id;
            if (Btn(cap ? Localizer.Translate("请按键…") : Keys.KeyName(k), cap ? Theme.BtnPrimary : k == KeyCode.None ? Theme.BtnGhost : Theme.BtnS, 120))
            {
                if (cap) Keys.Capturing = null; else Keys.StartCapture(id);
            }
            GUILayout.EndHorizontal();
        }

        // ----------------------------------------------------------------
        // 访问控制
        // ----------------------------------------------------------------

        static void TabLists()
        {
            CardBegin(Localizer.Translate("共享主机 / 房主权限"), Localizer.Translate("保存在房主电脑上，对你以后开的房间一直有效"));
            if (Store.Grants.Count == 0) GUILayout.Label(Localizer.Translate("暂无"), Theme.Small);
            // A copy of the values is iterated, so the loop is not broken if RevokeShared changes
            // the collection.
            foreach (var g in Store.Grants.Values.ToList())
            {
                GUILayout.BeginHorizontal(Theme.Row);
                // Level 2 shows the Highest badge, and every other level shows Shared.
                RoleBadge(g.Level == 2 ? Role.Highest : Role.Shared);
                GUILayout.Label(g.Name, Theme.Body, GUILayout.MinWidth(140), GUILayout.ExpandWidth(false));
                GUILayout.Label(g.Sid, Theme.Small, GUILayout.MinWidth(150), GUILayout.ExpandWidth(false));
                GUILayout.Label(Store.ExpiryText(g.Expiry), Theme.Body);
                GUILayout.FlexibleSpace();
                if (Btn(Localizer.Translate("撤销"), Theme.BtnS, 64)) Net.RevokeShared(g.Sid);
                GUILayout.EndHorizontal();
            }
            CardEnd();

            CardBegin(Localizer.Translate("永久封禁"), Localizer.Translate("按 SteamID，进你开的房间会被自动踢出"));
            if (Store.Bans.Count == 0) GUILayout.Label(Localizer.Translate("暂无"), Theme.Small);
            foreach (var b in Store.Bans.Values.ToList())
            {
                GUILayout.BeginHorizontal(Theme.Row);
                GUILayout.Label(b.Name, Theme.Body, GUILayout.MinWidth(160), GUILayout.ExpandWidth(false));
                GUILayout.Label(b.Sid, Theme.Small, GUILayout.MinWidth(170), GUILayout.ExpandWidth(false));
                // Time holds Unix seconds and is shown in local time.
                GUILayout.Label(System.DateTimeOffset.FromUnixTimeSeconds(b.Time).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), Theme.Small);
                GUILayout.FlexibleSpace();
                if (Btn(Localizer.Translate("解封"), Theme.BtnS, 64)) Net.Unban(b.Sid);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localizer.Translate("按 SteamID 封禁"), Theme.Body, GUILayout.MinWidth(120), GUILayout.ExpandWidth(false));
            // The field accepts at most 20 characters, and null is treated as empty.
            _banInput = GUILayout.TextField(_banInput ?? "", 20, GUILayout.Width(200));
            if (Btn(Localizer.Translate("封禁"), Theme.BtnDanger, 64))
            {
                string t = _banInput.Trim();
                // The trimmed text must parse as a ulong above 76561190000000000. For example,
                // "76561198000000001" passes, while "123" or text with letters shows the hint
                // toast. The input is cleared only after a successful ban.
                if (ulong.TryParse(t, out ulong v) && v > 76561190000000000UL)
                {
                    Act.Ban(t, Localizer.Translate("手动添加"));
                    _banInput = "";
                }
                else Toast(Localizer.Translate("SteamID 应该是 17 位数字（7656119 开头）"));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Localizer.Translate("数据文件：BepInEx\\config\\HostToolkit\\hostdata.txt"), Theme.Small);
            CardEnd();
        }

        /// <summary>
        /// This is a relative jog control rather than an absolute slider. The knob rests at the
        /// centre, and dragging adds an amount proportional to mouse travel, where one full track
        /// width equals 2*span.
        /// </summary>
        static void MoneySlider()
        {
            GUILayout.Label(Localizer.Translate("拖动仅预览；按住 Shift 精细调节，双击金额可输入任意数值"), Theme.Small);
            _moneySpanIndex = Theme.Chips(_moneySpanIndex, new[] { "±1 000", "±10 000", "±100 000", "±1 000 000" }, ContentW - 30);
            // The chip index is clamped before indexing MoneySpans.
            int span = MoneySpans[Mathf.Clamp(_moneySpanIndex, 0, MoneySpans.Length - 1)];
            Rect area = GUILayoutUtility.GetRect(100, 32, GUILayout.ExpandWidth(true));
            Rect trackRect = new Rect(area.x + 12, area.center.y - 3, area.width - WdRow, 6);
            // A fixed hint gives a stable control id, so that hotControl keeps mouse ownership for
            // the whole drag.
            int cid = GUIUtility.GetControlID(4738387, FocusType.Passive, area);
            Event e = Event.current;
            // Only a left-button press inside the area while the GUI is enabled starts a drag. It
            // snapshots the starting amount in _moneyDragValue for the knob offset and in
            // _moneyDragAccumulated as a fractional running total.
            if (GUI.enabled && e.type == EventType.MouseDown && e.button == 0 && area.Contains(e.mousePosition))
            {
                GUIUtility.hotControl = cid; _moneyDragging = true; _moneyDragX = e.mousePosition.x; _moneyDragValue = _moneyPending;
                _moneyDragAccumulated = _moneyPending;      // 累计数值
                e.Use();
            }

            if (_moneyDragging && GUIUtility.hotControl == cid && e.type == EventType.MouseDrag)
            {
                // For example, moving 30 px on a 300 px track with a span of 1000 gives
                // 30/300*1000*2 = 200, and with Shift held 200*0.05 = 10. Because the running
                // total is a double, small moves are not lost to rounding.
                double rate = (e.mousePosition.x - _moneyDragX) / Mathf.Max(1f, trackRect.width) * span * 2.0;
                if (e.shift) rate *= 0.05;
                // The total is clamped to 0..999999999, and _moneyPending takes its rounded value.
                _moneyDragAccumulated = Math.Max(0, Math.Min(999999999, _moneyDragAccumulated + rate));
                _moneyDragX = e.mousePosition.x;
                _moneyPending = (int)Math.Round(_moneyDragAccumulated);
                e.Use();
            }

            // Releasing the mouse ends the drag but keeps the pending amount, since only the
            // confirm button applies it.
            if (GUIUtility.hotControl == cid && e.type == EventType.MouseUp)
            {
                GUIUtility.hotControl = 0; _moneyDragging = false;
                e.Use();
            }
            if (e.type == EventType.Repaint)
            {
                Color bk = GUI.color;
                GUI.color = Theme.Sub;
                GUI.DrawTexture(trackRect, Theme.White);
                // The knob offset is (pending − start)/(2*span), clamped to ±0.5 so the knob stays
                // on the track. For example, +500 with a span of 1000 gives 0.25, a quarter of the
                // track right of centre. When no drag is active, the knob sits at the centre.
                float offset = _moneyDragging && GUIUtility.hotControl == cid
                    ? Mathf.Clamp((float)(((double)_moneyPending - _moneyDragValue) / (span * 2.0)), -0.5f, 0.5f) : 0f;
                float rx = trackRect.center.x + offset * trackRect.width;
                // The knob is three concentric textures: a dark 26 px ring, a white 22 px disc and
                // a 16 px accent core.
                GUI.color = new Color(0, 0, 0, 0.85f);
                GUI.DrawTexture(new Rect(rx - 13, area.center.y - 13, 26, 26), Theme.Knob);
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(rx - 11, area.center.y - 11, 22, 22), Theme.Knob);
                GUI.color = Theme.Accent;
                GUI.DrawTexture(new Rect(rx - 8, area.center.y - 8, 16, 16), Theme.Knob);
                GUI.color = bk;
            }
            GUILayout.BeginHorizontal();
            // The step buttons use the same 0..999999999 limits as the drag.
            if (Btn("−100", Theme.BtnS, 70)) _moneyPending = Math.Max(0, _moneyPending - 100);
            if (Btn("−1", Theme.BtnS, 55)) _moneyPending = Math.Max(0, _moneyPending - 1);
            if (Btn("+1", Theme.BtnS, 55)) _moneyPending = Math.Min(999999999, _moneyPending + 1);
            if (Btn("+100", Theme.BtnS, 70)) _moneyPending = Math.Min(999999999, _moneyPending + 100);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>推荐等级，返回 0 表示不指定</summary>
        static int LvlNumArg()
        {
            // When the toggle is on, the slider value is rounded and kept at least 1, so 12.6
            // becomes 13 and 0.2 becomes 1.
            return _lvlSetNum ? Mathf.Max(1, Mathf.RoundToInt(_lvlNum)) : 0;
        }

        static void TabLevels()
        {
            RunManager run = RunManager.instance;
            CardBegin(Localizer.Translate("当前关卡"), null);
            // Without a RunManager instance or outside a game, the tab shows a hint. CardEnd is
            // called before returning so that the card's begin and end stay paired.
            if (run == null || !LevelLookup.InGame())
            {
                GUILayout.Label(Localizer.Translate("进入游戏后可用"), Theme.Small);
                CardEnd();
                return;
            }
            GUILayout.Label(LevelLookup.NameOf(run.levelCurrent) + "   " + Theme.Colorize(Localizer.Format("等级 {0}", LevelLookup.CurrentNumber()), Theme.Sub), Theme.Body);
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // LvlNumArg passes 0 when the level-number toggle is off.
            if (Confirm("lvl:reload", Localizer.Translate("重新加载本关卡"), Theme.BtnPrimary, 150)) Act.ReloadLevel(LvlNumArg());
            GUILayout.Label(Localizer.Translate("重新加载的就是现在这个关卡，不会随机换图"), Theme.Small);
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            CardEnd();

            CardBegin(Localizer.Translate("金钱"), Localizer.Translate("拖动预览，双击金额输入，点确定生效"));

            // The live money is read on every draw, and it is compared below to decide whether
            // confirming would change anything.
            int live = Admin.GetMoney();
            // The editor is reseeded on the first draw or whenever the current save changes, so a
            // pending amount from one save never carries over. _moneyOriginal is the baseline that
            // the reset button restores.
            if (!_moneyInitialized || _moneySave != Saves.Current)
            { _moneyInitialized = true; _moneySave = Saves.Current; _moneyOriginal = live; _moneyPending = live; }

            GUILayout.BeginHorizontal();
            GUILayout.Label(Localizer.Translate("当前金钱"), Theme.Body, GUILayout.Width(80));
            Rect moneyRect = GUILayoutUtility.GetRect(new GUIContent("$" + _moneyPending), Theme.Body, GUILayout.Width(120));
            if (GUI.Button(moneyRect, "$" + _moneyPending, Theme.Body))
            {
                // Two clicks less than 0.3 s apart in real time open the text editor, filled with
                // the pending amount.
                double now = Time.realtimeSinceStartupAsDouble;
                if (now - _moneyLastClick < 0.3) { _moneyEditing = true; _moneyInput = _moneyPending.ToString(); }
                _moneyLastClick = now;
            }

            if (_moneyEditing) 
            {
                GUI.SetNextControlName("moneyInput");
                _moneyInput = GUILayout.TextField(_moneyInput ?? "", 12, GUILayout.Width(140));
                GUI.FocusControl("moneyInput");
                // Because && binds tighter than ||, either a Return key-down or the confirm button
                // closes the editor. Only values from 0 to 999999999 are taken, and invalid text
                // is dropped silently.
                if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return || GUILayout.Button(Localizer.Translate("确认"), Theme.BtnPrimary, GUILayout.Width(60)))
                { if (int.TryParse(_moneyInput, out int v) && v >= 0 && v <= 999999999) _moneyPending = v; _moneyEditing = false; }
                if (GUILayout.Button(Localizer.Translate("取消"), Theme.BtnGhost, GUILayout.Width(60)))
                { _moneyEditing = false; }
            }
            else
            {
                if (GUILayout.Button(Localizer.Translate("重置"), Theme.BtnGhost, GUILayout.Width(60)))
                { _moneyPending = _moneyOriginal; }
                // The confirm button is disabled while pending equals the live amount, and
                // GUI.enabled is set back to true afterwards.
                GUI.enabled = _moneyPending != live;
                if (GUILayout.Button(Localizer.Translate("确定"), Theme.BtnPrimary, GUILayout.Width(60)))
                { Act.SetMoney(_moneyPending); }
                GUI.enabled = true;
            }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();

            GUILayout.Space(4);
            MoneySlider();
            CardEnd();

            CardBegin(Localizer.Translate("等级"), Localizer.Translate("切换关卡或重新加载时一起生效"));
            // Turning the toggle on seeds _lvlNum with the current level number.
            SwitchRow(Localizer.Translate("同时设置等级"), Localizer.Translate("打开后，下面的等级会跟着一起改"), _lvlSetNum, v => { _lvlSetNum = v; if (v) _lvlNum = LevelLookup.CurrentNumber(); });
            if (_lvlSetNum)
                _lvlNum = Mathf.Round(SliderRow(Localizer.Translate("等级"), _lvlNum, 1f, 200f, "{0:0}", LevelLookup.CurrentNumber()));
            CardEnd();

            var opts = LevelLookup.Options();
            // There is one card per group index, and groups with no options are skipped.
            for (int gi = 0; gi < LevelLookup.GroupNames.Length; gi++)
            {
                var rows = opts.Where(o => o.Group == gi).ToList();
                if (rows.Count == 0) continue;
                CardBegin(Localizer.Translate(LevelLookup.GroupNames[gi]), Localizer.Translate("点两次切换，所有人会一起过去"));
                foreach (var o in rows)
                {
                    bool cur = o.Level == run.levelCurrent;
                    GUILayout.BeginHorizontal(Theme.Row);
                    GUILayout.Label(o.Name + (cur ? "  " + Theme.Colorize(Localizer.Translate("当前"), Theme.Ok) : ""), Theme.Body);
                    GUILayout.FlexibleSpace();
                    // Each Confirm is keyed by its level's name, so every row has its own
                    // confirmation state.
                    if (Confirm("lvl:" + o.Level.name, Localizer.Translate("切换"), Theme.BtnS, 110)) Act.GotoLevel(o.Level.name, LvlNumArg());
                    GUILayout.EndHorizontal();
                }
                CardEnd();
            }
        }

        static void TabSaves()
        {
            var list = Saves.List();
            string cur = Saves.Current;

            CardBegin(Localizer.Translate("全员阵亡后"), Localizer.Translate("不管选哪一项，存档都不会被删"));
            // WipeMode is clamped to 0..2 so that both the chips and WipeInfo stay in range. The
            // chosen value is written back on every draw.
            int wipe = Mathf.Clamp(Plugin.WipeMode.Value, 0, 2);
            wipe = Theme.Chips(wipe, new[] { Localizer.Translate("进竞技场，然后回大厅"), Localizer.Translate("进竞技场，然后自动重启关卡"), Localizer.Translate("跳过竞技场，直接重启关卡") }, ContentW - 30);
            Plugin.WipeMode.Value = wipe;
            GUILayout.Label(Localizer.Translate(WipeInfo[wipe]), Theme.Small);
            CardEnd();

            CardBegin(Localizer.Translate("自动存档"), Localizer.Translate("退出房间或关闭游戏时，会自动保存当前存档"));
            if (Saves.AutoPaused)
            {
                GUILayout.Label(Theme.Colorize(Localizer.Translate("已暂停  "), Theme.Danger) + Saves.PausedWhy, Theme.Body);
                GUILayout.Label(Localizer.Translate("为了不把坏数据写进存档，出问题后不会自动存档。可以先恢复备份，或者确认没事后手动恢复。"), Theme.Small);
                GUILayout.BeginHorizontal();
                if (Confirm("sv:resume", Localizer.Translate("忽略并恢复自动存档"), Theme.BtnS, 170)) Saves.ResumeAuto();
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            }
            else
            {
                // A LastAuto equal to default means no autosave has happened yet, so the timestamp
                // is hidden.
                string last = Saves.LastAuto == default ? "" : "  " + Theme.Colorize(Localizer.Format("上次自动存档：{0}", Saves.LastAuto.ToString("yyyy-MM-dd HH:mm:ss")), Theme.Sub);
                GUILayout.Label(Theme.Colorize(Localizer.Translate("正常"), Theme.Ok) + last, Theme.Body);
            }
            GUILayout.Label(Localizer.Format("当前存档：{0}", string.IsNullOrEmpty(cur) ? Localizer.Translate("无") : cur), Theme.Small);
            // The backup count slider runs from 1 to 30 and is rounded and stored on every draw.
            Plugin.BackupMax.Value = Mathf.RoundToInt(SliderRow(Localizer.Translate("手动备份保留数量"), Plugin.BackupMax.Value, 1f, 30f, "{0:0}", 5f));
            GUILayout.BeginHorizontal();
            if (Btn(Localizer.Translate("立即保存当前存档"), Theme.BtnPrimary, 170))
                SvResult(Saves.SaveNow(), Localizer.Translate("已保存"));
            if (Btn(Localizer.Translate("刷新列表"), Theme.BtnS, 110)) Saves.MarkDirty();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            CardEnd();

            if (list.Count == 0)
            {
                CardBegin(Localizer.Translate("存档"), null);
                GUILayout.Label(Localizer.Translate("没有找到存档"), Theme.Small);
                CardEnd();
                return;
            }

            // Each save gets its own card, and a save is flagged as current when its name equals
            // Saves.Current.
            foreach (var sav in list.ToList()) SaveCard(sav, sav.Name == cur);
        }

        static void SvResult(string err, string ok) { Toast(string.IsNullOrEmpty(err) ? ok : err); }

        /// <summary>
        /// Value 1 maps to the shop label and 2 to the truck lobby label. Any other value,
        /// including 0, maps to the level label.
        /// </summary>
        static string WhereName(int w)
        {
            switch (w)
            {
                case 1: return Localizer.Translate("商店");
                case 2: return Localizer.Translate("卡车大厅");
                default: return Localizer.Translate("关卡");
            }
        }

        /// <summary>
        /// The kinds "auto", "manual" and "pre" get their own labels. Any other kind is shown as an
        /// old backup with its BackupNumber, and every label ends with the formatted time.
        /// </summary>
        static string BakName(Saves.BackupEntry b)
        {
            string t = b.Time.ToString("yyyy-MM-dd HH:mm:ss");
            switch (b.Kind)
            {
                case "auto": return Localizer.Translate("自动备份（上一次存档前）") + "  ·  " + t;
                case "manual": return Localizer.Translate("手动备份") + "  ·  " + t;
                case "pre": return Localizer.Translate("还原前的存档") + "  ·  " + t;
                default: return Localizer.Format("旧备份 #{0}", b.BackupNumber) + "  ·  " + t;
            }
        }
    }
}
