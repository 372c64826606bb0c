// The host: plays BepInEx's part for the plug-in in the stand-in world, and reads commands, one a line,
// from the files named on the command line or from standard input. See README.md for the commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HostToolkit;
using StandIn;
using UnityEngine;

public static class Program
{
    static GameObject _manager;

    static int Main(string[] args)
    {
        var files = args.ToList();
        int d = files.IndexOf("--data");
        if (d >= 0) { Setup.Root = Path.GetFullPath(files[d + 1]); files.RemoveRange(d, 2); }
        int r = files.IndexOf("--relay");   // serve a relay on this port (others join it with STANDIN_RELAY) and join it
        if (r >= 0) { StandIn.Net.Relay = "127.0.0.1:" + Relay.Serve(int.Parse(files[r + 1])).Port; files.RemoveRange(r, 2); }
        using var ai = Environment.GetEnvironmentVariable("STANDIN_AI") is string ap && ap.Length > 0 ? new AiServer(int.Parse(ap)) : null;   // the stand-in AI server on this port
        if (ai != null) Console.WriteLine("AI server: " + ai.Url);
        Start();
        TextReader input = files.Count > 0 ? new StringReader(string.Join("\n", files.Select(File.ReadAllText))) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (!Run(line)) break;
        }
        Stop();
        return Engine.Errors.Count == 0 ? 0 : 1;
    }

    /// <summary>What BepInEx does at start: one manager GameObject kept across scenes, the plug-in added to it.</summary>
    public static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Setup.Root, "appdata")).FullName);   // the application-data folder (AI settings) under the data root
        GameWorld.Create();
        PackageIndex.FromEnv(); SiblingPlugin.FromEnv();   // stand-ins the tester asks for (STANDIN_INDEX, STANDIN_SIBLING)
        _manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(_manager);
        var plugin = _manager.AddComponent<Plugin>();
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
        Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
        Engine.Frame();
    }

    public static void Stop() => Engine.Quit();

    static bool Run(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Length > w[0].Length ? line.Substring(w[0].Length).Trim() : "";
        switch (w[0])
        {
            case "quit": return false;
            case "frames": Engine.Frames(w.Length > 1 ? int.Parse(w[1]) : 1); return true;
            case "seconds": Engine.Frames((int)(F(w[1]) / Engine.Step)); return true;
            case "press": InputFeed.Press(Key(w[1])); break;
            case "release": InputFeed.Release(Key(w[1])); break;
            case "tap": InputFeed.Tap(Key(w[1])); Engine.Frame(); break;
            case "mouse": InputFeed.Mouse(int.Parse(w[1]), w[2] == "down"); break;
            case "mousepos": InputFeed.MousePosition = new Vector3(F(w[1]), F(w[2]), 0f); break;
            case "scroll": InputFeed.Scroll = F(w[1]); break;
            case "click": if (!Gui.Click(Text(rest, out int n), n)) Console.WriteLine("(not on screen)"); Engine.Frame(); break;
            case "clickafter": if (!Gui.ClickAfter(Text(rest, out int m), "Button", m)) Console.WriteLine("(not on screen)"); Engine.Frame(); break;
            case "clickat": Gui.ClickAt(F(w[1]), F(w[2])); Engine.Frame(); break;
            case "type": Gui.Type(rest); break;
            case "slider": { int at = rest.LastIndexOf(' '); if (!Gui.SetSlider(rest.Substring(0, at), F(rest.Substring(at + 1)))) Console.WriteLine("(no such slider)"); Engine.Frame(); break; }
            case "key": Gui.Key(Key(w[1])); break;
            case "screen": Console.WriteLine(Gui.Print()); return true;
            case "world": Console.WriteLine(GameWorld.Print()); return true;
            case "say": StandIn.Voice.Say(rest); break;
            case "voice": Console.WriteLine(StandIn.Voice.Heard()); return true;
            case "net": foreach (var s in StandIn.Net.Sent) Console.WriteLine(s); return true;
            case "join": GameWorld.AddRemote(w[1], w.Length > 2 ? w[2] : ""); break;
            case "host": StandIn.Net.Host(rest); break;   // host a public game named REST (a room of its own on the lobby)
            case "aim": CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(new Vector3(F(w[1]), F(w[2]), F(w[3])) - Camera.main.transform.position), true); break;
            case "die": foreach (var a in GameDirector.instance.PlayerList.Where(a => w[1] == "all" || a.playerName == w[1])) a.playerHealth.Hurt(a.playerHealth.health, false, -1, false); break;
            case "menu": RunManager.instance.LeaveToMainMenu(); break;
            case "leave": { var p = Photon.Pun.PhotonNetwork.PlayerListOthers.FirstOrDefault(x => x.NickName == w[1]); if (p != null) StandIn.Net.RemovePlayer(p); break; }
            default: Console.WriteLine("unknown command: " + w[0]); return true;
        }
        Engine.Frame();
        return true;
    }

    static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>"text" or "text #n" (the n-th control with that text, from 0).</summary>
    static string Text(string s, out int n)
    {
        n = 0;
        int h = s.LastIndexOf(" #");
        if (h > 0 && int.TryParse(s.Substring(h + 2), out n)) return s.Substring(0, h);
        return s;
    }
}
