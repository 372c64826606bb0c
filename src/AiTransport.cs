using System;
using UnityEngine;
using UnityEngine.Networking;

namespace HostToolkit
{
    // The result of one HTTP request.
    internal sealed class AiHttpRes
    {
        public bool Done;
        public long Code;
        public string Text = "";
        public byte[] Bytes;
        public string NetError = "";
        public float Ms;
        /// <summary>
        /// Ok needs a finished request, no transport error and a 2xx status; a 3xx or 4xx reply
        /// with a body is still not Ok.
        /// </summary>
        public bool Ok { get { return Done && string.IsNullOrEmpty(NetError) && Code >= 200 && Code < 300; } }
    }

    // Streaming download handler bound to its request, so subclasses can read the status code and content type.
    internal abstract class AiStreamHandler : DownloadHandlerScript
    {
        /// <summary>
        /// Unity fills this 8192-byte buffer with each received chunk.
        /// </summary>
        protected AiStreamHandler() : base(new byte[8192])
        {
        }

        private UnityEngine.Networking.UnityWebRequest _req;

        /// <summary>
        /// Until bound, Code returns 0 and ContentType returns an empty string.
        /// </summary>
        internal void Bind(UnityWebRequest req)
        {
            _req = req;
        }

        /// <summary>
        /// Returns 0 when unbound or when reading the status throws.
        /// </summary>
        protected int Code()
        {
            try
            {
                return _req != null ? (int)_req.responseCode : 0;
            }
            catch
            {
                return 0;
            }
        }

        protected string ContentType()
        {
            try
            {
                return _req != null ? _req.GetResponseHeader("Content-Type") ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        // Called once when the response is complete (full reply or transport/HTTP error).
        internal abstract void Finish();

        // The last bytes of whatever the server sent, for error reports.
        internal abstract string TailText();
    }
}
