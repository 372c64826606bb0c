using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Factory;

namespace HostToolkit
{
    internal static partial class Ui
    {
        /// <summary>AI feed: top-right toasts, a thinking bubble, and the yes/no card (Z/X).</summary>
        internal static void DrawAiFeed(float sw, float sh)
        {
            if (!Ai.S.Enabled) return;
            var ev = Event.current;
            bool repaint = ev.type == EventType.Repaint;
            // Only Repaint and MouseDown get past here. MouseDown has to reach the approval card
            // for its clicks, while the feed itself draws on Repaint only.
            if (!repaint && ev.type != EventType.MouseDown) return;
            AiStyles();

            const float cardW = 380f;
            float x = sw - cardW - 22f;
            float y = 18f;
            // The card is drawn, and its clicks handled, before the visibility return below, so a
            // pending action can still be answered with the feed hidden. Feed cards then stack
            // below it. Without a card they start at a fifth of the screen height.
            if (Ai.ApprovalPending) y = DrawApprovalCard(x, y, cardW) + ColGap;
            else y = Mathf.Max(y, sh * 0.2f);

            // The feed stays hidden when it is turned off, when the ball or the AI overlay
            // stands in for it, and while the AI tab's first page is open.
            if (!Ai.S.ShowFeed || Ai.S.Ball || Ai.OverlayOpen || (Open && _tab == 9 && _subAi == 0) || !repaint) return;

            float now = Time.unscaledTime;
            // GUI.color is changed for every card and put back after the loop.
            Color was = GUI.color;
            for (int i = 0; i < Ai.Feed.Count; i++)
            {
                AiFeedItem it = Ai.Feed[i];
                float age = now - it.Born;
                float inT = Mathf.Clamp01(age / 0.35f);
                // Sticky items never fade. Others fade over the last 0.45 s of Life: with Life 5
                // and age 4.8, outT = 0.2 / 0.45 ≈ 0.44.
                float outT = it.Sticky ? 1f : Mathf.Clamp01((it.Life - age) / 0.45f);
                // Cubic ease-out: inT 0.5 gives ease 0.875.
                float ease = 1f - Mathf.Pow(1f - inT, 3f);
                float alpha = Mathf.Min(inT, outT);
                // A skipped card doesn't advance y, so the cards below close the gap.
                if (alpha <= 0.01f) continue;

                const float textW = 306f;
                string title = it.Title ?? "";
                string detail = it.Detail ?? "";
                float titleH = Mathf.Min(150f, _aiBody.CalcHeight(new GUIContent(title), textW));
                float detailH = detail.Length > 0 ? Mathf.Min(110f, _aiSmall.CalcHeight(new GUIContent(detail), textW)) : 0f;
                // Minimum height is 52. With a one-line title and no detail, height is WdRow plus
                // the title height, or 52 if that is less.
                float h = Mathf.Max(52f, WdRow + titleH + (detailH > 0f ? detailH + 4f : 0f));
                // Slides in from the right, drifts a little as it fades out.
                float slide = (1f - ease) * 420f + (1f - outT) * 30f;
                var r = new Rect(x + slide, y, cardW, h);
                Color tint = it.Kind == "error" ? Theme.Danger
                    : it.Kind == "act" ? (it.Ok ? Theme.Ok : Theme.Danger)
                    : it.Kind == "listen" ? Theme.Orange
                    : Theme.Accent;

                GUI.color = new Color(0f, 0f, 0f, 0.28f * alpha);
                Theme.RoundTo(new Rect(r.x - 1f, r.y + 4f, r.width + 2f, r.height), 18f);
                GUI.color = Skin2.With(Theme.Card, 0.97f * alpha);
                Theme.RoundTo(r, 18f);
                GUI.color = Skin2.With(tint, 0.9f * alpha);
                Theme.RingTo(r, 18f, 1.4f);

                string icon = string.IsNullOrEmpty(it.Icon) ? "sparkle" : it.Icon;
                if (it.Kind == "text" || it.Kind == "act")
                {
                    Texture2D avatar = AiArt.Avatar();
                    if (avatar)
                    {
                        GUI.color = new Color(1f, 1f, 1f, alpha);
                        GUI.DrawTexture(new Rect(r.x + 11f, r.y + 11f, 30f, 30f), avatar, ScaleMode.ScaleToFit, true);
                    }
                    else Skin2.Icon(icon, new Rect(r.x + 16f, r.y + 14f, 22f, 22f), Skin2.With(tint, alpha));
                }
                else
                {
                    // Thinking and listening pulse.
                    float pulse = it.Kind == "think" || it.Kind == "listen" ? 0.6f + 0.4f * Mathf.Sin(now * 6f) : 1f;
                    Skin2.Icon(icon, new Rect(r.x + 16f, r.y + 14f, 22f, 22f), Skin2.With(tint, alpha * pulse));
                }

                GUI.color = new Color(1f, 1f, 1f, alpha);
                // One to three dots, cycling three times a second.
                string dots = it.Kind == "think" ? new string('.', 1 + (int)(now * 3f) % 3) : "";
                GUI.Label(new Rect(r.x + 52f, r.y + 11f, textW, titleH + 2f), title + dots, _aiBody);
                if (detailH > 0f)
                    GUI.Label(new Rect(r.x + 52f, r.y + 14f + titleH, textW, detailH + 2f), detail, _aiSmall);
                y += h + 8f;
            }
            GUI.color = was;
        }

        /// <summary>The card for an action the AI wants to run, with an agree and a refuse button
        /// that a click also answers. Returns the y just below the card.</summary>
        private static float DrawApprovalCard(float x, float y, float w)
        {
            AiApproval ap = Ai.Pending;
            float textW = w - 74f;
            string detail = ap.Detail ?? "";
            float titleH = Mathf.Min(70f, _aiBody.CalcHeight(new GUIContent(ap.Title), textW));
            float detailH = detail.Length > 0 ? Mathf.Min(90f, _aiSmall.CalcHeight(new GUIContent(detail), textW)) : 0f;
            float h = HeaderH + titleH + (detailH > 0f ? detailH + 4f : 0f) + 34f;
            var r = new Rect(x, y, w, h);
            var ev = Event.current;
            var yes = new Rect(r.x + 16f, r.yMax - 44f, 160f, 30f);
            var no = new Rect(r.x + 188f, r.yMax - 44f, 160f, 30f);
            // Buttons are hit-tested at their resting position, before the slide-in offset added
            // below. Answer 1 means agree and 2 means refuse. The click is used up so no other
            // control also takes it.
            if (ev.type == EventType.MouseDown && ev.button == 0)
            {
                if (yes.Contains(ev.mousePosition)) { ap.Answer = 1; ev.Use(); }
                else if (no.Contains(ev.mousePosition)) { ap.Answer = 2; ev.Use(); }
            }
            // Outside Repaint the same bottom edge is returned, so the caller's y matches in both
            // passes.
            if (ev.type != EventType.Repaint) return y + h;

            Color was = GUI.color;
            float now = Time.unscaledTime;
            float inT = Mathf.Clamp01((now - ap.Born) / 0.25f);
            float ease = 1f - Mathf.Pow(1f - inT, 3f);
            // Slides in 60 px over 0.25 s, and the buttons are moved with the card.
            r.x += (1f - ease) * 60f;
            yes.x = r.x + 16f;
            no.x = r.x + 188f;

            GUI.color = new Color(0f, 0f, 0f, 0.32f * ease);
            Theme.RoundTo(new Rect(r.x - 1f, r.y + 5f, r.width + 2f, r.height), 20f);
            GUI.color = Skin2.With(Theme.Card, 0.98f * ease);
            Theme.RoundTo(r, 20f);
            GUI.color = Skin2.With(Theme.Orange, 0.95f * ease);
            Theme.RingTo(r, 20f, 1.8f);
            Skin2.Icon(string.IsNullOrEmpty(ap.Icon) ? "wand" : ap.Icon, new Rect(r.x + 16f, r.y + 14f, 22f, 22f), Skin2.With(Theme.Orange, ease));

            GUI.color = new Color(1f, 1f, 1f, ease);
            GUI.Label(new Rect(r.x + 52f, r.y + 10f, textW, 20f), Theme.C(L.T("AI 想要执行"), Theme.Orange), _aiSmall);
            GUI.Label(new Rect(r.x + 52f, r.y + 30f, textW, titleH + 2f), ap.Title, _aiBody);
            if (detailH > 0f)
                GUI.Label(new Rect(r.x + 52f, r.y + 32f + titleH, textW, detailH + 2f), detail, _aiSmall);

            GUI.color = Skin2.With(Theme.Ok, 0.28f * ease);
            Theme.RoundTo(yes, ColGap);
            GUI.color = Skin2.With(Theme.Ok, 0.9f * ease);
            Theme.RingTo(yes, ColGap, 1.2f);
            GUI.color = Skin2.With(Theme.Danger, 0.26f * ease);
            Theme.RoundTo(no, ColGap);
            GUI.color = Skin2.With(Theme.Danger, 0.9f * ease);
            Theme.RingTo(no, ColGap, 1.2f);

            GUI.color = new Color(1f, 1f, 1f, ease);
            var center = new GUIStyle(_aiBody) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(yes, L.T("按 Z 同意"), center);
            GUI.Label(no, L.T("按 X 拒绝"), center);

            // A bar along the bottom that shrinks over 90 seconds.
            float left = Mathf.Clamp01(1f - (now - ap.Born) / 90f);
            GUI.color = Skin2.With(Theme.Orange, 0.6f * ease);
            GUI.DrawTexture(new Rect(r.x + 16f, r.yMax - 8f, (r.width - 32f) * left, 3f), Theme.White);
            GUI.color = was;
            return y + h;
        }

        /// <summary>Pre-build the styles and the theme drawing textures while Unity is still loading.</summary>
        internal static void WarmInit()
        {
            // Apply the chosen theme now if it isn't the one already applied.
            if (Active && Theme.Applied != Skin2.Themes[UnityEngine.Mathf.Clamp(Ui2ThemeIndex, 0, Skin2.Themes.Length - 1)]) ApplySkin2(Plugin.Ui2Theme.Value);
            Theme.Init();
        }

        /// <summary>
        /// The extensions tab: a head card with the update check, then one card per extension.
        /// </summary>
        private static void TabExtensions()
        {
            CardBegin(L.T("我的其他模组"), L.T("下载、安装后直接在这里改配置"));
            if (Ext.Mods.Length == 0) GUILayout.Label(L.T("还没有可用的扩展，之后会陆续加入。"), Theme.BodyWrap);
            else
            {
                GUILayout.Label(L.T("新装的模组要重启游戏才会加载；已经装好的，可以直接在下面改配置。"), Theme.Small);
                HBegin();
                var busy = Ext.Checking;
                // The button is disabled while a check runs so a second check can't start. The
                // previous GUI.enabled is restored right after.
                bool was = GUI.enabled; GUI.enabled = was && !busy;
                if (Btn(busy ? L.T("正在检查更新…") : L.T("检查更新"), Theme.BtnPrimary, 110)) Ext.CheckAll(Plugin.Instance);
                GUI.enabled = was;
                int left = Ext.Mods.Count(Ext.HasUpdate);
                if (left > 0) GUILayout.Label(Theme.C(L.F("有 {0} 个模组可以更新", left), Theme.Orange), Theme.Body);
                GUILayout.FlexibleSpace();
                HEnd();
            }
            CardEnd();

            foreach (var m in Ext.Mods) ExtCard(m);
        }

        /// <summary>
        /// One extension's card: the name, the version it's on and the one on offer, and the
        /// Get-It / Update / Configure button that matches where it stands. Underneath, once
        /// it is open, the editor for whatever config BepInEx has it under.
        /// </summary>
        private static void ExtCard(ExtMod m)
        {
            var info = Ext.Find(m.Guid);
            bool inst = info != null;
            var plugin = inst ? info.Instance : null;
            string cur = inst ? info.Metadata.Version.ToString() : "";
            // A null Guid is keyed as the empty string, the same key the toggle below writes.
            bool open; bool isOpen = _extOpen.TryGetValue(m.Guid ?? "", out open) && open;
            bool update = Ext.HasUpdate(m);

            CardBegin(L.T(m.Name), string.IsNullOrEmpty(m.Desc) ? null : L.T(m.Desc));

            HBegin();
            GUILayout.Label(inst ? Theme.C(L.T("已安装") + " " + cur, Theme.Ok) : Theme.C(L.T("未安装"), Theme.Sub),
                Theme.Body, GUILayout.ExpandWidth(false));
            if (update) GUILayout.Label(Theme.C(L.F("有新版本 {0}", m.Latest), Theme.Orange),
                Theme.Body, GUILayout.ExpandWidth(false));
            // "Up to date" or "couldn't read it" only for an installed mod whose check has finished.
            else if (inst && m.Done && !m.Failed)
                GUILayout.Label(Theme.C(L.T("已是最新"), Theme.Sub), Theme.Small, GUILayout.ExpandWidth(false));
            else if (inst && m.Done && m.Failed)
                GUILayout.Label(Theme.C(L.T("没能读到最新版本"), Theme.Sub), Theme.Small, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            if (!string.IsNullOrEmpty(m.Pkg))
            {
                string go = update ? L.T("去更新") : inst ? L.T("打开模组页") : L.T("去下载");
                var st = update ? Theme.BtnPrimary : inst ? Theme.BtnS : Theme.BtnPrimary;
                if (Btn(go, st, 110)) Application.OpenURL(m.Url);
            }
            // The config toggle is offered only when a plugin instance was found.
            if (inst && plugin != null && Btn(isOpen ? L.T("收起配置") : L.T("改配置"), Theme.BtnPrimary, 110))
                _extOpen[m.Guid ?? ""] = !isOpen;
            HEnd();

            if (!inst) GUILayout.Label(L.T("安装后重启游戏，这里就能直接改它的配置。"), Theme.Small);
            else if (plugin == null) GUILayout.Label(L.T("已安装，但读不到它的配置。"), Theme.Small);
            else if (isOpen) ExtConfig(m, plugin.Config);

            CardEnd();
        }

        /// <summary>
        /// An extension's whole config, laid out the way BepInEx stores it — one section, one
        /// key per line.
        /// </summary>
        private static void ExtConfig(ExtMod m, BepInEx.Configuration.ConfigFile cfg)
        {
            var keys = cfg.Keys.ToList();
            if (keys.Count == 0)
            {
                GUILayout.Label(L.T("这个模组还没有可改的配置，进一次游戏后再来看。"), Theme.Small);
                return;
            }
            string last = null;
            // OrderBy is stable, so keys keep their order within a section. A heading is printed
            // each time the section changes.
            foreach (var def in keys.OrderBy(x => x.Section, StringComparer.Ordinal))
            {
                var e = cfg[def];
                // A null entry is skipped without printing its section heading.
                if (e == null) continue;
                if (def.Section != last)
                {
                    last = def.Section;
                    GUILayout.Space(6);
                    GUILayout.Label(last, Theme.H2);
                }
                ExtEntry(m.Guid, e);
            }
            GUILayout.Space(6);
            HBegin();
            if (Btn(L.T("保存配置"), Theme.BtnPrimary, 120))
            {
                // Save can throw, for example on a file write error. The message goes into a toast
                // instead of breaking the GUI pass.
                try { cfg.Save(); Toast(L.T("配置已保存")); }
                catch (Exception ex) { Toast(L.F("保存失败：{0}", ex.Message)); }
            }
            GUILayout.FlexibleSpace();
            HEnd();
        }

        /// <summary>One setting: its name and description stacked beside Default. A switch shares
        /// that row; any other control gets a row of its own below.</summary>
        private static void ExtEntry(string guid, BepInEx.Configuration.ConfigEntryBase e)
        {
            // This key is shared by the number buffer and key capture. Guid, section and key
            // together keep it apart from entries in other mods and sections.
            string id = guid + "|" + e.Definition.Section + "|" + e.Definition.Key;
            string desc = e.Description != null ? e.Description.Description : "";
            bool isBool = e.SettingType == typeof(bool);

            GUILayout.BeginVertical(Theme.Row);
            HBegin();
            // The reserved width is 150 for the switch plus Default and 90 for Default alone. The
            // text column never goes below 100.
            GUILayout.BeginVertical(GUILayout.Width(Mathf.Max(100f, ExtInnerW - (isBool ? 150f : 90f))));
            GUILayout.Label(e.Definition.Key, Theme.BodyWrap);
            if (!string.IsNullOrEmpty(desc)) GUILayout.Label(desc, Theme.Small);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (isBool) ExtControl(id, e);
            // Dropping the buffer makes the number field show the restored default instead of the
            // old typed text.
            if (Btn(L.T("默认"), Theme.BtnGhost, 60)) { e.BoxedValue = e.DefaultValue; _extBuf.Remove(id); }
            HEnd();
            if (!isBool) { HBegin(); ExtControl(id, e); GUILayout.FlexibleSpace(); HEnd(); }
            GUILayout.EndVertical();
        }
        private static float ExtInnerW { get { return Mathf.Max(160f, ContentW - 70f); } }

        /// <summary>The control for one setting's type: a switch, a number control, a chip row
        /// for a short enum or string list, a key-capture button for a KeyCode, or a text field.</summary>
        private static void ExtControl(string id, BepInEx.Configuration.ConfigEntryBase e)
        {
            Type t = e.SettingType;
            object cur = e.BoxedValue;
            if (t == typeof(bool))
            {
                // Writing only on change avoids setting the value every frame.
                bool v = (bool)cur, n = Theme.Switch(v);
                if (n != v) e.BoxedValue = n;
                return;
            }
            if (t == typeof(KeyCode)) { ExtKey(id, e, (KeyCode)cur); return; }
            if (t.IsEnum)
            {
                string[] names = Enum.GetNames(t);
                // An enum with more than 12 names isn't an int, float, double or string, so it
                // falls through to the read-only label at the end.
                if (names.Length <= 12)        // too many names would crowd the row
                {
                    // A value that isn't one of the names, such as a flags combination, gives -1.
                    // The iy >= 0 check below keeps it from being written over.
                    int ix = Array.IndexOf(names, cur.ToString());
                    int iy = Theme.Chips(ix, names, ExtInnerW - 10f);
                    if (iy != ix && iy >= 0) e.BoxedValue = Enum.Parse(t, names[iy]);
                    return;
                }
            }
            if (t == typeof(int) || t == typeof(float) || t == typeof(double))
            {
                ExtNumber(id, e, t, cur);
                return;
            }
            if (t == typeof(string))
            {
                string str = (string)cur ?? "";
                string[] opts;
                // Chips are offered only for 2 to 8 options. Fewer or more get a plain text field.
                if (TryStringList(e, out opts) && opts.Length > 1 && opts.Length <= 8)
                {
                    int ix = Array.IndexOf(opts, str);
                    int iy = Theme.Chips(ix, opts, ExtInnerW - 10f);
                    if (iy != ix && iy >= 0) e.BoxedValue = opts[iy];
                    return;
                }
                string ns = GUILayout.TextField(str, GUILayout.Width(Mathf.Min(260f, ExtInnerW - 10f)));
                if (ns != str) e.BoxedValue = ns;
                return;
            }
            // Anything else the framework wrote: show it, leave it alone.
            GUILayout.Label(Theme.C(e.GetSerializedValue(), Theme.Sub), Theme.Small);
        }

        /// <summary>A rebind control: click, "press a key…", press — that key becomes the
        /// setting. Escape cancels, Backspace clears it.</summary>
        private static void ExtKey(string id, BepInEx.Configuration.ConfigEntryBase e, KeyCode cur)
        {
            bool capturing = _extCapture == id;
            // KeyCode.None events are ignored. Escape ends capture without a write, Backspace
            // writes None, and the key is used up so nothing else acts on it.
            if (capturing && Event.current.type == EventType.KeyDown && Event.current.keyCode != KeyCode.None)
            {
                KeyCode kc = Event.current.keyCode;
                if (kc != KeyCode.Escape) e.BoxedValue = kc == KeyCode.Backspace ? KeyCode.None : kc;
                _extCapture = null;
                Event.current.Use();
                capturing = false;
            }
            // Clicking again while capturing cancels.
            if (Btn(capturing ? L.T("按下一个键…") : Keys.KeyName(cur), capturing ? Theme.BtnPrimary : Theme.BtnS, 130))
                _extCapture = capturing ? null : id;
        }

        /// <summary>A numeric setting: a slider over its declared range when BepInEx has one
        /// (ints land on whole numbers), otherwise a field that only commits once it parses —
        /// text that doesn't parse stays in the field and is never written back to config.</summary>
        private static void ExtNumber(string id, BepInEx.Configuration.ConfigEntryBase e, Type t, object cur)
        {
            double cd = Convert.ToDouble(cur, System.Globalization.CultureInfo.InvariantCulture);
            var av = e.Description != null ? e.Description.AcceptableValues : null;
            double mn, mx;
            // A range needs mx > mn. A zero-width or inverted range gets the text field instead.
            if (av != null && TryRange(av, out mn, out mx) && mx > mn)
            {
                float nf = GUILayout.HorizontalSlider((float)cd, (float)mn, (float)mx,
                    GUILayout.Width(Mathf.Clamp(ExtInnerW - 90f, 80f, 280f)));
                // Ints are written only when the rounded slider value differs. Floats are written
                // only when the slider moves by more than 0.2% of the range. For a range of 0 to
                // 10 that is 0.02, and the value is stored rounded to 3 places.
                if (t == typeof(int)) { double i = Math.Round(nf); if (i != cd) SetNum(e, t, i); }
                else if (Math.Abs(nf - cd) > (mx - mn) * 0.002) SetNum(e, t, Math.Round(nf, 3));
                GUILayout.Label(cd.ToString(t == typeof(int) ? "0" : "0.###", System.Globalization.CultureInfo.InvariantCulture), Theme.Small, GUILayout.Width(56));
            }
            else
            {
                string held;
                // Typed text is kept per entry, so a half-typed "1." or "-" survives frames where
                // it doesn't parse. With no buffer the field shows the current value.
                string buf = _extBuf.TryGetValue(id, out held) ? held : cd.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string nb = GUILayout.TextField(buf, GUILayout.Width(110));
                if (nb != buf)
                {
                    _extBuf[id] = nb;
                    double x;
                    // A parsed value is written at once, and ints are rounded first: "2.6" stores
                    // 3.
                    if (double.TryParse(nb, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x))
                        SetNum(e, t, t == typeof(int) ? Math.Round(x) : x);
                }
            }
        }

        /// <summary>A BepInEx string list's options, if there are any to offer as chips.
        /// AcceptableValueList&lt;string&gt; keeps its strings behind a property.</summary>
        private static bool TryStringList(BepInEx.Configuration.ConfigEntryBase e, out string[] list)
        {
            list = null;
            try
            {
                var av = e.Description != null ? e.Description.AcceptableValues : null;
                if (av == null) return false;
                var t = av.GetType();
                // Only AcceptableValueList<T> counts. For a non-string T the cast below gives
                // null, so the list is refused.
                if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(BepInEx.Configuration.AcceptableValueList<>)) return false;
                var arr = t.GetProperty("AcceptableValues").GetValue(av, null) as string[];
                if (arr == null) return false;
                list = arr; return true;
            }
            catch { return false; }
        }

        private static void SetNum(BepInEx.Configuration.ConfigEntryBase e, Type t, double x)
        {
            // ChangeType throws for a double out of range for the target, such as an int. The
            // setting then keeps its old value.
            try { e.BoxedValue = Convert.ChangeType(x, t, System.Globalization.CultureInfo.InvariantCulture); }
            catch { }
        }

        /// <summary>min/max off a BepInEx.Configuration.AcceptableValueRange (generic, so by reflection).</summary>
        private static bool TryRange(BepInEx.Configuration.AcceptableValueBase av, out double min, out double max)
        {
            min = 0; max = 0;
            try
            {
                var t = av.GetType();
                // Only AcceptableValueRange<T> gives a range. Any other constraint, or a
                // reflection failure, returns false.
                if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(BepInEx.Configuration.AcceptableValueRange<>)) return false;
                object mn = t.GetProperty("MinValue").GetValue(av, null);
                object mx = t.GetProperty("MaxValue").GetValue(av, null);
                min = Convert.ToDouble(mn, System.Globalization.CultureInfo.InvariantCulture);
                max = Convert.ToDouble(mx, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Guns, melee and throw are exclusive: switching one of them on switches the other two off.
        /// </summary>
        private static void FunSwitch(string name, string desc, BepInEx.Configuration.ConfigEntry<bool> on)
        {
            SwitchRow(name, desc, on.Value, (v) =>
            {
                on.Value = v;
                // Exclusivity applies only when switching one of the three on. Switching one off
                // leaves the other two as they are.
                if (v && (on == Fun.OnGuns || on == Fun.OnMelee || on == Fun.OnThrow))
                {
                    if (on != Fun.OnGuns) Fun.OnGuns.Value = false;
                    if (on != Fun.OnMelee) Fun.OnMelee.Value = false;
                    if (on != Fun.OnThrow) Fun.OnThrow.Value = false;
                }
            });
        }

        /// <summary>A chip row of item names that picks a *value* (not an index): given the options
        /// and the current value name, returns the chosen value name.</summary>
        private static string ItemChips(List<Item> items, string current)
        {
            if (items.Count == 0) { GUILayout.Label(L.T("还没读到物品数据，进一次关卡后就有了"), Theme.Small); return current; }
            string[] n = new string[items.Count];
            int ix = 0;
            // If current matches no item, ix stays 0 and the first chip is shown selected.
            for (int i = 0; i < items.Count; i++) { n[i] = Names.ItemOf(items[i]); if (items[i].name == current) ix = i; }
            // The item's name is returned, not the index, so the stored value doesn't shift when
            // the list order changes.
            return items[Theme.Chips(ix, n, ContentW - 30f)].name;
        }
    }
}
