// Stand-in for the package index the plug-in asks for versions (a fixed https address in src/Skin.cs): a loopback
// HTTP server answering GET …/<namespace>/<name>/ with {"latest":{"version_number":…}} from a data file of
// "<namespace>/<name> <version>" lines, read at each request; reached through StandIn.Web.HostMap.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    public sealed class PackageIndex : IDisposable
    {
        static PackageIndex _env;
        readonly TcpListener _listen;
        readonly string _file;

        // env STANDIN_INDEX="<port>:<data file>" starts one for the whole run.
        public static void FromEnv()
        {
            string s = Environment.GetEnvironmentVariable("STANDIN_INDEX");
            int at = s?.IndexOf(':') ?? -1;
            if (_env == null && at > 0) _env = new PackageIndex(int.Parse(s.Substring(0, at)), s.Substring(at + 1));
        }

        public PackageIndex(int port, string file)   // port 0: any free port
        {
            _file = file;
            _listen = new TcpListener(IPAddress.Loopback, port);
            _listen.Start();
            new Thread(() => { try { for (;;) { var c = _listen.AcceptTcpClient(); try { Answer(c); } catch (Exception) { } } } catch (Exception) { } }) { IsBackground = true }.Start();
        }
        public int Port => ((IPEndPoint)_listen.LocalEndpoint).Port;
        public void Dispose() => _listen.Stop();

        void Answer(TcpClient c)
        {
            using (c)
            {
                var rd = new StreamReader(c.GetStream(), Encoding.ASCII);
                string[] req = (rd.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(rd.ReadLine())) { }
                string[] seg = req.Length > 1 ? req[1].Split(new[] { '/', '?' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                string pkg = seg.Length >= 2 ? seg[seg.Length - 2] + "/" + seg[seg.Length - 1] : "";
                string ver = File.Exists(_file) ? File.ReadLines(_file).Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Where(w => w.Length == 2 && w[0] == pkg).Select(w => w[1]).LastOrDefault() : null;
                string body = ver == null ? "{\"detail\":\"Not found.\"}" : "{\"namespace\":\"" + seg[seg.Length - 2] + "\",\"name\":\"" + seg[seg.Length - 1] + "\",\"latest\":{\"version_number\":\"" + ver + "\"}}";
                var b = Encoding.UTF8.GetBytes(body);
                var head = Encoding.ASCII.GetBytes((ver == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Type: application/json\r\nContent-Length: " + b.Length + "\r\nConnection: close\r\n\r\n");
                c.GetStream().Write(head, 0, head.Length);
                c.GetStream().Write(b, 0, b.Length);
            }
        }
    }
}
