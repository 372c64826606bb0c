/*
 * Tracks which Photon room the local player is in and derives everyone's permissions from room
 * custom properties. The room creator pins its SteamID as owner, and the owner publishes grant and
 * ban tables that every other client decodes on a one-second pass. Tick runs that pass: it detects
 * room changes, announces the local mod version and SteamID, refreshes roles, and republishes
 * dirty tables. It also attaches save names, runs master-client duties (kicking banned players,
 * returning the master role to the owner or handing it to an heir) and keeps the Steam lobby owner
 * in step with the master. Control commands travel as reliable Photon events, which a receiver
 * applies only if a master client with at least Shared role sent them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Steamworks;

namespace HostToolkit
{
    // 联机身份、房间状态和低频控制。
    internal static class Net
    {
        // ---------------- 常量 ----------------
        public const string ModVersion = "1.3.1";

        // 房间自定义属性的键都尽量短
        private const string KOwner  = "hm.o";   // 房主 SteamID 字符串（创建后不变）
        /// <summary>
        /// CancelTransfer and ClearHeirIf overwrite this key with an empty string instead of
        /// removing it, so every reader must treat an empty value as "no heir".
        /// </summary>
        private const string KHeir   = "hm.h";   // 被转交房间的 SteamID 字符串，空 = 没有
        private const string KOwnerName = "hm.on"; // 房主当前显示名；只展示，不参与权限判断
        private const string KGrants = "hm.g";   // 授权表 JSON
        private const string KBans   = "hm.b";   // 封禁表 JSON
        private const string KTruck  = "hm.t";   // 货车锁 bool
        /// <summary>
        /// Written only by the owner in PublishSaveName and read back in AttachSaveName, where it
        /// must equal a save that Saves.Exists accepts.
        /// </summary>
        private const string KSave   = "hm.sv";  // 房主当前联机存档名。
        /// <summary>
        /// HasMod tests only that this key is present, while ModVerOf and HostModVersion also
        /// require the value to be a string.
        /// </summary>
        private const string KVer    = "hm.v";   // 玩家属性里：装了本模组的版本号
        private const string KSid    = "hm.s";   // 玩家属性里：Steam ID

        /// <summary>
        /// OnEvent drops this code unless the sender is the current master client and RoleOf that
        /// sender is at least Shared.
        /// </summary>
        public const byte EvCmd = 147;           // 主机→客户端：低频控制命令
        /// <summary>
        /// The same code also carries Watchdog sync payloads; OnEvent tells them apart by shape,
        /// and only an array whose first two items are strings is treated as a log entry.
        /// </summary>
        public const byte EvLog = 149;           // 客户端→主机：回传一条操作记录



        // 房间状态：null = 未进房间
        private static string _room;
        /// <summary>
        /// Stays null until ReadRoom finds the owner key or the creator pins itself in EnteredRoom;
        /// once set, ReadRoom never overwrites it within the same room.
        /// </summary>
        private static string _pinnedOwner;          // 我看到的房主 SID
        /// <summary>
        /// Set from the return value of SetCustomProperties, so while it is false Tick retries the
        /// announcement every frame.
        /// </summary>
        private static bool _myPropsSet;
        /// <summary>
        /// Consumed only on the owner's one-second pass, where Publish clears it when the write
        /// succeeds.
        /// </summary>
        private static bool _publishDirty;
        /// <summary>
        /// Unscaled time of the next one-second pass; MarkDirty and KeepRoomOnMasterSwitch set it
        /// to zero so the next Tick runs that pass at once.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Throttles SyncSteamLobbyOwner to one check every three seconds of unscaled time.
        /// </summary>
        private static float _nextLobbySync;
        /// <summary>
        /// Spaces out handover steps in MasterDuties by three seconds; KeepRoomOnMasterSwitch
        /// resets it to zero so a fresh master acts on its next pass.
        /// </summary>
        private static float _nextHandover;
        /// <summary>
        /// AttachSaveName does nothing until this becomes true; it is cleared again whenever a room
        /// is entered or left.
        /// </summary>
        private static bool _statsSynced;
        private static bool _ownerSynced;      // 房主回来后是否已先把完整数值同步给他
        /// <summary>
        /// Read by TruckLocked only when Multiplayer is false; in multiplayer the room property is
        /// used instead.
        /// </summary>
        public static bool TruckLockedSp;    // 单机时的货车锁
        /// <summary>
        /// Caches only a non-empty result, so until Steam or the player controller supplies an ID,
        /// every MySid read tries again.
        /// </summary>
        private static string _mySid;        // 缓存的本机 SteamID

        // ---- 联机存档分离 ----
        public const string KInfo = "hm.info";   // 房主发布的详细房间状态：每秒检查，只放大厅需要的文本
        /// <summary>
        /// Cleared in EnteredRoom so the first publish in a new room always writes, even if the
        /// text matches the old room.
        /// </summary>
        private static string _infoSent;         // 已推送的房间信息（没变就不再发，省得每秒白写一次）
        private const string KSaveMeta = "hm.svm";  // 很少变化的存档摘要：名字、队伍、游玩秒数、队名改动标志
        /// <summary>
        /// Lets a changed summary be rewritten at most once per 30 seconds. For example, after a
        /// write at t=100 a summary whose played seconds differ is left alone until t=130, unless
        /// the save name itself changes.
        /// </summary>
        private static float _metaSent;             // 存档摘要最近一次写房间属性的时间
        /// <summary>
        /// Called from outside this class; AttachSaveName waits on the flag it sets.
        /// </summary>
        internal static void MarkStatsSynced() { _statsSynced = true; }

        // 主机下发的本地强制项：只作用在本地玩家上
        public static bool LocalStamina, LocalGod, LocalWdFreeze;
        /// <summary>
        /// Scaled Time.time is used here, unlike the unscaled clock of the room pass. "wdf" sets it
        /// 0.6 seconds ahead when turning on, and to zero when turning off.
        /// </summary>
        public static float LocalWdFreezeUntil; // WatchDog 冻结的本地计时终点。
        /// <summary>
        /// "wdp" sets the position and a 0.5-second window, and "zg" sets a 2.5-second window that
        /// LocalEffectsTick checks against Time.time.
        /// </summary>
        public static Vector3 LocalWdPsiPos; public static float LocalWdPsiUntil, LocalZeroGUntil;

        // ---------------- 身份 ----------------
        public static string MySid
        {
            // Resolves lazily: first the Steam client's own ID, then PlayerController's
            // playerSteamID, and never returns null.
            get
            {
                if (string.IsNullOrEmpty(_mySid))
                {
                    try
                    {
                        // Any exception from the Steam client is swallowed so the PlayerController
                        // fallback below still gets its chance.
                        if (SteamClient.IsValid)
                        {
                            _mySid = SteamClient.SteamId.Value.ToString();
                        }
                    }
                    catch { }

                    if (string.IsNullOrEmpty(_mySid) && PlayerController.instance)
                        _mySid = PlayerController.instance.playerSteamID;
                }

                // An empty string here means no identity yet; Tick holds back its property
                // announcement until this is non-empty.
                return _mySid ?? "";
            }
        }

        public static bool InRoom => PhotonNetwork.InRoom;
        /// <summary>
        /// Multiplayer can be true while InRoom is false, which is why many members check both
        /// before touching room properties.
        /// </summary>
        public static bool Multiplayer => PhotonNetwork.InRoom || SemiFunc.IsMultiplayer();

        /// <summary>房主是否也装了本模组</summary>
        public static bool HostHasMod
        {
            get
            {
                // Outside a room this reports true, so in single player RoomOk depends only on
                // OwnerCanAct.
                if (!Multiplayer || !InRoom) return true;
                Photon.Realtime.Player m = PhotonNetwork.MasterClient;
                return m != null && HasMod(m);
            }
        }

        /// <summary>房主发在 CustomProperties 里的版本号；没装就是空。用来提示"房间版本过低"。</summary>
        public static string HostModVersion
        {
            get
            {
                if (!InRoom) return "";
                Photon.Realtime.Player m = PhotonNetwork.MasterClient;
                // Reads the version from the master client's player properties; a missing or
                // non-string value yields an empty string.
                if (m != null && m.CustomProperties.TryGetValue(KVer, out object v) && v is string s) return s;
                return "";
            }
        }

        /// <summary>房主 SteamID：联机时是钉在房间属性里的房间创建者，单机就是自己。</summary>
        public static string OwnerSid => Multiplayer ? (_pinnedOwner ?? "") : MySid;
        /// <summary>房主的当前显示名，只在展示时使用。</summary>
        public static string OwnerName
        {
            get
            {
                // Only the display name published by the owner; RoleOf never looks at it.
                if (InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KOwnerName, out object v) && v is string n) return n;
                return "?";
            }
        }
        /// <summary>
        /// In multiplayer a missing or non-bool property counts as unlocked.
        /// </summary>
        public static bool TruckLocked => Multiplayer
            ? (InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KTruck, out object v) && v is bool b && b)
            : TruckLockedSp;

        // ---------------- 身份判定 ----------------
        public static Role RoleOf(string sid)
        {
            // Checks run in a fixed order. The pinned owner wins before bans are consulted, so the
            // owner can never be demoted. A ban then beats any grant, and only a grant still valid
            // at Store.Now counts.
            if (string.IsNullOrEmpty(sid)) return Role.Normal;
            if (sid == OwnerSid) return Role.Owner;
            if (RoomBans.ContainsKey(sid)) return Role.Normal;        // 被封的不该出现在房间里，但兜底
            // Level 2 maps to CoOwner and any other level to Shared. For example, a valid grant
            // with Level 1 yields Shared, and one that has expired yields Normal.
            if (RoomGrants.TryGetValue(sid, out Grant g) && g.Valid(Store.Now))
                return g.Level == 2 ? Role.CoOwner : Role.Shared;
            return Role.Normal;
        }
        public static Role MyRole
        {
            get
            {
                // In single player the local user counts as Owner once level generation is done or
                // a player controller exists, and as None before that.
                if (!Multiplayer)
                    return (SemiFunc.LevelGenDone() || PlayerController.instance) ? Role.Owner : Role.None;
                if (!InRoom) return Role.None;
                return RoleOf(MySid);
            }
        }

        /// <summary>能动游戏状态的：单机就是本人；联机要有房主权限</summary>
        public static bool OwnerCanAct =>
            Multiplayer ? (InRoom && MyRole >= Role.CoOwner) : PlayerController.instance;

        /// <summary>是否房主：单机就是本人；联机只有房主</summary>
        public static bool IsRoomOwner => !Multiplayer || MyRole == Role.Owner;

        /// <summary>能操作：有权限 + 房主已装本模组</summary>
        public static bool RoomOk => OwnerCanAct && HostHasMod;

        /// <summary>能否对目标操作：对自己总可以；房主可对任何人；有房主权限的人不能对房主。</summary>
        public static bool CanTarget(string actor, string target)
        {
            // Acting on oneself is always allowed; otherwise the Owner may target anyone, a
            // CoOwner may target anyone but the Owner, and Shared or Normal may target only
            // themselves.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(actor)) return false;
            if (actor == target) return true;
            Role a = RoleOf(actor);
            if (a == Role.Owner) return true;
            if (a != Role.CoOwner) return false;
            return RoleOf(target) != Role.Owner;
        }

        /// <summary>能否复活目标：对自己总可以；对别人要有房主权限</summary>
        public static bool CanRevive(string actor, string target)
        {
            // Unlike CanTarget, a CoOwner may revive the Owner too, because only the actor's role
            // is checked.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(actor)) return false;
            if (actor == target) return true;
            return RoleOf(actor) >= Role.CoOwner;
        }

        /// <summary>共享主机及以上</summary>
        public static bool SharedCanUse => MyRole >= Role.Shared;

        // ---------------- 玩家身份关联 ----------------
        /// <summary>
        /// 取玩家的 Steam ID，作为全局唯一稳定身份。
        /// </summary>
        public static string SidOf(Photon.Realtime.Player p)
        {
            // Tries three sources in order: the Photon UserId if it looks like a SteamID, the
            // avatar's steamID, then the SID the player announced in their own properties.
            if (p == null) return "";

            // 用户身份优先来自 PUN 的 UserId。Steam 模式下它就是 SteamID，是唯一稳定身份。
            string userId = p.UserId;
            // UserId is accepted only in the decimal SteamID form that IsSteamId checks; anything
            // else falls through to the avatar.
            if (IsSteamId(userId)) return userId;

            PlayerAvatar a = AvatarOf(p);

            // 其次用头像上的 steamID。
            if (a && !string.IsNullOrEmpty(a.steamID)) return a.steamID;

            // 不能用昵称兜底：那会让不同玩家共享一个权限/封禁身份。
            if (p.CustomProperties.TryGetValue(KSid, out object v) && v is string s && !string.IsNullOrEmpty(s)) return s;
            // Empty means unknown. MasterDuties skips such players, so an unidentified player is
            // never kicked as banned.
            return "";
        }

        /// <summary>Steam 64 位 ID 的固定十进制形式。</summary>
        private static bool IsSteamId(string s)
        {
            // Accepts 15 to 20 ASCII digits and nothing else; a 17-digit string passes, while one
            // with a sign or a space fails. The numeric range is not checked.
            if (string.IsNullOrEmpty(s) || s.Length < 15 || s.Length > 20) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// Prefers the avatar's own steamID and only then resolves the owning Photon player and
        /// applies the player-based lookup.
        /// </summary>
        public static string SidOf(PlayerAvatar a)
        {
            if (!a) return "";
            if (!string.IsNullOrEmpty(a.steamID)) return a.steamID;
            return SidOf(PlayerOf(a));             // 退回：从 photonView.Owner 拿 photonPlayer 从那里找
        }

        /// <summary>对端装的本模组版本，没装就是空</summary>
        public static string ModVerOf(Photon.Realtime.Player p)
            => p != null && p.CustomProperties.TryGetValue(KVer, out object v) && v is string s ? s : "";

        /// <summary>
        /// Presence of the version key alone counts, whatever its value.
        /// </summary>
        public static bool HasMod(Photon.Realtime.Player p) => p != null && p.CustomProperties.ContainsKey(KVer);

        public static PlayerAvatar AvatarOf(Photon.Realtime.Player p)
        {
            if (p == null) return null;
            // A failing game lookup is turned into null, so callers only need a null check.
            try { return SemiFunc.PlayerAvatarGetFromPhotonPlayer(p); } catch { return null; }
        }
        public static Photon.Realtime.Player PlayerOf(PlayerAvatar a)
        {
            if (!a || !a.photonView) return null;
            return a.photonView.Owner;
        }
        /// <summary>
        /// Linear scan of the room's players; the first player whose SID, or failing that whose
        /// avatar steamID, equals the argument is returned.
        /// </summary>
        public static Photon.Realtime.Player PlayerBySid(string sid)
        {
            if (!InRoom || string.IsNullOrEmpty(sid)) return null;
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                if (SidOf(p) == sid) return p;

                // 兜底：按头像上的 steamID 再认一次
                PlayerAvatar a = AvatarOf(p);
                if (a && a.steamID == sid) return p;
            }
            return null;
        }

        // ---------------- 房间生命周期 ----------------
        /// <summary>每帧调用：检测进出房间</summary>
        public static void Tick()
        {
            // Leaving is detected only when a room was previously recorded, so LeftRoom runs once
            // per departure.
            if (!InRoom)
            {
                if (_room != null) LeftRoom();
                return;
            }

            string room = PhotonNetwork.CurrentRoom.Name;
            // A change of room name triggers a full reset through EnteredRoom, even when moving
            // straight from one room to another.
            if (room != _room) EnteredRoom(room);

            // 把自己的模组版本和身份公布出去；没拿到 ID 或没写成功就下次再试。
            if (!_myPropsSet && !string.IsNullOrEmpty(MySid))
            {
                // Announces the version and SteamID on the local Photon player; other clients read
                // these through HasMod, ModVerOf and SidOf.
                Photon.Realtime.Player me = PhotonNetwork.LocalPlayer;
                Hashtable tb = new Hashtable { { KVer, ModVersion }, { KSid, MySid } };
                _myPropsSet = me.SetCustomProperties(tb);
            }


            // Uses unscaled time so the one-second pass keeps its rate when the game's time scale
            // changes.
            if (UnityEngine.Time.unscaledTime >= _nextTick)
            {
                _nextTick = UnityEngine.Time.unscaledTime + 1f;
                // Reading first means MyRole and the checks below see the latest grants and the
                // pinned owner.
                ReadRoom();
                // Only the pinned owner prunes the stored tables and republishes them.
                if (MyRole == Role.Owner)
                {
                    Store.PruneExpired();
                    if (_publishDirty) Publish();
                }
                // 房主在房间里：公布存档名，回来时接回存档
                if (Multiplayer && MySid == OwnerSid && !string.IsNullOrEmpty(MySid))
                { PublishSaveName(); AttachSaveName(); }
                // 他不在时，接手主机的是被转交的人：由他兜住存档归属
                else if (Multiplayer && PhotonNetwork.IsMasterClient && MyRole >= Role.CoOwner) Saves.EnsureStandIn();
                if (PhotonNetwork.IsMasterClient) MasterDuties();
                // Lobby ownership, the cached lobby heir and the lobby info are refreshed on every
                // pass, after master duties may have changed the master.
                SyncSteamLobbyOwner();
                UpdateLobbyHeir();
                PublishLobbyInfo();
            }
        }

        /// <summary>主机发布"大厅面板要看的状态"：关卡深度、关卡名、房主名、玩家及是否装了本模组。</summary>
        private static void PublishLobbyInfo()
        {
            // Only the master of a visible room publishes.
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.CurrentRoom.IsVisible) return;
            try
            {
                string lvl = ""; int depth = 0;
                if (RunManager.instance)
                {
                    // Depth counts the current level, so zero completed levels shows as depth 1.
                    depth = RunManager.instance.levelsCompleted + 1;
                    Level LevelRef = RunManager.instance.levelCurrent;
                    if (LevelRef) lvl = Lvl.NameOfRaw(LevelRef.name, LevelRef.NarrativeName);
                }
                StringBuilder sb = new StringBuilder();
                // The format is depth|level|owner followed by ;name,flag for each player.
                // Separator characters are blanked out of each field, so three finished levels on
                // level X, owner A, and players B (with the mod) and C (without) give
                // "4|X|A;B,1;C,0".
                sb.Append(depth).Append('|').Append(lvl.Replace("|", " ").Replace(";", " ")).Append('|')
                  .Append(OwnerName.Replace("|", " ").Replace(";", " "));
                foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
                {
                    string nm = (p.NickName ?? "?").Replace("|", " ").Replace(";", " ").Replace(",", " ");
                    sb.Append(';').Append(nm).Append(',').Append(HasMod(p) ? '1' : '0');
                }
                string s = sb.ToString();
                // Identical text is not written again, which avoids a room property write every
                // second.
                if (s == _infoSent) return;
                Room RoomRef = PhotonNetwork.CurrentRoom;
                Hashtable tb = new Hashtable { { KInfo, s } };
                // The sent text is recorded only after a successful write, so a failed write is
                // retried on the next pass.
                if (RoomRef.SetCustomProperties(tb))
                {
                    _infoSent = s;
                    // 房间属性要先登记在"可展示"名单里，大厅才看得见这条键
                    string[] l0 = PhotonNetwork.CurrentRoom.PropertiesListedInLobby ?? Array.Empty<string>();
                    // The key is appended to the lobby-listed property names once, keeping any
                    // names that are already listed.
                    if (Array.IndexOf(l0, KInfo) < 0)
                    {
                        string[] l = new string[l0.Length + 1];
                        l0.CopyTo(l, 0); l[l0.Length] = KInfo;
                        PhotonNetwork.CurrentRoom.SetPropertiesListedInLobby(l);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("[Lobby] 发布房间详情失败: " + e.Message); }
        }

        /// <summary>高频项：独立计时，不占用低频节拍</summary>
        public static void FastTick()
        {
            // Called separately from Tick so Sync keeps its own timing apart from the one-second
            // pass.
            Sync.Tick();
        }

        /// <summary>
        /// Maps a Photon actor number to the unscaled time until which further kicks of that actor
        /// are ignored; cleared in EnteredRoom.
        /// </summary>
        private static readonly Dictionary<int, float> _kickT = new Dictionary<int, float>();
        /// <summary>
        /// Both tables are normally replaced with new dictionaries rather than edited; BanAny is
        /// the exception and edits RoomBans in place.
        /// </summary>
        public static Dictionary<string, Grant> RoomGrants = new Dictionary<string, Grant>();
        public static Dictionary<string, Ban> RoomBans = new Dictionary<string, Ban>();

        private static void EnteredRoom(string name)
        {
            // Every per-room cache is reset before ReadRoom, so nothing from a previous room leaks
            // into role checks.
            _room = name;
            _infoSent = null; 
            _pinnedOwner = null;
            _myPropsSet = false;
            _statsSynced = false;
            _ownerSynced = false;
            _kickT.Clear();
            RoomGrants = new Dictionary<string, Grant>();
            RoomBans = new Dictionary<string, Ban>();
            // May already pin the owner if the room carries the owner key.
            ReadRoom();

            // Only the master with actor number 1, the creator, pins itself, and only when its own
            // SID is already known. The local value is set right away instead of waiting for the
            // property to echo back.
            if (_pinnedOwner == null)
            {
                // 只有房间编号为 1 的主机（房间创建者）才会钉住 hm.o：
                // 房主 SteamID 创建后不变。
                if (PhotonNetwork.IsMasterClient && PhotonNetwork.LocalPlayer.ActorNumber == 1)
                {
                    if (!string.IsNullOrEmpty(MySid))
                    {
                        Room room = PhotonNetwork.CurrentRoom;
                        Hashtable t = new Hashtable { { KOwner, MySid }, { KOwnerName, SteamName() } };
                        room.SetCustomProperties(t);
                        _pinnedOwner = MySid;
                    }
                }
            }

            // 我是房主：进房后把授权表/封禁表发布一次
            if (_pinnedOwner == MySid) _publishDirty = true;
            

            Plugin.Log.LogInfo($"[HostToolkit] 进入房间 {name}，房主={_pinnedOwner ?? "未知"}，我的身份={MyRole}");

            // 诊断：一眼分清是房主没装，还是这边读不到版本
            Photon.Realtime.Player host = PhotonNetwork.MasterClient;
            // Diagnostic logging only; it does not change any state.
            if (host != null)
            {
                string v = host.CustomProperties.TryGetValue(KVer, out object o) && o is string s ? s : "";
                Plugin.Log.LogInfo($"[HostToolkit] 主机={host.NickName}，主机装模组={(HasMod(host) ? "是" : "否")}，主机版本={(string.IsNullOrEmpty(v) ? "未知" : v)}，我是否主机={host.IsLocal}");
            }
        }

        /// <summary>
        /// Per-room state is reset here and the toolkit's other modules are reset too; _infoSent
        /// and _kickT are cleared later, in EnteredRoom.
        /// </summary>
        private static void LeftRoom()
        {
            _room = null;
            _pinnedOwner = null;
            _myPropsSet = false;
            _statsSynced = false;
            _ownerSynced = false;
            RoomGrants = new Dictionary<string, Grant>();
            RoomBans = new Dictionary<string, Ban>();
            // Session-only grants are dropped from Store when the room is left.
            Store.DropSessionGrants();
            Admin.ResetAll();
            Self.ResetAll();
            Fun.ResetAll();
            ZgFx.ResetAll();
            Sync.Reset();
        }

        // 当前 Steam 用户名，取不到就用 Photon 昵称
        private static string SteamName()
        {
            // Steam errors are swallowed so the Photon nickname, or "?", is used instead.
            try { if (SteamClient.IsValid) return SteamClient.Name; } catch { }
            return PhotonNetwork.LocalPlayer?.NickName ?? "?";
        }

        // ---------------- 房间属性：授权表 ----------------
        private static void ReadRoom()
        {
            // 先从房间属性认回房主
            Hashtable p = PhotonNetwork.CurrentRoom.CustomProperties;
            // Only adopts the owner key while nothing is pinned, so a later change to that key in
            // the same room is ignored.
            if (_pinnedOwner == null && p.TryGetValue(KOwner, out object pin) && pin is string pinned
                && !string.IsNullOrEmpty(pinned))
            {
                _pinnedOwner = pinned;
            }

            // The owner copies Store's tables into new dictionaries, so later edits to RoomBans or
            // RoomGrants never change the stored originals.
            if (MyRole == Role.Owner)
            {
                // 房主自己看的是权威版，不从房间属性读回
                RoomGrants = new Dictionary<string, Grant>(Store.Grants);
                RoomBans = new Dictionary<string, Ban>(Store.Bans);
                return;
            }
            // A missing or non-string property is passed to the decoder as null.
            RoomGrants = Store.DecodeGrants(p.TryGetValue(KGrants, out object g) ? g as string : null);
            RoomBans = Store.DecodeBans(p.TryGetValue(KBans, out object b) ? b as string : null);
        }

        /// <summary>
        /// Zeroing _nextTick makes the next Tick run the one-second pass, so the owner publishes
        /// within a frame.
        /// </summary>
        public static void MarkDirty() { _publishDirty = true; _nextTick = 0f; }

        private static void Publish()
        {
            if (!InRoom || MyRole != Role.Owner) return;
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable t = new Hashtable
            {
                { KGrants, Store.EncodeGrants() },
                { KBans,   Store.EncodeBans() },
                { KOwnerName, SteamName() },
            };
            // The flag stays set when the write returns false, so the next owner pass tries again.
            _publishDirty = !room.SetCustomProperties(t);
        }

        // ---------------- 联机存档分离 ----------------
        /// <summary>公布当前联机存档名，供掉线重连接回。</summary>
        private static void PublishSaveName()
        {
            StatsManager s = StatsManager.instance;
            if (!s || string.IsNullOrEmpty(s.saveFileCurrent)) return;
            string name = s.saveFileCurrent;
            // A save name that Saves.ValidName rejects is never written to the room.
            if (!Saves.ValidName(name)) return;                      // 奇怪的名字一律不往房间里写
            string team = s.teamName ?? "R.E.P.O.";
            int played = Mathf.RoundToInt(s.timePlayed);
            // The summary is name|team|seconds|flag. For save s1, team T and 123.6 seconds played
            // with the team name unchanged, it reads "s1|T|124|0"; only the team field has its
            // pipes replaced.
            string meta = name + "|" + team.Replace("|", " ") + "|" + played.ToString()
                + "|" + (s.teamNameChanged ? "1" : "0");  // 第四段：队名是否改过
            bool haveName = InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KSave, out object curSave) && curSave is string roomSave && roomSave == name;
            // The summary counts as current if it matches exactly or was written less than 30
            // seconds ago, so the constantly changing played seconds cause a write at most every
            // 30 seconds.
            bool haveMeta = InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KSaveMeta, out object curMeta) && curMeta is string roomMeta && (roomMeta == meta || UnityEngine.Time.unscaledTime - _metaSent < 30f);
            if (haveName && haveMeta) return;
            // The timestamp is taken before the write, so a failed write also waits out the
            // 30-second window unless the name differs.
            _metaSent = UnityEngine.Time.unscaledTime;
            Room room = PhotonNetwork.CurrentRoom;
            Hashtable t = new Hashtable { { KSave, name }, { KSaveMeta, meta } };
            room.SetCustomProperties(t);
        }
        /// <summary>大厅存档列表用：房间里挂的存档摘要，名字 | 队名 | 已玩秒 | 队名是否改过。</summary>
        internal static bool ReadSaveMeta(out string saveName, out string team, out float played, out bool teamChanged)
        {
            // Outputs are set to their defaults first, so a false return still leaves usable
            // values.
            saveName = ""; team = "R.E.P.O."; played = 0f; teamChanged = false;
            if (!InRoom || !PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KSaveMeta, out object v) || !(v is string s)) return false;
            string[] p = s.Split('|');
            if (p.Length < 4 || !Saves.ValidName(p[0])) return false;
            // A played field that does not parse becomes 0 through TryParse, while the name must
            // still pass ValidName for a true return.
            saveName = p[0]; team = p[1]; float.TryParse(p[2], out played); teamChanged = p[3] == "1"; return true;
        }
        /// <summary>房主回到房间且当前没挂存档时，把房间里记下的存档接回来。
        /// 要等 StatsManager 同步完成之后才做。</summary>
        private static void AttachSaveName()
        {
            // Attaching needs the master role, finished stat sync, no save currently set, and a
            // room save name that exists locally.
            if (!PhotonNetwork.IsMasterClient || !_statsSynced) return;
            StatsManager s = StatsManager.instance;
            if (!s || !string.IsNullOrEmpty(s.saveFileCurrent)) return;
            string want = null;
            // When any of these checks fails nothing happens; Tick calls this again on the next
            // pass.
            if (InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KSave, out object v) && v is string n
                && Saves.Exists(n)) want = n;
            if (want != null)
            {
                if (Saves.Attach(want, out string err))
                {
                    Plugin.Log.LogInfo("[HostToolkit] 房主回到房间，存档接回 " + want);
                    Ui.Toast(L.F("已接回你的存档「{0}」，之后的自动存档会继续写这个存档", want));
                }
                else Plugin.Log.LogWarning("[HostToolkit] 接回存档 " + want + " 失败：" + err);
            }
        }
        // ---------------- 货车锁 ----------------
        public static void SetTruckLocked(bool on)
        {
            // In multiplayer outside a room the call has no effect.
            if (!Multiplayer) { TruckLockedSp = on; return; }
            if (InRoom)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KTruck, on } });
            }
        }

        // ---------------- 操作 ----------------
        /// <summary>房主授权。level：1=共享主机，2=房主权限</summary>
        public static void GrantShared(string sid, string name, int durationIndex, int level = 1)
        {
            // Only the room owner may grant, never to itself, and a non-empty SID is required.
            if (string.IsNullOrEmpty(sid) || sid == OwnerSid || !IsRoomOwner) return;

            // 没装本模组的人收到授权也不会认
            Photon.Realtime.Player tp = PlayerBySid(sid);
            // A target who is not in the room still receives the grant; only a present player
            // without the mod is refused.
            if (tp != null && !HasMod(tp)) { Ui.Toast(L.F("{0} 没装本模组，不能给权限", name)); return; }

            // Granting lifts any stored ban, replaces any earlier grant, and turns every level
            // other than 2 into 1.
            Store.Bans.Remove(sid);
            Store.Grants[sid] = new Grant
            {
                Sid = sid,
                Name = name,
                Expiry = Store.ExpiryFor(durationIndex),
                Level = level == 2 ? 2 : 1,
            };
            // Saving and marking dirty makes the owner republish the tables on the next frame's
            // pass.
            Store.Save();
            MarkDirty();
            // Only the label lookup is clamped to indexes 0 to 6; ExpiryFor receives the index
            // unchanged.
            string d = Store.DurationNames[Mathf.Clamp(durationIndex, 0, 6)];
            if (level == 2)
            {
                // SendCmd ignores a null target, so an absent player just misses the toast. The
                // receiver translates each argument after the first before formatting.
                SendCmd(PlayerBySid(sid), "toastf", new[] { "房主给了你房主权限：{0}", d });
                Ui.Toast(L.F("已给 {0} 房主权限（{1}）", name, L.T(d))); return;
            }
            SendCmd(PlayerBySid(sid), "toastf", new[] { "房主给了你共享主机：{0}", d });
            Ui.Toast(L.F("已给 {0} 共享主机（{1}）", name, L.T(d)));
        }

        public static void RevokeShared(string sid)
        {
            // Nothing happens unless a stored grant exists for the SID.
            if (!IsRoomOwner) return;
            if (Store.Grants.TryGetValue(sid, out Grant g))
            {
                Store.Grants.Remove(sid);
                // Losing the grant also cancels a pending transfer to this player, since
                // HeirPlayer would reject them anyway.
                ClearHeirIf(sid);
                Store.Save();
                MarkDirty();
                if (g.Level == 2) SendCmd(PlayerBySid(sid), "toastf", new[] { "房主取消了你的房主权限" });
                else SendCmd(PlayerBySid(sid), "toastf", new[] { "房主取消了你的共享主机" });
                Ui.Toast(g.Level == 2 ? L.F("已取消 {0} 的房主权限", g.Name) : L.F("已取消 {0} 的共享主机", g.Name));
            }
        }

        /// <summary>
        /// 转交房间：我退出后由对方接管主机和房主权限。对方还没有房主权限就先给他。
        /// </summary>
        public static void TransferRoom(string sid, string name)
        {
            // Needs an owner in a room and a present player with the mod other than the owner.
            if (!IsRoomOwner || !InRoom || string.IsNullOrEmpty(sid) || sid == OwnerSid) return;
            Photon.Realtime.Player tp = PlayerBySid(sid);
            if (tp == null || !HasMod(tp)) { Ui.Toast(L.F("{0} 没装本模组，不能给权限", name)); return; }
            // Granting CoOwner first, with duration index 0, lets HeirPlayer accept the heir
            // because it requires at least CoOwner.
            if (RoleOf(sid) < Role.CoOwner) GrantShared(sid, name, 0, 2);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KHeir, sid } });
            SendCmd(tp, "toastf", new[] { "房主把房间转交给你：房主退出后你会接管主机和房主权限" });
            Ui.Toast(L.F("已把房间转交给 {0}：你退出后他会接管主机和房主权限", name));
            Plugin.Log.LogInfo("[HostToolkit] 转交房间给 " + name + " " + sid);
        }

        public static void CancelTransfer()
        {
            // Only acts when an heir is currently set.
            if (!IsRoomOwner || !InRoom || string.IsNullOrEmpty(HeirSid)) return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KHeir, "" } });
            Ui.Toast(L.T("已取消转交，你退出时房间会解散"));
            Plugin.Log.LogInfo("[HostToolkit] 取消转交房间");
        }

        public static void Kick(Photon.Realtime.Player p)
        {
            // Only the master may kick, and never itself. Repeated kicks of the same actor within
            // three seconds are ignored, which stops the per-second ban sweep from spamming.
            if (p == null || p.IsLocal || !PhotonNetwork.IsMasterClient) return;
            float t;
            if (_kickT.TryGetValue(p.ActorNumber, out t) && UnityEngine.Time.unscaledTime < t) return;
            _kickT[p.ActorNumber] = UnityEngine.Time.unscaledTime + 3f;
            // The game's kick and Photon's connection close sit in separate try blocks, so a
            // failure in one does not skip the other.
            try { NetworkManager.instance?.KickPlayer(p); } catch { }
            try { PhotonNetwork.CloseConnection(p); } catch { }
            Plugin.Log.LogInfo("[HostToolkit] 踢出 " + p.NickName + " " + SidOf(p));
        }

        public static void BanSid(string sid, string name)
        {
            // Writes the authoritative Store tables: the grant is removed, any heir claim cleared,
            // and a timestamped ban stored.
            if (string.IsNullOrEmpty(sid) || sid == OwnerSid) return;
            Store.Grants.Remove(sid);
            ClearHeirIf(sid);
            Store.Bans[sid] = new Ban { Sid = sid, Name = name, Time = Store.Now };
            Store.Save();
            MarkDirty();
            Photon.Realtime.Player p = PlayerBySid(sid);
            if (p != null)
            {
                // The game-level ban is attempted before the kick, and its failure is swallowed.
                try { NetworkManager.instance?.BanPlayer(p); } catch { }
                Kick(p);
            }
            Ui.Toast(L.F("已永久封禁 {0}", name));
        }

        /// <summary>封禁：房主或单机走权威封禁表；其他有权限的人只改房间里的封禁表。</summary>
        public static void BanAny(string sid, string name)
        {
            // The owner, or a single-player user, goes through BanSid; everyone else edits only
            // the room's ban property.
            if (string.IsNullOrEmpty(sid) || sid == OwnerSid) return;
            if (MyRole == Role.Owner || !Multiplayer) { BanSid(sid, name); return; }
            // Store is untouched here. Because the owner's Publish writes Store's ban table to the
            // same key, such a ban lasts only until the owner's next publish.
            RoomBans[sid] = new Ban { Sid = sid, Name = name ?? "?", Time = Store.Now };
            RoomGrants.Remove(sid);
            if (InRoom)
            {
                // The whole in-memory ban table is encoded, so earlier room bans are kept.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KBans, Store.EncodeBans(RoomBans.Values) } });
            }
            Photon.Realtime.Player p = PlayerBySid(sid);
            if (p != null) Kick(p);
            Ui.Toast(L.F("已永久封禁 {0}", name));
        }

        /// <summary>
        /// Removes only the stored ban; the change reaches the room through the next publish.
        /// </summary>
        public static void Unban(string sid)
        {
            if (Store.Bans.Remove(sid))
            {
                Store.Save();
                MarkDirty();
            }
        }

        /// <summary>主机的定时职责：踢掉被封的人；房主回来就先同步数值再归还主机；房主不在就把主机交给被转交的人。</summary>
        private static void MasterDuties()
        {
            // Sweeps the room on each master pass, skipping itself, unidentified players and the
            // owner.
            foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
            {
                if (p.IsLocal) continue;
                string sid = SidOf(p);
                if (!string.IsNullOrEmpty(sid) && sid != OwnerSid && RoomBans.ContainsKey(sid)) Kick(p);
            }

            // Handover steps wait for the three-second timer, and nothing happens without a pinned
            // owner.
            if (UnityEngine.Time.unscaledTime < _nextHandover || string.IsNullOrEmpty(OwnerSid)) return;
            // The owner as master has nothing to hand over.
            if (MyRole == Role.Owner) return;

            Photon.Realtime.Player owner = PlayerBySid(OwnerSid);
            // An owner who is present and has the mod gets the master role back in two passes: one
            // to sync stats, one to switch.
            if (owner != null && HasMod(owner))
            {
                // First pass: push all dictionaries to the owner and wait three seconds. For
                // example, detection at t=10 sets _nextHandover to 13, and the switch happens on
                // the first pass at or after 13.
                if (!_ownerSynced)
                {
                    _ownerSynced = true;
                    _nextHandover = UnityEngine.Time.unscaledTime + 3f;
                    try
                    {
                        if (PunManager.instance) PunManager.instance.SyncAllDictionaries();
                        Plugin.Log.LogInfo("[HostToolkit] 房主回来了，先把完整数值同步给他");
                    }
                    catch (Exception e) { Plugin.Log.LogDebug("owner stat sync: " + e.Message); }
                    return;
                }
                // Second pass: the timer is reset before switching, so a failed switch is retried
                // three seconds later.
                _nextHandover = UnityEngine.Time.unscaledTime + 3f;
                Plugin.Log.LogInfo("[HostToolkit] 房主回到房间，归还主机给 " + owner.NickName);
                Ui.Toast(L.T("房主回来了，主机已归还"));
                PhotonNetwork.SetMasterClient(owner);
                return;
            }

            // With the owner gone, the next return triggers a fresh stat sync before the handover.
            _ownerSynced = false;
            Photon.Realtime.Player keeper = Keeper(null);
            // The master role moves to the heir only when that heir is someone else.
            if (keeper != null && !keeper.IsLocal)
            {
                _nextHandover = UnityEngine.Time.unscaledTime + 3f;
                Plugin.Log.LogInfo("[HostToolkit] 主机移交给被转交的 " + keeper.NickName);
                PhotonNetwork.SetMasterClient(keeper);
            }
        }

        private static void ClearHeirIf(string sid)
        {
            // Only clears the heir when it is exactly this SID.
            if (InRoom && HeirSid == sid)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { KHeir, "" } });
            }
        }

        public static string HeirSid
        {
            get
            {
                // Returns the stored heir SID, or an empty string when none is set or the value is
                // not a string.
                if (InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KHeir, out object v) && v is string s) return s;
                return "";
            }
        }
        private static Photon.Realtime.Player HeirPlayer()
        {
            string s = HeirSid;
            if (string.IsNullOrEmpty(s)) return null;
            Photon.Realtime.Player p = PlayerBySid(s);
            // The heir counts only while present, running the mod, and still holding at least
            // CoOwner; otherwise the result is null.
            return (p != null && HasMod(p) && RoleOf(s) >= Role.CoOwner) ? p : null;
        }
        /// <summary>谁维持房间：房主在且装了本模组就是房主，否则是被转交的人；exclude 不算。</summary>
        public static Photon.Realtime.Player Keeper(Photon.Realtime.Player exclude)
        {
            // The owner takes priority when present, with the mod and not excluded; the heir comes
            // next, and null means nobody can keep the room.
            Photon.Realtime.Player op = PlayerBySid(OwnerSid);
            if (op != null && op != exclude && HasMod(op)) return op;
            // Passing the local player as exclude, as UpdateLobbyHeir does, finds someone else to
            // keep the room.
            Photon.Realtime.Player h = HeirPlayer(); return (h == null || h == exclude) ? null : h;
        }

        /// <summary>
        /// 主机切换时：有人能维持房间就不解散；新主机是自己但不是维持者时，把主机交给维持者。
        /// </summary>
        public static bool KeepRoomOnMasterSwitch(Photon.Realtime.Player newMaster)
        {
            // Returning false tells the caller to let the room dissolve as usual.
            if (!InRoom || string.IsNullOrEmpty(OwnerSid)) return false;
            // Roles are refreshed before choosing, since the master just changed and the tables
            // may be stale.
            ReadRoom();
            Photon.Realtime.Player keeper = Keeper(null);
            if (keeper == null)
            {
                Plugin.Log.LogInfo("[HostToolkit] 主机离开且没有转交房间，按原版解散房间");
                return false;
            }
            string name = keeper.NickName;
            Plugin.Log.LogInfo("[HostToolkit] 主机切换到 " + newMaster?.NickName + "，房间由 " + name + " 维持");
            Ui.Toast(RoleOf(SidOf(keeper)) == Role.Owner ? L.T("房主已接回主机") : L.F("原主机离开，房间由 {0} 接管", name));
            // Zeroed timers make the next Tick run the one-second pass and handover logic at once.
            _nextHandover = 0f; _nextTick = 0f;
            // If this client became master but is not the keeper, it passes the role on right
            // away.
            if (newMaster != null && newMaster.IsLocal && keeper != newMaster) PhotonNetwork.SetMasterClient(keeper);
            return true;
        }

        /// <summary>
        /// 记下我退出时要把 Steam 大厅交给谁（除我之外的维持者）。
        /// </summary>
        private static ulong _lobbyHeir;
        /// <summary>
        /// Recomputed every pass, so the value always reflects the current keeper other than this
        /// client.
        /// </summary>
        private static void UpdateLobbyHeir()
        {
            _lobbyHeir = 0; Photon.Realtime.Player h = Keeper(PhotonNetwork.LocalPlayer);
            // The keeper's SID must parse as an unsigned integer; otherwise zero stays, meaning no
            // handover.
            if (h != null && !h.IsLocal && ulong.TryParse(SidOf(h), out ulong v)) _lobbyHeir = v;
        }

        /// <summary>
        /// 退出 Steam 大厅前：有接手的人就把大厅所有者交给他再离开，让房间继续可加入。
        /// 返回 true 表示已经替游戏处理完离开大厅。
        /// </summary>
        public static bool BeforeLeaveLobby(SteamLobbyManager slm)
        {
            // The cached heir is used up at once, so a second call in the same exit finds zero.
            ulong heir = _lobbyHeir;
            _lobbyHeir = 0;
            // Returns false, leaving the game to handle the exit, unless there is an heir and this
            // Steam client owns a valid current lobby.
            if (heir == 0 || !slm || !SteamClient.IsValid || !slm.currentLobby.Id.IsValid || !slm.currentLobby.IsOwnedBy(SteamClient.SteamId))
                return false;
            Plugin.Log.LogInfo("[HostToolkit] 退出房间：Steam 大厅交给 " + heir + "，保留大厅信息让房间继续可加入");
            // Ownership moves before leaving, so the lobby survives this client's departure.
            slm.currentLobby.Owner = new Steamworks.Friend(heir);
            // The reflection call is wrapped so a missing type or method cannot stop the exit.
            try { R.Call(AccessTools.Field(AccessTools.TypeByName("PlatformManager"), "instance")?.GetValue(null), "CancelAuthTicket"); } catch { }
            slm.currentLobby.Leave();
            // The manager is reset to its no-lobby state by hand, since returning true means the
            // game's own leave routine is skipped.
            slm.currentLobby = slm.noLobby;
            slm.UpdateSteamFriendGrouping(slm.noLobby);
            try
            {
                // Clears DiscordManager's activityParty field through reflection, with any failure
                // swallowed.
                if (DiscordManager.instance)
                    AccessTools.Field(typeof(DiscordManager), "activityParty")?.SetValue(DiscordManager.instance, null);
            }
            catch { }
            // True tells the caller that leaving the lobby has already been handled.
            return true;
        }

        /// <summary>
        /// 我不是主机却还拥有 Steam 大厅时，把大厅所有者交给当前主机。
        /// </summary>
        private static void SyncSteamLobbyOwner()
        {
            // Runs at most every three seconds, separate from the one-second pass.
            if (UnityEngine.Time.unscaledTime < _nextLobbySync) return;
            _nextLobbySync = UnityEngine.Time.unscaledTime + 3f;
            try
            {
                SteamLobbyManager slm = SteamLobbyManager.instance;
                // Only acts when this client still owns the Steam lobby but is no longer the
                // Photon master.
                if (!slm || !SteamClient.IsValid || !slm.currentLobby.Id.IsValid || !slm.currentLobby.IsOwnedBy(SteamClient.SteamId)
                    || PhotonNetwork.IsMasterClient) return;
                // A master SID that does not parse, or parses to zero, leaves the lobby owner
                // unchanged.
                if (ulong.TryParse(SidOf(PhotonNetwork.MasterClient), out ulong v) && v != 0)
                {
                    slm.currentLobby.Owner = new Steamworks.Friend(v);
                    Plugin.Log.LogInfo("[HostToolkit] Steam 大厅所有者转给当前主机 " + PhotonNetwork.MasterClient.NickName);
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("lobby sync: " + e.Message); }
        }

        // ---------------- 命令通道 ----------------
        /// <summary>
        /// 给某个玩家发一条命令；发给自己就直接执行。
        /// </summary>
        public static void SendCmd(Photon.Realtime.Player target, string cmd, object arg)
        {
            if (target == null || !InRoom) return;
            if (target.IsLocal) { ApplyCmd(cmd, arg); return; }   // 自己给自己的，直接落地，不走网络
            // Sent reliably and only to the target's actor number.
            PhotonNetwork.RaiseEvent(EvCmd, new object[] { cmd, arg },
                new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } }, SendOptions.SendReliable);
        }

        /// <summary>
        /// 收到的自定义事件按编号分流；控制命令只认有权限的主机发来的。
        /// </summary>
        public static void OnEvent(EventData ev)
        {
            // Dispatch is by event code; all codes not listed here, and command events outside a
            // room, are ignored.
            if (ev.Code == Act.EvReq) { Act.OnEvent(ev); return; }
            // 操作记录回传：[操作人 SID, 记录文本]，按本机看到的名字入账
            if (ev.Code == EvLog)
            {
                // A log entry is two strings, SID and text. The name comes from the avatar, then
                // the nickname, then "?".
                if (ev.CustomData is object[] lg && lg.Length >= 2 && lg[0] is string ss && lg[1] is string tt)
                {
                    Photon.Realtime.Player av = PlayerBySid(ss);
                    PlayerAvatar pa = av != null ? AvatarOf(av) : null;
                    ActLog.Add(ss, pa ? pa.playerName : (av != null ? av.NickName : "?"), tt);
                }
                else Watchdog.OnRemoteEvent(ev);   // 同号的看门狗同步 [key, flags, …]
                return;
            }
            if (ev.Code == Act.EvFun) { Act.OnFunEvent(ev); return; }
            if (ev.Code == Watchdog.EvInput) { Watchdog.OnRemoteEvent(ev); return; }
            if (ev.Code != EvCmd || !InRoom) return;
            // Commands count only from the current master whose SID holds at least Shared role, so
            // a master without a grant cannot drive other clients.
            Photon.Realtime.Player sender = PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender);
            if (sender == null || !sender.IsMasterClient || RoleOf(SidOf(sender)) < Role.Shared) return;
            if (ev.CustomData is not object[] d || d.Length < 2 || d[0] is not string cmd) return;
            ApplyCmd(cmd, d[1]);
        }

        /// <summary>真正执行一条（来自主机或自己）</summary>
        private static void ApplyCmd(string cmd, object arg)
        {
            // Unknown command names are ignored without error.
            switch (cmd)
            {
                case "toast":    Ui.Toast(arg as string ?? ""); break;
                // The first element is the format and the rest are translated before use; for
                // example, {"fmt {0}", "x"} shows L.F("fmt {0}", L.T("x")).
                case "toastf":   { string[] a = arg as string[]; if (a != null && a.Length > 0) Ui.Toast(L.F(a[0], a.Skip(1).Select(x => (object)L.T(x)).ToArray())); } break;
                case "stam":     LocalStamina = arg is bool b && b; break;
                case "fx":       Fire.ShowRemote(arg as object[]); break;
                case "zg":       LocalZeroGUntil = UnityEngine.Time.time + 2.5f; break;
                // Turning on starts a 0.6-second window, and turning off zeroes it.
                case "wdf":      { LocalWdFreeze = arg is bool w && w; LocalWdFreezeUntil = LocalWdFreeze ? UnityEngine.Time.time + 0.6f : 0f; } break;
                case "wdp":      if (arg is Vector3 pos) { LocalWdPsiPos = pos; LocalWdPsiUntil = UnityEngine.Time.time + 0.5f; } break;
                case "funfx":    Fun.FxApply(arg as object[]); break;
                // God mode is reapplied every frame by LocalEffectsTick while on, so turning it
                // off must clear the player's flag once here.
                case "god":
                    LocalGod = arg is bool g && g;
                    if (!LocalGod)
                    {
                        PlayerAvatar a = PlayerAvatar.instance;
                        if (a && a.playerHealth) a.playerHealth.godMode = false;
                    }
                    break;
            }
        }

        /// <summary>每帧调用：本机强制项真正作用在本地玩家上（只管自己，不发网络）</summary>
        public static void LocalEffectsTick()
        {
            Watchdog.LocalEffectTick();
            PlayerController pc = PlayerController.instance;
            // Keeps energy at its starting value every frame while forced stamina is on.
            if (pc && LocalStamina) pc.EnergyCurrent = pc.EnergyStart;
            // Applies anti-gravity each frame until the window set by "zg" runs out.
            if (pc && UnityEngine.Time.time < LocalZeroGUntil) pc.AntiGravity(0.3f);
            // Only ever sets godMode to true here; switching it off happens in ApplyCmd.
            if (LocalGod)
            {
                PlayerAvatar a = PlayerAvatar.instance;
                if (a && a.playerHealth) a.playerHealth.godMode = true;
            }
        }
    }
}
