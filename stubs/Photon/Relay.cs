// Stand-in for the Photon cloud between host processes on this machine: one room on a loopback TCP port that several
// hosts join (StandIn.Net.Join), one JSON line a message (Wire), Photon's value types kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using ExitGames.Client.Photon;
using UnityEngine;

namespace StandIn
{
    // The relay keeps the room: players (actor number, nick, user id, properties), room properties and the master.
    // Client → relay: join, props (actor 0 = room), ev and rpc (to actors), master, close. Relay → client: joined, enter,
    // left, props, ev and rpc (from), master. A leaving master is followed by the lowest actor number, on every side alike.
    public sealed partial class Relay : IDisposable
    {
        sealed class Peer { public int Actor; public string Nick, Uid; public Hashtable Props; public TcpClient Tcp; public StreamWriter Out; }
        readonly TcpListener _listen;
        readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        readonly Hashtable _room = new Hashtable();
        int _master, _next = 1;

        public static Relay Serve(int port) => new Relay(port);   // port 0: any free port
        public int Port => ((IPEndPoint)_listen.LocalEndpoint).Port;

        Relay(int port)
        {
            _listen = new TcpListener(IPAddress.Loopback, port);
            _listen.Start();
            new Thread(() => { try { for (;;) { var c = _listen.AcceptTcpClient(); new Thread(() => Run(c)) { IsBackground = true }.Start(); } } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listen.Stop();
            lock (_peers) foreach (var p in _peers.Values.ToList()) p.Tcp.Close();
        }

        void Run(TcpClient c)
        {
            Peer me = null;
            try
            {
                var rd = new StreamReader(c.GetStream(), new UTF8Encoding(false));
                for (string line; (line = rd.ReadLine()) != null;) lock (_peers) me = On(me, c, (Hashtable)Wire.Read(line));
            }
            catch (Exception) { }
            lock (_peers) if (me != null) Drop(me);
            c.Close();
        }

        Peer On(Peer me, TcpClient c, Hashtable m)
        {
            int a = m["actor"] is int n ? n : 0;
            switch ((string)m["op"])
            {
                case "join":
                    // Every join is accepted here, with no MaxPlayers, IsOpen or duplicate-user
                    // check. Photon refuses a join into a full or closed room.
                    me = new Peer { Actor = _next++, Nick = m["nick"] as string, Uid = m["uid"] as string, Props = m["props"] as Hashtable ?? new Hashtable(), Tcp = c, Out = new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true } };
                    if (_peers.Count == 0) _master = me.Actor;
                    Tell(me, new Hashtable { ["op"] = "joined", ["actor"] = me.Actor, ["master"] = _master, ["room"] = _room, ["players"] = _peers.Values.Select(Info).ToArray<object>() });
                    foreach (var p in _peers.Values) Tell(p, Info(me));
                    _peers[me.Actor] = me;
                    break;
                case "props":
                    if (a == 0) Net.Merge(_room, m["set"] as Hashtable); else if (_peers.TryGetValue(a, out var t)) Net.Merge(t.Props, m["set"] as Hashtable);
                    Others(me, m);
                    break;
                case "ev":
                case "rpc":
                    var tos = m["to"] as int[] ?? new int[0];
                    m["from"] = me.Actor; m.Remove("to");
                    // Events and RPCs go only to the actors the sender listed, and nothing is
                    // cached, so a player who joins later never receives earlier ones. Photon can
                    // keep cached events in the room and replay them to late joiners.
                    foreach (int to in tos) if (_peers.TryGetValue(to, out var r)) Tell(r, m);
                    break;
                case "master":
                    if (me.Actor == _master && _peers.ContainsKey(a)) { _master = a; Others(me, m); }
                    break;
                case "close":
                    if (me.Actor == _master && a != me.Actor && _peers.TryGetValue(a, out var k)) { Drop(k); k.Tcp.Close(); }
                    break;
                default: if (me == null) Lobby(c, m); break;   // the lobby's questions (Relay.Lobby.cs)
            }
            return me;
        }

        static Hashtable Info(Peer p) => new Hashtable { ["op"] = "enter", ["actor"] = p.Actor, ["nick"] = p.Nick, ["uid"] = p.Uid, ["props"] = p.Props };
        void Others(Peer me, Hashtable m) { foreach (var p in _peers.Values) if (p != me) Tell(p, m); }
        static void Tell(Peer p, Hashtable m) { try { p.Out.WriteLine(Wire.Write(m)); } catch (Exception) { } }

        void Drop(Peer p)
        {
            if (!_peers.Remove(p.Actor)) return;
            if (_peers.Count == 0) { _room.Clear(); _next = 1; return; }
            if (_master == p.Actor) _master = _peers.Keys.Min();
            foreach (var o in _peers.Values) Tell(o, new Hashtable { ["op"] = "left", ["actor"] = p.Actor });
        }
    }

    // Photon's value types as JSON: string, bool and int as themselves; others as {"l"|"y"|"f"|"d"|"v": …},
    // Hashtable as {"h": [key, value, …]}, arrays as {"t": element type, "a": […]}.
    public static class Wire
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
            { ["o"] = typeof(object), ["s"] = typeof(string), ["i"] = typeof(int), ["b"] = typeof(bool), ["y"] = typeof(byte), ["l"] = typeof(long), ["f"] = typeof(float), ["v"] = typeof(Vector3) };

        public static string Write(object o)
        {
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms)) Put(w, o);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static string F(float f) => f.ToString("R", Inv);
        static void Put(Utf8JsonWriter w, object o)
        {
            switch (o)
            {
                case null: w.WriteNullValue(); return;
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case int i: w.WriteNumberValue(i); return;
            }
            w.WriteStartObject();
            switch (o)
            {
                case long l: w.WriteNumber("l", l); break;
                case byte y: w.WriteNumber("y", y); break;
                case float f: w.WriteString("f", F(f)); break;
                case double d: w.WriteString("d", d.ToString("R", Inv)); break;
                case Vector3 v: w.WriteString("v", F(v.x) + " " + F(v.y) + " " + F(v.z)); break;
                case Hashtable h: w.WriteStartArray("h"); foreach (var kv in h) { Put(w, kv.Key); Put(w, kv.Value); } w.WriteEndArray(); break;
                case Array a:
                    w.WriteString("t", Types.First(t => t.Value == a.GetType().GetElementType()).Key);
                    w.WriteStartArray("a"); foreach (var e in a) Put(w, e); w.WriteEndArray(); break;
                // Only the types above can be sent here, and any other, such as short or a
                // Dictionary, throws. Photon's protocol serializes those types as well.
                default: throw new NotSupportedException("relay: cannot send a " + o.GetType());
            }
            w.WriteEndObject();
        }

        public static object Read(string json) { using (var d = JsonDocument.Parse(json)) return Get(d.RootElement); }

        static object Get(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number: return e.GetInt32();
                case JsonValueKind.Object: break;
                default: return null;
            }
            var p = e.EnumerateObject().First();
            switch (p.Name)
            {
                case "l": return p.Value.GetInt64();
                case "y": return p.Value.GetByte();
                case "f": return float.Parse(p.Value.GetString(), Inv);
                case "d": return double.Parse(p.Value.GetString(), Inv);
                case "v": { var c = p.Value.GetString().Split(' ').Select(x => float.Parse(x, Inv)).ToArray(); return new Vector3(c[0], c[1], c[2]); }
                case "h": { var h = new Hashtable(); var kv = p.Value.EnumerateArray().ToArray(); for (int i = 0; i + 1 < kv.Length; i += 2) h[Get(kv[i])] = Get(kv[i + 1]); return h; }
                default:
                {
                    var items = e.GetProperty("a").EnumerateArray().ToArray();
                    var a = Array.CreateInstance(Types[p.Value.GetString()], items.Length);
                    for (int i = 0; i < items.Length; i++) a.SetValue(Get(items[i]), i);
                    return a;
                }
            }
        }
    }
}
