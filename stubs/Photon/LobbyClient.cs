// Stand-in for Photon's name server and lobby connection when a relay answers them (StandIn.Net.Lobby: env STANDIN_LOBBY,
// else the relay): LoadBalancingClient measures each region's ping and reads a region's room list; PhotonNetwork.CreateRoom
// and JoinRoom make or find the room there and join its relay. Without one nothing answers a connect.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Net = StandIn.Net;

namespace Photon.Realtime
{
    public partial class LoadBalancingClient
    {
        Action _next;   // what the next Service does
        AppSettings _settings;

        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            State = ClientState.ConnectingToNameServer;
            _settings = appSettings;
            if (Net.Lobby != null) _next = Connected;
            return true;
        }
        public bool OpJoinLobby(TypedLobby lobby)
        {
            if (State != ClientState.ConnectedToMasterServer) return false;
            State = ClientState.JoiningLobby;
            _next = ListRooms;
            return true;
        }
        public void Service() { var n = _next; _next = null; n?.Invoke(); }
        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic)
        {
            if (State == ClientState.Disconnected) return;
            State = ClientState.Disconnected;
            _next = null;
            foreach (var c in Targets.OfType<IConnectionCallbacks>().ToList()) c.OnDisconnected(cause);
        }

        // With no fixed region every region is pinged (one round trip, whole milliseconds rounded up).
        void Connected()
        {
            try
            {
                if (string.IsNullOrEmpty(_settings.FixedRegion))
                    RegionHandler.EnabledRegions = ((string[])Net.AskLobby(new Hashtable { ["op"] = "regions" })["regions"]).Select(code =>
                    {
                        var sw = Stopwatch.StartNew();
                        Net.AskLobby(new Hashtable { ["op"] = "ping", ["region"] = code });
                        return new Region { Code = code, Ping = (int)Math.Ceiling(sw.Elapsed.TotalMilliseconds) };
                    }).ToList();
            }
            catch (Exception) { Disconnect(DisconnectCause.ExceptionOnConnect); return; }
            State = ClientState.ConnectedToMasterServer;
            foreach (var c in Targets.OfType<IConnectionCallbacks>().ToList()) c.OnConnectedToMaster();
        }

        void ListRooms()
        {
            var rooms = ((object[])Net.AskLobby(new Hashtable { ["op"] = "list", ["region"] = _settings.FixedRegion })["rooms"]).Cast<Hashtable>()
                .Select(h => new RoomInfo { Name = (string)h["name"], IsOpen = (bool)h["open"], MaxPlayers = (int)h["max"], PlayerCount = (int)h["count"], CustomProperties = (Hashtable)h["props"] }).ToList<RoomInfo>();
            State = ClientState.JoinedLobby;
            foreach (var c in Targets.OfType<ILobbyCallbacks>().ToList()) { c.OnJoinedLobby(); c.OnRoomListUpdate(rooms); }
        }
    }
}

namespace StandIn
{
    public static partial class Net
    {
        static string _lobby = Environment.GetEnvironmentVariable("STANDIN_LOBBY");
        public static string Lobby { get => _lobby ?? Relay; set => _lobby = value; }

        // One question to the lobby on a connection of its own, one answer.
        internal static Hashtable AskLobby(Hashtable q)
        {
            int at = Lobby.LastIndexOf(':');
            using (var t = new TcpClient(Lobby.Substring(0, at), int.Parse(Lobby.Substring(at + 1))) { ReceiveTimeout = 5000 })
            {
                new StreamWriter(t.GetStream(), new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(Wire.Write(q));
                return (Hashtable)Wire.Read(new StreamReader(t.GetStream(), new UTF8Encoding(false)).ReadLine());
            }
        }

        // PhotonNetwork.CreateRoom (options given) or JoinRoom (none) with a lobby: false if the name is taken or unknown.
        internal static bool Online(string name, Photon.Realtime.RoomOptions o)
        {
            var q = new Hashtable { ["op"] = o == null ? "find" : "create", ["name"] = name };
            if (o != null) Merge(q, new Hashtable { ["region"] = PhotonNetwork.PhotonServerSettings.AppSettings.FixedRegion, ["open"] = o.IsOpen, ["visible"] = o.IsVisible, ["max"] = o.MaxPlayers, ["props"] = o.CustomRoomProperties, ["lobby"] = o.CustomRoomPropertiesForLobby });
            var r = AskLobby(q);
            if (!(r["port"] is int port)) return false;
            Join("127.0.0.1:" + port, name, o ?? new Photon.Realtime.RoomOptions { IsOpen = (bool)r["open"], IsVisible = (bool)r["visible"], MaxPlayers = (int)r["max"], CustomRoomPropertiesForLobby = (string[])r["lobby"] });
            return true;
        }

        // The game's "host a public game" from the main menu: a visible room named after its server name.
        public static bool Host(string serverName) => PhotonNetwork.CreateRoom(serverName, new Photon.Realtime.RoomOptions { MaxPlayers = 6, CustomRoomProperties = new Hashtable { ["server_name"] = serverName }, CustomRoomPropertiesForLobby = new[] { "server_name" } });
    }
}
