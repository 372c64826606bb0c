// Starts the plug-in the way the host does (a fresh data folder each time) and stops it at the end.
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "hosttoolkit-test-" + Guid.NewGuid().ToString("N"));

    protected PluginTest()
    {
        Engine.Reset();
        StandIn.Net.Reset();
        lock (ManualLogSource.Lines) ManualLogSource.Lines.Clear();
        Setup.Root = Root;
        Program.Start();
    }

    public virtual void Dispose()
    {
        Program.Stop();
        try { Directory.Delete(Root, true); } catch { }
    }

    protected static string[] Log() { lock (ManualLogSource.Lines) return ManualLogSource.Lines.ToArray(); }
    protected static void Seconds(float s) => Engine.Frames((int)(s / Engine.Step));
    protected static void Tap(UnityEngine.KeyCode k) { InputFeed.Tap(k); Engine.Frames(2); }
    protected static void Click(string text, int nth = 0) { Assert.True(Gui.Click(text, nth), "not on screen: " + text); Engine.Frames(2); }
    // A second host process (dotnet Host.dll) on its own data folder, read and fed through standard output and input.
    internal static System.Diagnostics.ProcessStartInfo HostProcess(string data) =>
        new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --data \"{data}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
    protected static bool Shows(string text) => Gui.Screen.Any(d => d.Text != null && d.Text.Contains(text));
}
