/*
 * Keeps the assistant's settings, the chat log and memory for the current record, the on-screen
 * bubbles and the pending approval, and runs one conversation turn as a coroutine. Settings are
 * read once in Init and written back 1.5 s after the last MarkSettings. History and memory live in
 * a folder per key under Root/saves, and Tick reloads them whenever CurrentKey changes and no turn
 * is running. Send records the player's line and starts Run, which may compress old history,
 * builds the prompt, then alternates model calls with ExecCall for up to ten steps. ExecCall
 * applies the permission mode, approval card and per-turn duplicate guard, and records each action
 * as an "act" item that later prompts read back through BuildMsgs and RecentActions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HostToolkit
{
    // AI 助手。聊天、备忘、权限、外观、语音在这里。
    //
    // 记录按存档走。玩家自己做的存档用存档名；联机时用「房主标识 + 房间名」，
    // 这样同一个房间里的人看到同一份记录，换了房间就是另一份。房主照常用自己的存档。
    // 没有存档也没开房时，对话放在临时会话里。
    internal static class Ai
    {
        /// <summary>
        /// Replaced wholesale by Init when the settings file deserializes; Init then repairs
        /// out-of-range fields.
        /// </summary>
        internal static AiSettings S = new AiSettings();
        /// <summary>
        /// LoadSave and OnSaveDeleted replace this list rather than clearing it, so a reference
        /// held across a key switch points at the old record.
        /// </summary>
        internal static List<AiItem> Items = new List<AiItem>();
        /// <summary>
        /// CtxStart is the index in Items where the model's context begins. LoadSave, SaveHistory
        /// and MaybeCompress keep it between 0 and Items.Count.
        /// </summary>
        internal static AiMemory Mem = new AiMemory();
        /// <summary>
        /// Push caps this at six entries. Tick expires non-sticky entries, and sticky ones leave
        /// only through Drop or the cap.
        /// </summary>
        internal static readonly List<AiFeedItem> Feed = new List<AiFeedItem>();
        /// <summary>
        /// Answer 0 means waiting, 1 approved and 2 rejected. TickKeys sets 1 or 2 from Z or X, and
        /// Cancel sets 2.
        /// </summary>
        internal static AiApproval Pending;
        /// <summary>
        /// True for the whole of Run. Send refuses new text and Tick defers switching records while
        /// it is set.
        /// </summary>
        internal static bool Busy;
        internal static string Status = "";
        /// <summary>
        /// Set by Cancel and polled by Run and by ExecCall's wait loops. Run clears it at start and
        /// again after it reports the cancellation.
        /// </summary>
        internal static bool CancelFlag;
        internal static bool Enabled { get { return S.Enabled; } }

        private static bool _loaded;
        /// <summary>
        /// Together with _settingsSaveAt this forms a debounce that Tick checks each frame.
        /// </summary>
        private static bool _settingsDirty;
        private static float _settingsSaveAt;
        /// <summary>
        /// The key whose files Items and Mem came from. SaveHistory writes to this key, not to
        /// CurrentKey, so a pending switch still saves into the old record first.
        /// </summary>
        private static string _saveKey = "";
        /// <summary>
        /// Written as a side effect of reading CurrentKey in the room branch. CurrentLabel relies
        /// on reading the key first.
        /// </summary>
        private static string _roomLabel = "";
        /// <summary>
        /// Raised by Add and the overlay so the chat view can scroll to the newest entry.
        /// </summary>
        internal static bool _scrollToEnd;
        internal static float OpenedAt;

        internal static string Root
        {
            get
            {
                // The folder is created on every access; a failure is ignored and the path is
                // still returned.
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HostToolkit", "ai");
                try { Directory.CreateDirectory(p); } catch { }
                return p;
            }
        }
        private static string SettingsFile { get { return Path.Combine(Root, "settings.json"); } }
        private static string SaveDir(string key)
        {
            return Path.Combine(Root, "saves", Safe(key));
        }
        /// <summary>
        /// An empty key maps to "_session". Invalid file-name characters become underscores, so
        /// "run/2 " becomes "run_2".
        /// </summary>
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "_session";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        // 当前该用哪份记录：房主用自己的存档；客机优先用房间记录（名字+房号，
        // 就算房主的存档读错也不会误伤普通客机）；否则用本地存档；再没有就是临时会话。
        internal static string CurrentKey
        {
            // In a room as a non-owner the key combines owner id and room name, for example "abc"
            // and "Lobby" give "room_abc-Lobby". Any exception in that branch falls through to the
            // local save name, and then to "_session".
            get
            {
                try
                {
                    if (Net.Multiplayer && Net.InRoom && !Net.IsRoomOwner)
                    {
                        string host = Net.OwnerSid ?? "";
                        string rname = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Name : "";
                        if (host.Length > 0 || rname.Length > 0)
                        {
                            _roomLabel = rname.Length > 0 ? rname : host;
                            return "room_" + Part(host) + "-" + Part(rname);
                        }
                    }
                }
                catch { }
                string cur = null;
                try { cur = Saves.Current; } catch { }
                if (!string.IsNullOrEmpty(cur)) return cur;
                return "_session";
            }
        }
        /// <summary>
        /// Each half of a room key is made file-safe and capped at 48 characters. An empty part
        /// becomes "x", so owner "" and room "R" give "room_x-R".
        /// </summary>
        private static string Part(string s)
        {
            if (string.IsNullOrEmpty(s)) return "x";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Length > 48 ? s.Substring(0, 48) : s;
        }
        internal static string CurrentLabel
        {
            get
            {
                // Reading CurrentKey first refreshes _roomLabel, so the room label shows the room
                // name, or the owner id when the name is empty.
                string k = CurrentKey;
                if (k == "_session") return L.T("临时会话（没有存档）");
                if (k.StartsWith("room_")) return L.T("房间") + " " + _roomLabel;
                return k;
            }
        }

        /// <summary>
        /// Runs once per session. A missing or unreadable settings file leaves the defaults. Each
        /// repaired field calls MarkSettings so the corrected values reach disk on a later Tick.
        /// </summary>
        internal static void Init()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (File.Exists(SettingsFile))
                {
                    AiSettings s = JsonConvert.DeserializeObject<AiSettings>(File.ReadAllText(SettingsFile));
                    if (s != null) S = s;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] AI 设置读取失败: " + e.Message); }
            // 快捷键不该一直为空。
            // 已经迁移过的不再动，用户清空过的就让他清空着。
            if (!S.KeysMigrated)
            {
                if (string.IsNullOrWhiteSpace(S.OverlayKey) || S.OverlayKey.Trim().Equals("N", StringComparison.OrdinalIgnoreCase))
                    S.OverlayKey = "F2";
                S.KeysMigrated = true;
                MarkSettings();
            }
            if (string.IsNullOrWhiteSpace(S.Name)) { S.Name = "小助手"; MarkSettings(); }
            if (!IsStyle(S.Style)) { S.Style = "lively"; MarkSettings(); }
            // Any value outside this whitelist, including null, falls back to "auto".
            if (S.Effort != "auto" && S.Effort != "off" && S.Effort != "low" && S.Effort != "medium" && S.Effort != "high" && S.Effort != "ultra")
            { S.Effort = "auto"; MarkSettings(); }
            // Accepted ranges: speech speed 0.5 to 2, overlay idle 1 to 20, bubble life 1 to 20.
            // Anything outside resets to 1, 4 and 5.
            if (S.TtsSpeed < 0.5f || S.TtsSpeed > 2f) { S.TtsSpeed = 1f; MarkSettings(); }
            if (S.OverlayIdle < 1f || S.OverlayIdle > 20f) { S.OverlayIdle = 4f; MarkSettings(); }
            if (S.AvatarIndex < 0) S.AvatarIndex = 0;
            if (S.FlyLife < 1f || S.FlyLife > 20f) { S.FlyLife = 5f; MarkSettings(); }
            if (S.Chat == null) S.Chat = new AiRoleCfg { Prov = "deepseek" };
            if (S.Tts == null) S.Tts = new AiRoleCfg { Prov = "openai-tts" };
            if (S.Stt == null) S.Stt = new AiRoleCfg { Prov = "openai-stt" };
            if (S.Provs == null) S.Provs = new Dictionary<string, AiProvCfg>();
            // Orphan folders are removed before the current record is read, so a record whose save
            // folder is gone never gets loaded.
            PruneOrphans();
            LoadSave(CurrentKey);
        }

        /// <summary>
        /// IsStyle rejects null, empty and any id not in this array, and Init then resets the style
        /// to "lively".
        /// </summary>
        internal static readonly string[] StyleIds = { "lively", "catgirl", "cool", "grumpy", "custom" };
        internal static bool IsStyle(string s) { return !string.IsNullOrEmpty(s) && Array.IndexOf(StyleIds, s) >= 0; }
        internal static string AiName
        {
            get
            {
                // Line breaks become spaces before trimming and the result is cut to 16
                // characters. A blank name falls back to the default.
                string n = (S.Name ?? "").Trim().Replace('\n', ' ').Replace('\r', ' ');
                if (n.Length == 0) return "小助手";
                return n.Length > 16 ? n.Substring(0, 16) : n;
            }
        }

        // 最近做过的动作，写进对话状态里。不靠模型去翻聊天记录，一条一条列出来才不会记混。
        internal static string RecentActions(int max)
        {
            // Walks from newest to oldest and counts only "act" items against max. Each line is
            // inserted at the front, so the output reads oldest first.
            StringBuilder sb = new StringBuilder();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (int i = Items.Count - 1; i >= 0 && max > 0; i--)
            {
                AiItem it = Items[i];
                if (it.Role != "act") continue;
                max--;
                // Clamped at zero in case the stored time is later than the clock. 150 s gives "2
                // min ago" and 7300 s gives "2 h ago"; under 90 s reads "just now".
                long ago = Math.Max(0, now - it.T);
                string when = ago < 90 ? "just now" : ago < 3600 ? (ago / 60) + " min ago" : (ago / 3600) + " h ago";
                sb.Insert(0, "- " + it.Text
                    + (string.IsNullOrEmpty(it.Detail) ? "" : " [" + it.Detail.Replace('\n', ' ').Replace('\r', ' ') + "]")
                    + (it.Ok ? " — succeeded" : " — failed") + ", " + when + "\n");
            }
            return sb.ToString();
        }

        internal static void CollapseThinking()
        {
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Role == "think") Items[i].Open = false;
        }
        internal static float FlySeconds { get { return Mathf.Clamp(S.FlyLife, 1f, 20f); } }
        /// <summary>
        /// Missing or null entries are created and stored in S.Provs. This does not mark settings
        /// dirty, so a new entry reaches disk only when something else calls MarkSettings.
        /// </summary>
        internal static AiProvCfg Prov(string keyGroup)
        {
            AiProvCfg p;
            if (!S.Provs.TryGetValue(keyGroup, out p) || p == null)
            {
                p = new AiProvCfg();
                S.Provs[keyGroup] = p;
            }
            return p;
        }

        internal static void MarkSettings()
        {
            // Every call pushes the deadline 1.5 s ahead, so a burst of edits produces one write
            // 1.5 s after the last.
            _settingsDirty = true;
            _settingsSaveAt = Time.unscaledTime + 1.5f;
        }
        internal static void SaveSettings()
        {
            // The flag is cleared before the write, so a failed write is only logged and is not
            // retried until the next MarkSettings.
            _settingsDirty = false;
            try { File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(S, Formatting.Indented)); }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] AI 设置保存失败: " + e.Message); }
        }

        private static void LoadSave(string key)
        {
            // Fresh, empty objects are set before reading. A missing file or a parse error then
            // leaves an empty record instead of the previous key's data.
            _saveKey = key;
            Items = new List<AiItem>();
            Mem = new AiMemory();
            string d = SaveDir(key);
            try
            {
                string f = Path.Combine(d, "history.json");
                if (File.Exists(f)) Items = JsonConvert.DeserializeObject<List<AiItem>>(File.ReadAllText(f)) ?? new List<AiItem>();
                f = Path.Combine(d, "memory.json");
                if (File.Exists(f)) Mem = JsonConvert.DeserializeObject<AiMemory>(File.ReadAllText(f)) ?? new AiMemory();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] AI 记录读取失败: " + e.Message); }
            // Guards against a memory file that is ahead of its history. CtxStart 300 with 250
            // items becomes 250, so no history is sent.
            Mem.CtxStart = Mathf.Clamp(Mem.CtxStart, 0, Items.Count);
        }

        internal static void SaveHistory()
        {
            try
            {
                string d = SaveDir(_saveKey);
                Directory.CreateDirectory(d);
                // Above 600 items the oldest are dropped until 500 remain, and CtxStart shifts by
                // the same amount. With 601 items and CtxStart 120, cut is 101 and CtxStart
                // becomes 19.
                if (Items.Count > 600)
                {
                    int cut = Items.Count - 500;
                    Items.RemoveRange(0, cut);
                    Mem.CtxStart = Mathf.Max(0, Mem.CtxStart - cut);
                }
                File.WriteAllText(Path.Combine(d, "history.json"), JsonConvert.SerializeObject(Items));
                File.WriteAllText(Path.Combine(d, "memory.json"), JsonConvert.SerializeObject(Mem, Formatting.Indented));
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] AI 记录保存失败: " + e.Message); }
        }

        internal static void ClearChat()
        {
            // The summary and facts in Mem are kept; only the log and its context start are reset.
            Items.Clear();
            Mem.CtxStart = 0;
            SaveHistory();
        }
        internal static void ClearMemory()
        {
            // The chat log is left as it is, so the next turn still sends everything from CtxStart
            // onward.
            Mem.Summary = "";
            Mem.Facts.Clear();
            SaveHistory();
        }

        // 存档整个删掉时，它留下的 AI 记录也跟着清掉。
        internal static void OnSaveDeleted(string saveName)
        {
            try
            {
                if (string.IsNullOrEmpty(saveName)) return;
                // SaveDir applies the same Safe mapping used when the record was written, so the
                // folder found is the one this save used.
                string d = SaveDir(saveName);
                if (Directory.Exists(d))
                {
                    Directory.Delete(d, true);
                    Plugin.Log.LogInfo("[HostToolkit] 存档 " + saveName + " 已删除，对应的 AI 记忆和聊天记录一起删除");
                }
                // The in-memory record is emptied but _saveKey is unchanged. A later SaveHistory
                // therefore writes empty files under the same name.
                if (saveName == _saveKey)
                {
                    Items = new List<AiItem>();
                    Mem = new AiMemory();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] 删除 AI 存档数据失败: " + e.Message); }
        }

        // 顺手清掉没有对应存档的旧记录
        private static void PruneOrphans()
        {
            try
            {
                // Temporary-session and room folders have no matching save and are always kept.
                // Any other folder with no same-named folder under the game's save root is
                // deleted. If either folder is missing, nothing is done.
                string dir = Path.Combine(Root, "saves");
                string saves = Saves.Root;
                if (!Directory.Exists(dir) || !Directory.Exists(saves)) return;
                foreach (string d in Directory.GetDirectories(dir))
                {
                    string name = Path.GetFileName(d);
                    if (name == "_session" || name.StartsWith("room_")) continue;
                    if (!Directory.Exists(Path.Combine(saves, name))) Directory.Delete(d, true);
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        //  轮询：存档切换、悬浮条过期、快捷键、语音
        // ---------------------------------------------------------------
        internal static void Tick()
        {
            // Order matters. Settings are loaded and flushed first. The record switch saves the
            // old record before loading the new one, and waits while Busy so a running turn keeps
            // writing to the record it started in.
            if (!_loaded) Init();
            if (_settingsDirty && Time.unscaledTime >= _settingsSaveAt) SaveSettings();

            string k = CurrentKey;
            if (k != _saveKey && !Busy) { SaveHistory(); LoadSave(k); }

            // Sticky entries never time out here. The "thinking" bubble is pushed sticky with life
            // 0 and leaves only through Drop.
            Feed.RemoveAll(delegate(AiFeedItem f) { return !f.Sticky && Time.unscaledTime - f.Born > f.Life; });
            TickKeys();
            AiVoice.Tick();
        }

        internal static AiItem Add(string role, string text, string detail = "", string icon = "", bool ok = true)
        {
            // Null inputs become empty strings. The Unix-seconds stamp is what RecentActions uses
            // for its "ago" text. Nothing is saved here.
            AiItem it = new AiItem { Role = role, Text = text ?? "", Detail = detail ?? "", Icon = icon ?? "", Ok = ok, T = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            Items.Add(it);
            _scrollToEnd = true;
            return it;
        }

        internal static AiFeedItem Push(string kind, string title, string detail = "", string icon = "", bool ok = true, float life = 6f, bool sticky = false)
        {
            AiFeedItem f = new AiFeedItem
            {
                Kind = kind, Title = title, Detail = detail, Icon = icon, Ok = ok,
                Born = Time.unscaledTime, Life = life, Sticky = sticky
            };
            Feed.Add(f);
            while (Feed.Count > 6) Feed.RemoveAt(0);
            // A failure in the ball's reaction does not stop the bubble from being added.
            try { AiBall.React(kind, ok); } catch { }
            return f;
        }

        internal static void Drop(AiFeedItem f)
        {
            if (f != null) Feed.Remove(f);
        }

        internal static string PermName(int p)
        {
            // 0 is full permission and 2 is chat only. Any other value is labelled as review, the
            // mode ExecCall handles as 1.
            if (p == 0) return "完全权限";
            if (p == 2) return "仅聊天";
            return "审核权限";
        }
        internal static string PermHint(int p)
        {
            if (p == 0) return "AI 想做什么就直接做，不用你同意。";
            if (p == 2) return "AI 只能聊天、查信息、帮你找功能，不会动游戏里的任何东西。";
            return "AI 每做一件事之前，屏幕右边会弹出卡片，按 Z 同意、按 X 拒绝。";
        }

        internal static bool ApprovalPending { get { return Pending != null && Pending.Answer == 0; } }

        // 输入条开着且有焦点时，算作正在打字。
        internal static bool Typing
        {
            get
            {
                // Any focused control counts while the overlay is open, not only the input field.
                return (OverlayOpen && GUIUtility.keyboardControl != 0);
            }
        }

        internal static void Shutdown()
        {
            try
            {
                // Settings are flushed right away instead of waiting for the debounce, and the
                // current record is saved.
                if (_settingsDirty) SaveSettings();
                SaveHistory();
            }
            catch { }
        }
        internal static KeyCode ParseKey(string s, KeyCode d)
        {
            // Parsing ignores case, so "f2" gives F2. A blank or unknown name returns the caller's
            // default.
            if (string.IsNullOrWhiteSpace(s)) return d;
            KeyCode k;
            if (!Enum.TryParse(s.Trim(), true, out k)) return d;
            return k;
        }
        internal static KeyCode KeyTalk { get { return ParseKey(S.TalkKey, KeyCode.V); } }
        internal static KeyCode KeyOverlay { get { return ParseKey(S.OverlayKey, KeyCode.F2); } }

        // 输入条。按一下出来、再按一下关掉。
        internal static bool OverlayOpen;
        internal static Vector2 Scroll;
        internal static bool FocusInput;
        internal static string Draft = "";

        internal static void OpenOverlay()
        {
            // Does nothing while the assistant is disabled.
            if (!S.Enabled) return;
            OverlayOpen = true;
            FocusInput = true;
            _scrollToEnd = true;
            Plugin.EnterAiInput();
        }
        internal static void CloseOverlay()
        {
            if (!OverlayOpen) return;
            OverlayOpen = false;
            // Clearing keyboard focus makes Typing false at once. The cursor is released only when
            // the main menu is also closed.
            GUIUtility.keyboardControl = 0;
            CollapseThinking();
            if (!Ui.Open) Plugin.ReleaseCursor();
        }
        internal static void ToggleOverlay()
        {
            if (OverlayOpen) CloseOverlay(); else OpenOverlay();
        }

        private static void TickKeys()
        {
            // While a key binding is being captured, no hotkey here reacts.
            if (Keys.Capturing != null) return;
            bool chatActive = ChatManager.instance && ChatManager.instance.chatActive;
            // An open overlay always counts as typing, so Z and X never answer a card while the
            // overlay is open.
            bool typing = (OverlayOpen || (Ui.Open && GUIUtility.keyboardControl != 0)) || chatActive;
            // 审核权限弹出来的时候，Z/X 用来点同意/取消。在打字的时候不许抢。
            if (ApprovalPending && !typing)
            {
                if (Input.GetKeyDown(KeyCode.Z)) Pending.Answer = 1;
                else if (Input.GetKeyDown(KeyCode.X)) Pending.Answer = 2;
            }
            // Esc 关掉输入条
            if (OverlayOpen && Input.GetKeyDown(KeyCode.Escape)) { CloseOverlay(); return; }

            KeyCode kO = KeyOverlay;
            if (kO != KeyCode.None && S.Enabled && Input.GetKeyDown(kO))
            {
                // An open overlay can always be closed with its key. Opening it needs no other
                // text field focused and the game chat closed.
                if (OverlayOpen || (!Keys.Typing() && !chatActive))
                {
                    // 菜单开着就去它那儿聊，不要再弹一个空的输入条出来
                    if (Ui.Open) { Ui.AiGoChat(); return; }
                    ToggleOverlay();
                }
            }
        }

        // ---------------------------------------------------------------
        //  对话
        // ---------------------------------------------------------------
        internal static bool Configured(out string why)
        {
            // Only the chat role is checked. Speech settings do not block sending.
            AiProvider prov = AiProviders.Find(S.Chat.Prov);
            why = "";
            if (prov == null) { why = L.T("还没有选聊天接口"); return false; }
            // 本地接口不用密钥。
            if (!prov.Local && string.IsNullOrEmpty(AiProviders.KeyOf(prov))) { why = L.T("还没有填 API 密钥"); return false; }
            return true;
        }

        internal static void Send(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || !S.Enabled) return;
            // Text sent during a running turn is dropped with a 3 s bubble, not queued.
            if (Busy) { Push("text", L.T("上一条还在处理，等一下再发"), "", "sparkle", true, 3f, false); return; }
            if (text.Length > 2000) text = text.Substring(0, 2000);
            // The player's line is recorded and saved before the configuration check, so it stays
            // in the log even when the error below stops the turn.
            Add("user", text, "", "", true);
            Draft = "";
            AiVoice.StopSpeaking();
            SaveHistory();

            string why;
            if (!Configured(out why))
            {
                ShowError(why + "\n" + L.T("到菜单「AI」页的「接口配置」里设置。"));
                return;
            }
            Plugin.Instance.StartCoroutine(Run(text));
        }

        internal static void Cancel()
        {
            // Rejecting any open card lets ExecCall's wait loop end at once. With no turn running
            // this does nothing.
            if (Busy) { CancelFlag = true; if (Pending != null) Pending.Answer = 2; }
        }

        internal static void ShowError(string msg)
        {
            // 完整内容留在对话里，气泡里只放一行
            Add("err", msg, "", "cross", false);
            string head = msg, det = "";
            int nl = msg.IndexOf('\n');
            // The first line becomes the bubble title and the rest its detail. A message starting
            // with a line break keeps the whole text as the title.
            if (nl > 0) { head = msg.Substring(0, nl); det = msg.Substring(nl + 1); }
            Push("error", head, det, "cross", false, 14f, false);
            SaveHistory();
        }

        // 这一轮给模型看的工具。没有房间权限时不列房间操作，不是房主时不列转让房间，
        // 省得它去试。
        private static List<AiToolSpec> Specs(bool chatOnly)
        {
            // Level 0 tools are always listed. Chat-only drops every tool above 0, levels 2 and up
            // need room access, and handover_room needs the owner.
            bool roomOk = Net.RoomOk;
            bool owner = Net.IsRoomOwner;
            List<AiToolSpec> list = new List<AiToolSpec>();
            foreach (AiTool t in AiTools.All)
            {
                if (chatOnly && t.Level > 0) continue;
                if (t.Level >= 2 && !roomOk) continue;
                if (t.Name == "handover_room" && !owner) continue;
                list.Add(new AiToolSpec { Name = t.Name, Desc = t.Desc, Schema = t.Schema });
            }
            return list;
        }

        // 把聊天记录变成发给模型的消息列表。
        // 历史里只有「玩家 / AI / 动作」几种条目，连续的会并到一起，
        // 否则有的提供方不接受同一个角色连着出现。
        private static List<AiMsg> BuildMsgs()
        {
            // Starts at CtxStart, so anything compressed into the summary is not resent. User,
            // act, ai becomes one user message and one assistant message made of the action line,
            // a line break and the reply.
            List<AiMsg> msgs = new List<AiMsg>();
            for (int i = Mem.CtxStart; i < Items.Count; i++)
            {
                AiItem it = Items[i];
                string role, text = it.Text;
                if (it.Role == "user") role = "user";
                else if (it.Role == "ai") role = "assistant";
                else if (it.Role == "act")
                {
                    // 动作写成一句话给模型，它才知道哪些已经做过、结果怎样
                    role = "assistant";
                    text = "[Action] " + it.Text
                        + (string.IsNullOrEmpty(it.Detail) ? "" : " [" + it.Detail.Replace('\n', ' ').Replace('\r', ' ') + "]")
                        + (it.Ok ? " — succeeded" : " — failed");
                }
                else continue; // think、sys、err 不发给模型
                // Blank entries are skipped before merging, so they never break a run of the same
                // role.
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (msgs.Count > 0 && msgs[msgs.Count - 1].Role == role)
                    msgs[msgs.Count - 1].Text += "\n" + text;
                else msgs.Add(new AiMsg { Role = role, Text = text });
            }
            // 第一条必须是玩家的话，有的提供方不接受一上来就是助手
            while (msgs.Count > 0 && msgs[0].Role != "user") msgs.RemoveAt(0);
            return msgs;
        }

        // ---------------------------------------------------------------
        //  一次完整对话：模型回一次算一轮，做一个动作也算一轮
        // ---------------------------------------------------------------
        private static IEnumerator Run(string userText)
        {
            // Busy stays true until after the loop, and _doneTurn is emptied so the duplicate
            // guard covers only this turn.
            Busy = true;
            CancelFlag = false;
            _doneTurn.Clear();
            float t0 = Time.unscaledTime;
            AiItem thinkItem = null;
            StringBuilder thinkLog = new StringBuilder();
            if (S.ShowThinking)
            {
                thinkItem = Add("think", L.T("思考过程"), "", "sparkle", true);
                thinkItem.Open = true;
                thinkItem.Detail = L.T("准备中…");
            }
            // Writes each step into the "thinking" entry. Past 6000 characters only the last 5000
            // are kept.
            Action<string> logStep = delegate(string line)
            {
                if (thinkItem == null) return;
                thinkLog.Append(thinkLog.Length > 0 ? "\n" : "").Append(line);
                if (thinkLog.Length > 6000)
                    thinkLog.Remove(0, thinkLog.Length - 5000);
                thinkItem.Detail = thinkLog.ToString();
                _scrollToEnd = true;
            };
            // Sticky with life 0, so Tick never expires it; it is removed by Drop after the loop.
            AiFeedItem think = Push("think", L.T("思考中…"), "", "sparkle", true, 0f, true);
            Status = L.T("思考中…");
            yield return null; // 让「思考中」先画出来
            logStep(L.T("读取游戏状态"));

            // 历史太长就先压一下。压缩失败不影响这一轮。
            yield return MaybeCompress();

            string finalText = "";
            bool failed = false, exhausted = false;
            // 按这句话把相关的知识也拿来。查不到就什么都不加，从来不因为这个失败。
            string know = "";
            try { know = AiKnow.Auto(userText, 3500); } catch { know = ""; }
            string ctx;
            // A failed snapshot becomes a note in the prompt instead of ending the turn.
            try { ctx = AiContext.Snapshot(false); }
            catch (Exception e) { ctx = "[Game state unavailable: " + e.Message + "]"; }
            string where = know.Length > 0
                ? "\n\n[Possibly relevant knowledge, from the built-in knowledge base]\n" + know : "";
            try
            {
                string actions = RecentActions(12);
                if (actions.Length > 0)
                    where += "\n\n[Recent actions in this save — already done. Do not repeat them unless the player explicitly asks again]\n" + actions;
            }
            catch { }
            // Sets the reason text from Net.OwnerCanAct and forbids room actions in the prompt,
            // matching the tools Specs leaves out.
            if (!Net.RoomOk)
                where += "\n\n[Room-level tools are not available to this player: " + (Net.OwnerCanAct ? "the host does not have HostToolkit" : "they are not the room owner or a co-owner") + ". Never offer, suggest or ask about room-level actions.]";
            string system = AiPersona.Build(ctx + where);
            List<AiMsg> msgs = BuildMsgs();
            // In chat-only mode the model sees only level 0 tools. ExecCall still checks the mode
            // again before running anything.
            List<AiToolSpec> specs = Specs(S.Perm == 2);
            AiChatRes lastRes = null;
            float lastMs = 0f;
            if (know.Length > 0) logStep(L.T("查了相关资料"));
            int maxSteps = 10; // 一轮里最多做这么多件事，防止某一轮停不下来把后续的话全吃掉
            // Each step is one model call. A reply without tool calls ends the turn with its text.
            // A reply with calls appends those calls and their results to msgs and asks again.
            for (int step = 0; step < maxSteps; step++)
            {
                if (CancelFlag) break;
                logStep(L.F("第 {0} 步：请求模型", step + 1));
                AiChatRes res = new AiChatRes();
                float callT0 = Time.unscaledTime;
                // Fills res in place, since a coroutine cannot return a value.
                yield return AiNet.Chat(res, msgs, system, specs);
                float callMs = (Time.unscaledTime - callT0) * 1000f;
                lastRes = res; lastMs = callMs;
                if (CancelFlag) break;
                // On failure ShowError has already logged the error, so no final reply is added
                // after the loop.
                if (!res.Ok) { ShowError(res.Message); failed = true; break; }
                if (!string.IsNullOrWhiteSpace(res.Reasoning))
                {
                    string rr = res.Reasoning.Trim();
                    if (rr.Length > 3000) rr = rr.Substring(0, 3000) + "…";
                    logStep(L.T("模型思考：") + "\n" + rr);
                }

                if (res.Calls.Count == 0)
                {
                    finalText = res.Text;
                    break;
                }

                // The assistant message carrying the calls must come before the tool results that
                // refer to its call ids.
                msgs.Add(new AiMsg { Role = "assistant", Text = res.Text, Calls = res.Calls, Raw = res.Raw });
                // 做之前先把这句话写进记录，即使工具没有返回文字也不会把这段话吃掉。
                // 做的途中陪一句，别让人面对两分钟的空白
                if (!string.IsNullOrWhiteSpace(res.Text))
                {
                    AiItem said = Add("ai", res.Text, "", "", true);
                    AttachStats(said, res, callMs);
                    Push("text", res.Text, "", "sparkle", true, FlySeconds, false);
                    // Interim text is spoken only when it has at least four characters and nothing
                    // else is being spoken.
                    if (res.Text.Trim().Length >= 4 && !AiVoice.Speaking) AiVoice.Speak(res.Text);
                }

                foreach (AiCall c in res.Calls)
                {
                    AiBox box = new AiBox();
                    AiTool tdef = AiTools.Find(c.Name);
                    think.Title = tdef != null ? L.T(tdef.Title) : c.Name;
                    yield return ExecCall(c, box);
                    // 把实际返回的结果给模型：它知道做成没有，才不会重复执行
                    msgs.Add(new AiMsg { Role = "tool", CallId = c.Id, Text = box.V });
                    // The tick or cross in the log follows only whether the result text starts
                    // with "ok".
                    logStep((box.V.StartsWith("ok", StringComparison.OrdinalIgnoreCase) ? "✓ " : "✕ ") + (tdef != null ? L.T(tdef.Title) : c.Name));
                    if (CancelFlag) break;
                }
                think.Title = L.T("思考中…");
                // Set only when the last allowed step still asked for tools, because any reply
                // without calls breaks out earlier.
                if (step == maxSteps - 1) exhausted = true;
            }

            Drop(think);
            // Busy is cleared before the final reply is added, so the player can send again as
            // soon as it shows.
            Busy = false;
            Status = "";
            if (CancelFlag)
            {
                Add("sys", L.T("已取消"), "", "", true);
                CancelFlag = false;
            }
            else if (!failed)
            {
                // Only when the step limit was reached and no text came back does the fallback
                // line replace the reply.
                if (exhausted && string.IsNullOrWhiteSpace(finalText))
                    finalText = L.T("这一轮做的事太多了，我先停一下。要继续的话告诉我。");
                if (!string.IsNullOrWhiteSpace(finalText))
                {
                    AttachStats(Add("ai", finalText, "", "", true), lastRes, lastMs);
                    Push("text", finalText, "", "sparkle", true, FlySeconds, false);
                    AiVoice.Speak(finalText);
                }
            }
            if (thinkItem != null)
            {
                thinkItem.Text = L.T("思考过程");
                if (S.AutoFoldThinking) thinkItem.Open = false;
            }
            // Saved on every exit path: cancelled, failed or finished.
            SaveHistory();
        }

        private static void AttachStats(AiItem it, AiChatRes r, float ms)
        {
            // A null item or a null result leaves the stats untouched.
            if (it == null || r == null) return;
            it.InTokens = r.InTokens;
            it.OutTokens = r.OutTokens;
            it.CachedTokens = r.CachedTokens;
            it.Ms = ms;
        }

        // 执行一个工具调用：先看权限，再运行，再把「实际做了什么」变成返回值。
        private static IEnumerator ExecCall(AiCall c, AiBox box)
        {
            // An unknown name is reported back to the model as an error and never reaches the
            // permission checks.
            AiTool t = AiTools.Find(c.Name);
            if (t == null)
            {
                box.V = "ERROR: unknown tool '" + c.Name + "'. Use only the tools you were given.";
                yield break;
            }
            if (t.Name == "wait_seconds")
            {
                float s = 2f;
                // Missing or bad arguments keep the 2 s default, and the wait is clamped to 0.5 to
                // 10 s. A cancel ends the wait early but still reports "ok".
                try { s = Mathf.Clamp((float)(c.Args["seconds"] ?? 2), 0.5f, 10f); } catch { }
                float until = Time.unscaledTime + s;
                while (Time.unscaledTime < until && !CancelFlag) yield return null;
                box.V = "ok: waited " + s.ToString("0.#") + " s";
                yield break;
            }
            // 同一轮里同一个操作不做两次
            string sig = t.Name + "|" + ((JToken)c.Args).ToString(Formatting.None);
            if (t.Level > 0 && _doneTurn.Contains(sig))
            {
                box.V = "ALREADY DONE: you already ran this exact action in this turn. Do not call it again; tell the player the result you got.";
                yield break;
            }
            string title = L.T(t.Title);
            string detail = "";
            if (t.Detail != null)
            {
                // A throwing detail builder leaves an empty detail instead of stopping the call.
                try { detail = t.Detail(c.Args) ?? ""; } catch { }
            }

            if (t.Level >= 1)
            {
                if (S.Perm == 2)
                {
                    box.V = "DENIED: the AI permission mode is CHAT ONLY, so no action may be run. Tell the player the current mode is chat-only and that they can change it in Menu > AI > Memory & permissions (choose Review or Full).";
                    AddAct(t, title, detail, false, L.T("现在是「仅聊天」权限，不能执行"));
                    yield break;
                }
                // Silent tools skip the approval card even in review mode. A card waits up to 90 s
                // for Z, X, a cancel or a timeout.
                if (S.Perm == 1 && !t.Silent)
                {
                    Pending = new AiApproval { Title = title, Detail = detail, Icon = t.Icon, Born = Time.unscaledTime };
                    AiApproval mine = Pending;
                    while (mine.Answer == 0 && !CancelFlag && Time.unscaledTime - mine.Born < 90f) yield return null;
                    int ans = mine.Answer;
                    // Pending is cleared only if it is still this call's card, so a newer card is
                    // never erased by mistake.
                    if (Pending == mine) Pending = null;
                    if (ans != 1)
                    {
                        // Answer 2, which includes a cancel, is reported as a rejection. An answer
                        // still at 0 is reported as a timeout.
                        box.V = ans == 2
                            ? "REJECTED: the player rejected this action. Do not retry it; acknowledge briefly and ask what they prefer instead."
                            : "TIMEOUT: the player did not answer in time, so the action was not run.";
                        AddAct(t, title, detail, false, ans == 2 ? L.T("你拒绝了") : L.T("没等到你的回应"));
                        yield break;
                    }
                }
            }
            bool ok = true;
            string why = "";
            try
            {
                // A null return counts as "ok". For tools above level 0, any result not starting
                // with "ok" marks a failure, while level 0 results count as success unless they
                // throw.
                box.V = t.Run(c.Args) ?? "ok";
                if (!box.V.StartsWith("ok", StringComparison.OrdinalIgnoreCase) && t.Level > 0) ok = false;
            }
            catch (AiDeny e) { box.V = e.Message; ok = false; why = e.Message; }
            catch (Exception e) { box.V = "ERROR: " + e.Message; ok = false; why = e.Message; Plugin.Log.LogWarning("[HostToolkit] AI 工具 " + t.Name + " 出错: " + e); }
            if (ok && t.Level > 0) _doneTurn.Add(sig);

            // Successful silent tools leave no entry in the log. Failures are always recorded.
            if (!t.Silent || !ok) AddAct(t, title, detail, ok, ok ? "" : ShortWhy(why));
        }

        // 失败原因往往是「ERROR: System.InvalidOperationException: ...」这种，
        // 去掉开头的类型名，留一句人话放进对话
        private static string ShortWhy(string s)
        {
            // The text before the first colon is dropped only when that colon comes within the
            // first 17 characters. "Timeout: no answer" gives "no answer". The rest is capped at
            // 150 characters plus an ellipsis.
            if (string.IsNullOrEmpty(s)) return "";
            int colon = s.IndexOf(':');
            string core = colon > 0 && colon < 18 ? s.Substring(colon + 1).Trim() : s;
            return core.Length > 150 ? core.Substring(0, 150) + "…" : core;
        }

        private static void AddAct(AiTool t, string title, string detail, bool ok, string why)
        {
            string d = detail;
            // The failure reason goes on a new line under any existing detail.
            if (!ok && why.Length > 0) d = (d.Length > 0 ? d + "\n" : "") + why;
            Add("act", title, d, t.Icon, ok);
            Push("act", title, d, t.Icon, ok, FlySeconds, false);
        }

        // 历史太长时把旧的部分压缩成记忆，只留最后几条原样。
        private static IEnumerator MaybeCompress()
        {
            // Only user and AI text from CtxStart onward counts toward the limit. Actions,
            // thinking and system entries are ignored.
            int end = Items.Count;
            int used = 0;
            for (int i = Mem.CtxStart; i < end; i++)
                if (Items[i].Role == "user" || Items[i].Role == "ai") used += Items[i].Text.Length;
            int limit = S.Chat != null && S.Chat.BigCtx ? 400000 : 12000;
            // Compression needs the limit reached (12000 characters, or 400000 with the
            // large-context option), at least 14 items in context, and no active cooldown.
            if (used < limit || end - Mem.CtxStart < 14 || Time.unscaledTime < _noCompressUntil) yield break;
            const int keepTail = 8;
            // The last eight items stay verbatim. With CtxStart 0 and 30 items, items 0 to 21 are
            // summarised and CtxStart becomes 22.
            int endOld = end - keepTail;
            StringBuilder sb = new StringBuilder();
            for (int i = Mem.CtxStart; i < endOld; i++)
            {
                AiItem it = Items[i];
                if (it.Role == "user") sb.Append("Player: ").AppendLine(it.Text);
                else if (it.Role == "ai") sb.Append("AI: ").AppendLine(it.Text);
                else if (it.Role == "act") sb.Append("(AI action: ").Append(it.Text).Append(it.Ok ? " ok)" : " failed)").AppendLine();
            }
            AiChatRes res = new AiChatRes();
            List<AiMsg> one = new List<AiMsg>
            {
                new AiMsg { Role = "user", Text = AiPersona.CompressPrompt(sb.ToString(), Mem.Summary) }
            };
            Status = L.T("正在整理记忆…");
            yield return AiNet.Chat(res, one, "You compress chat logs into short memory notes.", null);
            if (res.Ok && !string.IsNullOrWhiteSpace(res.Text))
            {
                string s = res.Text.Trim();
                // The summary is capped at 1400 characters. CtxStart moves only after a usable
                // reply.
                Mem.Summary = s.Length > 1400 ? s.Substring(0, 1400) : s;
                Mem.CtxStart = endOld;
                Add("sys", L.T("对话太长，已自动压缩成记忆"), "", "", true);
                SaveHistory();
            }
            else _noCompressUntil = Time.unscaledTime + 180f; // 压不了就隔一阵子再试
        }

        /// <summary>
        /// Time before which MaybeCompress will not try again after a failed compression.
        /// </summary>
        private static float _noCompressUntil;
        /// <summary>
        /// Signatures of actions that already succeeded in this turn. Run clears it at start.
        /// </summary>
        private static readonly HashSet<string> _doneTurn = new HashSet<string>();
    }
}
