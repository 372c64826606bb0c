using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostToolkit
{
    internal sealed class AiDeny : Exception { public AiDeny(string msg) : base(msg) { } }

    /// <summary>
    /// One callable tool: Schema describes the JObject arguments that Run and Detail receive.
    /// </summary>
    internal sealed class AiTool
    {
        public string Name;
        public string Desc;
        public string Title;
        public string Icon = "wand";
        public int Level;
        public JObject Schema;                // JSON schema of the function parameters
        public Func<JObject, string> Run;    // executes, returns the result string fed back to the model
        public Func<JObject, string> Detail;
        public bool Silent;
    }
}
