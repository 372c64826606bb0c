// Host side of the Photon stand-in: remote players joining and leaving, master switches, and the log of what was sent to players with no client here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace StandIn
{
    public static partial class Net
    {
        public static readonly List<string> Sent = new List<string>();
        public static int Ping;   // PhotonNetwork.GetPing()

        public static Player AddPlayer(string nick, string userId)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (!room.IsOpen) return null;   // a closed room lets no one join
            while (room.Players.ContainsKey(room.NextActor)) room.NextActor++;   // a number no actor in the room has
            var p = new Player(room.NextActor++, nick, userId, false);
            room.Players[p.ActorNumber] = p;
            return p;
        }

        public static void RemovePlayer(Player p)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || !room.Players.Remove(p.ActorNumber)) return;
            // Photon cleans up a leaving player's objects: every object whose view that player owned is destroyed.
            foreach (var v in UnityEngine.Object.FindObjectsOfType<PhotonView>()) if (v.OwnerActorNr == p.ActorNumber) UnityEngine.Object.Destroy(v.gameObject);
            if (room.MasterClientId == p.ActorNumber && room.Players.Count > 0) SetMaster(room.Players[room.Players.Keys.Min()]);
        }

        // The master switches to p; every live behaviour with a method OnMasterClientSwitched(Player) is told, as Photon tells its callback targets.
        public static void SetMaster(Player p)
        {
            PhotonNetwork.CurrentRoom.MasterClientId = p.ActorNumber;
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                var m = mb.GetType().GetMethod("OnMasterClientSwitched", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Player) }, null);
                if (m != null) Safe(() => m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, new object[] { p }, null));
            }
        }

        static int rooms;
        public static void Reset()
        {
            Leave();
            lock (Sent) Sent.Clear();
            PhotonNetwork.LocalPlayer = new Player(1, SteamClient.Name, SteamClient.SteamId.ToString(), true);
            PhotonNetwork.Enter(++rooms == 1 ? "standin" : "standin-" + rooms, null);   // each reset is a new room, as the plug-in sees it
            if (!string.IsNullOrEmpty(Relay))
                try { Join(Relay); } catch (Exception e) { Console.Error.WriteLine("relay " + Relay + ": " + e.Message); }
        }

        internal static void Add(string line) { lock (Sent) Sent.Add(line); }
        internal static void Out(string line) { if (PhotonNetwork.PlayerListOthers.Length > 0) Add(line); }

        // An exception out of a callback is logged and the caller goes on, as Unity does with a message.
        internal static void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Engine.Errors.Add(e.ToString()); Console.Error.WriteLine(e); }
        }

        internal static void Merge(Hashtable into, Hashtable from)
        {
            if (from == null) return;
            foreach (var kv in from) if (kv.Value == null) into.Remove(kv.Key); else into[kv.Key] = kv.Value;
        }

        public static string Fmt(object o) => o switch
        {
            null => "null",
            string s => s,
            IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => Fmt(k) + "=" + Fmt(d[k]))) + "}",
            IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Fmt)) + "]",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => o.ToString()
        };
    }
}
