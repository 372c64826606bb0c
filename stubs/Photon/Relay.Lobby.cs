// Stand-in for Photon's name server and lobby, answered by the relay (StandIn.Relay) on connections that joined no
// room: the regions (env STANDIN_REGIONS, else "asia,eu,us"), a ping, and the rooms host processes create there,
// each room a relay of its own on another loopback port, listed per region with its lobby-listed properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ExitGames.Client.Photon;

namespace StandIn
{
    public sealed partial class Relay
    {
        public static string[] Regions = (Environment.GetEnvironmentVariable("STANDIN_REGIONS") ?? "asia,eu,us").Split(',');
        sealed class Listed { public Relay Relay; public string Name, Region; public bool Open, Visible; public int Max; public string[] Lobby; public DateTime Made; }
        readonly List<Listed> _listed = new List<Listed>();

        void Lobby(TcpClient c, Hashtable m)
        {
            var a = new Hashtable();
            string region = m["region"] is string g && g.Length > 0 ? g : Regions[0];
            lock (_listed)
            {
                // Photon drops a room once its last player is gone (a new room gets a few seconds for its creator to come).
                _listed.RemoveAll(l => { lock (l.Relay._peers) if (l.Relay._peers.Count > 0 || DateTime.UtcNow - l.Made < TimeSpan.FromSeconds(10)) return false; l.Relay.Dispose(); return true; });
                var named = _listed.FirstOrDefault(l => l.Name == m["name"] as string);
                switch ((string)m["op"])
                {
                    case "regions": a["regions"] = Regions; break;
                    case "find": if (named != null) a = Info(named); break;
                    case "list": a["rooms"] = _listed.Where(l => l.Visible && l.Region == region).Select(Info).ToArray<object>(); break;
                    case "create":
                        if (named != null) break;   // the name is taken: no port
                        var r = new Listed { Relay = Serve(0), Name = (string)m["name"], Region = region, Open = (bool)m["open"], Visible = (bool)m["visible"], Max = (int)m["max"], Lobby = m["lobby"] as string[] ?? new string[0], Made = DateTime.UtcNow };
                        Net.Merge(r.Relay._room, m["props"] as Hashtable);
                        _listed.Add(r);
                        a = Info(r);
                        break;
                }
            }
            new StreamWriter(c.GetStream(), new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(Wire.Write(a));
        }

        static Hashtable Info(Listed l)
        {
            lock (l.Relay._peers)
                return new Hashtable { ["name"] = l.Name, ["open"] = l.Open, ["visible"] = l.Visible, ["max"] = l.Max, ["count"] = l.Relay._peers.Count, ["lobby"] = l.Lobby, ["port"] = l.Relay.Port,
                    ["props"] = l.Lobby.Where(l.Relay._room.ContainsKey).Aggregate(new Hashtable(), (h, k) => { h[k] = l.Relay._room[k]; return h; }) };
        }
    }
}
