/*
 * Keeps the host's saved grant and ban records and shares the host's feature switches and
 * permission lists with other players through Photon custom properties. Store holds Grants and
 * Bans keyed by sid. It loads and saves them as a tab-separated text file and encodes them as '|'
 * and ',' separated strings for network sync. Sync keeps a local bitmask of room-wide switches,
 * which is authoritative in single player or on the master client; other clients read the room
 * property instead. Tick is called repeatedly: it claims room state when this client becomes
 * master, and every 0.3 seconds it publishes or decodes the twelve permission lists and publishes
 * this player's own feature string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit
{
static class Store
{
    /// <summary>
    /// Keyed by sid. Expiry 0 means session-only, -1 means permanent, and any other value is an
    /// absolute Unix-second time.
    /// </summary>
    public static readonly Dictionary<string, Grant> Grants = new Dictionary<string, Grant>();
    public static readonly Dictionary<string, BanEntry> Bans = new Dictionary<string, BanEntry>();
    static string _path;
    /// <summary>
    /// Indices match ExpiryFor: 0 is session-only, 1 to 5 are timed, and 6 falls to its permanent
    /// default.
    /// </summary>
    public static readonly string[] DurationNames = { "仅限本次", "1天", "3天", "7天", "14天", "1个月", "永久" };

    public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

    /// <summary>
    /// Returns an absolute expiry, or one of two sentinels that ExpiryText, Load and Save test for.
    /// For example, index 2 at Now=1000 gives 260200.
    /// </summary>
    public static long ExpiryFor(int durationIndex)
    {
        long t = Now;
        switch (durationIndex)
        {
            case 0: return 0;
            case 1: return t + 86400;
            case 2: return t + 259200;
            case 3: return t + 604800;
            case 4: return t + 1209600;
            case 5: return t + 2592000;
            default: return -1;
        }
    }

    public static string ExpiryText(long expiry)
    {
        if (expiry == -1) return Localizer.Translate("永久");
        if (expiry == 0) return Localizer.Translate("仅限本次");
        long left = expiry - Now;
        if (left <= 0) return Localizer.Translate("已过期");
        // Remaining seconds are split into days and hours. For example, left=90000 gives 1 day and
        // 1 hour, because 90000%86400=3600.
        if (left >= 86400) return Localizer.Format("剩 {0} 天 {1} 小时", left / 86400, left % 86400 / 3600);
        // Under a day the text shows hours and minutes. For example, 5400 gives 1 and 30.
        return Localizer.Format("剩 {0} 小时 {1} 分", left / 3600, left % 3600 / 60);
    }

    // ---------- 持久化：自有数据文件，与游戏 Data/Save 文本管线完全无关 ----------
    public static void Load(string dir)
    {
        Directory.CreateDirectory(dir);
        // _path is set before the existence check so Save still works when no file exists yet.
        _path = Path.Combine(dir, "hostdata.txt");
        // Clearing first makes Load a full replace, so reloading never merges with stale entries.
        Grants.Clear();
        Bans.Clear();
        if (!File.Exists(_path)) return;
        long t = Now;
        foreach (string raw in File.ReadAllLines(_path, Encoding.UTF8))
        {
            // Expected fields are kind, sid, name, number and an optional level; the header line
            // written by Save has no tabs.
            string[] f = raw.Split('\t');
            if (f.Length < 4) continue;                 // 空行/注释/损坏行：全部跳过
            if (string.IsNullOrEmpty(f[1])) continue;
            long v;
            // A failed parse leaves v at 0. A grant with 0 is then dropped below, while a ban
            // keeps time 0.
            long.TryParse(f[3], out v);
            if (f[0] == "G")
            {
                var g = new Grant
                {
                    Sid = f[1], Name = f[2], Expiry = v,
                    Level = f.Length >= 5 && f[4] == "2" ? 2 : 1
                };
                if (g.Expiry != 0 && g.Valid(t)) Grants[g.Sid] = g;   // 过期即丢，会话级本就不落盘
            }
            else if (f[0] == "B") Bans[f[1]] = new BanEntry { Sid = f[1], Name = f[2], Time = v };
        }
    }

    public static void Save()
    {
        // Calling Save before Load does nothing, because no path is known yet.
        if (_path == null) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("# HostToolkit 数据：G=共享主机/房主权限(到期Unix秒,-1永久; 最后一列 1共享 2房主权限)  B=封禁(封禁时间)。可手动删行。");
            long t = Now;
            // Same filter as Load: session grants and grants that are no longer valid are never
            // written.
            foreach (var g in Grants.Values)
                if (g.Expiry != 0 && g.Valid(t))
                    sb.Append("G\t").Append(g.Sid).Append('\t').Append(Clean(g.Name)).Append('\t')
                      .Append(g.Expiry).Append('\t').Append(g.Level).AppendLine();
            // Bans have no expiry check and stay until their line is removed.
            foreach (var b in Bans.Values)
                sb.Append("B\t").Append(b.Sid).Append('\t').Append(Clean(b.Name)).Append('\t').Append(b.Time).AppendLine();
            // 先写临时文件再替换：保存中途崩溃 / 断电不会把原文件截成空文件
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            // File.Replace needs an existing destination, so the very first save uses Move
            // instead.
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
        }
        catch (Exception e) { Plugin.Log.LogError("保存 hostdata.txt 失败: " + e.Message); }
    }

    /// <summary>
    /// Saves only when something was removed, so frequent calls cause no disk writes.
    /// </summary>
    public static void PruneExpired()
    {
        long t = Now;
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var dead = new List<string>();
        foreach (var kv in Grants) if (!kv.Value.Valid(t)) dead.Add(kv.Key);
        foreach (var s in dead) Grants.Remove(s);
        if (dead.Count > 0) Save();
    }

    // 只丢会话级授权，限时授权按到期幸存
    public static void DropSessionGrants()
    {
        var dead = new List<string>();
        foreach (var kv in Grants) if (kv.Value.Expiry == 0) dead.Add(kv.Key);
        // No Save is needed, because session grants are never on disk.
        foreach (var s in dead) Grants.Remove(s);
    }

    /// <summary>
    /// Removes every separator used by the file format (tab, newlines) and the wire format ('|',
    /// ','), so a name can never split a record. Null or empty becomes "?".
    /// </summary>
    public static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "?";
        return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace('|', ' ').Replace(',', ' ');
    }

    // ---------- 网络同步字符串：G 用 sid,expiry,name,level  B 用 sid,time,name ----------
    public static string EncodeGrants()
    {
        var sb = new StringBuilder();
        long t = Now;
        foreach (var g in Grants.Values)
        {
            if (!g.Valid(t)) continue;
            if (sb.Length > 0) sb.Append('|');
            // Unlike Save, this includes session grants (Expiry 0) as long as Valid accepts them.
            sb.Append(g.Sid).Append(',').Append(g.Expiry).Append(',').Append(Clean(g.Name)).Append(',').Append(g.Level);
        }
        return sb.ToString();
    }

    public static string EncodeBans() { return EncodeBans(Bans.Values); }
    /// <summary>
    /// This overload lets callers encode a chosen subset of bans.
    /// </summary>
    public static string EncodeBans(IEnumerable<BanEntry> list)
    {
        var sb = new StringBuilder();
        foreach (var b in list)
        {
            if (sb.Length > 0) sb.Append('|');
            sb.Append(b.Sid).Append(',').Append(b.Time).Append(',').Append(Clean(b.Name));
        }
        return sb.ToString();
    }

    public static Dictionary<string, Grant> DecodeGrants(string s)
    {
        var d = new Dictionary<string, Grant>();
        if (string.IsNullOrEmpty(s)) return d;
        foreach (string part in s.Split('|'))
        {
            string[] f = part.Split(',');
            long e;
            // Parts with fewer than 3 fields or a non-numeric expiry are dropped. A duplicate sid
            // keeps the last entry.
            if (f.Length >= 3 && long.TryParse(f[1], out e))
                d[f[0]] = new Grant { Sid = f[0], Expiry = e, Name = f[2], Level = f.Length >= 4 && f[3] == "2" ? 2 : 1 };
        }
        return d;
    }

    public static Dictionary<string, BanEntry> DecodeBans(string s)
    {
        var d = new Dictionary<string, BanEntry>();
        if (string.IsNullOrEmpty(s)) return d;
        foreach (string part in s.Split('|'))
        {
            string[] f = part.Split(',');
            long t;
            // Unlike grants, a bad time parses to 0 and the entry is still kept.
            if (f.Length >= 3) { long.TryParse(f[1], out t); d[f[0]] = new BanEntry { Sid = f[0], Time = t, Name = f[2] }; }
        }
        return d;
    }
}

static class Sync
{
    // 本机位图（Flags）仍是所有功能的读取源；多人联机下它镜像房间状态。
    // 区分：hm.f 是房间级（全员共享），hm.me 是单玩家级（只发给主机）。
    const string KFlags = "hm.f";
    const string KSets = "hm.ps";
    const string KMe = "hm.me";
    /// <summary>
    /// Bit values combine in Flags. For example, ZeroG|InfEnergy = 3.
    /// </summary>
    public const int ZeroG = 1, InfEnergy = 2, ValWeightless = 4, ValIndestructible = 8;
    /// <summary>
    /// The source of truth only while Authoritative.
    /// </summary>
    static int _flags;
    /// <summary>
    /// Set once the single-player switch migration has happened.
    /// </summary>
    static bool _spInit;
    /// <summary>
    /// Set once MasterPromote.Run has been called for the current master tenure.
    /// </summary>
    static bool _promoted;
    public static int Flags
    {
        get
        {
            // 联机非房主：只读房间设置，不用本地 Flags
            if (Authoritative) return _flags;
            object v;
            // A missing or non-int room value reads as 0.
            if (Net.InRoom && ((Hashtable)PhotonNetwork.CurrentRoom.CustomProperties).TryGetValue(KFlags, out v) && v is int)
                return (int)v;
            return 0;
        }
    }
    public static bool Get(int bit) { return (Flags & bit) != 0; }
    public static void SetFlag(int bit, bool on)
    {
        // For example, _flags=3 with bit 2 cleared gives 1. An unchanged value returns early, so
        // nothing is sent over the network.
        int nv = on ? (_flags | bit) : (_flags & ~bit);
        if (nv == _flags) return;
        _flags = nv;
        PublishFlags();
    }
    static bool _wasMaster;
    static void PublishFlags()
    {
        // Only the master writes the room property; on other clients the change stays in _flags.
        if (!Net.InRoom || !PhotonNetwork.IsMasterClient) return;
        var room = PhotonNetwork.CurrentRoom;
        var props = new Hashtable(); props.Add(KFlags, _flags);
        room.SetCustomProperties(props, null, (WebFlags)null);
    }
    public static void Reset()
    {
        // The publish caches are nulled so the next Tick republishes everything.
        _flags = 0; _wasMaster = false;
        _setsPub = null; _setsSeen = null; _mePub = null;
        _mirror.Clear(); _remote.Clear(); World.Forget();
    }

    // ---- 可授权玩家动作：12 个授权名单（下标见 Admin.SetAt）----
    public const int SetCount = 12;
    /// <summary>
    /// Set index mapped to sids, decoded from the room property; read by non-authoritative clients.
    /// </summary>
    static readonly Dictionary<int, HashSet<string>> _mirror = new Dictionary<int, HashSet<string>>();
    // 「已授权」判定：主机 = 名单（服务器权威）；客户端 = 主机发布的镜像
    public static bool Has(int set, string sid)
    {
        if (string.IsNullOrEmpty(sid)) return false;
        if (Authoritative)
            return set == 7 ? Admin.HasScreamerSid(sid) : Admin.SetAt(set).Contains(sid);
        HashSet<string> h;
        return _mirror.TryGetValue(set, out h) && h.Contains(sid);
    }
    static string EncodeSets()
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < SetCount; i++)
        {
            if (i > 0) sb.Append('|');
            bool first = true;
            foreach (string s in (i == 7 ? Admin.ScreamerSids() : Admin.SetAt(i)))
            {
                if (!first) sb.Append(',');
                sb.Append(s); first = false;
            }
        }
        return sb.ToString();
    }
    static void DecodeSets(string s, bool intoAdmin)
    {
        // The mirror is cleared before the empty check, so an absent value means nobody is
        // authorized on clients.
        _mirror.Clear();
        if (string.IsNullOrEmpty(s)) return;
        string[] packs = s.Split('|');
        if (intoAdmin)   // 接管房间：清空除 set 7 以外的名单，再按房间数据重建
            for (int i = 0; i < SetCount; i++) if (i != 7) Admin.SetAt(i).Clear();
        // Groups beyond 12 are ignored. Missing indices stay absent, so Has returns false for
        // them.
        for (int i = 0; i < packs.Length && i < SetCount; i++)
        {
            var h = new HashSet<string>();
            foreach (string v in packs[i].Split(','))
                if (v.Length > 0) h.Add(v);
            _mirror[i] = h;
            if (intoAdmin && i != 7) foreach (string v in h) Admin.SetAt(i).Add(v);
        }
    }
    /// <summary>
    /// _setsPub is the last string the master wrote successfully; _setsSeen is the last room string
    /// a client decoded.
    /// </summary>
    static string _setsPub, _setsSeen;

    // ---------- 玩家功能状态（联机专属）：存在自己的 CustomProperties 里，只发给主机 ----------
    static string _mePub;
    public sealed class Me
    {
        /// <summary>
        /// Field order matches the positions in MyMeString, from 0 (God) to 9 (Wings).
        /// </summary>
        public bool God, NoAggro, NoRecoil, NoShake, AutoFire, Stiff, GrabRange, GrabStrength, Wings;
        public int Bullets = 1;
        public string Raw;   // 原始编码（含权限），用于变更探测
    }
    /// <summary>
    /// A parse cache keyed by ActorNumber.
    /// </summary>
    static readonly Dictionary<int, Me> _remote = new Dictionary<int, Me>();
    static string MyMeString()
    {
        if (!Self.Active)
        {
            if (!Self.Wings && !Self.InfGrabRange) return "";   // 两个开关全关：零同步开销
            // 非完整授权：其余各项置零，只发飞翔/抓取范围两个开关
            return "0,0,0,0,0,1,0," + (Self.InfGrabRange ? "1" : "0") + ",0," + (Self.Wings ? "1" : "0");
        }
        // 完整授权：全部 10 项
        return (Self.God ? "1" : "0") + "," + (Self.NoAggro ? "1" : "0") + "," + (Self.NoRecoil ? "1" : "0") + "," + (Self.NoShake ? "1" : "0") + "," + (Self.AutoFire ? "1" : "0") + "," + Self.Bullets + "," + (Self.Stiff ? "1" : "0") + "," + (Self.InfGrabRange ? "1" : "0") + "," + (Self.InfGrabStrength ? "1" : "0") + "," + (Self.Wings ? "1" : "0");
    }
    /// <summary>
    /// Returns null for a null player, the local player, no room, or no published string.
    /// </summary>
    public static Me RemoteOf(Player p)
    {
        if (p == null || p.IsLocal || !Net.InRoom) return null;
        bool granted = Net.RoleOf(Net.SidOf(p)) >= Net.Role.GrantedPlayer;
        object v;
        if (!((Hashtable)p.CustomProperties).TryGetValue(KMe, out v) || !(v is string raw) || raw.Length == 0) return null;
        string key = raw + (granted ? "|1" : "|0");   // 授权状态变化也要让缓存失效
        Me cached;
        // The cache is reused only when both the raw string and the granted status are unchanged.
        if (_remote.TryGetValue(p.ActorNumber, out cached) && cached.Raw == key) return cached;
        string[] f = raw.Split(',');
        var m = new Me { Raw = key };
        if (f.Length >= 6)
        {
            m.God = f[0] == "1"; m.NoAggro = f[1] == "1"; m.NoRecoil = f[2] == "1"; m.NoShake = f[3] == "1";
            // A failed parse gives 0, which the clamp raises to 1. With fewer than 6 fields,
            // Bullets keeps its default of 1.
            m.AutoFire = f[4] == "1"; int.TryParse(f[5], out m.Bullets); m.Bullets = Mathf.Clamp(m.Bullets, 1, 50);
        }
        // For example, the ungranted string "0,0,0,0,0,1,0,1,0,1" sets GrabRange and Wings.
        if (f.Length >= 10) { m.Stiff = f[6] == "1"; m.GrabRange = f[7] == "1"; m.GrabStrength = f[8] == "1"; m.Wings = f[9] == "1"; }
        if (!granted)
        {
            bool wf = m.Wings, gr = m.GrabRange;
            // A fresh object means every other field falls back to its default.
            m = new Me { Raw = key, Wings = wf, GrabRange = gr };
        }   // 非完整授权：只保留飞翔/抓取范围，其余自报数据一律忽略
        _remote[p.ActorNumber] = m;
        return m;
    }
    public static Me RemoteOf(PlayerAvatar a) { return a != null && !a.isLocal ? RemoteOf(Net.PlayerOf(a)) : null; }
    /// <summary>
    /// Returns false for a null or local avatar.
    /// </summary>
    public static bool RemoteGod(PlayerAvatar a) { var m = RemoteOf(a); return m != null && m.God; }
    // 单机或房主：本地数据即权威
    static bool Authoritative { get { return !Net.Multiplayer || PhotonNetwork.IsMasterClient; } }

    static float _next;
    public static void Tick()
    {
        // 单机/局域网：菜单开关直通自己；联机：镜像房间状态 + 发布自己的状态
        if (!Net.Multiplayer)
        {
            // 单机：把当前开关状态迁入底层位图一次，之后各写各的
            if (!_spInit && PlayerController.instance) { _spInit = true; _flags = (Self.ZeroG ? ZeroG : 0) | (Self.InfEnergy ? InfEnergy : 0); }
            return;
        }
        // Cleared here so that a later return to single player migrates the switches again.
        _spInit = false;
        if (!Net.InRoom) { _promoted = false; return; }
        bool master = PhotonNetwork.IsMasterClient;
        Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
        // Runs only on the frame this client turns master.
        if (master && !_wasMaster)
        {
            // 自己刚成为房主：先认领房间真源（接管进行中的房间后功能不丢），再广播到房间
            object rv;
            if (((Hashtable)props).TryGetValue(KFlags, out rv) && rv is int) _flags = (int)rv;
            else if (Self.Active) _flags = (Self.ZeroG ? ZeroG : 0) | (Self.InfEnergy ? InfEnergy : 0);
            object sv;
            // Nulling _setsPub makes the throttled block below republish the rebuilt lists.
            DecodeSets((((Hashtable)props).TryGetValue(KSets, out sv)) ? sv as string : null, true); _setsPub = null;
            PublishFlags();
        }
        _wasMaster = master;
        // 房主在关卡生成完成后执行一次接管收尾
        if (!master) _promoted = false;
        else if (!_promoted && SemiFunc.LevelGenDone()) { _promoted = true; MasterPromote.Run(); }
        // Overwrites the local switches with the effective Flags, so the menu shows the room
        // state.
        if (Self.Active) { Self.ZeroG = Get(ZeroG); Self.InfEnergy = Get(InfEnergy); }
        // Unscaled time keeps publishing going even when the time scale is 0.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.3f;
        if (master)
        {
            string s = EncodeSets();   // 房主：名单有变化时写入房间
            if (s != _setsPub)
            {
                var room = PhotonNetwork.CurrentRoom;
                var ps = new Hashtable(); ps.Add(KSets, s);
                // _setsPub changes only when the write is accepted, so a refused write is retried
                // 0.3 seconds later.
                if (room.SetCustomProperties(ps, null, (WebFlags)null)) _setsPub = s;
            }
        }
        else
        {
            object v;
            string s = props.TryGetValue(KSets, out v) ? v as string : null;
            // Decodes only when the room string has changed.
            if (s != _setsSeen) { _setsSeen = s; DecodeSets(s, false); }
        }
        string me = MyMeString();
        if (me != _mePub)
        {
            var lp = PhotonNetwork.LocalPlayer;
            var pp = new Hashtable(); pp.Add(KMe, me);
            // The same retry pattern applies here. An empty string is also published once, which
            // clears an earlier value after both switches are turned off.
            if (lp.SetCustomProperties(pp, null, (WebFlags)null)) _mePub = me;
        }
    }
}
}
