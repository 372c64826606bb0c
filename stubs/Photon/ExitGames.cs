// Stand-in for ExitGames.Client.Photon (Photon's base library): Hashtable, EventData, SendOptions, ConnectionProtocol as plain data.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public partial class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }

    public partial class EventData
    {
        public byte Code;
        /// <summary>
        /// Settable here; Photon's EventData reads CustomData and Sender from its Parameters.
        /// </summary>
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public partial struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true }, SendUnreliable = new SendOptions();
    }

    public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }
}
