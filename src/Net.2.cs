/*
 * Tracks who owns a Photon room and which players hold shared or co-owner rights, and publishes
 * that state through room and player custom properties so every client computes the same role
 * table. Tick polls for room entry or exit, writes the local player's mod version and Steam ID
 * once, and about once per second rereads the room. In the same pass the owner prunes and
 * republishes its grant and ban lists, and the master client kicks banned players and hands
 * mastership back to the owner or to the highest-ranked shared player. KeepRoomOnMasterSwitch and
 * BeforeLeaveLobby keep the room and its Steam lobby alive when the master leaves. SendCmd and
 * OnEvent carry small commands from the master to single clients, and LocalEffectsTick reapplies
 * their effects each time it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace HostToolkit;

// 联机身份 / 权限矩阵 / 主机移交。全局状态用 Room.CustomProperties 广播。
internal static class Net
{
    /// <summary>
    /// Published under KVer, but HasMod only checks that the key exists, so the version value
    /// itself is never compared.
    /// </summary>
    public const string ModVersion = "1.0.7";

    // ---- CustomProperties 键 ----
    const string KOwner = "hm.o";     // 房主的 steamID
    /// <summary>
    /// Owner's display name, written when the room is created and again on every Publish, and read
    /// back by OwnerName.
    /// </summary>
    const string KOwnerName = "hm.on";
    /// <summary>
    /// Filled by Store.EncodeGrants on the owner, and decoded by every other client in ReadRoom.
    /// </summary>
    const string KGrants = "hm.g";    // 共享层名单，房主写入
    const string KBans = "hm.b";      // 封禁名单
    const string KTruck = "hm.t";     // 卡车封锁
    const string KVer = "hm.v";       // 我装了这个 mod
    const string KSid = "hm.s";       // 我的 steamID

    public const byte EvCmd = 147;   // 主机→客户端 的事件码

    static string _room;     // 进房间名
    /// <summary>
    /// Set once per room from the first non-empty KOwner value and kept until leaving, so later
    /// changes to that property are not picked up.
    /// </summary>
    static string _pinnedOwner;
    /// <summary>
    /// Becomes true only when SetCustomProperties reports success, so a failed write is retried on
    /// the next Tick.
    /// </summary>
    static bool _myPropsSet;
    static bool _publishDirty;
    /// <summary>
    /// Throttle deadlines in unscaled time: the main tick runs every 1 s, the lobby sync every 3 s,
    /// and handovers at most every 3 s.
    /// </summary>
    static float _nextTick;
    static float _nextLobbySync;
    static float _nextHandover;
    /// <summary>
    /// Maps an actor number to the time until which repeat kicks of that actor are ignored; cleared
    /// when entering a room.
    /// </summary>
    static readonly Dictionary<int, float> _kickT = new Dictionary<int, float>();

    // 卡车封锁在单机下不走房间属性（没有房间），落到本地缓存
    public static bool TruckLockedSp;

    // ---- 身份 ----
    static string _mySid;
    /// <summary>
    /// Cached after the first non-empty result: the Steam client is tried first, then the local
    /// PlayerController. Returns "" rather than null until known, so callers test with
    /// IsNullOrEmpty.
    /// </summary>
    public static string MySid
    {
        get
        {
            if (string.IsNullOrEmpty(_mySid))
            {
                // Steam client errors, such as an uninitialised client, are swallowed so the
                // fallback below still runs.
                try { if (SteamClient.IsValid) _mySid = SteamClient.SteamId.Value.ToString(); }
                catch { }
                if (string.IsNullOrEmpty(_mySid) && PlayerController.instance)
                    _mySid = PlayerController.instance.playerSteamID;
            }
            return _mySid ?? "";
        }
    }

    static ulong _lobbyHeir; // 本人离房后应交给 Steam 大厅拥有者的下一位共享层 SteamID

    // ---- 主机发来的本地效果 ----
    public static bool LocalStamina;
    public static bool LocalGod;
    /// <summary>
    /// Expressed in scaled Time.time, and compared against it in LocalEffectsTick.
    /// </summary>
    public static float LocalZeroGUntil;

    public static bool InRoom => PhotonNetwork.InRoom;
    /// <summary>
    /// Can be true before a room is joined; role checks then fall through to Role.None via InRoom.
    /// </summary>
    public static bool Multiplayer => SemiFunc.IsMultiplayer();

    // 房主 SteamID：创建者自己写入的，房间里所有人都看同一份
    public static string OwnerSid => Multiplayer ? (_pinnedOwner ?? "") : MySid;

    public static string OwnerName
    {
        get
        {
            // Returns "?" outside a room or when the property is missing or not a string.
            if (InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KOwnerName, out var o) && o is string s)
                return s;
            return "?";
        }
    }

    // ---- 角色表 ----
    public static Dictionary<string, Grant> RoomGrants = new Dictionary<string, Grant>();
    public static Dictionary<string, BanEntry> RoomBans = new Dictionary<string, BanEntry>();

    // 卡车封锁：联机时走房间属性，单机落到本地缓存。
    public static bool TruckLocked
    {
        get
        {
            // Single player has no room properties, so the local cache answers.
            if (!Multiplayer) return TruckLockedSp;
            return InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(KTruck, out var v)
                   && v is bool b && b;
        }
    }

    // ---------------------------------------------------------------
    // 权限矩阵
    // ---------------------------------------------------------------
    public static Role RoleOf(string sid)
    {
        // The order matters: an empty sid is Normal, and the owner is matched before bans so the
        // owner can never be banned out. A ban then beats any grant. A grant counts only while
        // Valid at Store.Now; for example, an unexpired level-2 grant gives CoOwner, but the same
        // sid on the ban list gives Normal.
        if (string.IsNullOrEmpty(sid)) return Role.Normal;
        if (sid == OwnerSid) return Role.Owner;
        if (RoomBans.ContainsKey(sid)) return Role.Normal;  // 封禁压过一切，包括期限内的权限
        if (RoomGrants.TryGetValue(sid, out var g) && g.Valid(Store.Now))
            return g.Level == 2 ? Role.CoOwner : Role.Shared;
        return Role.Normal;
    }

    public static Role MyRole
    {
        get
        {
            if (!Multiplayer)
            {
                // 单机：只要主机已经建好，自己就是主机
                return SemiFunc.LevelGenDone() || PlayerController.instance ? Role.Owner : Role.None;
            }
            // In multiplayer but outside a room, nobody has a role.
            return InRoom ? RoleOf(MySid) : Role.None;
        }
    }

    // 房主权限 = 本人是房主 / 被给了房主权限
    public static bool OwnerCanAct
    {
        get
        {
            // Uses Unity's implicit object-to-bool conversion, so this is true only while the
            // controller exists.
            if (!Multiplayer) return PlayerController.instance;
            // Relies on the Role ordering, so both Owner and CoOwner pass.
            return InRoom && MyRole >= Role.CoOwner;
        }
    }

    // 仅真房主可写共享层
    public static bool IsRoomOwner => !Multiplayer || MyRole == Role.Owner;

    // 作用者 actor 能不能对 target 执行治疗 / 传送 / 物资类操作。
    // 权限表只有两档 (1 共享 / 2 房主权限)，这里只约束「对别人」——
    // 自己永远可以。
    public static bool CanTarget(string actor, string target)
    {
        if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(actor)) return false;
        if (actor == target) return true;
        // Example: a CoOwner may act on a Shared or Normal player but not on another CoOwner or
        // the Owner. A Shared actor can act only on themselves, through the check above.
        var r = RoleOf(actor);
        if (r == Role.Owner) return true;
        // 房主权限只能作用于比自己低的人
        return r == Role.CoOwner && RoleOf(target) < Role.CoOwner;
    }

    // 共享主机及以上可用
    public static bool SharedCanUse => MyRole >= Role.Shared;

    public static string SidOf(Player p)
    {
        if (p == null) return "";
        // 先认化身上的 steamID，化身还没有时才退到本人写入的属性
        var a = AvatarOf(p);
        // A live avatar's steamID wins; the KSid property written in Tick is only a fallback.
        if (a && !string.IsNullOrEmpty(a.steamID)) return a.steamID;
        if (p.CustomProperties.TryGetValue(KSid, out var v) && v is string s && !string.IsNullOrEmpty(s))
            return s;
        return "";
    }

    public static string SidOf(PlayerAvatar a)
    {
        if (!a) return "";
        // When the avatar has no steamID yet, the photon owner's properties are tried through
        // SidOf(Player).
        if (!string.IsNullOrEmpty(a.steamID)) return a.steamID;
        return SidOf(PlayerOf(a));
    }

    public static bool HasMod(Player p) => p != null && p.CustomProperties.ContainsKey(KVer);

    public static PlayerAvatar AvatarOf(Player p)
    {
        if (p == null) return null;
        // Lookup errors are turned into null, the same as "no avatar".
        try { return SemiFunc.PlayerAvatarGetFromPhotonPlayer(p); }
        catch { return null; }
    }

    public static Player PlayerOf(PlayerAvatar a) =>
        a && a.photonView ? a.photonView.Owner : null;

    public static Player PlayerBySid(string sid)
    {
        // Linear scan of the player list; returns null outside a room or when nobody matches.
        if (!InRoom || string.IsNullOrEmpty(sid)) return null;
        foreach (var p in PhotonNetwork.PlayerList)
            if (SidOf(p) == sid) return p;
        return null;
    }

    // ---------------------------------------------------------------
    // 心跳：属性广播、房主补写、主机代管状态机
    // ---------------------------------------------------------------
    public static void Tick()
    {
        // Leaving is detected by polling: the first call outside a room after having been in one
        // resets all room state.
        if (!InRoom)
        {
            if (_room != null) LeftRoom();
            return;
        }

        var name = PhotonNetwork.CurrentRoom.Name;
        // Also catches a direct move from one room to another, because the name changes.
        if (name != _room) EnteredRoom(name);

        // 写本人身份（一次）
        if (!_myPropsSet && !string.IsNullOrEmpty(MySid))
        {
            var p = PhotonNetwork.LocalPlayer;
            var h = new ExitGames.Client.Photon.Hashtable
            {
                { KVer, ModVersion }, { KSid, MySid },
            };
            // Mod version and Steam ID are written together, so another client that sees KVer can
            // also resolve this player's ID.
            _myPropsSet = p.SetCustomProperties(h);
        }

        // Everything below runs at most once per second; MarkDirty and KeepRoomOnMasterSwitch set
        // _nextTick to 0 to force the next call through.
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 1f;
        ReadRoom();

        // 房主清理到期权限并广播名单
        if (MyRole == Role.Owner)
        {
            // Only the owner prunes expired grants before publishing, because other clients only
            // mirror the room lists.
            Store.PruneExpired();
            if (_publishDirty) Publish();
        }

        // 主机（master）代管：踢封禁的人、把主机交还房主或交给共享主机
        if (PhotonNetwork.IsMasterClient) MasterDuties();

        // Steam 大厅所有者也跟着走
        SyncSteamLobbyOwner();
        // Recomputed each second so the heir is current whenever BeforeLeaveLobby runs.
        UpdateLobbyHeir();
    }

    // ---------------------------------------------------------------
    public static void FastTick()
    {
        // Not throttled, unlike Tick.
        Sync.Tick();
    }

    // ---------------------------------------------------------------
    static void EnteredRoom(string name)
    {
        _room = name;
        // All per-room state is cleared before ReadRoom, so owner, grants, bans and kick cooldowns
        // from a previous room cannot carry over.
        _pinnedOwner = null;
        _myPropsSet = false;
        _kickT.Clear();
        RoomGrants = new Dictionary<string, Grant>();
        RoomBans = new Dictionary<string, BanEntry>();

        ReadRoom();

        // 房间创建者首次写入房主
        if (_pinnedOwner == null && PhotonNetwork.IsMasterClient && PhotonNetwork.LocalPlayer.ActorNumber == 1 && !string.IsNullOrEmpty(MySid))
        {
            // Ownership is claimed only when no owner was read from the room and this client is
            // master with ActorNumber 1, so a player who joins later can never claim it.
            var room = PhotonNetwork.CurrentRoom;
            var h = new ExitGames.Client.Photon.Hashtable { { KOwner, MySid }, { KOwnerName, SteamName() } };
            room.SetCustomProperties(h);
            // Pinned locally without waiting for the property update to come back.
            _pinnedOwner = MySid;
        }
        // An owner entering, whether newly created or rejoining, schedules a publish of its own
        // stored lists.
        if (_pinnedOwner == MySid) _publishDirty = true;

        Plugin.Log.LogInfo($"[HostToolkit] 进入房间 {name}，房主={_pinnedOwner ?? "未知"}，我的身份={MyRole}");
    }

    static void LeftRoom()
    {
        // Unlike EnteredRoom, this also drops session-only grants and resets the other modules'
        // state.
        _room = null;
        _pinnedOwner = null;
        _myPropsSet = false;
        RoomGrants = new Dictionary<string, Grant>();
        RoomBans = new Dictionary<string, BanEntry>();
        // 本次会话的权限作废
        Store.DropSessionGrants();
        Admin.ResetAll();
        Self.ResetAll();
        Sync.Reset();
    }

    static string SteamName()
    {
        try
        {
            if (SteamClient.IsValid) return SteamClient.Name;
        }
        catch { }
        // Falls back to the Photon nickname when Steam is unavailable, and to "?" when there is no
        // local player.
        return PhotonNetwork.LocalPlayer?.NickName ?? "?";
    }

    static void ReadRoom()
    {
        var props = PhotonNetwork.CurrentRoom.CustomProperties;

        // Only the first non-empty owner value is accepted, matching the pin-once rule.
        if (_pinnedOwner == null && props.TryGetValue(KOwner, out var o) && o is string os && !string.IsNullOrEmpty(os))
            _pinnedOwner = os;

        // 房主用自己的本地名单，其余人读房间广播
        if (MyRole == Role.Owner)
        {
            // The owner's lists are copies of its persistent Store, so stored data stays the
            // single source for what gets published.
            RoomGrants = new Dictionary<string, Grant>(Store.Grants);
            RoomBans = new Dictionary<string, BanEntry>(Store.Bans);
            return;
        }
        // A missing or non-string property passes null to the decoder.
        RoomGrants = Store.DecodeGrants(props.TryGetValue(KGrants, out var g) ? g as string : null);
        RoomBans = Store.DecodeBans(props.TryGetValue(KBans, out var b) ? b as string : null);
    }

    // ---------------------------------------------------------------
    // 房主全局状态变更
    // ---------------------------------------------------------------
    public static void MarkDirty()
    {
        _publishDirty = true;
        // Zeroing the deadline makes the next Tick run its throttled part at once, so the change
        // is published within a frame.
        _nextTick = 0f;
    }

    static void Publish()
    {
        // Only the real owner publishes; shared and co-owner clients only read.
        if (!InRoom || MyRole != Role.Owner) return;
        var room = PhotonNetwork.CurrentRoom;
        var h = new ExitGames.Client.Photon.Hashtable
        {
            { KGrants, Store.EncodeGrants() },
            { KBans, Store.EncodeBans() },
            { KOwnerName, SteamName() },
        };
        // A failed write leaves the flag set, so Publish is tried again on the next throttled
        // tick.
        _publishDirty = !room.SetCustomProperties(h);
    }

    public static void SetTruckLocked(bool on)
    {
        if (!Multiplayer) { TruckLockedSp = on; return; }
        if (InRoom)
        {
            var room = PhotonNetwork.CurrentRoom;
            var h = new ExitGames.Client.Photon.Hashtable { { KTruck, on } };
            // No local copy is kept in multiplayer; TruckLocked reads the value back from the room
            // properties.
            room.SetCustomProperties(h);
        }
    }

    public static void GrantShared(string sid, string name, int durationIndex, int level = 1)
    {
        // Only the real owner may grant, and never to the owner's own sid.
        if (string.IsNullOrEmpty(sid) || sid == OwnerSid || !IsRoomOwner) return;
        // The ban is lifted because RoleOf would otherwise ignore the new grant.
        Store.Bans.Remove(sid);
        Store.Grants[sid] = new Grant
        {
            Sid = sid,
            Name = name,
            Expiry = Store.ExpiryFor(durationIndex),
            Level = level == 2 ? 2 : 1,
        };
        Store.Save();
        MarkDirty();
        // The index is clamped to 0..6 only for the name lookup; ExpiryFor receives the raw index.
        var dur = Store.DurationNames[Mathf.Clamp(durationIndex, 0, 6)];
        if (level == 2)
        {
            // toastf sends a format string plus arguments, which the receiver translates in
            // ApplyCmd. If the player is not in the room, PlayerBySid returns null and SendCmd
            // does nothing.
            SendCmd(PlayerBySid(sid), "toastf", new[] { "房主给了你房主权限：{0}", dur });
            WatchdogMenu.Toast(Localizer.Format("已给 {0} 房主权限（{1}）", name, Localizer.Translate(dur)));
            return;
        }
        SendCmd(PlayerBySid(sid), "toastf", new[] { "房主给了你共享主机：{0}", dur });
        WatchdogMenu.Toast(Localizer.Format("已给 {0} 共享主机（{1}）", name, Localizer.Translate(dur)));
    }

    public static void RevokeShared(string sid)
    {
        // Returns silently when the sid has no stored grant; the grant is read first so the toast
        // can tell which level was removed.
        if (!IsRoomOwner || !Store.Grants.TryGetValue(sid, out var g)) return;
        Store.Grants.Remove(sid);
        Store.Save();
        MarkDirty();
        if (g.Level == 2)
        {
            SendCmd(PlayerBySid(sid), "toastf", new[] { "房主取消了你的房主权限" });
            WatchdogMenu.Toast(Localizer.Format("已取消 {0} 的房主权限", g.Name));
            return;
        }
        SendCmd(PlayerBySid(sid), "toastf", new[] { "房主取消了你的共享主机" });
        WatchdogMenu.Toast(Localizer.Format("已取消 {0} 的共享主机", g.Name));
    }

    public static void Kick(Player p)
    {
        // Only the master client kicks, and never itself.
        if (p == null || p.IsLocal || !PhotonNetwork.IsMasterClient) return;
        // Example: a kick at t=10 s blocks further kicks of the same actor until t=13 s, so the
        // once-per-second sweep in MasterDuties does not repeat the request.
        if (_kickT.TryGetValue(p.ActorNumber, out var until) && Time.unscaledTime < until) return;
        _kickT[p.ActorNumber] = Time.unscaledTime + 3f;
        // Each of the two removal calls is guarded separately, so a failure in the first still
        // lets the second run.
        try { NetworkManager.instance?.KickPlayer(p); } catch { }
        try { PhotonNetwork.CloseConnection(p); } catch { }
        Plugin.Log.LogInfo("[HostToolkit] 踢出 " + p.NickName + " " + SidOf(p));
    }

    public static void BanSid(string sid, string name)
    {
        if (string.IsNullOrEmpty(sid) || sid == OwnerSid) return;
        // A ban also removes any grant, matching RoleOf's rule that bans win.
        Store.Grants.Remove(sid);
        Store.Bans[sid] = new BanEntry { Sid = sid, Name = name, Time = Store.Now };
        Store.Save();
        MarkDirty();
        var p = PlayerBySid(sid);
        if (p != null)
        {
            try { NetworkManager.instance?.BanPlayer(p); } catch { }
            Kick(p);
        }
        WatchdogMenu.Toast(Localizer.Format("已永久封禁 {0}", name));
    }

    // 共享主机封禁只写房间名单，不进房主的本地名单
    public static void BanAny(string sid, string name)
    {
        if (string.IsNullOrEmpty(sid) || sid == OwnerSid) return;
        // The owner, or a single-player session, records the ban in the persistent Store.
        if (MyRole == Role.Owner || !Multiplayer)
        {
            BanSid(sid, name);
            return;
        }
        // Other roles edit only the mirrored room lists; a null name is stored as "?".
        RoomBans[sid] = new BanEntry { Sid = sid, Name = name ?? "?", Time = Store.Now };
        RoomGrants.Remove(sid);
        if (InRoom)
        {
            var room = PhotonNetwork.CurrentRoom;
            // The whole current RoomBans set is encoded, replacing the room's ban property in one
            // write.
            var h = new ExitGames.Client.Photon.Hashtable { { KBans, Store.EncodeBans(RoomBans.Values) } };
            room.SetCustomProperties(h);
        }
        var p = PlayerBySid(sid);
        if (p != null) Kick(p);
        WatchdogMenu.Toast(Localizer.Format("已永久封禁 {0}", name));
    }

    public static void Unban(string sid)
    {
        // Only the persistent list is touched, and the save and republish happen only when an
        // entry was actually removed.
        if (Store.Bans.Remove(sid))
        {
            Store.Save();
            MarkDirty();
        }
    }

    // ---------------------------------------------------------------
    // 主机代管
    // ---------------------------------------------------------------
    static void MasterDuties()
    {
        // Every non-local player whose sid is banned is kicked on each pass, skipping the owner;
        // Kick's cooldown stops repeated requests.
        foreach (var p in PhotonNetwork.PlayerList)
        {
            if (p.IsLocal) continue;
            var sid = SidOf(p);
            if (!string.IsNullOrEmpty(sid) && sid != OwnerSid && RoomBans.ContainsKey(sid))
                Kick(p);
        }

        // Handover is tried at most every 3 s, and only when an owner is known.
        if (Time.unscaledTime < _nextHandover || string.IsNullOrEmpty(OwnerSid)) return;
        var mine = MyRole;
        // A master who is the owner keeps mastership.
        if (mine == Role.Owner) return;

        // 房主回来了：归还主机
        var owner = PlayerBySid(OwnerSid);
        // The returning owner gets mastership back only if their client has published KVer.
        if (owner != null && HasMod(owner))
        {
            _nextHandover = Time.unscaledTime + 3f;
            Plugin.Log.LogInfo("[HostToolkit] 房主回到房间，归还主机给 " + owner.NickName);
            WatchdogMenu.Toast(Localizer.Translate("房主回来了，主机已归还"));
            PhotonNetwork.SetMasterClient(owner);
            return;
        }

        // 否则交给身份更高的共享主机
        var best = BestShared(null);
        // Mastership moves only to a non-local candidate who strictly outranks the current master.
        // For example, a Shared master hands over to a CoOwner, but never to another Shared
        // player.
        if (best != null && !best.IsLocal && RoleOf(SidOf(best)) > mine)
        {
            _nextHandover = Time.unscaledTime + 3f;
            Plugin.Log.LogInfo("[HostToolkit] 主机移交给共享主机 " + best.NickName);
            PhotonNetwork.SetMasterClient(best);
        }
    }

    // 在场装了 mod 的人里身份最高的：房主优先，同级取 ActorNumber 最小
    public static Player BestShared(Player exclude)
    {
        // Returns the first Owner found at once. Otherwise it keeps the highest role at Shared or
        // above, with ties going to the lower ActorNumber. Example: Shared actors 3 and 2 plus
        // CoOwner actor 5 gives actor 5; with only actors 3 and 2 it gives actor 2.
        Player best = null;
        foreach (var p in PhotonNetwork.PlayerList)
        {
            if (p == exclude || !HasMod(p)) continue;
            var r = RoleOf(SidOf(p));
            if (r == Role.Owner) return p;
            if (r < Role.Shared) continue;
            // When there is no candidate yet, Role.None is used so any eligible player replaces
            // it.
            var br = best == null ? Role.None : RoleOf(SidOf(best));
            if (best == null || r > br || (r == br && p.ActorNumber < best.ActorNumber))
                best = p;
        }
        return best;
    }

    public static bool KeepRoomOnMasterSwitch(Player newMaster)
    {
        // The result tells the caller whether the room is kept; false means no owner or qualified
        // player is present to hold it.
        if (!InRoom || string.IsNullOrEmpty(OwnerSid)) return false;
        // Lists are refreshed first so the choice below uses current grants and bans.
        ReadRoom();
        var best = BestShared(null);
        if (best == null)
        {
            Plugin.Log.LogInfo("[HostToolkit] 主机离开且没有在场的共享主机，按原版解散房间");
            return false;
        }
        var bestName = best.NickName;
        Plugin.Log.LogInfo("[HostToolkit] 主机切换到 " + newMaster?.NickName + "，房间由 " + bestName + " 维持");
        WatchdogMenu.Toast(RoleOf(SidOf(best)) == Role.Owner
            ? Localizer.Translate("房主已接回主机")
            : Localizer.Format("原主机离开，房间由 {0} 接管", bestName));
        // Zeroing both deadlines makes the next Tick run ReadRoom and MasterDuties straight away.
        _nextHandover = 0f;
        _nextTick = 0f;
        // Only the client that just became master passes mastership on, so other clients do not
        // each call SetMasterClient.
        if (newMaster != null && newMaster.IsLocal && best != newMaster)
            PhotonNetwork.SetMasterClient(best);
        return true;
    }

    // ---------------------------------------------------------------
    // Steam 大厅
    // ---------------------------------------------------------------
    static void UpdateLobbyHeir()
    {
        // Reset first, so it stays 0 when there is no heir or the heir's sid is not numeric.
        _lobbyHeir = 0ul;
        var heir = BestShared(PhotonNetwork.LocalPlayer);
        if (heir != null && !heir.IsLocal && ulong.TryParse(SidOf(heir), out var id))
            _lobbyHeir = id;
    }

    // 本人离房时把 Steam 大厅交给接手的人，保留大厅让房间继续可加入
    public static bool BeforeLeaveLobby(SteamLobbyManager slm)
    {
        // The heir is read and cleared, so one stored heir is used for at most one leave.
        var heir = _lobbyHeir;
        _lobbyHeir = 0ul;
        // Acts only when there is a heir and this client owns a valid current lobby; otherwise
        // false lets the normal leave run.
        if (heir == 0ul || !slm || !SteamClient.IsValid
            || !slm.currentLobby.Id.IsValid || !slm.currentLobby.IsOwnedBy(SteamClient.SteamId))
            return false;

        Plugin.Log.LogInfo("[HostToolkit] 退出房间：Steam 大厅交给 " + heir + "，保留大厅信息让房间继续可加入");
        // Ownership is transferred before leaving, so the lobby outlives this client.
        slm.currentLobby.Owner = new Friend(heir);
        try
        {
            // Called by name through reflection, with any error ignored so the leave still
            // completes.
            ReflectionHelper.Call(AccessTools.Field(AccessTools.TypeByName("PlatformManager"), "instance")?.GetValue(null), "CancelAuthTicket");
        }
        catch { }
        slm.currentLobby.Leave();
        // The manager is pointed at noLobby, mirroring the state after an ordinary leave.
        slm.currentLobby = slm.noLobby;
        slm.UpdateSteamFriendGrouping(slm.noLobby);
        try
        {
            if (DiscordManager.instance)
                AccessTools.Field(typeof(DiscordManager), "activityParty")?.SetValue(DiscordManager.instance, null);
        }
        catch { }
        // True tells the caller that the leave has already been handled here.
        return true;
    }

    static void SyncSteamLobbyOwner()
    {
        if (Time.unscaledTime < _nextLobbySync) return;
        _nextLobbySync = Time.unscaledTime + 3f;
        try
        {
            var slm = SteamLobbyManager.instance;
            // Acts only when this client still owns the lobby but is no longer master, so lobby
            // ownership follows Photon mastership.
            if (!slm || !SteamClient.IsValid || !slm.currentLobby.Id.IsValid
                || !slm.currentLobby.IsOwnedBy(SteamClient.SteamId) || PhotonNetwork.IsMasterClient)
                return;
            // Skipped when the master's sid is not a non-zero number.
            if (ulong.TryParse(SidOf(PhotonNetwork.MasterClient), out var id) && id != 0ul)
            {
                slm.currentLobby.Owner = new Friend(id);
                Plugin.Log.LogInfo("[HostToolkit] Steam 大厅所有者转给当前主机 " + PhotonNetwork.MasterClient.NickName);
            }
        }
        catch (Exception e) { Plugin.Log.LogDebug("lobby sync: " + e.Message); }
    }

    // ---------------------------------------------------------------
    // 主机→客户端 指令
    // ---------------------------------------------------------------
    public static void SendCmd(Player target, string cmd, object arg)
    {
        // A target that is null, for example a player who is not in the room, makes this a no-op.
        if (target == null || !InRoom) return;
        if (target.IsLocal)
        {
            // A local target is applied directly without a network round trip.
            ApplyCmd(cmd, arg);
            return;
        }
        var opts = new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } };
        // Sent reliably to that one actor only, with the payload [cmd, arg] that OnEvent unpacks.
        PhotonNetwork.RaiseEvent(EvCmd, new object[] { cmd, arg }, opts, SendOptions.SendReliable);
    }

    public static void OnEvent(EventData ev)
    {
        // Event 148 is forwarded to Act before the room check below.
        if (ev.Code == 148)
        {
            Act.OnEvent(ev);
            return;
        }
        if (ev.Code != EvCmd || !InRoom) return;
        // 只认当前主机、且主机至少是共享主机
        var sender = PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender, false);
        // Commands are accepted only from the current master, and only when that master's sid
        // ranks at least Shared here.
        if (sender == null || !sender.IsMasterClient || RoleOf(SidOf(sender)) < Role.Shared) return;
        // Payloads with fewer than two elements or a non-string command are ignored.
        if (ev.CustomData is object[] data && data.Length >= 2 && data[0] is string cmd)
            ApplyCmd(cmd, data[1]);
    }

    static void ApplyCmd(string cmd, object arg)
    {
        switch (cmd)
        {
            case "toast":
                WatchdogMenu.Toast(arg as string ?? "");
                break;
            case "toastf":
                if (arg is string[] parts && parts.Length > 0)
                    WatchdogMenu.Toast(Localizer.Format(parts[0], parts.Skip(1).Select(x => (object)Localizer.Translate(x)).ToArray()));
                break;
            case "stam":
                // A missing or non-bool argument switches the effect off.
                LocalStamina = arg is bool stam && stam;
                break;
            case "fx":
                Fire.ShowRemote(arg as object[]);
                break;
            case "zg":
                // Each "zg" restarts a 2.5 s window rather than adding to the remaining time.
                LocalZeroGUntil = Time.time + 2.5f;
                break;
            case "god":
                LocalGod = arg is bool god && god;
                // godMode is cleared once here, because LocalEffectsTick only ever sets it to
                // true.
                if (!LocalGod)
                {
                    var av = PlayerAvatar.instance;
                    if (av && av.playerHealth) av.playerHealth.godMode = false;
                }
                break;
        }
    }

    public static void LocalEffectsTick()
    {
        var pc = PlayerController.instance;
        // While enabled, energy is reset to its starting value on every call.
        if (pc && LocalStamina) pc.EnergyCurrent = pc.EnergyStart;
        if (pc && Time.time < LocalZeroGUntil) pc.AntiGravity(0.3f);
        if (LocalGod)
        {
            var av = PlayerAvatar.instance;
            // Set again on every call while LocalGod is on, so godMode stays on even if something
            // else clears it.
            if (av && av.playerHealth) av.playerHealth.godMode = true;
        }
    }
}
