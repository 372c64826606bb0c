// Stand-in for Photon.Pun: an offline room (the local player is master by default); events and RPCs reach the local client at once, what goes to others is kept in StandIn.Net.Sent (and crosses the relay when one is joined).
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Net = StandIn.Net;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class PunRPC : Attribute { }

    public partial struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; SentServerTimestamp = timestamp; photonView = view; }
        public readonly Player Sender;
        public readonly int SentServerTimestamp;
        public readonly PhotonView photonView;
    }

    public partial class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
        public static void ResetBestRegionCodeInPreferences() => PhotonNetwork.PhotonServerSettings.AppSettings.BestRegionSummaryFromStorage = null;
    }

    public static partial class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static PhotonPortDefinition ServerPortOverrides { get; set; }
        public static Player LocalPlayer { get; internal set; }
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => NetworkingClient.IsConnected;
        public static ClientState NetworkClientState => NetworkingClient.State;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        /// <summary>
        /// Unlike PUN's ServerTimestamp, which follows the Photon server's clock shared by every
        /// client in the room, this counts this client's own unscaled time in milliseconds, so two
        /// hosts do not agree on it.
        /// </summary>
        public static int ServerTimestamp => (int)(UnityEngine.Time.unscaledTime * 1000f);
        public static double Time => ServerTimestamp / 1000.0;
        public static int GetPing() => Net.Ping;
        public static void SendAllOutgoingCommands() { }   // nothing is queued: every send is done at once

        static PhotonNetwork() { Net.Reset(); }

        // Enters a new room of this name with the local player as actor 1 and master.
        internal static bool Enter(string roomName, RoomOptions roomOptions)
        {
            // The room is entered as soon as this returns, whereas PUN's create and join calls
            // only send a request and the room is entered later; the name is also never checked
            // against rooms that already exist.
            CurrentRoom = new Room(roomName ?? Guid.NewGuid().ToString("N"), roomOptions);
            LocalPlayer.ActorNumber = CurrentRoom.NextActor++;
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            CurrentRoom.MasterClientId = LocalPlayer.ActorNumber;
            NetworkingClient.State = ClientState.Joined;
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null, string[] expectedUsers = null) => Net.Lobby != null ? Net.Online(roomName ?? Guid.NewGuid().ToString("N"), roomOptions ?? new RoomOptions()) : Enter(roomName, roomOptions);
        /// <summary>
        /// This always makes a new local room and ignores the matchmaking arguments, unlike PUN,
        /// which first tries to join an open room that matches them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool JoinRandomOrCreateRoom(Hashtable expectedCustomRoomProperties = null, int expectedMaxPlayers = 0, MatchmakingMode matchingType = MatchmakingMode.FillRoom, TypedLobby typedLobby = null, string sqlLobbyFilter = null, string roomName = null, RoomOptions roomOptions = null, string[] expectedUsers = null) => Enter(roomName, roomOptions);
        public static bool JoinRoom(string roomName, string[] expectedUsers = null) => Net.Lobby != null ? Net.Online(roomName, null) : Enter(roomName, null);
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            Net.Out("leave room");
            Net.Leave();
            CurrentRoom = null;
            // The client state drops straight back to the master server here, while PUN first
            // passes through its leaving and reconnecting states.
            NetworkingClient.State = ClientState.ConnectedToMasterServer;
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!IsMasterClient || masterClientPlayer == null || CurrentRoom.GetPlayer(masterClientPlayer.ActorNumber) != masterClientPlayer) return false;
            Net.Out("master -> " + masterClientPlayer);
            Net.SetMaster(masterClientPlayer);
            Net.RelayMaster(masterClientPlayer);
            return true;
        }

        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer == null || kickPlayer.IsLocal || CurrentRoom.GetPlayer(kickPlayer.ActorNumber) != kickPlayer) return false;
            Net.Out("close connection " + kickPlayer);
            Net.RelayClose(kickPlayer);
            Net.RemovePlayer(kickPlayer);
            return true;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var o = raiseEventOptions ?? new RaiseEventOptions();
            int me = LocalPlayer.ActorNumber;
            bool local; int[] remote;
            if (o.TargetActors != null) { local = o.TargetActors.Contains(me); remote = o.TargetActors.Where(a => a != me).ToArray(); }
            else if (o.Receivers == ReceiverGroup.MasterClient) { local = IsMasterClient; remote = local ? new int[0] : new[] { CurrentRoom.MasterClientId }; }
            else { local = o.Receivers == ReceiverGroup.All; remote = PlayerListOthers.Select(p => p.ActorNumber).ToArray(); }
            if (remote.Length > 0) Net.RelayEvent(eventCode, eventContent, remote);
            if (remote.Length > 0) Net.Add($"event {eventCode} -> #{string.Join(",#", remote)}{(sendOptions.Reliability ? "" : " (unreliable)")}: {Net.Fmt(eventContent)}");
            if (local) Net.Safe(() => NetworkingClient.OnEvent(new EventData { Code = eventCode, CustomData = eventContent, Sender = me }));
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) => Spawn(prefabName, position, rotation, data, LocalPlayer.ActorNumber);
        /// <summary>
        /// PUN lets only the master client create room objects; this stub lets any client do so.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) => Spawn(prefabName, position, rotation, data, 0);
        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            var go = StandIn.Prefabs.Make(prefabName);
            if (!go) { Debug.LogError("PhotonNetwork: failed to load prefab " + prefabName); return null; }
            go.transform.SetPositionAndRotation(position, rotation);
            var views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0) views = new[] { go.AddComponent<PhotonView>() };
            // A room object has the same view id in every client: the room counts them (the level is built alike in each host).
            foreach (var v in views) { v.ViewID = owner == 0 ? ++CurrentRoom.RoomViews : PhotonView.NextId(); v.OwnerActorNr = owner; v.InstantiationData = data; }
            Net.Out($"instantiate {prefabName} view {views[0].ViewID} at {position}");
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            // There is no ownership check here, unlike PUN, which lets only the view's owner or
            // the master client destroy a networked object.
            if (!targetGo) return;
            var v = targetGo.GetComponent<PhotonView>();
            Net.Out($"destroy {targetGo.name} view {(v ? v.ViewID : 0)}");
            UnityEngine.Object.Destroy(targetGo);
        }
    }

    public partial class PhotonView : MonoBehaviour
    {
        static int _lastId = 1000;
        /// <summary>
        /// Every view this host makes takes its ID from this one counter, starting at 1001. PUN
        /// instead draws each player's IDs from that actor's own block of 1000, so the ID shows who
        /// created the view.
        /// </summary>
        internal static int NextId() => ++_lastId;
        internal static int PlayerId(int actor) => actor * 1000000 + 1;   // a player's avatar: the same id in every host
        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; }
        public object[] InstantiationData { get; set; }
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => !PhotonNetwork.InRoom || Controller == PhotonNetwork.LocalPlayer;
        void Awake() { if (ViewID == 0) ViewID = NextId(); }
        public void TransferOwnership(Player newOwner) { OwnerActorNr = newOwner?.ActorNumber ?? 0; Net.Out($"view {ViewID} owner -> {newOwner}"); }
        public static PhotonView Find(int viewID) => viewID == 0 ? null : FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Outside a room, an All-type target still runs the method locally here, while PUN
            // refuses to send RPCs outside a room except in offline mode.
            bool all = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer;
            bool local = all || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            bool others = all || target == RpcTarget.Others || target == RpcTarget.OthersBuffered;
            int[] remote = others ? PhotonNetwork.PlayerListOthers.Select(p => p.ActorNumber).ToArray() : local || !PhotonNetwork.InRoom ? new int[0] : new[] { PhotonNetwork.CurrentRoom.MasterClientId };
            if (remote.Length > 0) Net.RelayRpc(ViewID, methodName, parameters ?? new object[0], remote);
            if (target != RpcTarget.MasterClient || !local) Net.Out($"rpc {methodName} view {ViewID} -> {target}: {Net.Fmt(parameters)}");
            if (local) Net.Safe(() => Execute(methodName, parameters ?? new object[0], PhotonNetwork.LocalPlayer));
        }

        // Calls the method of that name on this GameObject's behaviours, appending a PhotonMessageInfo when its last parameter is one.
        public void Execute(string methodName, object[] args, Player sender)
        {
            // Any method with this name matches, whether or not it carries the PunRPC attribute,
            // unlike PUN, which only calls methods marked with it.
            foreach (var mb in GetComponents<MonoBehaviour>())
                foreach (var m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == methodName))
                {
                    var ps = m.GetParameters();
                    object[] a = ps.Length == args.Length ? args
                        : ps.Length == args.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo) ? args.Append(new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, this)).ToArray() : null;
                    if (a == null) continue;
                    m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, a, null);
                    return;
                }
            Debug.LogError($"PhotonView {ViewID}: RPC method '{methodName}' with {args.Length} arguments not found");
        }
    }
}
