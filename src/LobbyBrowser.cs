/*
 * Lets a player browse public rooms in any Photon region and jump into one, using a private
 * LoadBalancingClient that runs beside PhotonNetwork's own connection. Refresh starts that client
 * and Update pumps it each frame. The callbacks then move State from ScanRegions (rank regions by
 * ping, pick one, reconnect there) or Connecting, through JoiningLobby, to Ready, filling Regions
 * and Rooms on the way. Fail and the deadline drop the browse to Error. Join either starts the
 * game's join flow at once or, from inside a room, leaves first and lets TickPendingJoin finish
 * once the main menu has settled. LobbyPatches tags rooms at creation so browsers can recognise
 * and describe them.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// 跨区大厅浏览。房间在客户端创建时已经广播得很完整，这个类只做读取和跳转。
    /// 选定区域后直接走 LoadBalancingClient.ConnectUsingSettings 连该区服务器，
    /// 不改本地 PhotonServerSettings，所以玩家自己选的区域始终有效。
    /// </summary>
    internal sealed class LobbyBrowser : MonoBehaviour, IConnectionCallbacks, ILobbyCallbacks
    {
        /// <summary>
        /// Room property key that TryMark writes on created rooms and OnRoomListUpdate reads back
        /// into HasMod and ModVersion.
        /// </summary>
        internal const string ModKey = "hm.mod";

        /// <summary>
        /// Set in Awake; Refresh does nothing until it exists, because this instance is the
        /// callback target for the private client.
        /// </summary>
        internal static LobbyBrowser Instance;
        /// <summary>
        /// Progress of the current browse; Busy is derived from it and gates both the timeout check
        /// and OnDisconnected's error reporting.
        /// </summary>
        internal static Phase State = Phase.Idle;
        internal static string Error = "";
        /// <summary>
        /// Region whose rooms are currently listed; written only when a room list arrives, read as
        /// the preferred pick during a region scan, and Join refuses to act while it is empty.
        /// </summary>
        internal static string SelectedRegion = "";

        /// <summary>
        /// Regions is kept sorted by ascending ping; Rooms is cleared and rebuilt on each accepted
        /// list update.
        /// </summary>
        internal static readonly List<RegionRow> Regions = new List<RegionRow>();
        internal static readonly List<RoomRow> Rooms = new List<RoomRow>();

        /// <summary>
        /// The browsing connection; Close sets it back to null, so null means no browse is in
        /// flight.
        /// </summary>
        static LoadBalancingClient _client;
        /// <summary>
        /// Unscaled time after which a Busy state counts as timed out; unscaled time keeps running
        /// when timeScale is zero.
        /// </summary>
        static float _deadline;
        /// <summary>
        /// Region asked for by the latest Refresh, empty meaning scan for the nearest; copied into
        /// SelectedRegion only once its room list arrives.
        /// </summary>
        static string _wantRegion = "";

        /// <summary>
        /// A non-null value means TickPendingJoin is waiting to join; the region and start time are
        /// captured beside it so a later refresh cannot change the target.
        /// </summary>
        static RoomRow _pendingJoin;
        static string _pendingRegion;
        static float _pendingSince;

        // 玩家可能正在房间里浏览别的大厅，这时候点"加入"要先退出当前房间，
        // 等回到主菜单了再进。
        internal static bool InRoomNow
        {
            get
            {
                // GameManager goes through Unity's bool conversion, so a destroyed instance counts
                // as absent; gameMode must equal 1 and Photon must report a joined room, and any
                // exception reads as false.
                try { return (bool)GameManager.instance && GameManager.instance.gameMode == 1 && PhotonNetwork.InRoom; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Only these three phases are in flight; Idle, Ready and Error are resting states that the
        /// timeout and disconnect handling ignore.
        /// </summary>
        internal static bool Busy => State == Phase.Connecting || State == Phase.ScanRegions || State == Phase.JoiningLobby;

        internal static bool PendingJoin => _pendingJoin != null;

        void Awake() { Instance = this; }

        /// <summary>
        /// Service has to be pumped every frame for the private client to send, receive and
        /// dispatch its callbacks; an exception from it ends the browse through Fail.
        /// </summary>
        void Update()
        {
            if (_client != null)
            {
                try { _client.Service(); }
                catch (System.Exception e) { Fail(e.Message); }
            }
            // Example: a Refresh at t=10 sets the deadline to 35, so a browse still Connecting at
            // t=35.1 fails with a timeout.
            if (Busy && Time.unscaledTime > _deadline)
                Fail(L.T("连接超时，请重试"));

            // Runs whatever the browse state is, so a pending join proceeds even when no browsing
            // client exists.
            TickPendingJoin();
        }

        void OnDestroy() { Close(); }

        /// <summary>
        /// Starts a fresh browse of one region, or of the nearest region when region is null or
        /// empty; the earlier connection is closed first so its callbacks cannot refill Rooms.
        /// </summary>
        internal static void Refresh(string region)
        {
            if (!Instance) return;
            Close();
            Error = "";
            _wantRegion = region ?? "";
            Rooms.Clear();
            // The ScanRegions step calls Refresh again for the chosen region, which resets this
            // deadline for the second connection.
            _deadline = Time.unscaledTime + 25f;

            try
            {
                var s = PhotonNetwork.PhotonServerSettings.AppSettings.CopyTo(new AppSettings());
                s.FixedRegion = _wantRegion;                          // "" = 不锁区，连最近的
                // The game's own version string is used because Photon only lists rooms created
                // under a matching AppVersion.
                s.AppVersion = DataDirector.instance.PhotonVersionGet();
                if (string.IsNullOrEmpty(_wantRegion))
                {
                    // With no fixed region, the cached best-region result is dropped from
                    // preferences and from the settings copy, so every region is pinged again and
                    // the scan sees fresh pings.
                    ServerSettings.ResetBestRegionCodeInPreferences();
                    s.BestRegionSummaryFromStorage = null;
                }

                // Same protocol and port overrides as the game's settings, so this client reaches
                // the servers the same way the game does.
                _client = new LoadBalancingClient(s.Protocol);
                _client.AddCallbackTarget(Instance);
                _client.ServerPortOverrides = PhotonNetwork.ServerPortOverrides;
                // 只换身份，不触碰 PhotonNetwork 的状态机。PhotonNetwork.NickName
                // 是静态字符串，服务器认的是连接建立时传过去的那份，所以这一份也要填上。
                _client.NickName = PhotonNetwork.NickName;
                _client.AuthValues = MakeAuth();
                // With no region, the first master connection only serves to rank regions; with a
                // region, it goes straight on to joining the lobby.
                State = string.IsNullOrEmpty(_wantRegion) ? Phase.ScanRegions : Phase.Connecting;

                // False means the attempt never started, so no callback will follow and the error
                // has to be raised here.
                if (!_client.ConnectUsingSettings(s))
                    Fail(L.T("无法连接服务器"));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[HostToolkit] 大厅连接失败: " + e);
                Fail(e.Message);
            }
        }

        // 用和游戏本身一样的方式把平台登录票据带过去，按 Steam 票据认证。
        static AuthenticationValues MakeAuth()
        {
            var a = new AuthenticationValues();
            try
            {
                // Platform credentials are added only when the platform layer is initialised and
                // the game is not in localTest; otherwise, or on any exception, empty
                // AuthenticationValues are returned.
                if (Platforms.PlatformManager.instance && Platforms.PlatformManager.instance.IsInitialised()
                    && !(GameManager.instance && GameManager.instance.localTest))
                {
                    // activePlatform is read by reflection and its methods are called through
                    // R.Call; a missing field leaves the credentials empty.
                    var active = HarmonyLib.AccessTools.Field(typeof(Platforms.PlatformManager), "activePlatform")
                                         ?.GetValue(Platforms.PlatformManager.instance);
                    if (active != null)
                    {
                        a.UserId = R.Call(active, "GetPlatformUserId") as string;
                        a.AuthType = CustomAuthenticationType.Steam;
                        a.AddAuthParameter("ticket", R.Call(active, "GetAuthTicket") as string);
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("[Lobby] 取登录凭据失败: " + e.Message); }
            return a;
        }

        /// <summary>
        /// Detaches this instance, disconnects if the client is connected or in any state other
        /// than Disconnected, swallows errors and nulls the field, so calling it twice or with no
        /// client does nothing further.
        /// </summary>
        internal static void Close()
        {
            if (_client == null) return;
            try
            {
                _client.RemoveCallbackTarget(Instance);
                if (_client.IsConnected || _client.State != ClientState.Disconnected)
                    _client.Disconnect();
            }
            catch { }
            _client = null;
        }

        static void Fail(string msg)
        {
            // Error and State are set before Close, so an OnDisconnected raised during the close
            // sees a non-Busy state and returns early.
            Error = msg;
            State = Phase.Error;
            Close();
        }

        public void OnConnectedToMaster()
        {
            if (_client == null) return;
            // In a scan, the master connection only yields region pings. The pick is
            // SelectedRegion if set, else the lowest ping, and Refresh reconnects there. Example:
            // pings eu 40 and us 120 with nothing selected pick eu.
            if (State == Phase.ScanRegions)
            {
                Regions.Clear();
                try
                {
                    foreach (var r in _client.RegionHandler.EnabledRegions)
                        Regions.Add(new RegionRow { Code = r.Code, Ping = r.Ping });
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("[HostToolkit] 读取区域失败: " + e.Message); }
                Regions.Sort((a, b) => a.Ping.CompareTo(b.Ping));
                var pick = SelectedRegion;
                if (string.IsNullOrEmpty(pick) && Regions.Count > 0) pick = Regions[0].Code;
                Close();
                // If no region can be chosen, the browse ends Ready with an empty region list and
                // no rooms.
                if (string.IsNullOrEmpty(pick)) { State = Phase.Ready; return; }
                Refresh(pick);
            }
            else if (State == Phase.Connecting)
            {
                // The state changes before OpJoinLobby so the room list that follows is accepted;
                // customLobby is the lobby the game itself uses.
                State = Phase.JoiningLobby;
                _client.OpJoinLobby(DataDirector.instance.customLobby);
            }
        }

        public void OnRoomListUpdate(List<RoomInfo> roomList)
        {
            // Only lists that arrive while JoiningLobby are used; the method ends by setting Ready
            // and closing the client, so each browse keeps a single snapshot.
            if (State != Phase.JoiningLobby) return;
            Rooms.Clear();
            foreach (var r in roomList)
            {
                if (r.RemovedFromList) continue;
                var row = new RoomRow
                {
                    RoomName = r.Name,
                    DisplayName = (string)r.CustomProperties.GetValueOrDefault("server_name", ""),
                    Players = r.PlayerCount,
                    Max = r.MaxPlayers,
                    Open = r.IsOpen && r.PlayerCount < r.MaxPlayers
                };
                if (r.CustomProperties.TryGetValue(ModKey, out var v))
                {
                    row.HasMod = true;
                    // A marker with a non-string value still sets HasMod but leaves ModVersion
                    // empty.
                    row.ModVersion = v as string ?? "";
                }
                // 详情：房主正在跑的关卡 + 在线名单。只有装了这个工具的房主才会写。
                object raw;
                if (r.CustomProperties.TryGetValue("hm.info", out raw) && raw is string txt)
                    ParseInfo(row, txt);
                Rooms.Add(row);
            }
            // Open rooms come first, then higher player counts; open 2/6, open 5/6 and closed 6/6
            // sort as 5/6, 2/6, 6/6.
            Rooms.Sort((a, b) =>
            {
                int c = b.Open.CompareTo(a.Open);
                return c != 0 ? c : b.Players.CompareTo(a.Players);
            });
            // The region becomes selected only together with its rooms, so Join targets the region
            // the listed rooms came from.
            SelectedRegion = _wantRegion;
            State = Phase.Ready;
            Close();
        }

        // 格式：关卡号|关卡名|房主;名,在线(1/0);名,在线(1/0)...
        static void ParseInfo(RoomRow row, string text)
        {
            try
            {
                // Example: "3|Manor|Host;p1,1;p2,0" gives LevelNum 3, LevelName Manor, OwnerName
                // Host, p1 online and p2 offline. A header with fewer than three fields leaves the
                // row without details, a bad number leaves LevelNum at 0, and entries without a
                // comma are skipped.
                var parts = text.Split(';');
                var head = parts[0].Split('|');
                if (head.Length < 3) return;
                int.TryParse(head[0], out row.LevelNum);
                row.LevelName = head[1];
                row.OwnerName = head[2];
                for (int i = 1; i < parts.Length; i++)
                {
                    var p = parts[i].Split(',');
                    if (p.Length >= 2) row.People.Add(new KeyValuePair<string, bool>(p[0], p[1] == "1"));
                }
                // Set last, so an exception part-way through leaves HasInfo false even if some
                // fields were filled.
                row.HasInfo = true;
            }
            catch { }
        }

        public void OnDisconnected(DisconnectCause cause)
        {
            // 程序主动 Close 会走到这里，要区分开
            if (!Busy || cause == DisconnectCause.DisconnectByClientLogic) return;
            Fail(L.F("连接断开：{0}", cause));
        }

        public void OnConnected() { }
        public void OnRegionListReceived(RegionHandler regionHandler) { }
        public void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        /// <summary>
        /// A rejected custom authentication, such as a refused platform ticket, ends the browse
        /// with the server's message; the other callbacks need no action.
        /// </summary>
        public void OnCustomAuthenticationFailed(string debugMessage) { Fail(debugMessage); }
        public void OnJoinedLobby() { }
        public void OnLeftLobby() { }
        public void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { }

        // ---------------- 跳转 ----------------

        internal static void Join(RoomRow room)
        {
            // Ignored for null or non-joinable rooms and while no region's rooms have been listed.
            if (room == null || !room.Open || string.IsNullOrEmpty(SelectedRegion)) return;

            // Already on the main menu and outside any room, the join starts at once.
            if (SemiFunc.IsMainMenu() && !InRoomNow)
            { DoJoin(room, SelectedRegion); return; }

            // 在房间里：先退房，回主菜单后再自动进。
            _pendingJoin = room;
            _pendingRegion = SelectedRegion;
            _pendingSince = Time.unscaledTime;
            Ui.Toast(L.T("正在退出当前房间，回到主菜单后会自动加入"));
            try
            {
                if (RunManager.instance) RunManager.instance.LeavePhotonRoom();
            }
            catch (System.Exception e)
            {
                // If leaving throws, the pending join is dropped so it cannot fire on some later
                // visit to the main menu.
                _pendingJoin = null;
                Plugin.Log.LogWarning("[HostToolkit] 退出房间失败: " + e.Message);
            }
        }

        static void TickPendingJoin()
        {
            if (_pendingJoin == null) return;
            // 退房卡死就放弃，免得之后某次进主菜单被它自动拽进去。
            if (Time.unscaledTime - _pendingSince > 40f) { _pendingJoin = null; return; }

            bool ready = false;
            try
            {
                // Example: a leave started at t=100 joins at the first frame after t=101.5 where
                // all these conditions hold, and is abandoned after t=140.
                ready = SemiFunc.IsMainMenu() && !InRoomNow && RunManager.instance
                        && !RunManager.instance.restarting
                        && PhotonNetwork.NetworkingClient.State != ClientState.Leaving
                        && PhotonNetwork.NetworkingClient.State != ClientState.DisconnectingFromGameServer;
            }
            catch { }
            // 得真的在主菜单里待一会儿才算数；离开旧场景那一瞬间也是 IsMainMenu() 为真。
            if (ready && Time.unscaledTime - _pendingSince > 1.5f)
            {
                // Cleared before DoJoin so an exception inside it cannot retrigger the join on the
                // next frame.
                var room = _pendingJoin; var region = _pendingRegion;
                _pendingJoin = null;
                DoJoin(room, region);
            }
        }

        static void DoJoin(RoomRow room, string region)
        {
            // Ends any browse in flight and returns to Idle before handing over to the game's own
            // connection.
            Close();
            State = Phase.Idle;

            // 按游戏方式加入：区域和要加入的房间名写进 DataDirector，再走主菜单的联机流程。
            DataDirector.instance.networkRegion = region;
            DataDirector.instance.networkServerName = "";            // 清掉残留的 LAN 输入
            DataDirector.instance.networkJoinServerName = room.RoomName;

            SemiFunc.MainMenuSetMultiplayer();
            MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Confirm, null, 1f, 1f, false, true);
            // Follows the main menu's public multiplayer steps: progress and the current save are
            // cleared, random connect, the public lobby type and localTest off are set, then the
            // lobby menu level loads and lobbyJoin is set.
            RunManager.instance.ResetProgress();
            StatsManager.instance.saveFileCurrent = "";
            GameManager.instance.SetConnectRandom(true);
            GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public);
            GameManager.instance.localTest = false;
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
            RunManager.instance.lobbyJoin = true;
        }

        internal static string RegionName(string code)
        {
            // Maps Photon region codes to localised display names; an unknown code is shown as it
            // is.
            switch (code)
            {
                case "asia": return L.T("亚洲");   case "au": return L.T("澳大利亚"); case "cae": return L.T("加拿大东部");
                case "cn":   return L.T("中国");   case "eu": return L.T("欧洲");     case "hk": return L.T("香港");
                case "in":   return L.T("印度");   case "jp": return L.T("日本");     case "za": return L.T("南非");
                case "sa":   return L.T("南美");   case "kr": return L.T("韩国");     case "tr": return L.T("土耳其");
                case "uae":  return L.T("阿联酋"); case "us": return L.T("美国东部"); case "usw": return L.T("美国西部");
                case "ussc": return L.T("美国中南部");
                default: return code;
            }
        }

        internal enum Phase { Idle, Connecting, ScanRegions, JoiningLobby, Ready, Error }

        internal sealed class RegionRow { public string Code; public int Ping; }

        /// <summary>
        /// One room list entry; Open already includes the free-slot check, and People pairs each
        /// name with an online flag.
        /// </summary>
        internal sealed class RoomRow
        {
            public string RoomName, DisplayName;
            public int Players, Max;
            public bool Open, HasMod;
            public string ModVersion;

            // 详情，只有装了本工具的房主才会写
            public bool HasInfo;
            public int LevelNum;
            public string LevelName, OwnerName;
            public readonly List<KeyValuePair<string, bool>> People = new List<KeyValuePair<string, bool>>();
        }
    }

    /// <summary>
    /// Harmony prefixes on both room-creation entry points, so rooms made either way carry the
    /// marker.
    /// </summary>
    internal static class LobbyPatches
    {
        // 房间必须在创建时就带上标记，而且这些键还得进 CustomRoomPropertiesForLobby，
        // 否则大厅列表里别的客户端看不到。
        [HarmonyPatch(typeof(PhotonNetwork), "CreateRoom")]
        [HarmonyPrefix]
        static void CreatePre(ref RoomOptions roomOptions, ref TypedLobby typedLobby)
        {
            TryMark(roomOptions, typedLobby);
        }

        [HarmonyPatch(typeof(PhotonNetwork), "JoinRandomOrCreateRoom")]
        [HarmonyPrefix]
        static void JoinOrCreatePre(ref RoomOptions roomOptions, ref TypedLobby typedLobby)
        {
            TryMark(roomOptions, typedLobby);
        }

        static void TryMark(RoomOptions options, TypedLobby lobby)
        {
            try
            {
                // Missing options and invisible rooms are left alone, since invisible rooms never
                // appear in lobby lists.
                if (options == null || !options.IsVisible) return;
                if (options.CustomRoomProperties == null)
                    options.CustomRoomProperties = new Hashtable();
                // Only the marker value is written here; hm.info is only exposed to the lobby, and
                // this method does not set its value.
                options.CustomRoomProperties[LobbyBrowser.ModKey] = "1.3.1";
                // Existing lobby keys are kept and each tool key is appended only when missing, so
                // repeated calls add no duplicates; {"a"} becomes {"a", "hm.mod", "hm.info"}.
                var keys = options.CustomRoomPropertiesForLobby ?? new string[0];
                if (!keys.Contains(LobbyBrowser.ModKey))
                    keys = keys.Concat(new[] { LobbyBrowser.ModKey }).ToArray();
                if (!keys.Contains("hm.info"))
                    keys = keys.Concat(new[] { "hm.info" }).ToArray();
                options.CustomRoomPropertiesForLobby = keys;
            }
            catch (System.Exception e) { Plugin.Log.LogDebug("[Lobby] 房间标记失败: " + e.Message); }
        }
    }
}
