// Stand-in for BepInEx (plug-in base, attribute, paths, Chainloader): config and logger made from the [BepInPlugin] attribute.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : null; }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource _log; ConfigFile _cfg;
        protected BaseUnityPlugin()
        {
            // BepInEx throws when the BepInPlugin attribute is missing; this stub instead skips
            // registration and names the logger and config file after the type.
            var m = Meta;
            if (m != null) Bootstrap.Chainloader.PluginInfos[m.GUID] = new PluginInfo { Metadata = m, Instance = this };
        }
        BepInPlugin Meta => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        protected ManualLogSource Logger => _log ??= new ManualLogSource(Meta?.Name ?? GetType().Name);
        public ConfigFile Config => _cfg ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Meta?.GUID ?? GetType().FullName) + ".cfg"), true, Meta);
    }

    public static partial class Paths
    {
        public static string ConfigPath => Path.Combine(StandIn.Setup.Root, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
