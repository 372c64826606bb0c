/*
 * Holds the grant and ban tables keyed by Sid and persists them to hostdata.txt as tab-separated
 * lines under a header. Load must run first: it sets the path, and Save does nothing without it.
 * Session grants (Expiry 0) live only in memory; Load and Save both skip them, and
 * DropSessionGrants removes them. The Encode and Decode methods turn the same tables into compact
 * strings, with '|' between records and ',' between fields. Clean strips those separators and tabs
 * from names so a name cannot split a field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HostToolkit
{
    /// <summary>房主权限记录。Sid 是 SteamID64(纯数字串)。Expiry: -1 永久, 0 仅限本次(退出失效), >0 到期 Unix 秒。</summary>
    internal sealed class Grant
    {
        public string Sid, Name;
        public long Expiry;
        /// <summary>
        /// Session (0) and permanent (-1) grants are always valid. Any other value must lie after
        /// now, so an expiry equal to now is already invalid.
        /// </summary>
        public bool Valid(long now) { return Expiry == -1 || Expiry == 0 || Expiry > now; }
        /// <summary>1 共享；2 房主权限。</summary>
        public int Level = 1;
    }

    internal sealed class Ban
    {
        public string Sid, Name;
        public long Time;
    }

    /// <summary>
    /// 权限表和封禁表都存 hostdata.txt。
    /// 文件是人能直接读的制表符分行文本，手动删行即可。
    /// </summary>
    internal static class Store
    {
        public static readonly Dictionary<string, Grant> Grants = new Dictionary<string, Grant>();
        public static readonly Dictionary<string, Ban> Bans = new Dictionary<string, Ban>();
        private static string _path;

        /// <summary>
        /// The order matches the indices in ExpiryFor. Index 6, or any index outside 0..5, yields
        /// permanent.
        /// </summary>
        public static readonly string[] DurationNames = { "仅限本次", "1天", "3天", "7天", "14天", "1个月", "永久" };

        public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// Turns a duration index into an expiry value. For example, with Now = 1,000,000 and index
        /// 2, the result is 1,000,000 + 259,200 = 1,259,200.
        /// </summary>
        public static long ExpiryFor(int durationIndex)
        {
            long n = Now;
            switch (durationIndex)
            {
                case 0: return 0;                 // 仅限本次
                case 1: return n + 86400L;        // 1天
                case 2: return n + 86400L * 3;    // 3天
                case 3: return n + 86400L * 7;    // 7天
                case 4: return n + 86400L * 14;   // 14天
                case 5: return n + 86400L * 30;   // 1个月
                default: return -1;               // 永久
            }
        }

        public static string ExpiryText(long expiry)
        {
            if (expiry == -1) return L.T("永久");
            if (expiry == 0) return L.T("仅限本次");
            long rest = expiry - Now;
            if (rest <= 0) return L.T("已过期");
            // For example, rest = 90,061 gives 1 day 1 hour, and rest = 3,700 gives 1 hour 1
            // minute.
            if (rest >= 86400L) return L.F("剩 {0} 天 {1} 小时", rest / 86400L, (rest % 86400L) / 3600L);
            return L.F("剩 {0} 小时 {1} 分", rest / 3600L, (rest % 3600L) / 60L);
        }

        public static void Load(string dir)
        {
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "hostdata.txt");
            // Both tables are cleared first, so a reload replaces the in-memory state rather than
            // merging into it.
            Grants.Clear(); Bans.Clear();
            if (!File.Exists(_path)) return;
            long now = Now;
            foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                // The header line has no tabs, so it splits into one field and is skipped here
                // along with malformed lines.
                if (f.Length < 4 || string.IsNullOrEmpty(f[1])) continue;
                // An unparsable time becomes 0. A grant line with 0 is then treated as a session
                // grant and dropped, while a ban keeps Time 0.
                long t; long.TryParse(f[3], out t);
                if (f[0] == "G")
                {
                    // Level is 2 only when a fifth column exists and is exactly "2"; anything else
                    // gives 1.
                    var g = new Grant { Sid = f[1], Name = f[2], Expiry = t, Level = (f.Length >= 5 && f[4] == "2") ? 2 : 1 };
                    if (g.Expiry == 0 || !g.Valid(now)) continue;   // 仅限本次和已过期的记录不读入
                    // A later line with the same Sid overwrites an earlier one.
                    Grants[g.Sid] = g;
                }
                else if (f[0] == "B") Bans[f[1]] = new Ban { Sid = f[1], Name = f[2], Time = t };
            }
        }

        public static void Save()
        {
            if (_path == null) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# HostToolkit 数据：G=共享主机/房主权限(到期Unix秒,-1永久; 最后一列 1共享 2房主权限)  B=封禁(封禁时间)。可手动删行。");
                long now = Now;
                // Session and expired grants are left out of the file but stay in memory.
                foreach (var g in Grants.Values)
                    if (g.Expiry != 0 && g.Valid(now))
                        sb.Append("G\t").Append(g.Sid).Append('\t').Append(Clean(g.Name)).Append('\t')
                          .Append(g.Expiry).Append('\t').Append(g.Level).AppendLine();   // 仅限本次的那条不落盘
                foreach (var b in Bans.Values)
                    sb.Append("B\t").Append(b.Sid).Append('\t').Append(Clean(b.Name)).Append('\t')
                      .Append(b.Time).AppendLine();

                // The full text goes to a temporary file first, and the existing file is swapped
                // out only after that write succeeds.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                if (File.Exists(_path)) File.Replace(tmp, _path, null);
                else File.Move(tmp, _path);
            }
            catch (Exception ex) { Plugin.Log.LogError("保存 hostdata.txt 失败: " + ex.Message); }
        }

        /// <summary>过期记录清掉并落盘。</summary>
        public static void PruneExpired()
        {
            long now = Now;
            var dead = new List<string>();
            // Keys are collected first because removing from a Dictionary during enumeration
            // throws.
            foreach (var kv in Grants) if (!kv.Value.Valid(now)) dead.Add(kv.Key);
            foreach (var sid in dead) Grants.Remove(sid);
            // Writes the file only when something was removed. Session grants count as valid and
            // are kept.
            if (dead.Count > 0) Save();
        }

        /// <summary>收回"仅限本次"的权限。</summary>
        public static void DropSessionGrants()
        {
            var dead = new List<string>();
            // No Save is needed here because session grants are never written to disk.
            foreach (var kv in Grants) if (kv.Value.Expiry == 0) dead.Add(kv.Key);
            foreach (var sid in dead) Grants.Remove(sid);
        }

        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            // Null or empty becomes "?". Tab, CR, LF, '|' and ',' become spaces, covering the
            // separators of both the file and the encoded strings.
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace('|', ' ').Replace(',', ' ');
        }

        public static string EncodeGrants()
        {
            // Each grant is encoded as sid,expiry,name,level, and records are joined with '|', as
            // in "1,-1,A,2|2,0,B,1". Unlike Save, session grants are included.
            var sb = new StringBuilder();
            long now = Now;
            foreach (var g in Grants.Values)
            {
                if (!g.Valid(now)) continue;
                if (sb.Length > 0) sb.Append('|');
                sb.Append(g.Sid).Append(',').Append(g.Expiry).Append(',').Append(Clean(g.Name))
                  .Append(',').Append(g.Level);
            }
            return sb.ToString();
        }

        public static string EncodeBans() { return EncodeBans(Bans.Values); }

        public static string EncodeBans(IEnumerable<Ban> list)
        {
            var sb = new StringBuilder();
            foreach (var b in list)
            {
                if (sb.Length > 0) sb.Append('|');
                // A ban is encoded as sid,time,name, with no level field.
                sb.Append(b.Sid).Append(',').Append(b.Time).Append(',').Append(Clean(b.Name));
            }
            return sb.ToString();
        }

        public static Dictionary<string, Grant> DecodeGrants(string s)
        {
            var d = new Dictionary<string, Grant>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (string item in s.Split('|'))
            {
                string[] f = item.Split(',');
                long t;
                // Items with fewer than three fields or an unparsable expiry are skipped. A
                // repeated sid keeps the last item, and a missing or non-"2" level gives 1.
                if (f.Length >= 3 && long.TryParse(f[1], out t))
                    d[f[0]] = new Grant { Sid = f[0], Expiry = t, Name = f[2],
                                          Level = (f.Length >= 4 && f[3] == "2") ? 2 : 1 };
            }
            return d;
        }

        public static Dictionary<string, Ban> DecodeBans(string s)
        {
            var d = new Dictionary<string, Ban>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (string item in s.Split('|'))
            {
                string[] f = item.Split(',');
                if (f.Length < 3) continue;
                // Unlike grants, an unparsable ban time still keeps the item, with Time 0.
                long t; long.TryParse(f[1], out t);
                d[f[0]] = new Ban { Sid = f[0], Time = t, Name = f[2] };
            }
            return d;
        }
    }
}
