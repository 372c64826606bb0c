/*
 * Describes one tool by its name, description and JSON schema object.
 */
using Newtonsoft.Json.Linq;

namespace HostToolkit
{
    internal sealed class AiToolSpec
    {
        public string Name;
        public string Desc;
        public JObject Schema;
    }
}
