using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace HostToolkit
{
    // ===================================================================
    // 1. 存档：房主管理本机存档文件
    //
    //   · 列表 / 保存 / 读取 / 重命名 / 删除
    //   · 手动备份、恢复备份（恢复前留一份 _PRERESTORE）
    //   · 低频自动补存、全员阵亡后按存档重新挑战、代存存档
    //
    //   游戏写档前后都会整理 _BACKUPn 备份链。
    // ===================================================================
    internal static class Saves
    {
        /// <summary>
        /// Fallback key for the AES-encrypted ES3 files, used only when the running game offers
        /// none.
        /// </summary>
        private const string DefaultPassword = "Why would you want to cheat?... :o It's no fun. :') :'D";

        /// <summary>
        /// Each save lives in its own folder, Root/name, with the main file name.es3 and its backup
        /// files beside it.
        /// </summary>
        public static string Root => Application.persistentDataPath + "/saves";

        // 存档密码：优先用游戏当前的，没有就用默认值。
        private static string Password
        {
            get
            {
                // The running game's key is preferred. The default is used when the manager is
                // missing or its string is empty.
                if (StatsManager.instance && !string.IsNullOrEmpty(StatsManager.instance.totallyNormalString))
                    return StatsManager.instance.totallyNormalString;
                return DefaultPassword;
            }
        }

        public static string Current
        {
            get
            {
                // Returns null when no StatsManager exists, so a comparison such as name ==
                // Current is then false.
                if (!StatsManager.instance) return null;
                return StatsManager.instance.saveFileCurrent; // 游戏当前存档文件名
            }
        }

        /// <summary>
        /// Every action that changes files or game state checks this first. It is true for the
        /// master client and in singleplayer.
        /// </summary>
        private static bool IsHost() => SemiFunc.IsMasterClientOrSingleplayer();

        // ---------- 列表 ----------
        private static List<Info> _list = new List<Info>();
        /// <summary>
        /// Unscaled time of the last scan. It is compared in List() to rescan at least every 20
        /// seconds.
        /// </summary>
        private static float _scanT;
        /// <summary>
        /// Starts true so the first List() call scans. MarkDirty sets it again after any change to
        /// save files.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Parsed summaries keyed by path plus last-write ticks, so each file version is decrypted
        /// once.
        /// </summary>
        private static readonly Dictionary<string, Info> _cache = new Dictionary<string, Info>();

        /// <summary>
        /// One backup file found next to a main save. BackupsOf sorts by Kind (auto, pre, manual,
        /// old), then newest first.
        /// </summary>
        public sealed class Bak
        {
            public string Path;
            public string Kind; // old/auto/pre/manual
            public int N;       // old 类的序号（BACKUP3）
            public DateTime Time;
        }
        /// <summary>
        /// Summary of one save folder for display. Level, Where and Currency stay -1 when the file
        /// is not read. Bad marks a file that failed to decrypt or lacks runStats.
        /// </summary>
        public sealed class Info
        {
            public string Name;
            public bool HasMain;
            public bool Bad;     // 读不出来
            public string Team = "?";
            public int Level = -1;
            public int Where = -1;
            public int Currency = -1;
            public string Players = "";
            public DateTime Time;
            public List<Bak> Backups = new List<Bak>();
        }

        /// <summary>
        /// Rescans when marked dirty or after 20 seconds of unscaled time, so frequent polling
        /// touches the disk rarely. The same list instance is returned until the next scan.
        /// </summary>
        public static List<Info> List()
        {
            if (_dirty || Time.unscaledTime > _scanT + 20f)
            {
                _dirty = false;
                _scanT = Time.unscaledTime;
                Scan();
            }
            return _list;
        }

        /// <summary>
        /// Builds a new list and swaps it in at the end. If an exception stops the loop, the
        /// entries gathered before it still replace the old list.
        /// </summary>
        private static void Scan()
        {
            var list = new List<Info>();
            try
            {
                if (Directory.Exists(Root))
                    foreach (var dir in Directory.GetDirectories(Root))
                    {
                        var name = Path.GetFileName(dir);
                        var main = MainPath(name);
                        var backups = BackupsOf(name);
                        var hasMain = File.Exists(main);
                        // Folders with neither a main file nor a backup are skipped. Folders with
                        // only backups are still listed so they can be restored, with the folder
                        // name shown as the team.
                        if (!hasMain && backups.Count == 0) continue;
                        var info = hasMain ? ReadInfo(name, main) : new Info { Name = name, Team = name };
                        info.HasMain = hasMain;
                        info.Backups = backups;
                        // With no main file, the entry sorts by the time of its newest backup.
                        if (!hasMain) info.Time = backups.Count > 0 ? backups.Max(b => b.Time) : DateTime.MinValue;
                        list.Add(info);
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] 读取存档列表出错: " + e.Message); }
            // Newest saves first, by main-file write time or newest backup time.
            _list = list.OrderByDescending(x => x.Time).ToList();
        }

        /// <summary>
        /// Rewriting a file changes its write ticks and so its key. For example, after a save the
        /// old key no longer matches, and the file is decrypted again under the new key.
        /// </summary>
        private static Info ReadInfo(string name, string main)
        {
            var t = File.GetLastWriteTime(main);
            var key = main + "|" + t.Ticks;
            // The copy leaves HasMain and Backups at their defaults. Scan sets both right after
            // this returns.
            if (_cache.TryGetValue(key, out var cached))
            {
                // 克隆一份，不把缓存本体给外面改
                return new Info
                {
                    Name = cached.Name, Team = cached.Team, Bad = cached.Bad, Time = cached.Time,
                    Level = cached.Level, Where = cached.Where, Currency = cached.Currency, Players = cached.Players,
                };
            }

            var info = new Info { Name = name, Time = t };
            try
            {
                // Each Load call gives a default, so a missing key yields that default rather than
                // an exception.
                var s = new ES3Settings(main, ES3.EncryptionType.AES, Password, null);
                info.Team = ES3.Load("teamName", null, "R.E.P.O.", s);
                var names = ES3.Load("playerNames", null, new Dictionary<string, string>(), s);
                info.Players = string.Join(", ", names.Values);
                var runs = ES3.Load("dictionaryOfDictionaries", null, new Dictionary<string, Dictionary<string, int>>(), s);
                if (runs.TryGetValue("runStats", out var rs) && rs != null)
                {
                    // The level is stored zero-based, so a stored 0 shows as level 1. A missing
                    // key also shows as level 1.
                    info.Level = (rs.TryGetValue("level", out var lv) ? lv : 0) + 1;          // 存的是下标
                    info.Where = rs.TryGetValue("save level", out var sl) ? sl : 0;
                    info.Currency = rs.TryGetValue("currency", out var cu) ? cu : 0;
                }
                else
                {
                    // The file decrypts but has no run data. Load, Retry and AutoSave all refuse a
                    // save marked this way.
                    info.Bad = true; // 主档缺 runStats
                }
            }
            catch (Exception e)
            {
                info.Bad = true;
                Plugin.Log.LogWarning("[HostToolkit] 存档读取失败 " + name + ": " + e.Message);
            }
            // Once more than 200 entries pile up, the whole cache is dropped before the new one is
            // added.
            if (_cache.Count > 200) _cache.Clear();
            // Failed reads are cached too, so a bad file is not decrypted again until its write
            // time changes.
            _cache[key] = info;
            return info;
        }

        // old 类：游戏的 _BACKUPn，其中 n 最大的那份标为 auto
        // pre = 还原前；manual = 手动备份
        private static List<Bak> BackupsOf(string name)
        {
            // Returns an empty list when the folder is missing.
            var list = new List<Bak>();
            var dir = Root + "/" + name;
            if (!Directory.Exists(dir)) return list;
            // The save name is escaped so regex characters in it match literally. Only files
            // exactly named name_BACKUPn.es3 count as game backups.
            var reBak = new Regex("^" + Regex.Escape(name) + "_BACKUP(\\d+)\\.es3$");
            // Matches the yyyyMMdd_HHmmss stamp that ManualBackup writes.
            var reManual = new Regex("^" + Regex.Escape(name) + "_MANUAL_\\d{8}_\\d{6}\\.es3$");
            var pre = name + "_PRERESTORE.es3";
            foreach (var f in Directory.GetFiles(dir))
            {
                var fn = Path.GetFileName(f);
                var m = reBak.Match(fn);
                if (m.Success)
                    list.Add(new Bak { Path = f, Kind = "old", N = int.Parse(m.Groups[1].Value), Time = File.GetLastWriteTime(f) });
                else if (reManual.IsMatch(fn))
                    list.Add(new Bak { Path = f, Kind = "manual", Time = File.GetLastWriteTime(f) });
                else if (fn == pre)
                    list.Add(new Bak { Path = f, Kind = "pre", Time = File.GetLastWriteTime(f) });
            }
            // The game backup with the highest number is relabelled auto. For example, with
            // _BACKUP1 to _BACKUP3, _BACKUP3 becomes auto and the other two stay old.
            var newest = list.Where(b => b.Kind == "old").OrderByDescending(b => b.N).FirstOrDefault();
            if (newest != null) newest.Kind = "auto";
            // Unknown kinds cannot occur here. Old backups sort last, each group newest first.
            return list.OrderBy(b => b.Kind switch { "auto" => 0, "pre" => 1, "manual" => 2, _ => 3 })
                .ThenByDescending(b => b.Time).ToList();
        }

        // ---------- 命名 ----------
        public static bool ValidName(string name)
        {
            // A valid name is 1 to 64 characters with no "..", no control characters and none of
            // the characters Windows forbids in file names. This keeps the name a single
            // folder-name component.
            if (string.IsNullOrEmpty(name)) return false;
            if (name.Length > 64) return false;
            if (name.Contains("..")) return false;
            foreach (var c in name)
                if (char.IsControl(c) || c == '/' || c == '\\' || c == ':' || c == '*'
                    || c == '?' || c == '"' || c == '<' || c == '>' || c == '|') return false;
            return true;
        }

        /// <summary>
        /// Does no validation of its own. Exists checks the name before using it.
        /// </summary>
        private static string MainPath(string name) => Root + "/" + name + "/" + name + ".es3";
        public static bool Exists(string name) => ValidName(name) && File.Exists(MainPath(name));

        // ---------- 存档步骤：整理备份 ----------
        // 下一次 SaveGame 备份的序号 = BackupIndex+1。写档前把它设成 Max-1，
        // 并删掉序号最大的那份，让游戏沿着这档自己的备份链往下写。
        internal static void BeforeSaveGame(StatsManager sm, string fileName)
        {
            // Only the host reorganises backups, and only when a file name is given.
            if (string.IsNullOrEmpty(fileName)) return;
            if (!IsHost()) return;
            try
            {
                var dir = Root + "/" + fileName;
                // A save that was never written has no backup chain yet. backupIndex is left as
                // the game set it, and AfterSaveGame seeds _BACKUP1.
                if (!File.Exists(MainPath(fileName))) { /* 这档还没写过：别动 */ return; }
                // 只看“档名_BACKUPn”这一类；_PRERESTORE / _MANUAL_ 不算。
                int maxN = 0;
                var reBak = new Regex("^" + Regex.Escape(fileName) + "_BACKUP(\\d+)\\.es3$");
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir))
                    {
                        var m = reBak.Match(Path.GetFileName(f));
                        if (m.Success) { var n = int.Parse(m.Groups[1].Value); if (n > maxN) maxN = n; }
                    }
                // With no numbered backups, index 0 makes the next backup _BACKUP1.
                if (maxN <= 0) { sm.backupIndex = 0; return; }
                // Example: with _BACKUP1 to _BACKUP5, maxN is 5, the index becomes 4, and _BACKUP5
                // is deleted so the game writes it again from the current main file.
                sm.backupIndex = maxN - 1;
                var stale = dir + "/" + fileName + "_BACKUP" + maxN + ".es3";
                if (File.Exists(stale)) File.Delete(stale);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] 整理备份出错: " + e.Message); }
        }

        /// <summary>
        /// Runs after every successful SaveGame, including the game's own saves. This updates the
        /// time AutoSave measures its 10-second gap from.
        /// </summary>
        internal static void AfterSaveGame(StatsManager sm, string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !IsHost()) return;
            _lastSaved = Time.unscaledTime;
            try
            {
                // 还没有任何备份时：把这次写成功的档复制一份。
                var src = MainPath(fileName);
                if (File.Exists(src))
                {
                    var dir = Root + "/" + fileName;
                    // Only numbered game backups count. Manual and pre-restore copies do not stop
                    // the first _BACKUP1 from being made.
                    var hasBackup = Directory.GetFiles(dir).Any(f =>
                        Regex.IsMatch(Path.GetFileName(f), "^" + Regex.Escape(fileName) + "_BACKUP\\d+\\.es3$"));
                    if (!hasBackup)
                    {
                        // Overwrites any leftover file of that name.
                        File.Copy(src, dir + "/" + fileName + "_BACKUP1.es3", true);
                        sm.backupIndex = 1; // 同步给游戏：下一次备份接着写 _BACKUP2
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] 建立备份出错: " + e.Message); }
            MarkDirty();
        }

        /// <summary>
        /// Loading starts fresh: the wipe state and the pause are cleared, then the file is probed
        /// again.
        /// </summary>
        internal static void BeforeLoadGame(string fileName)
        {
            _wiped = false;
            _diedLevel = null;
            ResumeAuto();
            // 读前查：版本比游戏新或读不出来 → 暂停自动存档
            try
            {
                var f = MainPath(fileName);
                if (File.Exists(f) && StatsManager.instance)
                {
                    var p = new ES3Settings(f, ES3.EncryptionType.AES, Password, null);
                    // A missing version key reads as 0, so files without one never trigger the
                    // pause.
                    var ver = ES3.Load("saveVersion", null, 0, p);
                    if (ver > StatsManager.instance.latestSaveVersion)
                    {
                        _unsafe = true;
                        _unsafeWhy = L.F("存档版本({0})比游戏新({1})", ver, StatsManager.instance.latestSaveVersion);
                    }
                }
            }
            catch (Exception e) { _unsafe = true; _unsafeWhy = L.F("存档读不出来：{0}", e.Message); }
        }

        /// <summary>
        /// ex is whatever the load threw, or null. A main file still missing after the load means
        /// the game read nothing, so automatic saving is paused.
        /// </summary>
        internal static void AfterLoadGame(string fileName, Exception ex)
        {
            if (ex != null) { _unsafe = true; _unsafeWhy = L.F("读取存档出错：{0}", ex.Message); }
            else if (!File.Exists(MainPath(fileName))) { _unsafe = true; _unsafeWhy = L.T("存档文件不存在，没能读进游戏"); }
            MarkDirty();
        }

        /// <summary>
        /// A new save clears the wipe state and any pause from the previous file.
        /// </summary>
        internal static void AfterCreate() { _wiped = false; _diedLevel = null; ResumeAuto(); MarkDirty(); }

        public static void MarkDirty() => _dirty = true;

        // ---------- 保存 ----------
        public static string SaveNow()
        {
            var sm = StatsManager.instance;
            if (!sm || !IsHost()) return L.T("只有房主能保存存档");
            // Refuses while the level layout is still generating. The same check guards AutoSave.
            if (SemiFunc.RunIsLevel() && LevelGenerator.Instance && !LevelGenerator.Instance.Generated)
                return L.T("当前关卡还没加载完，稍后再存");
            // When the game has no current file, it is asked to create one first so SaveGame has a
            // name to write to.
            if (string.IsNullOrEmpty(sm.saveFileCurrent)) sm.SaveFileCreate("", false);
            try
            {
                sm.PlayersAddAll();
                sm.SaveGame(sm.saveFileCurrent);
            }
            catch (Exception e) { Plugin.Log.LogError("[HostToolkit] 保存存档失败: " + e); return L.F("保存失败：{0}", e.Message); }
            MarkDirty();
            return null;
        }

        public static string Delete(string name)
        {
            if (!IsHost()) return L.T("只有房主能删除存档");
            if (!ValidName(name)) return L.T("存档名不合法");
            // The save in use can only be deleted from the main menu.
            if (name == Current && !SemiFunc.IsMainMenu()) return L.T("这是正在使用的存档，先回到主菜单再删");
            var dir = Root + "/" + name;
            try
            {
                // Removes the whole folder, including every backup, with no copy kept.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Ai.OnSaveDeleted(name);
                MarkDirty();
                Plugin.Log.LogInfo("[HostToolkit] 已删除存档 " + name);
                return null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] 删除存档失败 " + name + ": " + e); return L.F("删除失败：{0}", e.Message); }
        }

        // ---------- 读取 ----------
        // 只在游戏里可用：读档后按档里的 loadLevel 换到对应关卡。
        public static string Load(string name)
        {
            var sm = StatsManager.instance;
            var rm = RunManager.instance;
            if (!sm || !rm || !IsHost()) return L.T("只有房主能读取存档");
            if (rm.restarting) return L.T("正在切换关卡，请稍等");
            if (!Lvl.InGame()) return L.T("现在不在游戏里，不能读取存档");
            if (!File.Exists(MainPath(name))) return L.T("这个存档文件不存在，先恢复备份");
            // 只拦“读不出来”的档。
            if (ReadInfo(name, MainPath(name)).Bad) return L.T("这个存档读不出来，先恢复备份");
            try
            {
                // Progress is reset before LoadGame so values the file does not set fall back to
                // the baseline, not to the current run.
                rm.ResetProgress();            // 把 runStats 等清回基线
                sm.LoadGame(name, null);        // -> saveFileCurrent=name
            }
            catch (Exception e)
            {
                // A failed load pauses automatic saving, so a half-loaded state is not written
                // over the file.
                _unsafe = true; _unsafeWhy = L.F("读取存档出错：{0}", e.Message);
                Plugin.Log.LogError("[HostToolkit] 读取存档失败: " + e);
                return L.F("读取失败：{0}", e.Message);
            }
            Level to;
            // loadLevel 1 goes to the first non-null shop, and 2 goes to the lobby. Anything else,
            // including 1 with no shops, picks a random non-null level, or stays on the current
            // level if none exists.
            if (rm.loadLevel == 1 && rm.levelShop != null && rm.levelShop.Count > 0)
                to = rm.levelShop.FirstOrDefault(l => l);
            else if (rm.loadLevel == 2)
                to = rm.levelLobby;
            else
            {
                var pool = (rm.levels ?? new List<Level>()).Where(l => l).ToList();
                to = pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : rm.levelCurrent;
            }
            // The result of Lvl.Go is passed through: null on success, otherwise its message.
            var err = Lvl.Go(to, 0);
            MarkDirty();
            return err;
        }

        // 原地重命名/改队名：把档里的 teamName 改掉，并同步正在用的那档。
        public static string Rename(string name, string text)
        {
            if (!IsHost()) return L.T("只有房主能重命名存档");
            // null and whitespace-only text both count as empty.
            text = (text ?? "").Trim();
            if (text.Length == 0) return L.T("名字不能为空");
            var path = MainPath(name);
            if (!File.Exists(path)) return L.T("这个存档文件不存在，先恢复备份");
            try
            {
                var s = new ES3Settings(path, ES3.EncryptionType.AES, Password, null);
                ES3.Save("teamName", text, s);
                // 同时标记队名已改过
                ES3.Save("teamNameChanged", true, s);
                var sm = StatsManager.instance;
                // When this is the save in use, the running game's values are changed too, so they
                // match the file.
                if (sm && sm.saveFileCurrent == name)
                {
                    sm.teamName = text;
                    sm.teamNameChanged = true;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[HostToolkit] 重命名存档失败: " + e); return L.F("重命名失败：{0}", e.Message); }
            MarkDirty();
            return null;
        }

        // ---------- 备份 / 恢复 ----------
        public static string ManualBackup(string name)
        {
            if (!IsHost()) return L.T("只有房主能备份存档");
            var src = MainPath(name);
            if (!File.Exists(src)) return L.T("这个存档文件不存在");
            try
            {
                // The invariant culture keeps the digits in the form reManual expects. Two backups
                // in the same second share a name, and the second overwrites the first.
                var dst = Root + "/" + name + "/" + name + "_MANUAL_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".es3";
                File.Copy(src, dst, true);
                // 只留最新 N 个手动备份（游戏自己的 _BACKUPn 不动）
                var max = Mathf.Clamp(Plugin.BackupMax.Value, 1, 30);
                // The fixed-width stamp makes ordinal descending path order newest first. For
                // example, with max 3 and four manual copies, only the oldest is deleted.
                var manuals = BackupsOf(name).Where(b => b.Kind == "manual").OrderByDescending(b => b.Path, StringComparer.Ordinal).ToList();
                foreach (var b in manuals.Skip(max)) File.Delete(b.Path);
            }
            catch (Exception e) { Plugin.Log.LogError("[HostToolkit] 备份失败: " + e); return L.F("备份失败：{0}", e.Message); }
            MarkDirty();
            return null;
        }

        /// <summary>
        /// Makes the chosen backup the main file. The main file it replaces is kept as _PRERESTORE.
        /// </summary>
        public static string Restore(string name, string backupPath)
        {
            if (!IsHost()) return L.T("只有房主能恢复备份");
            if (!File.Exists(backupPath)) return L.T("这个备份文件不存在");
            try
            {
                var dir = Root + "/" + name;
                // Also works when only the folder's main file is missing or the folder was
                // removed.
                Directory.CreateDirectory(dir);
                var main = MainPath(name);
                // Copying to .tmp first means a failed copy leaves the main file untouched, and the
                // chosen backup (it may be the _PRERESTORE copy itself) is read before that copy is
                // written over.
                var tmp = main + ".tmp";
                File.Copy(backupPath, tmp, true);
                // Each restore overwrites the previous pre-restore copy, so only the latest one
                // exists.
                var pre = dir + "/" + name + "_PRERESTORE.es3"; // 只留“刚刚”那一份，原档会被覆盖
                if (File.Exists(main)) File.Copy(main, pre, true);
                // The existing main file is deleted because File.Move does not overwrite an
                // existing destination.
                if (File.Exists(main)) File.Delete(main);
                File.Move(tmp, main);
            }
            catch (Exception e) { Plugin.Log.LogError("[HostToolkit] 恢复备份失败: " + e); return L.F("恢复失败：{0}", e.Message); }
            MarkDirty();
            // The file was just replaced, so an earlier pause no longer applies to it.
            ResumeAuto();
            return Current == name && Lvl.InGame() ? Load(name) : null;  // 正在用同名存档就当场换上；否则读档时会读到
        }

        // ===================================================================
        // 低频兜底
        // ===================================================================

        public static bool AutoPaused => _unsafe;
        /// <summary>
        /// Why automatic saving is paused. It is empty while not paused.
        /// </summary>
        public static string PausedWhy => _unsafeWhy;
        public static DateTime LastAuto => _autoAt;
        public static string LastAutoWhy => _autoWhy;
        private static bool _unsafe;
        private static string _unsafeWhy = "";
        private static DateTime _autoAt;
        private static string _autoWhy = "";
        /// <summary>
        /// Starts far in the past so the first AutoSave is not held back by the 10-second gap.
        /// </summary>
        private static float _lastSaved = -999f;

        public static void ResumeAuto()
        {
            _unsafe = false;
            _unsafeWhy = "";
        }

        /// <summary>
        /// _wiped records a full-team failure since the last load or create. _diedLevel is the
        /// level where the team died, used once by a later arena failure.
        /// </summary>
        private static bool _wiped;
        private static Level _diedLevel;
        /// <summary>
        /// Time of the last retry attempt, for the 5-second debounce in Retry.
        /// </summary>
        private static float _retryAt = -999f;

        /// <summary>
        /// Host only. True after a wipe since the last load, while in the arena, or when the game
        /// reports all players dead.
        /// </summary>
        public static bool KeepOnDeath()
        {
            var rm = RunManager.instance;
            return rm && IsHost() && (_wiped || SemiFunc.RunIsArena() || rm.allPlayersDead);
        }

        // 全员阵亡的处理（WipeMode）：
        //   2：关卡里阵亡 → 立刻读档，回到本关开始时的状态重新挑战
        //   1：阵亡后进了竞技场 → 读档，回到阵亡的那一关重新挑战
        //   其它情况按原版处理。
        public static bool OnLevelFailed()
        {
            try
            {
                var rm = RunManager.instance;
                if (!rm || !IsHost() || rm.restarting) return false;
                // Out-of-range settings are clamped, so a 5 acts as mode 2.
                var mode = Mathf.Clamp(Plugin.WipeMode.Value, 0, 2);
                if (SemiFunc.RunIsArena())
                {
                    _wiped = true;
                    // The remembered level is used once, so a second arena failure does not return
                    // to it again.
                    var lv = _diedLevel; _diedLevel = null;
                    return mode == 1 && lv && Retry(lv);
                }
                if (SemiFunc.RunIsLevel())
                {
                    _wiped = true;
                    // Stored in every mode, so if mode is 1 the arena failure that follows can
                    // return here.
                    _diedLevel = rm.levelCurrent;
                    return mode == 2 && Retry(rm.levelCurrent);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("[HostToolkit] 处理全员阵亡出错，按原版处理: " + e); }
            return false;
        }

        /// <summary>
        /// Reloads the current save from disk and sends everyone to lv. It returns false without
        /// side effects when any precondition fails.
        /// </summary>
        private static bool Retry(Level lv)
        {
            try
            {
                // Attempts less than 5 seconds apart are ignored, so repeated failure callbacks
                // cause one reload.
                if (!lv || Time.unscaledTime - _retryAt < 5f) return false;
                var sm = StatsManager.instance; var rm = RunManager.instance;
                if (!sm || !rm || !GameManager.instance || !IsHost() || rm.restarting) return false;
                var file = sm.saveFileCurrent;
                // Refuses while paused, without a current file, or in a lobby type the game does
                // not save for.
                if (_unsafe || string.IsNullOrEmpty(file) || !sm.savedLobbyTypes.Contains(GameManager.instance.lobbyType)) return false;
                var main = MainPath(file);
                if (!File.Exists(main) || ReadInfo(file, main).Bad) return false;
                // 先读档，再回到这一关
                _retryAt = Time.unscaledTime;
                // Same reset-then-load order as Load.
                rm.ResetProgress();
                sm.LoadGame(file, null);
                var err = Lvl.Go(lv, 0);
                MarkDirty();
                if (err != null)
                {
                    Plugin.Log.LogWarning("[HostToolkit] 全员阵亡后重新挑战失败: " + err);
                    return false;
                }
                Plugin.Log.LogInfo("[HostToolkit] 全员阵亡：存档 " + file + " 保留，回到本关开始时的状态重新挑战 " + lv.name);
                Ui.Toast(L.T("全员阵亡：存档已保留，回到本关开始时重新挑战"));
                return true;
            }
            catch (Exception e) { _unsafe = true; _unsafeWhy = L.F("读取存档出错：{0}", e.Message); Plugin.Log.LogError("[HostToolkit] 全员阵亡后重新挑战出错: " + e); }
            return false;
        }

        // ---------- 代存存档：接管房间且本机没有当前存档时，在本机建一份 ----------
        // 存档名固定后缀 _STANDIN。
        internal const string StandInSuffix = "_STANDIN";

        // 名字是否是“我们建的代存档”。
        internal static bool IsStandIn(string name) => !string.IsNullOrEmpty(name) && name.EndsWith(StandInSuffix, StringComparison.Ordinal);

        /// <summary>
        /// Acts only when this machine is host, no save is current and stats have synced. Otherwise
        /// it returns at once.
        /// </summary>
        public static void EnsureStandIn()
        {
            try
            {
                var sm = StatsManager.instance;
                if (!sm || !IsHost() || !string.IsNullOrEmpty(sm.saveFileCurrent) || !sm.statsSynced) return;
                // The base name, team, play time and team-name flag come from Net.ReadSaveMeta.
                // Nothing happens if it reports failure.
                if (!Net.ReadSaveMeta(out var baseName, out var team, out var played, out var teamNameChanged)) return;
                // For example, a base name of abc gives abc_STANDIN. If the result is not a valid
                // name, nothing is created.
                var name = baseName + StandInSuffix;
                if (!ValidName(name)) return;
                if (File.Exists(MainPath(name)))
                {
                    if (!Attach(name, out var why))
                    {
                        Plugin.Log.LogWarning("[HostToolkit] 接回代存存档失败：" + why);
                        return;
                    }
                }
                else
                    sm.SaveFileCreate(name, false);
                // Team and flag always take the values just read. Play time keeps the larger of
                // the two, so it never goes down.
                sm.teamName = team;
                sm.teamNameChanged = teamNameChanged;
                sm.timePlayed = Mathf.Max(sm.timePlayed, played);
                sm.saveVersion = sm.latestSaveVersion;
                sm.saveFileReady = true;
                ResumeAuto();
                MarkDirty();
                Plugin.Log.LogInfo("[HostToolkit] 房主不在，由我接管房间：在本机建立代存存档 " + name);
                Ui.Toast(L.F("房主不在，已在你的电脑上建立代存存档「{0}」，之后会继续存档", name));
            }
            catch (Exception e) { Plugin.Log.LogError("[HostToolkit] 建立代存存档失败: " + e); }
        }

        // ---------- 接回上一档 ----------
        public static bool Attach(string name, out string why)
        {
            why = "";
            var sm = StatsManager.instance;
            if (!sm) { why = "no StatsManager"; return false; }
            if (!ValidName(name)) { why = "bad name"; return false; }
            var path = MainPath(name);
            if (!File.Exists(path)) { why = "no local file"; return false; }
            try
            {
                var s = new ES3Settings(path, ES3.EncryptionType.AES, Password, null);
                var team = ES3.Load("teamName", null, sm.teamName, s);
                var changed = ES3.Load("teamNameChanged", null, sm.teamNameChanged, s);
                var played = ES3.Load("timePlayed", null, sm.timePlayed, s);
                var names = ES3.Load("playerNames", null, new Dictionary<string, string>(), s);
                // An empty team name in the file keeps the current one.
                if (!string.IsNullOrEmpty(team)) sm.teamName = team;
                sm.teamNameChanged = changed;
                sm.timePlayed = Mathf.Max(sm.timePlayed, played);
                // Names are merged. Entries already in the game are kept, and only unknown keys
                // are added.
                foreach (var kv in names)
                    if (kv.Key != null && !sm.playerNames.ContainsKey(kv.Key)) sm.playerNames[kv.Key] = kv.Value;
                sm.saveVersion = sm.latestSaveVersion;
                sm.saveFileCurrent = name;
                sm.saveFileReady = true;
                // 备份序号交给写档前的整理（BeforeSaveGame）来定。
                sm.backupIndex = 0;
                MarkDirty();
                return true;
            }
            catch (Exception e) { why = e.Message; return false; }
        }

        // ---------- 自动兜底 ----------
        // 在原版存档时机之间补存一次；只在本来就会存档的模式、
        // 关卡已加载完且存档可读时才存，两次之间至少隔 10 秒。
        public static void AutoSave(string why)
        {
            try
            {
                var sm = StatsManager.instance; var rm = RunManager.instance; var gm = GameManager.instance;
                if (!sm || !rm || !gm || !IsHost()) return;
                if (_unsafe || !sm.saveFileReady || string.IsNullOrEmpty(sm.saveFileCurrent)) return;
                // 只补“这个模式本来就存档”的场景
                if (!sm.savedLobbyTypes.Contains(gm.lobbyType)) return;
                var lv = rm.levelCurrent;
                // Menu, splash, tutorial, recording and lobby-menu scenes are never saved.
                if (!lv || lv == rm.levelMainMenu || lv == rm.levelSplashScreen || lv == rm.levelTutorial
                    || lv == rm.levelRecording || lv == rm.levelLobbyMenu) return;
                if (rm.restarting || rm.allPlayersDead || (SemiFunc.RunIsLevel() && LevelGenerator.Instance && !LevelGenerator.Instance.Generated)) return;
                // 本局没有任何进度
                if (sm.runStats == null || sm.runStats.Count == 0) return;
                // The gap is measured from any save, including the game's own, because
                // AfterSaveGame updates _lastSaved.
                if (Time.unscaledTime - _lastSaved < 10f) return;
                var path = MainPath(sm.saveFileCurrent);
                // A readable file is never overwritten from an unreadable state. An unreadable
                // file pauses automatic saving instead.
                if (File.Exists(path) && ReadInfo(sm.saveFileCurrent, path).Bad)
                {
                    _unsafe = true; _unsafeWhy = L.T("当前存档文件读不出来"); return;
                }
                sm.PlayersAddAll();
                sm.SaveGame(sm.saveFileCurrent);
                _autoAt = DateTime.Now;
                _autoWhy = why;
                MarkDirty();
            }
            catch (Exception e) { _unsafe = true; _unsafeWhy = L.F("自动存档出错：{0}", e.Message); Plugin.Log.LogError("[HostToolkit] 自动存档失败: " + e); }
        }
    }
}
