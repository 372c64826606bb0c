// Stand-in for Photon.Realtime: players, the room and its properties, and a LoadBalancingClient (its connection to a lobby: LobbyClient.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Net = StandIn.Net;

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectingToNameServer, ConnectedToNameServer, Authenticating, ConnectedToMasterServer, JoiningLobby, JoinedLobby, Joining, Joined, Leaving, DisconnectingFromGameServer, Disconnecting, Disconnected }
    public enum DisconnectCause { None, ExceptionOnConnect, Exception, ServerTimeout, ClientTimeout, DisconnectByServerLogic, InvalidAuthentication, CustomAuthenticationFailed, MaxCcuReached, InvalidRegion, DisconnectByClientLogic }
    public enum CustomAuthenticationType : byte { Custom = 0, Steam = 1, None = byte.MaxValue }
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum MatchmakingMode : byte { FillRoom = 0, SerialMatching = 1, RandomMatching = 2 }
    public enum LobbyType : byte { Default = 0, SqlLobby = 2, AsyncRandomLobby = 3 }

    public partial class WebFlags { }
    public partial struct PhotonPortDefinition { public ushort NameServerPort, MasterServerPort, GameServerPort; }

    public partial class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public partial class Player
    {
        public Player(int actorNumber, string nickName, string userId, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; UserId = userId; IsLocal = isLocal; }
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        /// <summary>
        /// The expectedValues and webFlags arguments are ignored here, so no check-and-set happens,
        /// and the call always returns true. Photon compares expectedValues on the server and
        /// returns false for a null or empty table.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            Net.Merge(CustomProperties, propertiesToSet);
            Net.RelayProps(ActorNumber, propertiesToSet);
            Net.Out($"props {this}: {Net.Fmt(propertiesToSet)}");
            return true;
        }
        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public partial class RoomInfo
    {
        public string Name { get; set; }
        public virtual bool IsOpen { get; set; } = true;
        public virtual bool IsVisible { get; set; } = true;
        public int MaxPlayers { get; set; }
        public virtual int PlayerCount { get; set; }
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        public bool RemovedFromList;
    }

    public partial class Room : RoomInfo
    {
        internal int NextActor = 1, RoomViews;
        public Room(string name, RoomOptions o)
        {
            Name = name; MaxPlayers = o?.MaxPlayers ?? 0; base.IsOpen = o?.IsOpen ?? true; base.IsVisible = o?.IsVisible ?? true;
            if (o?.CustomRoomProperties != null) Net.Merge(CustomProperties, o.CustomRoomProperties);
            PropertiesListedInLobby = o?.CustomRoomPropertiesForLobby;
        }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; set; }
        public string[] PropertiesListedInLobby { get; private set; }
        public override int PlayerCount => Players.Count;
        public override bool IsOpen { get => base.IsOpen; set { if (base.IsOpen != value) Net.Out("room IsOpen=" + value); base.IsOpen = value; } }
        public override bool IsVisible { get => base.IsVisible; set { if (base.IsVisible != value) Net.Out("room IsVisible=" + value); base.IsVisible = value; } }
        public Player GetPlayer(int id, bool findMaster = false) => Players.TryGetValue(id == 0 && findMaster ? MasterClientId : id, out var p) ? p : null;
        /// <summary>
        /// As with players, expectedProperties and webFlags are ignored here and the result is
        /// always true. Photon uses expectedProperties as a server-side check-and-set.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            Net.Merge(CustomProperties, propertiesToSet);
            Net.RelayProps(0, propertiesToSet);
            Net.Out("room props: " + Net.Fmt(propertiesToSet));
            return true;
        }
        public bool SetPropertiesListedInLobby(string[] lobbyProps) { PropertiesListedInLobby = lobbyProps; Net.Out("room lobby props: " + Net.Fmt(lobbyProps)); return true; }
    }

    public partial class RoomOptions
    {
        public bool IsVisible { get; set; } = true;
        public bool IsOpen { get; set; } = true;
        public int MaxPlayers;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
    }

    public partial class TypedLobby
    {
        public TypedLobby() { }
        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
        public string Name;
        public LobbyType Type;
    }
    public partial class TypedLobbyInfo : TypedLobby { public int PlayerCount, RoomCount; }

    public partial class Region
    {
        public string Code { get; set; }
        public int Ping { get; set; }
    }
    public partial class RegionHandler { public List<Region> EnabledRegions { get; set; } = new List<Region>(); }

    public partial class AppSettings
    {
        public string AppVersion, FixedRegion, BestRegionSummaryFromStorage;
        public ConnectionProtocol Protocol;
        public AppSettings CopyTo(AppSettings d) { foreach (var f in GetType().GetFields()) f.SetValue(d, f.GetValue(this)); return d; }
    }

    public partial class AuthenticationValues
    {
        public CustomAuthenticationType AuthType { get; set; } = CustomAuthenticationType.None;
        public string UserId { get; set; }
        public string AuthGetParameters { get; set; } = "";
        public virtual void AddAuthParameter(string key, string value) => AuthGetParameters += (AuthGetParameters.Length > 0 ? "&" : "") + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? "");
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public partial class LoadBalancingClient
    {
        protected readonly List<object> Targets = new List<object>();
        /// <summary>
        /// The protocol argument is ignored here. Photon's client uses it to pick the transport of
        /// its peer.
        /// </summary>
        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp) { }
        public AuthenticationValues AuthValues { get; set; }
        public string NickName { get; set; }
        public RegionHandler RegionHandler { get; set; } = new RegionHandler();
        public PhotonPortDefinition ServerPortOverrides { get; set; }
        public ClientState State { get; set; } = ClientState.PeerCreated;
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.ConnectingToNameServer && State != ClientState.Disconnected;
        public event Action<EventData> EventReceived;
        public virtual void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
        public void AddCallbackTarget(object target) { if (!Targets.Contains(target)) Targets.Add(target); }
        public void RemoveCallbackTarget(object target) => Targets.Remove(target);
    }
}
