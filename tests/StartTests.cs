/*
 * Checks the plug-in's whole life in one run. The load line must report zero shared hosts and
 * bans, with no failure. The three driver objects must exist and Harmony must hold owned patches.
 * Eight seconds of frames must log no errors, and both config paths must exist. Program.Stop must
 * leave no owned patch behind.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using HostToolkit;
using StandIn;
using Xunit;

public class StartTests : PluginTest
{
    [Fact]
    public void LoadsPatchesRunsFramesAndUnloads()
    {
        Assert.Contains(Log(), l => l.Contains("HostToolkit v1.3.1 已加载。共享主机 0 人，封禁 0 人。按 F6 打开界面。"));
        Assert.DoesNotContain(Log(), l => l.Contains("加载失败"));
        Assert.True(UnityEngine.Object.FindObjectOfType<ThirdPersonDriver>());
        Assert.True(UnityEngine.Object.FindObjectOfType<LobbyBrowser>());
        Assert.True(UnityEngine.Object.FindObjectOfType<WatchdogDriver>());
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Count > 0);
        Seconds(8f);
        Assert.Empty(Engine.Errors);
        Assert.DoesNotContain(Log(), l => l.StartsWith("[Error"));
        string cfg = Path.Combine(Root, "BepInEx", "config");
        Assert.True(File.Exists(Path.Combine(cfg, Plugin.Guid + ".cfg")));
        Assert.True(Directory.Exists(Path.Combine(cfg, "HostToolkit")));
        Program.Stop();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Count > 0);
    }
}
