// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest doing real HTTP with HttpClient on a background task, completed on the frame loop; hosts in StandIn.Web.HostMap are rewritten to their loopback targets.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        // Only loopback is reached (the stand-in servers): any other host fails as unresolved, with no look-up.
        static readonly HttpClient http = new HttpClient(new SocketsHttpHandler { ConnectCallback = async (c, ct) =>
        {
            if (!System.Net.IPAddress.TryParse(c.DnsEndPoint.Host == "localhost" ? "127.0.0.1" : c.DnsEndPoint.Host, out var ip) || !System.Net.IPAddress.IsLoopback(ip))
                throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
            var sock = new System.Net.Sockets.Socket(ip.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
            await sock.ConnectAsync(new System.Net.IPEndPoint(ip, c.DnsEndPoint.Port), ct);
            return new System.Net.Sockets.NetworkStream(sock, true);
        } }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentQueue<byte[]> chunks = new ConcurrentQueue<byte[]>();
        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cts;
        UnityWebRequestAsyncOperation op;
        volatile string failure;
        Result failKind;
        long code;
        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode => Interlocked.Read(ref code);
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        /// <summary>
        /// A private field here, whereas Unity exposes isDone on UnityWebRequest as a public
        /// property.
        /// </summary>
        bool isDone;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            string boundary = "----StandInBoundary" + Guid.NewGuid().ToString("N");
            var ms = new MemoryStream();
            void W(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
            foreach (var s in multipartFormSections)
            {
                W("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + s.sectionName + "\"" + (s.fileName != null ? "; filename=\"" + s.fileName + "\"" : "") + "\r\n");
                if (s.contentType != null) W("Content-Type: " + s.contentType + "\r\n");
                W("\r\n"); ms.Write(s.sectionData ?? new byte[0]); W("\r\n");
            }
            W("--" + boundary + "--\r\n");
            return new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer(), uploadHandler = new UploadHandlerRaw(ms.ToArray()) { contentType = "multipart/form-data; boundary=" + boundary } };
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public string GetResponseHeader(string name) { lock (responseHeaders) return responseHeaders.TryGetValue(name, out var v) ? v : null; }

        // https://<mapped host>/path -> http://<target>/path
        internal static string Map(string u)
        {
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || !StandIn.Web.HostMap.TryGetValue(uri.Host, out var target)) return u;
            return "http://" + target + uri.PathAndQuery;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be modified");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), Map(url));
            if (uploadHandler != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                string ct = headers.TryGetValue("Content-Type", out var h) ? h : uploadHandler.contentType ?? "application/octet-stream";
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
            }
            foreach (var kv in headers)
                if (!kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && !msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) msg.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            int size = downloadHandler is DownloadHandlerScript s && s.buffer != null && s.buffer.Length > 0 ? s.buffer.Length : 65536;
            var task = Task.Run(() => Fetch(msg, size, cts.Token));
            StandIn.Engine.pollers.Add(() => Pump(task));
            return op;
        }

        async Task Fetch(HttpRequestMessage msg, int size, CancellationToken ct)
        {
            try
            {
                using var resp = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
                lock (responseHeaders)
                    foreach (var h in resp.Headers.Concat(resp.Content.Headers)) responseHeaders[h.Key] = string.Join(", ", h.Value);
                Interlocked.Exchange(ref code, (long)resp.StatusCode);
                if ((int)resp.StatusCode >= 400) { failKind = Result.ProtocolError; failure = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase; }
                using var stream = await resp.Content.ReadAsStreamAsync(ct);
                var buf = new byte[size];
                int n;
                while ((n = await stream.ReadAsync(buf, 0, buf.Length, ct)) > 0) chunks.Enqueue(buf.AsSpan(0, n).ToArray());
            }
            catch (OperationCanceledException) { failKind = Result.ConnectionError; failure = aborted ? "Request aborted" : "Request timeout"; }
            catch (HttpRequestException e) { failKind = Result.ConnectionError; failure = e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? "Cannot resolve destination host" : "Cannot connect to destination host"; }
            catch (Exception e) { failKind = Result.ConnectionError; failure = e.Message; }
        }
        volatile bool aborted;

        // On the frame loop: hand received chunks to the download handler; when the task is over, set the result. True when finished.
        bool Pump(Task task)
        {
            if (isDone) return true;
            while (chunks.TryDequeue(out var c))
            {
                if (downloadHandler != null && !downloadHandler.Receive(c))
                {
                    aborted = true; cts.Cancel();
                    Complete(Result.DataProcessingError, "Data Processing Error, see Download Handler error");
                    return true;
                }
            }
            if (!task.IsCompleted) return false;
            if (!chunks.IsEmpty) return false;
            // The download handler only ever gets data chunks through Receive; Unity's request
            // also calls the handler's ReceiveContentLengthHeader when headers arrive and
            // CompleteContent once the download ends.
            if (failure != null) Complete(failKind, failure); else Complete(Result.Success, null);
            return true;
        }
        void Complete(Result r, string err)
        {
            result = r; error = err; isDone = true;
            op.Finish();
        }

        public void Dispose()
        {
            if (!isDone && op != null) { aborted = true; cts?.Cancel(); Complete(Result.ConnectionError, "Request aborted"); }
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public partial class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public partial class DownloadHandler : IDisposable
    {
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => null;
        protected virtual string GetText() { var d = GetData(); return d == null ? null : Encoding.UTF8.GetString(d); }
        internal virtual bool Receive(byte[] chunk) => true;
        public virtual void Dispose() { }
    }
    public partial class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream ms = new MemoryStream();
        internal override bool Receive(byte[] chunk) { ms.Write(chunk, 0, chunk.Length); return true; }
        protected override byte[] GetData() => ms.ToArray();
    }
    // Subclasses get each received chunk through ReceiveData on the frame loop (copied into the preallocated buffer if one was given, in pieces of its size).
    public partial class DownloadHandlerScript : DownloadHandler
    {
        internal readonly byte[] buffer;
        public DownloadHandlerScript(byte[] preallocatedBuffer) { buffer = preallocatedBuffer; }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        internal override bool Receive(byte[] chunk)
        {
            if (buffer == null || buffer.Length == 0) return ReceiveData(chunk, chunk.Length);
            for (int i = 0; i < chunk.Length; i += buffer.Length)
            {
                int n = Math.Min(buffer.Length, chunk.Length - i);
                Buffer.BlockCopy(chunk, i, buffer, 0, n);
                if (!ReceiveData(buffer, n)) return false;
            }
            return true;
        }
    }

    public partial interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }
    public partial class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data) { sectionName = name; sectionData = Encoding.UTF8.GetBytes(data ?? ""); }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => null;
    }
    public partial class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType) { sectionName = name; sectionData = data; this.fileName = fileName ?? "file.dat"; this.contentType = contentType ?? "application/octet-stream"; }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }
}
