// Stand-in for another BepInEx plug-in installed beside this one: registered with the loader under a GUID and
// version given by the tester (env STANDIN_SIBLING="<guid>=<version>"), with a config of its own.
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace StandIn
{
    public sealed class SiblingPlugin : BaseUnityPlugin
    {
        public static void FromEnv()
        {
            var s = System.Environment.GetEnvironmentVariable("STANDIN_SIBLING")?.Split('=');
            if (s?.Length == 2) Add(s[0], s[1]);
        }

        public static SiblingPlugin Add(string guid, string version)
        {
            var p = new GameObject("Sibling " + guid).AddComponent<SiblingPlugin>();
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, "Sibling", version), Instance = p };
            return p;
        }

        void Awake()
        {
            Config.Bind("General", "Enabled", true, "On or off");
            Config.Bind("General", "Amount", 10f, new ConfigDescription("How much", new AcceptableValueRange<float>(0f, 50f)));
            Config.Bind("General", "Side", "left", new ConfigDescription("Which side", new AcceptableValueList<string>("left", "right")));
            Config.Bind("Keys", "Key", KeyCode.H, "The key");
        }
    }
}
