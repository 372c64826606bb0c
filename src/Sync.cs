/*
 * Keeps shared settings consistent inside a Photon room. The master client, or a single-player
 * game, is authoritative: it owns _flags and the Admin sets and writes them to room properties,
 * while other clients read those properties back. Each player also publishes its own option string
 * under hm.me, and RemoteOf parses and caches other players' strings per actor number. Tick drives
 * all of this: on becoming master it adopts the room's current state, then every 0.3 seconds it
 * publishes or reads whatever changed. Reset clears the cached state.
 */
using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// 房间内的设置同步，朋友进房立刻一致，中途进来也补到。
    ///
    /// 三份状态各走各的路：
    ///   - 全广播开关 → 房间属性 hm.f (位标志)
    ///   - 名单 → 房间属性 hm.ps (','分隔 SteamID, '|'分隔各集合)
    ///   - 玩家自身的选项 → 自己的 CustomProperties hm.me，远端读属性
    ///
    /// 只在设置变了才写，避免每帧推一次。
    /// </summary>
    internal static class Sync
    {
        private const string KFlags = "hm.f";
        private const string KSets = "hm.ps";
        private const string KMe = "hm.me";
        /// <summary>
        /// This set is read through Admin's screamer methods instead of SetAt, and DecodeSets never
        /// writes it back into Admin.
        /// </summary>
        internal const int ScreamerSet = 7;

        /// <summary>
        /// Bit flags combined into _flags. For example, ZeroG|InfEnergy is 3.
        /// </summary>
        public const int ZeroG = 1, InfEnergy = 2, ValWeightless = 4, ValIndestructible = 8;

        private static int _flags;
        /// <summary>
        /// Remembers the previous Tick's master state so the hand-over block runs only on the
        /// transition.
        /// </summary>
        private static bool _wasMaster;
        /// <summary>
        /// The set view used by non-authoritative clients, keyed by set index.
        /// </summary>
        private static readonly Dictionary<int, HashSet<string>> _mirror = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// Parsed options cached per actor number and reused while the raw string is unchanged.
        /// </summary>
        private static readonly Dictionary<int, Me> _remote = new Dictionary<int, Me>();
        private static bool _spInit;
        private static float _next;

        /// <summary>
        /// Outside multiplayer the local copy always counts as authoritative.
        /// </summary>
        private static bool Authoritative { get { return !Net.Multiplayer || PhotonNetwork.IsMasterClient; } }

        public static int Flags
        {
            get
            {
                if (Authoritative) return _flags;
                object v;
                // A missing or non-int room value reads as 0.
                return (Net.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KFlags, out v) && v is int) ? (int)v : 0;
            }
        }

        public static bool Get(int bit) { return (Flags & bit) != 0; }

        public static void SetFlag(int bit, bool on)
        {
            // For example, with _flags 3, SetFlag(InfEnergy, false) gives 1. An unchanged value
            // returns early without publishing.
            int next = on ? (_flags | bit) : (_flags & ~bit);
            if (next == _flags) return;
            _flags = next;
            PublishFlags();
        }

        private static void PublishFlags()
        {
            // Only the master writes. On other clients _flags changes locally, but Flags ignores
            // it there.
            if (Net.InRoom && PhotonNetwork.IsMasterClient)
            {
                Room room = PhotonNetwork.CurrentRoom;
                var p = new Hashtable();
                p.Add(KFlags, _flags);
                room.SetCustomProperties(p);
            }
        }

        public static void Reset()
        {
            // Nulling the published and seen strings makes the next Tick republish or decode
            // again.
            _flags = 0; _wasMaster = false; _setsPub = null; _setsSeen = null; _mePub = null;
            _mirror.Clear();
            _remote.Clear();
            World.Forget();
        }

        // ---------- 名单 ----------

        public const int SetCount = 12;
        /// <summary>Watchdog.PunishIdx: 电击 (Admin set 10), 永久翻滚 (1), 翻滚无人机 (9), 冲击 (11), 锁在面前 (6).</summary>
        public const int MoonHit = 10, MoonRoll = 1, FxRoll = 9, FxUp = 11, FxPin = 6;

        /// <summary>
        /// Ensures MasterPromote.Run happens once per stretch of being master.
        /// </summary>
        private static bool _promoted;

        public static bool Has(int set, string sid)
        {
            if (string.IsNullOrEmpty(sid)) return false;
            // Authoritative clients read Admin directly; everyone else reads the decoded mirror.
            if (Authoritative) return set == ScreamerSet ? Admin.HasScreamerSid(sid) : Admin.SetAt(set).Contains(sid);
            HashSet<string> s;
            return _mirror.TryGetValue(set, out s) && s.Contains(sid);
        }

        /// <summary>
        /// Always produces 12 segments joined by 11 '|'. For example, set 0 = {a,b} with the others
        /// empty gives "a,b" followed by 11 '|'.
        /// </summary>
        private static string EncodeSets()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < SetCount; i++)
            {
                if (i > 0) sb.Append('|');
                IEnumerable<string> parts = i == ScreamerSet ? Admin.ScreamerSids() : Admin.SetAt(i);
                bool firstJoin = true;
                foreach (string v in parts) { if (!firstJoin) sb.Append(','); sb.Append(v); firstJoin = false; }
            }
            return sb.ToString();
        }

        private static void DecodeSets(string s, bool intoAdmin)
        {
            // The mirror is cleared even for an empty string. Admin is left alone in that case
            // because the method returns before clearing it.
            _mirror.Clear();
            if (string.IsNullOrEmpty(s)) return;
            string[] sets = s.Split('|');
            if (intoAdmin)
            {
                for (int i = 0; i < SetCount; i++) if (i != ScreamerSet) Admin.SetAt(i).Clear();
            }
            // Segments past SetCount are ignored. Sets beyond a shorter string stay cleared in
            // Admin and absent from the mirror.
            for (int i = 0; i < sets.Length && i < SetCount; i++)
            {
                var h = new HashSet<string>();
                foreach (string id in sets[i].Split(',')) if (id.Length > 0) h.Add(id);
                _mirror[i] = h;
                if (intoAdmin && i != ScreamerSet)
                    foreach (string sid in h) Admin.SetAt(i).Add(sid);
            }
        }

        // ---------- 玩家自身的选项 ----------

        private static string _setsPub, _setsSeen, _mePub;

        /// <summary>
        /// Builds 11 comma fields: God, NoAggro, NoRecoil, NoShake, AutoFire, Bullets, Stiff, grab
        /// range, grab strength, Wings and Ghost. When Self is not Active, only God, grab range,
        /// Wings and Ghost carry real values, and the rest are fixed defaults.
        /// </summary>
        private static string MyMeString()
        {
            // 没开过任何相关选项就是空串。
            if (Self.Active)
                return (Self.God ? "1" : "0") + "," + (Self.NoAggro ? "1" : "0") + ","
                     + (Self.NoRecoil ? "1" : "0") + "," + (Self.NoShake ? "1" : "0") + ","
                     + (Self.AutoFire ? "1" : "0") + "," + Self.Bullets + ","
                     + (Self.Stiff ? "1" : "0") + "," + (Self.InfGrabRange ? "1" : "0") + ","
                     + (Self.InfGrabStrength ? "1" : "0") + "," + (Self.Wings ? "1" : "0") + "," + (Self.Ghost ? "1" : "0");
            if (!Self.God && !Self.Wings && !Self.InfGrabRange && !Self.Ghost) return "";
            return (Self.God ? "1" : "0") + ",0,0,0,0,1,0," + (Self.InfGrabRange ? "1" : "0") + ",0," + (Self.Wings ? "1" : "0")
                 + "," + (Self.Ghost ? "1" : "0");
        }

        public sealed class Me
        {
            public bool God, NoAggro, NoRecoil, NoShake, AutoFire, Stiff, GrabRange, GrabStrength, Wings, Ghost;
            public string Raw;
            public int Bullets = 1;
        }

        public static Me RemoteOf(Player p)
        {
            if (p == null || p.IsLocal || !Net.InRoom) return null;
            bool admin = Net.RoleOf(Net.SidOf(p)) >= Role.CoOwner;
            object vv;
            if (!p.CustomProperties.TryGetValue(KMe, out vv)) return null;
            var v = vv as string;
            if (string.IsNullOrEmpty(v)) return null;
            // The admin suffix is part of the cache key, so a role change forces a re-parse even
            // when the string is the same.
            string raw = v + (admin ? "|1" : "|0");
            Me hit;
            if (_remote.TryGetValue(p.ActorNumber, out hit) && hit.Raw == raw) return hit;
            string[] f = v.Split(',');
            var me = new Me { Raw = raw };
            // Fields are read in groups of 6, 10 and 11, and a shorter string leaves the later
            // options false. A bad bullet count parses to 0 and is clamped up to 1.
            if (f.Length >= 6)
            {
                me.God = f[0] == "1"; me.NoAggro = f[1] == "1"; me.NoRecoil = f[2] == "1";
                me.NoShake = f[3] == "1"; me.AutoFire = f[4] == "1";
                int.TryParse(f[5], out me.Bullets);
                me.Bullets = Mathf.Clamp(me.Bullets, 1, 50);
            }
            if (f.Length >= 10)
            {
                me.Stiff = f[6] == "1"; me.GrabRange = f[7] == "1";
                me.GrabStrength = f[8] == "1"; me.Wings = f[9] == "1";
            }
            if (f.Length >= 11) me.Ghost = f[10] == "1";
            // 不是管理者的话只保留翅膀、抓取距离、无敌和幽灵这几项。
            if (!admin) { bool w = me.Wings, r = me.GrabRange, g = me.God, gh = me.Ghost; me = new Me { Raw = raw, Wings = w, GrabRange = r, God = g, Ghost = gh }; }
            _remote[p.ActorNumber] = me;
            return me;
        }

        /// <summary>
        /// Null and local avatars give null.
        /// </summary>
        public static Me RemoteOf(PlayerAvatar a) { return a && !a.isLocal ? RemoteOf(Net.PlayerOf(a)) : null; }

        public static bool RemoteGod(PlayerAvatar a) { Me m = RemoteOf(a); return m != null && m.God; }

        // ---------- 发送 ----------

        public static void Tick()
        {
            if (!Net.Multiplayer)
            {
                // In single player, flags are seeded once from Self as soon as a PlayerController
                // exists.
                if (!_spInit && PlayerController.instance) { _spInit = true; Sync._flags = (Self.ZeroG ? ZeroG : 0) | (Self.InfEnergy ? InfEnergy : 0); }
                return;
            }
            _spInit = false;
            // Leaving the room clears _promoted so the hand-over runs again as master of the next
            // room.
            if (!Net.InRoom) { _promoted = false; return; }

            bool master = PhotonNetwork.IsMasterClient;
            ExitGames.Client.Photon.Hashtable room = PhotonNetwork.CurrentRoom.CustomProperties;

            // On becoming master, adopts the room's existing flags, falling back to Self when
            // Active. It then loads the room's sets into Admin and republishes; if the room has no
            // sets, the local Admin lists survive.
            if (master && !_wasMaster)
            {
                object f;
                if (room.TryGetValue(KFlags, out f) && f is int) _flags = (int)f;
                else if (Self.Active) _flags = (Self.ZeroG ? ZeroG : 0) | (Self.InfEnergy ? InfEnergy : 0);
                object ps; DecodeSets(room.TryGetValue(KSets, out ps) ? ps as string : null, true);
                Sync._setsPub = null; // 第一次一定把本地名单发出去，中途进主机也一样
                PublishFlags();
            }
            _wasMaster = master;

            // 成为主机且关卡生成完毕后执行一次接管处理。
            if (!master) _promoted = false;
            else if (!_promoted && SemiFunc.LevelGenDone()) { _promoted = true; MasterPromote.Run(); }

            // 本地按共享开关应用
            if (Self.Active) { Self.ZeroG = Get(ZeroG); Self.InfEnergy = Get(InfEnergy); }

            // 每 0.3 秒检查一次：名单主机推、其余照搬；自己的选项合并成一条，变了才推。
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps the 0.3 second rhythm independent of Time.timeScale.
            _next = Time.unscaledTime + 0.3f;
            if (master)
            {
                string ps = EncodeSets();
                if (ps != _setsPub)
                {
                    Room r1 = PhotonNetwork.CurrentRoom;
                    Hashtable p1 = new Hashtable();
                    p1.Add(KSets, ps);
                    // The published string is recorded only when the write is accepted, so a
                    // refused write is retried at the next interval.
                    if (r1.SetCustomProperties(p1)) _setsPub = ps;
                }
            }
            else
            {
                object ps;
                string cur = room.TryGetValue(KSets, out ps) ? ps as string : null;
                // Decodes only when the room string changed since the last look.
                if (cur != _setsSeen) { _setsSeen = cur; DecodeSets(cur, false); }
            }

            string mine = MyMeString();
            if (mine != Sync._mePub)
            {
                Player me = PhotonNetwork.LocalPlayer;
                var p = new Hashtable();
                p.Add(KMe, mine);
                // An empty string is published as well, so turning every option off clears what
                // others see.
                if (me.SetCustomProperties(p)) Sync._mePub = mine;
            }
        }
    }
}
