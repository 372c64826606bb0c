/*
 * Lists, reads, saves, loads, renames, backs up and restores the game's encrypted save files, and
 * guards them from being overwritten by a bad state. Each save lives in Root/<name>/<name>.es3
 * next to numbered rotation backups, manual backups and one pre-restore copy; Scan and ReadInfo
 * build a cached list of these for display. Through the patches, the game's own save and load
 * calls reach BeforeSaveGame/AfterSaveGame and BeforeLoadGame/AfterLoadGame, which keep the
 * rotation going and set the _unsafe flag that pauses AutoSave and Retry. SaveNow, Load, Rename,
 * ManualBackup and Restore return null on success or an error message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HostToolkit
{
    internal static class Saves
    {
        // R.E.P.O. 没设自定义密码时，游戏就是用这一句把存档加密（StatsManager.totallyNormalString 的默认值）
        private const string DefaultPassword = "Why would you want to cheat?... :o It's no fun. :') :'D";

        /// <summary>
        /// Display summary of one save folder; the numeric fields stay at -1 when the main file was
        /// never read, as for a folder that holds only backups.
        /// </summary>
        public sealed class Info
        {
            public string Name;
            public string Team = "?";
            public bool HasMain;
            /// <summary>文件读不出来（加密/换机/换版本的常见原因）</summary>
            public bool IsUnreadable;
            /// <summary>
            /// One more than the stored level value, so a stored 3 shows as 4; Where and Currency
            /// are the stored "save level" and "currency", each 0 when its key is missing.
            /// </summary>
            public int Level = -1;
            public int Where = -1;
            public int Currency = -1;
            public string Players = "";
            public DateTime Time;
            public List<BackupEntry> Backups = new List<BackupEntry>();
        }

        /// <summary>一个备份；Kind: old=游戏轮换的旧备份 auto=编号最大的那份旧备份 pre=恢复前留底 manual=玩家手动备份</summary>
        public sealed class BackupEntry
        {
            public string Path;
            public string Kind;
            public int BackupNumber;
            public DateTime Time;
        }

        /// <summary>
        /// Last scan result, newest first; List hands out this same list object until the next scan
        /// replaces it.
        /// </summary>
        private static List<Info> _list = new();
        private static float _scanT;
        private static bool _dirty = true;
        /// <summary>
        /// ReadInfo results keyed by path plus last-write ticks, so a file that is written again
        /// gets a new key and is read afresh.
        /// </summary>
        private static readonly Dictionary<string, Info> _cache = new();

        public static string Root => Application.persistentDataPath + "/saves";
        /// <summary>
        /// Follows the game's live key when it is set, so files written with a custom key still
        /// decrypt.
        /// </summary>
        private static string Password =>
            StatsManager.instance && !string.IsNullOrEmpty(StatsManager.instance.totallyNormalString)
                ? StatsManager.instance.totallyNormalString : DefaultPassword;
        public static string Current => StatsManager.instance ? StatsManager.instance.saveFileCurrent : null;

        private static string MainPath(string name) => Root + "/" + name + "/" + name + ".es3";

        public static void MarkDirty()
        {
            _dirty = true;
        }

        /// <summary>全部本地存档（带缓存，超过 20 秒或有变化时重新读）。</summary>
        public static List<Info> List()
        {
            // Rescans when something marked the list dirty, or once 20 unscaled seconds have
            // passed so files changed by other means are picked up.
            if (_dirty || Time.unscaledTime > _scanT + 20f)
            {
                _dirty = false;
                _scanT = Time.unscaledTime;
                Scan();
            }
            return _list;
        }

        private static void Scan()
        {
            var list = new List<Info>();
            try
            {
                if (Directory.Exists(Root))
                {
                    foreach (var dir in Directory.GetDirectories(Root))
                    {
                        var name = Path.GetFileName(dir);
                        var main = MainPath(name);
                        var bs = BackupsOf(name);
                        var has = File.Exists(main);
                        // A folder counts as a save only if it has its main file or at least one
                        // recognised backup.
                        if (!has && bs.Count == 0) continue;
                        // Backups-only folders show the folder name as team and keep -1 stats;
                        // ReadInfo's results never carry HasMain or Backups, so both are set
                        // below.
                        var info = has ? ReadInfo(name, main) : new Info { Name = name, Team = name };
                        info.HasMain = has;
                        info.Backups = bs;
                        if (!has) info.Time = bs.Count > 0 ? bs.Max(b => b.Time) : DateTime.MinValue;
                        list.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HostToolkit] 读取存档列表出错: " + e.Message);
            }
            // Runs after the catch too, so a scan that failed midway still replaces _list with the
            // folders read before the error.
            _list = list.OrderByDescending(x => x.Time).ToList();
        }

        /// <summary>从 es3 文件里读出基本信息（读不出来的标成坏档，全程不抛异常）。</summary>
        private static Info ReadInfo(string name, string main)
        {
            var t = File.GetLastWriteTime(main);
            var key = main + "|" + t.Ticks;
            // A cache hit returns a copy, so Scan setting HasMain and Backups on the result leaves
            // the cached entry unchanged.
            if (_cache.TryGetValue(key, out var cached))
                return new Info
                {
                    Name = cached.Name, Team = cached.Team, IsUnreadable = cached.IsUnreadable, Time = cached.Time,
                    Level = cached.Level, Where = cached.Where, Currency = cached.Currency, Players = cached.Players,
                };
            var info = new Info { Name = name, Time = t };
            try
            {
                // Any read failure throws into the catch below, which marks the save unreadable
                // instead of passing the exception on.
                var set = new ES3Settings(main, ES3.EncryptionType.AES, Password);
                info.Team = ES3.Load("teamName", (string)null, "R.E.P.O.", set);
                var names = ES3.Load("playerNames", (string)null, new Dictionary<string, string>(), set);
                // Joins the player-name values with ", "; an empty dictionary gives an empty
                // string.
                info.Players = string.Join(", ", names.Values);
                // 等级 / 存档所在关 / 资金 都在 runStats 里
                var d = ES3.Load("dictionaryOfDictionaries", (string)null, new Dictionary<string, Dictionary<string, int>>(), set);
                if (d.TryGetValue("runStats", out var run) && run != null)
                {
                    // Missing keys count as 0, so a runStats without "level" shows level 1.
                    info.Level = (run.TryGetValue("level", out var lv) ? lv : 0) + 1;
                    info.Where = run.TryGetValue("save level", out var sl) ? sl : 0;
                    info.Currency = run.TryGetValue("currency", out var cu) ? cu : 0;
                }
                else info.IsUnreadable = true; // 没有玩家进度的存档文件，读不进游戏
            }
            catch (Exception e)
            {
                info.IsUnreadable = true;
                Plugin.Log.LogWarning("[HostToolkit] 存档读取失败 " + name + ": " + e.Message);
            }
            // Drops the whole cache once it holds more than 200 entries rather than evicting
            // single keys; failed reads are cached too, so a bad file is not reread until its
            // write time changes.
            if (_cache.Count > 200) _cache.Clear();
            _cache[key] = info;
            return info;
        }

        /// <summary>这档的备份：auto=游戏轮换的编号最大那份 old=其它轮换 pre=恢复前留底 manual=玩家手动备份</summary>
        private static List<BackupEntry> BackupsOf(string name)
        {
            var list = new List<BackupEntry>();
            var dir = Root + "/" + name;
            if (!Directory.Exists(dir)) return list;
            // For save "s1", s1_BACKUP3.es3 matches reOld with number 3, and reMan wants
            // s1_MANUAL_ then 8 digits, an underscore and 6 digits, the form ManualBackup writes;
            // escaping makes regex characters in a folder name match literally.
            var reOld = new Regex("^" + Regex.Escape(name) + @"_BACKUP(\d+)\.es3$");
            var reMan = new Regex("^" + Regex.Escape(name) + @"_MANUAL_\d{8}_\d{6}\.es3$");
            var preName = name + "_PRERESTORE.es3";
            foreach (var f in Directory.GetFiles(dir))
            {
                var fn = Path.GetFileName(f);
                var m = reOld.Match(fn);
                if (m.Success) { list.Add(new BackupEntry { Path = f, Kind = "old", BackupNumber = int.Parse(m.Groups[1].Value), Time = File.GetLastWriteTime(f) }); continue; }
                if (reMan.IsMatch(fn)) { list.Add(new BackupEntry { Path = f, Kind = "manual", Time = File.GetLastWriteTime(f) }); continue; }
                if (fn == preName) { list.Add(new BackupEntry { Path = f, Kind = "pre", Time = File.GetLastWriteTime(f) }); continue; }
            }
            // Only the highest-numbered rotation backup is relabelled auto: with BACKUP1 and
            // BACKUP3 present, BACKUP3 becomes auto and BACKUP1 stays old.
            var top = list.Where(b => b.Kind == "old").OrderByDescending(b => b.BackupNumber).FirstOrDefault();
            if (top != null) top.Kind = "auto";
            // Ranks auto, pre, manual, old, then newest first within each kind.
            return list.OrderBy(b => b.Kind switch { "auto" => 0, "pre" => 1, "manual" => 2, _ => 3 }).ThenByDescending(b => b.Time).ToList();
        }

        private static bool IsHost() => SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>房主保存当前存档。返回 null 表示成功。</summary>
        public static string SaveNow()
        {
            var sm = StatsManager.instance;
            if (!sm || !IsHost()) return Localizer.Translate("只有房主能保存存档");
            if (SemiFunc.RunIsLevel() && LevelGenerator.Instance && !LevelGenerator.Instance.Generated)
                return Localizer.Translate("当前关卡还没加载完，稍后再存");
            // With no current file yet, SaveFileCreate makes one; its patched postfix also resets
            // wipe and pause state through AfterCreate.
            if (string.IsNullOrEmpty(sm.saveFileCurrent)) sm.SaveFileCreate();
            try
            {
                // SaveGame passes through the patched BeforeSaveGame and AfterSaveGame, which
                // rotate backups and stamp _lastSaved.
                sm.PlayersAddAll();
                sm.SaveGame(sm.saveFileCurrent);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HostToolkit] 保存存档失败: " + e);
                return Localizer.Format("保存失败：{0}", e.Message);
            }
            MarkDirty();
            return null;
        }

        /// <summary>读取并重进这档存档。只有房主、且在游戏里（不在大厅/菜单）时可用。返回 null 表示成功。</summary>
        public static string Load(string name)
        {
            var sm = StatsManager.instance;
            var rm = RunManager.instance;
            if (!sm || !rm || !IsHost()) return Localizer.Translate("只有房主能读取存档");
            if (rm.restarting) return Localizer.Translate("正在切换关卡，请稍等");
            if (!LevelLookup.InGame()) return Localizer.Translate("现在不在游戏里，不能读取存档");
            var main = MainPath(name);
            if (!File.Exists(main)) return Localizer.Translate("这个存档文件不存在，先恢复备份");
            // Reading first refuses an undecryptable or progress-less file before ResetProgress
            // clears the running game.
            if (ReadInfo(name, main).IsUnreadable) return Localizer.Translate("这个存档读不出来，先恢复备份");
            // 先清掉本局进度，再换档并重读
            try
            {
                // LoadGame passes through BeforeLoadGame and the load finalizer, so wipe state and
                // the auto-save pause are cleared, then set again if the file fails.
                rm.ResetProgress();
                sm.LoadGame(name);
            }
            catch (Exception e)
            {
                // The run has already been reset by now, so AutoSave and Retry are paused until
                // ResumeAuto.
                _unsafe = true;
                _unsafeWhy = Localizer.Format("读取存档出错：{0}", e.Message);
                Plugin.Log.LogError("[HostToolkit] 读取存档失败: " + e);
                return Localizer.Format("读取失败：{0}", e.Message);
            }
            Level lv;
            // Chooses the destination from the loaded loadLevel: 1 goes to the first live shop
            // level, 2 to the lobby, anything else to a random live level, or levelCurrent if none
            // is live. A loadLevel of 1 with an empty shop list falls through to the random pick.
            if (rm.loadLevel == 1 && rm.levelShop != null && rm.levelShop.Count > 0)
                lv = rm.levelShop.FirstOrDefault(l => l);
            else if (rm.loadLevel == 2)
                lv = rm.levelLobby;
            else
            {
                // Where(l => l) uses Unity's object truth test to drop null or destroyed levels;
                // the int Random.Range excludes its upper bound, so the index stays below Count.
                var pool = (rm.levels ?? new List<Level>()).Where(l => l).ToList();
                lv = pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : rm.levelCurrent;
            }
            // Returns LevelLookup.Go's message or null; the list is marked dirty either way.
            var err = LevelLookup.Go(lv);
            MarkDirty();
            return err;
        }

        /// <summary>改存档里的名字（就是大厅里显示的队伍名同款）。返回 null 表示成功。</summary>
        public static string Rename(string name, string text)
        {
            if (!IsHost()) return Localizer.Translate("只有房主能重命名存档");
            text = (text ?? "").Trim();
            if (text.Length == 0) return Localizer.Translate("名字不能为空");
            var main = MainPath(name);
            if (!File.Exists(main)) return Localizer.Translate("这个存档文件不存在，先恢复备份");
            try
            {
                var set = new ES3Settings(main, ES3.EncryptionType.AES, Password);
                // Writes straight into the encrypted file with the reading key; no game save runs,
                // so no backup rotates.
                ES3.Save("teamName", text, set);
                ES3.Save("teamNameChanged", true, set);
                // 如果这档正是当前存档，内存里的名字也顺手改一下
                var sm = StatsManager.instance;
                if (sm && sm.saveFileCurrent == name)
                {
                    sm.teamName = text;
                    sm.teamNameChanged = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HostToolkit] 重命名存档失败: " + e);
                return Localizer.Format("重命名失败：{0}", e.Message);
            }
            MarkDirty();
            return null;
        }

        /// <summary>手动备份一份：复制当前文件成 xxx_MANUAL_时间戳.es3，不碰游戏自己那篮子。每档最多留 BackupMax 份手动备份。</summary>
        public static string ManualBackup(string name)
        {
            if (!IsHost()) return Localizer.Translate("只有房主能备份存档");
            var main = MainPath(name);
            if (!File.Exists(main)) return Localizer.Translate("这个存档文件不存在");
            try
            {
                var dir = Root + "/" + name;
                // The invariant-culture timestamp matches BackupsOf's manual pattern; two backups
                // within the same second overwrite each other.
                var dest = dir + "/" + name + "_MANUAL_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".es3";
                File.Copy(main, dest, true);
                // 超出上限的老手动备份删掉
                var keep = Mathf.Clamp(Plugin.BackupMax.Value, 1, 30);
                // The fixed-width timestamp makes an ordinal sort on the path newest-first: with
                // keep 5 and 7 manual files, the 2 oldest are deleted. Rotation and pre-restore
                // files are left alone.
                var olds = BackupsOf(name).Where(b => b.Kind == "manual").OrderByDescending(b => b.Path, StringComparer.Ordinal).Skip(keep);
                foreach (var b in olds) File.Delete(b.Path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HostToolkit] 备份失败: " + e);
                return Localizer.Format("备份失败：{0}", e.Message);
            }
            MarkDirty();
            return null;
        }

        /// <summary>把指定备份恢复成这档的主文件（原主文件先留一份 _PRERESTORE.es3）。返回 null 表示成功。</summary>
        public static string Restore(string name, string backupPath)
        {
            if (!IsHost()) return Localizer.Translate("只有房主能恢复备份");
            if (!File.Exists(backupPath)) return Localizer.Translate("这个备份文件不存在");
            try
            {
                var dir = Root + "/" + name;
                Directory.CreateDirectory(dir);
                var main = MainPath(name);
                // Copying to a temp file first leaves the main file untouched if the copy fails, and
                // reads the chosen backup (it may be the pre-restore copy) before it is overwritten.
                var tmp = main + ".tmp";
                File.Copy(backupPath, tmp, true);
                // The current main file, if any, becomes the single _PRERESTORE copy, replacing an
                // earlier one.
                if (File.Exists(main))
                    File.Copy(main, dir + "/" + name + "_PRERESTORE.es3", true);
                // File.Move throws when the target exists, so the old main file is deleted first.
                if (File.Exists(main)) File.Delete(main);
                File.Move(tmp, main);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HostToolkit] 恢复备份失败: " + e);
                return Localizer.Format("恢复失败：{0}", e.Message);
            }
            MarkDirty();
            // Any successful restore lifts the auto-save pause; when the same save is in play, the
            // result is Load's message rather than null.
            ResumeAuto();
            // 要是正好在玩这档，顺手读进去
            if (Current == name && LevelLookup.InGame()) return Load(name);
            return null;
        }

        // ---------- 防止坏档覆盖 + 自动存档 ----------

        /// <summary>全员阵亡后（或在竞技场里）不让游戏删掉这档存档。</summary>
        public static bool KeepOnDeath()
        {
            var rm = RunManager.instance;
            // True makes DeletePre skip the game's delete check; _wiped stays set from
            // OnLevelFailed until the next load or new file.
            return rm && IsHost() && (_wiped || SemiFunc.RunIsArena() || rm.allPlayersDead);
        }

        public static bool AutoPaused => _unsafe;
        public static string PausedWhy => _unsafeWhy;
        public static DateTime LastAuto => _autoAt;
        public static string LastAutoWhy => _autoWhy;

        /// <summary>全员阵亡时按 WipeMode 处理：1=到了竞技场后回到阵亡那关重新挑战，2=在关卡里直接本关重来，0=原版。返回 true 表示已接手、跳过原版换关。</summary>
        public static bool OnLevelFailed()
        {
            try
            {
                var rm = RunManager.instance;
                if (!rm || !IsHost() || rm.restarting) return false;
                var mode = Mathf.Clamp(Plugin.WipeMode.Value, 0, 2);
                // In the arena the level recorded at the wipe is taken once and cleared, and only
                // mode 1 retries it; with no recorded level, or in another mode, false lets the
                // game's own change run.
                if (SemiFunc.RunIsArena())
                {
                    _wiped = true;
                    var died = _diedLevel;
                    _diedLevel = null;
                    return mode == 1 && died && Retry(died);
                }
                if (SemiFunc.RunIsLevel())
                {
                    // In a level the wipe is noted for KeepOnDeath and the level kept for a later
                    // arena retry; only mode 2 retries at once. Modes outside 0..2 were clamped
                    // above.
                    _wiped = true;
                    _diedLevel = rm.levelCurrent;
                    return mode == 2 && Retry(rm.levelCurrent);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[HostToolkit] 处理全员阵亡出错，按原版处理: " + e);
            }
            return false;
        }

        /// <summary>重读当前存档并回到指定关卡重新挑战（5 秒内不重复）。成功返回 true。</summary>
        private static bool Retry(Level lv)
        {
            try
            {
                // Refuses attempts within 5 unscaled seconds of the last started retry; _retryAt
                // is set only once every check has passed.
                if (!lv || Time.unscaledTime - _retryAt < 5f) return false;
                var sm = StatsManager.instance;
                var rm = RunManager.instance;
                if (!sm || !rm || !GameManager.instance || !IsHost() || rm.restarting) return false;
                var file = sm.saveFileCurrent;
                // Skipped while auto-save is paused, with no current file, or in a lobby type the
                // game doesn't save.
                if (_unsafe || string.IsNullOrEmpty(file) || !sm.savedLobbyTypes.Contains(GameManager.instance.lobbyType)) return false;
                var main = MainPath(file);
                if (!File.Exists(main) || ReadInfo(file, main).IsUnreadable) return false;
                _retryAt = Time.unscaledTime;
                // LoadGame passes through BeforeLoadGame, which clears _wiped, _diedLevel and the
                // pause before the level is entered.
                rm.ResetProgress();
                sm.LoadGame(file);
                var err = LevelLookup.Go(lv);
                MarkDirty();
                // A failed level change still returns false after the save was reloaded, so the
                // game's own change then runs.
                if (err != null)
                {
                    Plugin.Log.LogWarning("[HostToolkit] 全员阵亡后重新挑战失败: " + err);
                    return false;
                }
                Plugin.Log.LogInfo("[HostToolkit] 全员阵亡：存档 " + file + " 保留，回到本关开始时的状态重新挑战 " + lv.name);
                WatchdogMenu.Toast(Localizer.Translate("全员阵亡：存档已保留，回到本关开始时重新挑战"));
                return true;
            }
            catch (Exception e)
            {
                // An exception pauses auto-saving until a later load, new file or restore lifts
                // it.
                _unsafe = true;
                _unsafeWhy = Localizer.Format("读取存档出错：{0}", e.Message);
                Plugin.Log.LogError("[HostToolkit] 全员阵亡后重新挑战出错: " + e);
                return false;
            }
        }

        /// <summary>游戏存盘前整理轮换备份：删掉编号最大的那份旧备份，让游戏从它的位置接着轮换。</summary>
        internal static void BeforeSaveGame(StatsManager sm, string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !IsHost()) return;
            try
            {
                var dir = Root + "/" + fileName;
                var main = MainPath(fileName);
                // Nothing rotates until a main file exists; backupIndex is then left as the game
                // set it.
                if (!File.Exists(main)) return;
                var max = 0;
                var re = new Regex("^" + Regex.Escape(fileName) + @"_BACKUP(\d+)\.es3$");
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir))
                    {
                        var m = re.Match(Path.GetFileName(f));
                        if (m.Success) max = Math.Max(max, int.Parse(m.Groups[1].Value));
                    }
                // Example: BACKUP1 to BACKUP3 give max 3, so BACKUP3 is deleted and backupIndex
                // set to 2; with no rotation backup, backupIndex becomes 0.
                if (max <= 0) { sm.backupIndex = 0; return; }
                sm.backupIndex = max - 1;
                var oldest = dir + "/" + fileName + "_BACKUP" + max + ".es3";
                if (File.Exists(oldest)) File.Delete(oldest);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HostToolkit] 整理备份出错: " + e.Message);
            }
        }

        /// <summary>存盘后要是一份轮换备份都没有，就拿主文件补一份 BACKUP1。</summary>
        internal static void AfterSaveGame(StatsManager sm, string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !IsHost()) return;
            // Stamped before any file work that could fail, for AutoSave's 10-second gap.
            _lastSaved = Time.unscaledTime;
            try
            {
                var dir = Root + "/" + fileName;
                var main = MainPath(fileName);
                // The folder is listed only when the main file exists, so it exists too; with no
                // rotation backup left, the main file is copied as BACKUP1 and backupIndex set to
                // 1.
                if (File.Exists(main) && !Directory.GetFiles(dir).Any(f => Regex.IsMatch(Path.GetFileName(f), "^" + Regex.Escape(fileName) + @"_BACKUP\d+\.es3$")))
                {
                    File.Copy(main, dir + "/" + fileName + "_BACKUP1.es3", true);
                    sm.backupIndex = 1;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HostToolkit] 建立备份出错: " + e.Message);
            }
            MarkDirty();
        }

        /// <summary>读存档前先看一眼文件：读不出来或版本比游戏新 → 暂停自动存档。</summary>
        internal static void BeforeLoadGame(string fileName)
        {
            // Each load starts clean: wipe tracking and any auto-save pause are cleared before the
            // new file is checked.
            _wiped = false;
            _diedLevel = null;
            ResumeAuto();
            try
            {
                var main = MainPath(fileName);
                if (File.Exists(main) && StatsManager.instance)
                {
                    var set = new ES3Settings(main, ES3.EncryptionType.AES, Password);
                    // A missing saveVersion reads as 0 and never pauses; a file at version 5
                    // against a game at 4 pauses auto-saving.
                    var v = ES3.Load("saveVersion", (string)null, 0, set);
                    if (v > StatsManager.instance.latestSaveVersion)
                    {
                        _unsafe = true;
                        _unsafeWhy = Localizer.Format("存档版本({0})比游戏新({1})", v, StatsManager.instance.latestSaveVersion);
                    }
                }
            }
            catch (Exception e)
            {
                // A file that can't be read here also pauses auto-saving; the game's own load
                // still runs after this prefix.
                _unsafe = true;
                _unsafeWhy = Localizer.Format("存档读不出来：{0}", e.Message);
            }
        }

        /// <summary>
        /// Gets the exception LoadGame threw, or null; a throw or a main file that is missing
        /// afterwards pauses auto-saving.
        /// </summary>
        internal static void AfterLoadGame(string fileName, Exception ex)
        {
            if (ex != null)
            {
                _unsafe = true;
                _unsafeWhy = Localizer.Format("读取存档出错：{0}", ex.Message);
            }
            else if (!File.Exists(MainPath(fileName)))
            {
                _unsafe = true;
                _unsafeWhy = Localizer.Translate("存档文件不存在，没能读进游戏");
            }
            MarkDirty();
        }

        /// <summary>
        /// A newly created save file starts with no wipe record and with auto-saving active.
        /// </summary>
        internal static void AfterCreate()
        {
            _wiped = false;
            _diedLevel = null;
            ResumeAuto();
            MarkDirty();
        }

        /// <summary>
        /// Set by failed loads, reads and saves; blocks AutoSave and Retry until ResumeAuto, which
        /// each load, new file and restore calls.
        /// </summary>
        private static bool _unsafe;
        private static string _unsafeWhy = "";
        private static string _autoWhy = "";
        private static DateTime _autoAt;
        /// <summary>
        /// Start far in the past so that neither the first auto-save nor the first retry is held
        /// back by its time gap.
        /// </summary>
        private static float _lastSaved = -999f;
        private static float _retryAt = -999f;
        private static bool _wiped;
        /// <summary>
        /// Level the party died on, kept until the next arena wipe uses it for a mode-1 retry.
        /// </summary>
        private static Level _diedLevel;

        /// <summary>解除自动存档的暂停。</summary>
        public static void ResumeAuto()
        {
            _unsafe = false;
            _unsafeWhy = "";
        }

        /// <summary>有档在局中而且一切正常时保存一次（距上次存盘不到 10 秒就跳过）。</summary>
        public static void AutoSave(string why)
        {
            try
            {
                var sm = StatsManager.instance;
                var rm = RunManager.instance;
                // Each guard returns silently: host only, not paused, a ready named file, and a
                // lobby type the game itself saves.
                if (!sm || !rm || !GameManager.instance || !IsHost()) return;
                if (_unsafe || !sm.saveFileReady || string.IsNullOrEmpty(sm.saveFileCurrent)) return;
                if (!sm.savedLobbyTypes.Contains(GameManager.instance.lobbyType)) return;
                var lv = rm.levelCurrent;
                if (!lv || lv == rm.levelMainMenu || lv == rm.levelSplashScreen || lv == rm.levelTutorial || lv == rm.levelRecording || lv == rm.levelLobbyMenu) return;
                if (rm.restarting || rm.allPlayersDead || (SemiFunc.RunIsLevel() && LevelGenerator.Instance && !LevelGenerator.Instance.Generated)) return;
                if (sm.runStats == null || sm.runStats.Count == 0) return;
                // Skips when any save, from any source, came less than 10 unscaled seconds ago;
                // leaving and then quitting within that gap saves once.
                if (Time.unscaledTime - _lastSaved < 10f) return;
                var main = MainPath(sm.saveFileCurrent);
                // An unreadable current file pauses auto-saving instead of being written over.
                if (File.Exists(main) && ReadInfo(sm.saveFileCurrent, main).IsUnreadable)
                {
                    _unsafe = true;
                    _unsafeWhy = Localizer.Translate("当前存档文件读不出来");
                    return;
                }
                sm.PlayersAddAll();
                sm.SaveGame(sm.saveFileCurrent);
                _autoAt = DateTime.Now;
                _autoWhy = why;
                MarkDirty();
            }
            catch (Exception e)
            {
                _unsafe = true;
                _unsafeWhy = Localizer.Format("自动存档出错：{0}", e.Message);
                Plugin.Log.LogError("[HostToolkit] 自动存档失败: " + e);
            }
        }
    }
}
