// Stand-in for Photon's client connection when a relay is set (env STANDIN_RELAY=127.0.0.1:PORT): the local player
// joins the relay's room; what arrives is applied on the frame loop (players and their avatars, properties, events,
// RPCs, master switches).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace StandIn
{
    public static partial class Net
    {
        public static string Relay = Environment.GetEnvironmentVariable("STANDIN_RELAY");
        static TcpClient _tcp;
        static StreamWriter _out;
        static ConcurrentQueue<Hashtable> _in = new ConcurrentQueue<Hashtable>();

        // Leaves the room the local player is in and joins the relay's room at "host:port" (players already there, their properties, the master).
        public static void Join(string address, string name = "relay", RoomOptions options = null)
        {
            Leave();
            // Leaving a room takes the other players' objects with it, as Photon cleans up.
            foreach (var v in UnityEngine.Object.FindObjectsOfType<PhotonView>()) if (v.OwnerActorNr > 0 && v.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber) UnityEngine.Object.Destroy(v.gameObject);
            int at = address.LastIndexOf(':');
            var tcp = new TcpClient();
            tcp.Connect(address.Substring(0, at), int.Parse(address.Substring(at + 1)));
            // Join blocks until the relay answers, up to this 5-second receive timeout, and
            // returns with the room already set. Photon's JoinRoom returns at once and reports the
            // outcome through callbacks.
            tcp.ReceiveTimeout = 5000;
            var rd = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            _out = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            _tcp = tcp;
            var me = PhotonNetwork.LocalPlayer;
            ToRelay(new Hashtable { ["op"] = "join", ["nick"] = me.NickName, ["uid"] = me.UserId, ["props"] = me.CustomProperties });
            var j = (Hashtable)Wire.Read(rd.ReadLine());
            tcp.ReceiveTimeout = 0;
            int old = me.ActorNumber;
            var room = new Room(name, options) { CustomProperties = (Hashtable)j["room"] };
            me.ActorNumber = (int)j["actor"];
            room.Players[me.ActorNumber] = me;
            foreach (Hashtable p in (object[])j["players"]) Enter(room, p);
            room.MasterClientId = (int)j["master"];
            PhotonNetwork.CurrentRoom = room;
            PhotonNetwork.NetworkingClient.State = ClientState.Joined;
            foreach (var v in UnityEngine.Object.FindObjectsOfType<PhotonView>()) if (v.OwnerActorNr == old) { v.OwnerActorNr = me.ActorNumber; if (v.ViewID == PhotonView.PlayerId(old)) v.ViewID = PhotonView.PlayerId(me.ActorNumber); }
            var q = _in = new ConcurrentQueue<Hashtable>();
            new Thread(() =>
            {
                try { for (string l; (l = rd.ReadLine()) != null;) q.Enqueue((Hashtable)Wire.Read(l)); } catch (Exception) { }
                q.Enqueue(new Hashtable { ["op"] = "closed" });
            }) { IsBackground = true }.Start();
            if (!Engine.pollers.Contains(Pump)) Engine.pollers.Add(Pump);
        }

        public static void Leave()
        {
            _tcp?.Close();
            _tcp = null; _out = null;
            _in = new ConcurrentQueue<Hashtable>();
        }

        static void Enter(Room room, Hashtable p) => room.Players[(int)p["actor"]] = new Player((int)p["actor"], p["nick"] as string, p["uid"] as string, false) { CustomProperties = p["props"] as Hashtable ?? new Hashtable() };

        // Once a frame: apply what arrived; every relayed player gets an avatar once the level exists.
        static bool Pump()
        {
            if (_tcp == null) return true;
            while (_tcp != null && _in.TryDequeue(out var m)) Safe(() => Apply(m));
            if (_tcp != null && GameDirector.instance)
                foreach (var p in PhotonNetwork.PlayerListOthers) if (!SemiFunc.PlayerAvatarGetFromPhotonPlayer(p)) GameWorld.AddRemote(p);
            return false;
        }

        static void Apply(Hashtable m)
        {
            var room = PhotonNetwork.CurrentRoom;
            int a = m["actor"] is int n ? n : 0;
            var p = room?.GetPlayer(a);
            switch ((string)m["op"])
            {
                case "enter": Enter(room, m); break;
                case "left": if (p != null) RemovePlayer(p); break;
                case "props": Merge(a == 0 ? room.CustomProperties : p?.CustomProperties ?? new Hashtable(), m["set"] as Hashtable); break;
                case "ev": PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = (byte)m["code"], CustomData = m["data"], Sender = (int)m["from"] }); break;
                case "rpc":
                    var v = PhotonView.Find((int)m["view"]);
                    if (v) v.Execute((string)m["method"], (object[])m["args"], room.GetPlayer((int)m["from"]));
                    else Debug.LogWarning($"RPC {m["method"]} for view {m["view"]}, which is not here");
                    break;
                case "master": if (p != null) SetMaster(p); break;
                // When a Photon client's connection ends, it moves to Disconnected and reports the
                // cause. Here the state becomes ConnectedToMasterServer instead, and this method
                // calls no callback target.
                case "closed":   // the master closed our connection, or the relay went away
                    Leave();
                    PhotonNetwork.CurrentRoom = null;
                    PhotonNetwork.NetworkingClient.State = ClientState.ConnectedToMasterServer;
                    break;
            }
        }

        static void ToRelay(Hashtable m) { try { _out?.WriteLine(Wire.Write(m)); } catch (IOException) { } }
        internal static void RelayEvent(byte code, object content, int[] to) => ToRelay(new Hashtable { ["op"] = "ev", ["code"] = code, ["data"] = content, ["to"] = to });
        internal static void RelayRpc(int view, string method, object[] args, int[] to) => ToRelay(new Hashtable { ["op"] = "rpc", ["view"] = view, ["method"] = method, ["args"] = args, ["to"] = to });
        internal static void RelayProps(int actor, Hashtable set) => ToRelay(new Hashtable { ["op"] = "props", ["actor"] = actor, ["set"] = set });
        internal static void RelayMaster(Player p) => ToRelay(new Hashtable { ["op"] = "master", ["actor"] = p.ActorNumber });
        internal static void RelayClose(Player p) => ToRelay(new Hashtable { ["op"] = "close", ["actor"] = p.ActorNumber });
    }
}
