/*
 * Draws the AI assistant's settings pages and its in-game chat window with Unity's immediate-mode
 * GUI, so each method runs on every GUI pass and rebuilds its controls from the current values in
 * Ai.S. Most controls read a value, draw a widget, and write back only when the result differs,
 * calling Ai.MarkSettings to flag the change. Buttons that reach the network save settings first
 * and then start a coroutine on Plugin.Instance. Those coroutines report through shared static
 * fields (_aiModelsWait, _aiModelsMsg, _aiTesting, _aiTest, _aiTestOk), which later GUI passes
 * read to disable buttons and show results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// AI 助手页第二批：模型页（聊天模型 / 语音识别 / 语音合成）、语音、人格、形象、头像、记忆，
    /// 以及游戏里右侧的聊天窗口。样式和控件与 Ui 的其余部分是同一套。
    /// </summary>
    internal static partial class Ui
    {
        // =================================================================
        //  模型页
        // =================================================================

        /// <summary>一张模型配置卡片（chat / stt / tts 共用同一个形状）。</summary>
        static void AiRoleCard(string role)
        {
            // The role string picks the config, provider list, title and description in parallel;
            // any role other than "chat" or "tts" falls through to the speech-recognition branch
            // in all four.
            AiRoleCfg cfg = role == "chat" ? Ai.S.Chat : role == "tts" ? Ai.S.Tts : Ai.S.Stt;
            var list = role == "chat" ? AiProviders.ChatList()
                     : role == "tts" ? AiProviders.TtsList() : AiProviders.SttList();
            string title = role == "chat" ? "聊天模型"
                         : role == "tts" ? "语音合成（AI 说话）" : "语音识别（你说话）";
            string desc = role == "chat" ? "AI 的大脑"
                        : role == "tts" ? "把 AI 的回复读出来"
                        : "把你的话转成文字";

            AiProvider prov = AiProviders.Find(cfg.Prov);
            // Falls back to the first provider of this role's list, and stores its id, when the
            // saved id no longer resolves or names a provider that belongs to another role's list.
            // Later code then always has a non-null prov; this relies on list having at least one
            // entry.
            if (prov == null || !list.Contains(prov))
            {
                prov = list[0];
                cfg.Prov = prov.Id;
            }
            // Text fields use the content width less a 36-pixel margin; the provider button is
            // further capped at SrW.
            float cw = ContentW - 36f;

            CardBegin(L.T(title), L.T(desc));

            // ---- 服务商：下拉（点开才展开，省地方） ----
            GUILayout.Label(L.T("服务商"), Theme.Small);
            // _aiOpenProv holds the role whose provider dropdown is open, or "" when none is.
            // Because it is a single string, opening one card's dropdown closes any other.
            bool opened = _aiOpenProv == role;
            string provLabel = prov.Name + (opened ? "  ▲" : "  ▼");
            if (Btn(provLabel, Theme.BtnS, Mathf.Min(cw, SrW)))
            {
                _aiOpenProv = opened ? "" : role;
            }
            if (opened)
            {
                string[] names = list.Select(x => x.Name).ToArray();
                int now = list.IndexOf(prov);
                int sel = Theme.Chips(now, names, ContentW - 30f);
                // A chip result that is non-negative and differs from the current index counts as
                // a new pick.
                if (sel != now && sel >= 0)
                {
                    cfg.Prov = list[sel].Id;
                    // Model and voice are cleared so names from the old provider do not carry
                    // over; the field hints below show that an empty value means the provider's
                    // first entry. prov is reassigned so the rest of this pass already draws the
                    // new provider.
                    cfg.Model = "";
                    cfg.Voice = "";
                    AiProviders.OnSelect(list[sel]);
                    _aiOpenProv = "";
                    prov = list[sel];
                }
            }
            if (!string.IsNullOrEmpty(prov.Note))
                GUILayout.Label(L.T(prov.Note).C(Theme.Sub), Theme.Small, GUILayout.Width(cw));

            // Per-provider settings (URL, key, fetched models, extra) are looked up by provider
            // id, separately from the role-level cfg.
            AiProvCfg pc = Ai.Prov(prov.Id);

            // The URL field shows the stored URL, or the provider default when none is stored.
            // pc.Url is written only when the text differs from what was shown, so an untouched
            // field never stores the default.
            string defUrl = string.IsNullOrEmpty(pc.Url) ? prov.Url : pc.Url;
            string urlV = defUrl;
            AiField(L.T("接口地址"), ref urlV, false, cw);
            if (urlV != defUrl) pc.Url = urlV;

            // Local providers draw no key field or key status.
            if (!prov.Local)
            {
                string key = pc.Key ?? "";
                // The key is masked while _aiShowKey is false; that flag is one static shared by
                // every card.
                AiField(L.T("API 密钥"), ref key, !_aiShowKey, cw);
                pc.Key = key;
                HBegin();
                if (Btn(_aiShowKey ? L.T("隐藏密钥") : L.T("显示密钥"), Theme.BtnGhost, 90))
                    _aiShowKey = !_aiShowKey;
                GUILayout.Label(string.IsNullOrEmpty(key) ? L.T("还没填").C(Theme.Orange) : L.T("已填").C(Theme.Ok), Theme.Small, GUILayout.ExpandWidth(false));
                HEnd();
            }

            string model = cfg.Model ?? "";
            // With an empty model and at least one suggested model, the label adds a hint naming
            // prov.Models[0].
            AiField(L.T("模型") + (model.Length == 0 && prov.Models.Length > 0 ? "  " + (L.T("留空 = 用") + " " + prov.Models[0]).C(Theme.Sub) : ""), ref model, false, cw);
            cfg.Model = model;
            if (prov.Models.Length > 0)
            {
                // Array.IndexOf returns -1 for a hand-typed model, so no chip is highlighted until
                // one is clicked, which copies that name into cfg.Model.
                int msel = Theme.Chips(Array.IndexOf(prov.Models, model), prov.Models, ContentW - 30f);
                if (msel != Array.IndexOf(prov.Models, model) && msel >= 0)
                {
                    cfg.Model = prov.Models[msel];
                    Ai.MarkSettings();
                }
            }

            // ---- 从服务商获取模型列表（只对聊天模型做） ----
            if (role == "chat")
            {
                // The fetched model list; null is treated as empty, so the count label and chip
                // row are both skipped.
                List<string> got = pc.Models ?? new List<string>();
                HBegin();
                bool getting = _aiModelsWait;
                // GUI.enabled is saved and restored around the button, so greying it out during a
                // fetch does not disable every control drawn after it.
                bool p = GUI.enabled;
                GUI.enabled = p && !getting;
                if (Btn(getting ? L.T("获取中…") : L.T("获取模型列表"), Theme.BtnS, 130))
                {
                    // Settings are saved first, then the fetch runs as a coroutine on the plugin's
                    // MonoBehaviour while the GUI keeps drawing.
                    Ai.SaveSettings();
                    Plugin.Instance.StartCoroutine(AiModelsRoutine());
                }
                GUI.enabled = p;
                if (got.Count > 0)
                    GUILayout.Label(L.F("已获取 {0} 个，点一下选用", got.Count).C(Theme.Sub), Theme.Small, GUILayout.ExpandWidth(false));
                HEnd();
                if (_aiModelsMsg.Length > 0)
                    GUILayout.Label(_aiModelsMsg.C(_aiModelsOk ? Theme.Ok : Theme.Danger), Theme.Small, GUILayout.Width(cw));
                if (got.Count > 0)
                {
                    string[] gm = got.ToArray();
                    // -1 when the current model is not among the fetched names, so no chip is
                    // selected.
                    int ms = Array.IndexOf(gm, cfg.Model);
                    int ss = Theme.Chips(ms, gm, ContentW - 30f);
                    if (ss != ms && ss >= 0)
                    {
                        cfg.Model = gm[ss];
                        Ai.MarkSettings();
                    }
                }

                SwitchRow(L.T("这个模型有 1M 上下文"), L.T("开启后聊天很长也不急着压缩，能记住更多前文（只有真正支持长上下文的模型开了才有意义）"), cfg.BigCtx,
                    v => { cfg.BigCtx = v; Ai.MarkSettings(); });
                GUILayout.Label(L.T("思考力度").C(Theme.Sub), Theme.Small);
                // eff (labels) and effV (stored values) are parallel arrays.
                string[] eff = { L.T("自动"), L.T("关闭"), L.T("低"), L.T("中等"), L.T("高"), L.T("超高") };
                string[] effV = { "auto", "off", "low", "medium", "high", "ultra" };
                // An unknown or missing Effort gives IndexOf -1, which Mathf.Max turns into 0.
                // Effort "xyz" therefore shows the "auto" chip selected, while the stored value
                // stays "xyz" until a chip is clicked.
                int ei = Mathf.Max(0, Array.IndexOf(effV, Ai.S.Effort));
                int es = Theme.Chips(ei, eff, ContentW - 30f);
                // Effort lives on Ai.S, not on the role cfg, so it is one setting for all chat
                // providers.
                if (es != ei && es >= 0) { Ai.S.Effort = effV[es]; Ai.MarkSettings(); }
                GUILayout.Label(L.T("自动由模型自己决定；部分接口不支持这个参数，报错时切回自动。").C(Theme.Sub), Theme.Small);
            }

            // ---- 语音合成专属：音色 / 语速 ----
            if (role == "tts")
            {
                // The same Ai.S.TtsSpeed is also edited on the voice page. Mathf.Approximately
                // keeps float noise from marking settings dirty on every pass.
                float sp = SliderRow(L.T("语速"), Ai.S.TtsSpeed, 0.5f, 2.0f, "{0:0.00}x", 1f);
                if (!Mathf.Approximately(sp, Ai.S.TtsSpeed)) { Ai.S.TtsSpeed = sp; Ai.MarkSettings(); }
                string voice = cfg.Voice ?? "";
                // Voices is null-checked here, unlike Models, before the empty-voice hint uses its
                // first entry.
                AiField(L.T("音色") + (voice.Length == 0 && prov.Voices != null && prov.Voices.Length > 0 ? "  " + (L.T("留空 = 用") + " " + prov.Voices[0]).C(Theme.Sub) : ""), ref voice, false, cw);
                cfg.Voice = voice;
                if (prov.Voices != null && prov.Voices.Length > 0)
                {
                    int vs = Theme.Chips(Array.IndexOf(prov.Voices, voice), prov.Voices, ContentW - 30f);
                    if (vs != Array.IndexOf(prov.Voices, voice) && vs >= 0)
                    {
                        cfg.Voice = prov.Voices[vs];
                        Ai.MarkSettings();
                    }
                }
            }

            // Only providers of kind "chat-anthropic" show the Extra field, labelled as the
            // anthropic-version value.
            if (prov.Kind == "chat-anthropic")
            {
                string extra = pc.Extra ?? "";
                AiField(L.T("anthropic-version（留空用默认）"), ref extra, false, cw);
                pc.Extra = extra;
            }

            GUILayout.Space(4);
            // _aiTesting holds the roles with a test running, so each card's test button is
            // disabled independently.
            bool testing = _aiTesting.Contains(role);
            HBegin();
            bool ge = GUI.enabled;
            GUI.enabled = ge && !testing;
            if (Btn(testing ? L.T("测试中…") : L.T("测试连接 / 测延迟"), Theme.BtnPrimary, 150))
            {
                Ai.SaveSettings();
                Plugin.Instance.StartCoroutine(AiTestRoutine(role));
            }
            GUI.enabled = ge;
            HEnd();
            // No label before a role's first test. AiTestRoutine sets the message to "" when it
            // starts, which hides the old result while the test runs.
            if (_aiTest.TryGetValue(role, out string msg) && msg.Length > 0)
            {
                bool ok = _aiTestOk.TryGetValue(role, out bool o) && o;
                GUILayout.Label(msg.C(ok ? Theme.Ok : Theme.Danger), Theme.Small, GUILayout.Width(cw));
            }
            CardEnd();
        }

        /// <summary>
        /// Sets the wait flag and clears the message, yields the FetchModels enumerator until it
        /// finishes, then copies its success flag and message into the fields the chat card reads.
        /// </summary>
        static IEnumerator AiModelsRoutine()
        {
            _aiModelsWait = true;
            _aiModelsMsg = "";
            var res = new AiNet.AiModelsRes();
            yield return AiNet.FetchModels(res);
            _aiModelsWait = false;
            _aiModelsOk = res.Ok;
            _aiModelsMsg = res.Message;
        }

        /// <summary>
        /// Uses the same three-way role split as AiRoleCard; any role other than "chat" or "tts"
        /// runs the speech-recognition test.
        /// </summary>
        static IEnumerator AiTestRoutine(string role)
        {
            _aiTesting.Add(role);
            _aiTest[role] = "";
            string text;
            bool ok;
            if (role == "chat")
            {
                var res = new AiChatRes();
                yield return AiNet.TestChat(res);
                ok = res.Ok;
                // On success the model's reply is cut to its first 60 characters and the latency
                // is rounded to whole milliseconds.
                text = ok ? L.F("连接正常 · {0} 毫秒 · 模型回复：{1}",
                        Mathf.RoundToInt(res.Ms), res.Text.Length > 60 ? res.Text.Substring(0, 60) : res.Text)
                    : res.Message;
            }
            else if (role == "tts")
            {
                var res = new AiAudioRes();
                yield return AiNet.TestTts(res);
                ok = res.Ok;
                // Audio length is Pcm.Length divided by Rate; for example, 48000 entries at a rate
                // of 24000 show as 2.0 seconds.
                text = ok ? L.F("连接正常 · {0} 毫秒 · 返回 {1:0.0} 秒音频，正在试听",
                        Mathf.RoundToInt(res.Ms), (float)res.Pcm.Length / res.Rate)
                    : res.Message;
                // On success the returned audio is played, so the user hears the voice.
                if (ok) AiVoice.Play(res.Pcm, res.Rate);
            }
            else
            {
                var res = new AiAudioRes();
                yield return AiNet.TestStt(res);
                ok = res.Ok;
                // The recognition test sends fixed test audio, so empty recognised text still
                // counts as a pass.
                text = ok ? L.F("连接正常 · {0} 毫秒（用的是一段测试音频，识别结果为空是正常的）",
                        Mathf.RoundToInt(res.Ms))
                    : res.Message;
            }
            // The message and flag are stored before the role leaves _aiTesting, so the pass that
            // re-enables the button already has the result to show.
            _aiTest[role] = text;
            _aiTestOk[role] = ok;
            _aiTesting.Remove(role);

            // 测试也进动态区，失败时带详情
            if (!ok)
            {
                // A failure message is split at its first newline: the first line becomes the
                // title and the rest the detail. For example, "Timeout\nbody" gives title
                // "Timeout" and detail "body". Text starting with a newline (nl == 0) or with none
                // is pushed whole as the title.
                int nl = text.IndexOf('\n');
                Ai.Push("error", nl > 0 ? text.Substring(0, nl) : text,
                    nl > 0 ? text.Substring(nl + 1) : "", "cross", false, 12f, false);
            }
            else Ai.Push("act", L.T("接口测试通过"), text, "check", true, 5f, false);
        }

        // =================================================================
        //  语音页
        // =================================================================

        static void AiVoicePage()
        {
            // ---- 语音输入（按键说话） ----
            Masonry(2,
            (330f, () =>
            {
                CardBegin(L.T("语音输入"), L.T("按住说话键，对 AI 说话"));
                // Voice input and send options are global settings on Ai.S, not per provider.
                SwitchRow(L.T("启用语音输入"), L.T("按住说话键录音，松开后转成文字发给 AI；录音时队友照常能听见你说话"),
                    Ai.S.VoiceIn, v => { Ai.S.VoiceIn = v; Ai.MarkSettings(); });
                KeyRow(L.T("按住说话键"), "aitalk", Ai.KeyTalk);
                SwitchRow(L.T("识别完直接发送"), L.T("关掉的话，识别出的文字先放进输入框，你确认后再发"),
                    Ai.S.AutoSend, v => { Ai.S.AutoSend = v; Ai.MarkSettings(); });
                KeyRow(L.T("呼出聊天窗的键"), "aiopen", Ai.KeyOverlay);
                GUILayout.Label(L.T("语音识别需要游戏的麦克风在工作（进入房间或关卡后）；在主菜单或单机里会改用系统默认麦克风。").C(Theme.Sub), Theme.Small);
                CardEnd();
            }),
            (430f, () =>
            {
                // ---- 语音输出 ----
                CardBegin(L.T("语音输出"), L.T("让 AI 开口说话"));
                SwitchRow(L.T("朗读 AI 的回复"), L.T("AI 每次回复后自动用语音合成读出来"), Ai.S.TtsOn, v => { Ai.S.TtsOn = v; Ai.MarkSettings(); });
                // A second editor for the same Ai.S.TtsSpeed that the speech-synthesis card edits.
                float sp = SliderRow(L.T("语速"), Ai.S.TtsSpeed, 0.5f, 2.0f, "{0:0.00}x", 1f);
                if (!Mathf.Approximately(sp, Ai.S.TtsSpeed)) { Ai.S.TtsSpeed = sp; Ai.MarkSettings(); }
                SwitchRow(L.T("通过我的麦克风外放"), L.T("把 AI 的声音叠进你发给队友的语音里，没装模组的队友也能听到"),
                    Ai.S.TtsOut, v => { Ai.S.TtsOut = v; Ai.MarkSettings(); });
                // Outgoing volume ranges from 0 to 3 and can boost above 1x; the local volume
                // below is capped at 1.
                float vol = SliderRow(L.T("外放音量"), Ai.S.OutVol, 0f, 3f, "{0:0.0}x", 1f);
                if (!Mathf.Approximately(vol, Ai.S.OutVol)) { Ai.S.OutVol = vol; Ai.MarkSettings(); }
                float lv = SliderRow(L.T("自己听到的音量"), Ai.S.LocalVol, 0f, 1f, "{0:0.00}", 0.8f);
                if (!Mathf.Approximately(lv, Ai.S.LocalVol)) { Ai.S.LocalVol = lv; Ai.MarkSettings(); }
                SwitchRow(L.T("屏幕右侧显示提示卡片"), L.T("菜单关着时，AI 回复、思考中和执行了什么功能会在屏幕右侧短暂显示"),
                    Ai.S.ShowFeed, v => { Ai.S.ShowFeed = v; Ai.MarkSettings(); });

                HBegin();
                if (Btn(L.T("试听一句"), Theme.BtnPrimary, 100))
                    Plugin.Instance.StartCoroutine(AiVoice.SpeakRoutine(L.F("你好，我是{0}，能听到我吗？", Ai.AiName), 0, true));
                if (Btn(L.T("停止"), Theme.BtnS, 70)) AiVoice.StopSpeaking();
                HEnd();
                GUILayout.Label(L.T("只有进入房间（有语音流）时，队友才听得到外放；这里只用游戏自带的语音通道，不会启动任何外部程序。").C(Theme.Sub), Theme.Small);
                CardEnd();
            }));
        }

        // =================================================================
        //  人格（整行卡片）
        // =================================================================

        static void AiPersonaCard()
        {
            // FullWidth draws this card across the whole content width instead of in a masonry
            // column.
            FullWidth(() =>
            {
                CardBegin(L.T("人格"), L.T("名字和说话风格，只影响语气，不改变权限和规则"));
                HBegin();
                GUILayout.Label(L.T("名字"), Theme.Small, GUILayout.ExpandWidth(false));
                // The name field accepts at most 16 characters.
                string nm = GUILayout.TextField(Ai.S.Name ?? "", 16, GUILayout.Width(FieldW(170)));
                if (nm != Ai.S.Name) { Ai.S.Name = nm; Ai.MarkSettings(); }
                GUILayout.FlexibleSpace();
                HEnd();
                string[] labs = { L.T("活泼"), L.T("猫娘"), L.T("高冷"), L.T("暴躁"), L.T("自定义") };
                // AiStyleKeys is indexed in the same order as labs. An unknown style (IndexOf -1)
                // is clamped to 0 and shown as the first style; a chip click maps back to its key.
                int cur = Mathf.Clamp(Array.IndexOf(AiStyleKeys, Ai.S.Style), 0, 4);
                int sel = Theme.Chips(cur, labs, ChipsW(440));
                if (sel != cur) { Ai.S.Style = AiStyleKeys[sel]; Ai.MarkSettings(); }
                // Only the "custom" key shows the free-text style editor.
                if (Ai.S.Style == "custom")
                {
                    string cs = GUILayout.TextArea(Ai.S.CustomStyle ?? "", GUILayout.Height(84), GUILayout.Width(ContentW - 40f));
                    // Stored custom text is cut to 600 characters; pasting 700 keeps the first
                    // 600, and the next pass shows the cut text.
                    if (cs != Ai.S.CustomStyle) { Ai.S.CustomStyle = cs.Length > 600 ? cs.Substring(0, 600) : cs; Ai.MarkSettings(); }
                    GUILayout.Label(L.T("写你希望的说话方式，比如：说话像老大哥，多反问，偶尔骂人。只改语气，不改变权限和规则。").C(Theme.Sub), Theme.Small);
                }
                else
                    GUILayout.Label(L.T("换人格后，下一条回复就会用新风格。").C(Theme.Sub), Theme.Small);
                CardEnd();
            });
        }

        static void AiInterfaceCard()
        {
            FullWidth(() =>
            {
                CardBegin(L.T("界面与形象"), L.T("回复统计、思考过程、头像和消息停留"));
                SwitchRow(L.T("显示回复统计"), L.T("每条 AI 回复下面显示输出 token、缓存命中率和耗时"), Ai.S.ShowStats, v => { Ai.S.ShowStats = v; Ai.MarkSettings(); });
                SwitchRow(L.T("显示思考过程"), L.T("聊天页可以点开看它这轮在做什么；关掉后不再记录"), Ai.S.ShowThinking, v => { Ai.S.ShowThinking = v; Ai.MarkSettings(); });
                SwitchRow(L.T("思考完成后自动折叠"), L.T("回答出来时自动收起思考框，点标题可以再展开"), Ai.S.AutoFoldThinking, v => { Ai.S.AutoFoldThinking = v; Ai.MarkSettings(); });

                // ---- 头像：内置选一个，或填一张自己的图片 ----
                GUILayout.Label(L.T("AI 头像").C(Theme.Sub), Theme.Small);
                // With no avatars the chip row is skipped, but the preview box below still takes
                // its space.
                int arts = AiArt.Count();
                HBegin();
                if (arts > 0)
                {
                    string[] anames = new string[arts];
                    for (int i = 0; i < arts; i++) anames[i] = AiArt.Label(i);
                    // A stale AvatarIndex past the end is clamped for display only, so the last
                    // avatar is highlighted while the stored index stays until a click.
                    int acur = Mathf.Clamp(Ai.S.AvatarIndex, 0, arts - 1);
                    int asel = Theme.Chips(acur, anames, ChipsW(Mathf.Min(520f, ContentW - 100f)));
                    if (asel >= 0 && asel != acur) { Ai.S.AvatarIndex = asel; Ai.MarkSettings(); }
                }
                // The preview rect is reserved on every event so layout is the same across passes;
                // the texture is drawn only during Repaint.
                Rect pr = GUILayoutUtility.GetRect(56f, 56f, GUILayout.Width(56f), GUILayout.Height(56f));
                if (Event.current.type == EventType.Repaint)
                {
                    Texture2D pv = AiArt.Avatar();
                    // Unity's object boolean skips drawing when there is no texture.
                    if (pv) GUI.DrawTexture(pr, pv, ScaleMode.ScaleToFit, true);
                }
                GUILayout.FlexibleSpace();
                HEnd();
                // 头像文件夹：放进去的图片自动读出来。
                if (AiArt.Images().Count == 0)
                    GUILayout.Label((L.T("还可以把更多头像图片（png / jpg）放进这个文件夹，会自动读出来：") + "\n" + AiArt.AvatarDir).C(Theme.Sub), Theme.Small);
                else
                    GUILayout.Label((L.F("{0} 张头像（内置 + 文件夹），文件夹：", arts) + AiArt.AvatarDir).C(Theme.Sub), Theme.Small);
                // A free-text image path; the hint below says it takes priority over the chosen
                // avatar.
                string ap = GUILayout.TextField(Ai.S.AvatarPath ?? "", GUILayout.Width(ContentW - 40f));
                if (ap != Ai.S.AvatarPath) { Ai.S.AvatarPath = ap; Ai.MarkSettings(); }
                GUILayout.Label(L.T("也可以单独填一张图片的完整路径（png / jpg），会优先使用它；留空就用上面选中的头像。").C(Theme.Sub), Theme.Small);

                float fl = SliderRow(L.T("菜单关闭时消息停留"), Ai.S.FlyLife, 1f, 15f, L.T("{0:0} 秒"), 5f);
                if (!Mathf.Approximately(fl, Ai.S.FlyLife)) { Ai.S.FlyLife = fl; Ai.MarkSettings(); }
                SwitchRow(L.T("显示 AI 头像悬浮球"), L.T("屏幕上的圆形悬浮球，显示 AI 头像，回复和动作以气泡贴在旁边；按住 Alt 放出鼠标可以拖动，轻点打开聊天窗；开启后右侧不再显示回复卡"),
                    Ai.S.Ball, v => { Ai.S.Ball = v; Ai.MarkSettings(); });
                SwitchRow(L.T("悬浮球自动隐藏"), L.T("几秒没动作就滑到屏幕边缘、变成半透明，只露一半；鼠标移过去或来新消息自动出来"),
                    Ai.S.OverlayAutoHide, v => { Ai.S.OverlayAutoHide = v; Ai.MarkSettings(); });
                float oi = SliderRow(L.T("隐藏前等待"), Ai.S.OverlayIdle, 1f, 20f, L.T("{0:0} 秒"), 4f);
                if (!Mathf.Approximately(oi, Ai.S.OverlayIdle)) { Ai.S.OverlayIdle = oi; Ai.MarkSettings(); }
                CardEnd();
            });
        }

        // =================================================================
        //  记忆
        // =================================================================

        static void AiMemoryPage()
        {
            // The memory page also draws the persona and interface cards above its two columns.
            AiPersonaCard();
            AiInterfaceCard();

            Masonry(2,
            (420f, () =>
            {
                CardBegin(L.T("权限"), L.T("决定 AI 能不能动手"));
                // Three permission levels with indices 0–2. idx copies the loop variable for use
                // inside this iteration.
                for (int i = 0; i < 3; i++)
                {
                    int idx = i;
                    GUILayout.BeginVertical(Theme.Row);
                    HBegin();
                    GUILayout.Label(L.T(Ai.PermName(idx)), Theme.Body, GUILayout.ExpandWidth(false));
                    if (Ai.S.Perm == idx) GUILayout.Label(L.T("当前").C(Theme.Ok), Theme.Small, GUILayout.ExpandWidth(false));
                    GUILayout.FlexibleSpace();
                    // Only levels other than the current one get a select button.
                    if (Ai.S.Perm != idx && Btn(L.T("选这个"), Theme.BtnPrimary, 80)) { Ai.S.Perm = idx; Ai.MarkSettings(); }
                    HEnd();
                    GUILayout.Label(L.T(Ai.PermHint(idx)).C(Theme.Sub), Theme.Small);
                    GUILayout.EndVertical();
                }
                GUILayout.Label(L.T("不管选哪个，AI 都只能做你自己的权限能做的事：不是房主或没有房主权限时，房间级功能它会直接告诉你没有权限。").C(Theme.Sub), Theme.Small);
                SwitchRow(L.T("启用 AI 助手"), L.T("关掉后 F2 和聊天页都不再响应"), Ai.S.Enabled, v => { Ai.S.Enabled = v; Ai.MarkSettings(); });
                float temp = SliderRow(L.T("回答的随意程度"), Ai.S.Temperature, 0f, 1.2f, "{0:0.0}", 0.6f);
                if (!Mathf.Approximately(temp, Ai.S.Temperature)) { Ai.S.Temperature = temp; Ai.MarkSettings(); }
                CardEnd();
            }),
            (520f, () =>
            {
                CardBegin(L.T("这个存档的记忆"), L.T("只属于当前存档（进别人的房间时按房间单独分开），存档删除时一起删除"));
                GUILayout.Label((L.T("当前存档") + ": " + Ai.CurrentLabel).C(Theme.Gold), Theme.Body);
                GUILayout.Label((L.F("聊天记录 {0} 条", Ai.Items.Count) + "   " + L.F("记住的事 {0} 条", Ai.Mem.Facts.Count)).C(Theme.Sub), Theme.Small);

                if (!string.IsNullOrEmpty(Ai.Mem.Summary))
                {
                    GUILayout.Label(L.T("早先对话的摘要").C(Theme.Sub), Theme.Small);
                    GUILayout.Label(Ai.Mem.Summary, Theme.BodyWrap, GUILayout.Width(ContentW - 40f));
                }
                // Each fact row has its own forget button.
                for (int i = 0; i < Ai.Mem.Facts.Count; i++)
                {
                    int idx = i;
                    HBegin(Theme.Row);
                    GUILayout.Label(Ai.Mem.Facts[idx], Theme.BodyWrap, GUILayout.Width(Mathf.Max(120, ContentW - 120f)));
                    GUILayout.FlexibleSpace();
                    // Removing a fact shifts the list, so the loop stops right away. HEnd is
                    // called before break so the row's horizontal group still closes. The change
                    // is saved at once through Ai.SaveHistory, and the remaining facts are drawn
                    // on the next pass.
                    if (Btn(L.T("忘掉"), Theme.BtnGhost, 56)) { Ai.Mem.Facts.RemoveAt(idx); Ai.SaveHistory(); HEnd(); break; }
                    HEnd();
                }
                // The empty hint shows only when there are neither facts nor a summary.
                if (Ai.Mem.Facts.Count == 0 && string.IsNullOrEmpty(Ai.Mem.Summary))
                    GUILayout.Label(L.T("还没有记忆。聊天越长，AI 会自动把旧对话压缩成摘要，也会主动记住重要的事。").C(Theme.Sub), Theme.Small);

                HBegin();
                if (Confirm("ai-clear-mem", L.T("清空记忆"), Theme.BtnS, 100)) Ai.ClearMemory();
                if (Confirm("ai-clear-chat2", L.T("清空聊天记录"), Theme.BtnS, 120)) Ai.ClearChat();
                HEnd();
                GUILayout.Label((L.T("存放位置（%APPDATA% 即这台电脑登录用户的目录，不在游戏目录里）") + ":\n" + Ai.Root).C(Theme.Sub), Theme.Small);
                CardEnd();
            }));
        }

        // =================================================================
        //  游戏里的聊天窗口（右侧）
        // =================================================================

        internal static void DrawAiOverlay(float sw, float sh)
        {
            // Nothing is drawn, and Escape is not consumed, unless the overlay is open and the
            // assistant is enabled.
            if (!Ai.OverlayOpen || !Ai.S.Enabled) return;
            Event e = Event.current;
            // Escape closes the window and is consumed so no other GUI code acts on it. It is left
            // alone while Keys.Capturing is non-null, so a key capture in progress keeps it.
            if (e != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Keys.Capturing == null)
            {
                e.Use();
                Ai.CloseOverlay();
                return;
            }
            // Width is 40% of the screen, clamped to 420–560: 1920 gives 560 and 1280 gives 512.
            // Height is screen height minus 150, at least 360, so 1080 gives 930. The box sits 22
            // px from the right edge and 100 px from the top.
            float w = Mathf.Clamp(sw * 0.40f, 420f, 560f);
            float h = Mathf.Max(360f, sh - 150f);
            var box = new Rect(sw - w - 22f, 100f, w, h);
            // 整窗一块玻璃，底下不留任何实色
            if (Event.current.type == EventType.Repaint) Theme.GlassWin.Draw(box, GUIContent.none, false, false, false, false);
            // The inner area is inset 16 px horizontally and 12 px vertically on each side.
            // AiChatPanel is given a width and height slightly smaller than that area.
            GUILayout.BeginArea(new Rect(box.x + 16f, box.y + 12f, box.width - 32f, box.height - 24f));
            AiChatPanel(box.width - 40f, box.height - 28f, true);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Builds the chat text styles lazily and rebuilds them only when Theme.Stamp changes. It
        /// reads GUI.skin, so it must be called from inside a GUI pass.
        /// </summary>
        static void AiStyles()
        {
            if (_aiBody != null && _aiStamp == Theme.Stamp) return;
            _aiStamp = Theme.Stamp;
            _aiBody = new GUIStyle(GUI.skin.label)
            {
                fontSize = Theme.Fs(13),
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                richText = true,
                padding = new RectOffset(0, 0, 0, 0)
            };
            _aiBody.normal.textColor = Theme.Text;
            // The small style copies the body style, including its wrap, rich text and padding,
            // then overrides font size and colour.
            _aiSmall = new GUIStyle(_aiBody) { fontSize = Theme.Fs(11) };
            _aiSmall.normal.textColor = Theme.Sub;
        }
    }
}
