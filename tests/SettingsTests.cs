// Settings, hotkeys, language and the action log (L1, L4, L5, L6): the Settings and Log pages run by the host.
using System.IO;
using System.Linq;
using HostToolkit;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using HNet = HostToolkit.Net;

/// <summary>
/// Tests drive the Settings and Log pages and key capture, and check the config file, settings.txt
/// and the action log list; two helpers at the end fake other players joining and sending requests.
/// </summary>
public class SettingsTests : PluginTest
{
    const string BobId = "76561198000000002", EveId = "76561198000000003";
    string SettingsTxt => Path.Combine(Root, "BepInEx", "config", "HostToolkit", "settings.txt");
    /// <summary>
    /// The plug-in's BepInEx config file, where the language and hotkeys are written.
    /// </summary>
    static string Cfg() => File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
    static void Restart() { Program.Stop(); Program.Start(); }
    static void OpenSettings() { Tap(KeyCode.F6); Click("设置"); }
    /// <summary>
    /// A toast is a Box element with exactly that text.
    /// </summary>
    static bool Toasted(string s) => Gui.Screen.Any(d => d.Kind == "Box" && d.Text == s);

    [Fact]
    public void LanguageChangesMenuAndGameNamesAndIsKeptAtNextStart()
    {
        EspTests.Fresh();
        OpenSettings();
        // For each of the five languages, the first text ending in [15m] and the first label above
        // y 140 are joined into one string.
        var seen = Enumerable.Range(0, 5).Select(i =>
        {
            Click(L.Names[i]);
            Assert.Equal(i, L.Lang);
            return Gui.Screen.First(d => d.Text.EndsWith("[15m]")).Text + Gui.Screen.First(d => d.Kind == "Label" && d.Rect.y < 140f).Text;
        }).ToList();
        // All five strings differ, so both item names and menu text follow the language.
        Assert.Equal(5, seen.Distinct().Count());
        Assert.Equal("Boombox [15m]Room management", seen[1]);
        Click("English");
        // L 与 Localizer 是同一份语言状态
        Assert.Equal("Settings", L.T("设置"));
        Assert.Equal("Settings", Localizer.Translate("设置"));
        // The choice is stored as en, and after a restart Lang is 1 again.
        Assert.Contains("语言 = en", Cfg());
        Restart();
        Seconds(1.1f);                                         // 物品表一秒一刷
        Assert.Equal(1, Localizer.Lang);
        Assert.True(Shows("Boombox [15m]"));
    }

    // Every page of the menu in English, in a fresh host (each rail group and sub-page, the watchdog panel, a toast, the list): no Han but names.
    [Fact]
    public void EveryPageInEnglishDrawsNoChinese()
    {
        // English is set only to build the script from translated labels, and index 0 is restored
        // before the host runs.
        L.Set(1);
        var script = new System.Collections.Generic.List<string> { "seconds 6", "tap F6", "click 设置", "click English" };
        foreach (var (g, pages) in MenuTests.Groups)
            foreach (var p in pages.Skip(1).Prepend(g)) script.AddRange(new[] { "click " + L.T(p), "seconds 0.5", "screen" });
        string last = "'" + L.T("记忆与权限") + "'", freeze = "'" + L.T("冻结") + "'";
        L.Set(0);
        // After the pages the script closes the menu and runs the aim, key and mouse steps that
        // bring up the watchdog panel and a toast, dumping the screen after each.
        script.AddRange(new[] { "tap F6", "aim -3 0.8 15", "frames 30", "tap F", "screen", "mouse 0 down", "mouse 0 up", "frames 3", "screen", "tap F", "tap Y", "frames 3", "screen", "quit" });
        // The walk runs in a separate host process with its own Root, fed the script on standard
        // input.
        using var host = System.Diagnostics.Process.Start(HostProcess(Path.Combine(Root, "en")));
        host.StandardInput.Write(string.Join("\n", script) + "\n");
        var lines = host.StandardOutput.ReadToEnd().Split('\n');
        host.WaitForExit();
        // names: the languages' own, the AI's (小助手 unless renamed) and the providers'
        var names = L.Names.Append("小助手").Concat(AiProviders.All.Select(p => p.Name)).OrderByDescending(n => n.Length).ToList();
        // Covers U+3400 to U+9FFF, CJK extension A and the unified ideographs.
        var han = new System.Text.RegularExpressions.Regex(@"[\u3400-\u9fff]");
        string page = "";
        var left = new System.Collections.Generic.SortedSet<string>();
        foreach (var l in lines)
            if (l.StartsWith("> click ")) page = l.Substring(8);
            else if (l.StartsWith("#") && l.Contains('\'') && han.IsMatch(names.Aggregate(l.Substring(l.IndexOf('\'')), (t, n) => t.Replace(n, "")))) left.Add(page + ": " + l);
        // Guards against a walk that stopped early: the last page's title and the freeze panel
        // must both appear.
        Assert.True(lines.Any(l => l.Contains(last)) && lines.Any(l => l.Contains(freeze)), "the walk reached the last page and the panel");
        Assert.True(left.Count == 0, string.Join("\n", left));
    }

    [Fact]
    public void HotkeyIsBoundShownSavedAndTogglesOrHasNoRights()
    {
        OpenSettings();
        Click("未设置");                                       // 第一个：自身 › 无敌
        Assert.True(Shows("请按键…"));
        Gui.Key(KeyCode.H);
        Engine.Frames(2);
        // The bound key is shown on the first button after 无敌.
        Assert.Equal("H", Gui.Screen.First(d => d.Kind == "Button" && d.Index > Gui.Screen.First(x => x.Text == "无敌").Index).Text);
        Assert.Contains("God = H", Cfg());
        Tap(KeyCode.F6);
        Tap(KeyCode.H);
        Assert.True(Self.God && Toasted("无敌  开"));
        Tap(KeyCode.H);
        Assert.True(!Self.God && Toasted("无敌  关"));

        OpenSettings();
        Click("清空全部快捷键"); Click("再点一次确认");
        Assert.True(Toasted("快捷键已清空（菜单键恢复为 F6）"));
        // After clearing, every hotkey is None, but the menu key returns to F6.
        Assert.True(Keys.All.All(b => b.Key.Value == KeyCode.None) && Plugin.MenuKey.Value == KeyCode.F6);
        // The sixth 未设置 button is the ghost row.
        Click("未设置", 5);                                    // 幽灵（默认 N 已被清掉）
        Gui.Key(KeyCode.N);
        Tap(KeyCode.F6);

        // 进别人的房间：没有房主权限
        PhotonNetwork.LeaveRoom(); Engine.Frame();
        PhotonNetwork.JoinRoom("other");
        StandIn.Net.SetMaster(StandIn.Net.AddPlayer("Owner", EveId));
        Engine.Frame();
        Assert.Equal(Role.Normal, HNet.MyRole);
        Tap(KeyCode.N);
        // The bound key still fires but is refused with a toast.
        Assert.True(!Self.Ghost && Toasted("幽灵：没有权限"));
    }

    [Fact]
    public void SettingsAreSavedReadBackClampedAndReset()
    {
        Tap(KeyCode.F6);
        Click("自己");
        Assert.True(Gui.ClickAfter("无敌")); Engine.Frames(2);
        Assert.True(Gui.SetSlider("移动速度", 2.5f)); Engine.Frames(2);
        Click("保存配置");                                     // 侧栏的按钮
        Assert.True(Toasted("配置已保存，下次启动游戏会自动读取"));
        var lines = File.ReadAllLines(SettingsTxt);
        Assert.Contains("God=True", lines);
        Assert.Contains("MoveMul=2.5", lines);
        // MoveMul 99 and Bullets -3 are written by hand to test clamping on load.
        File.WriteAllLines(SettingsTxt, lines.Select(l => l == "MoveMul=2.5" ? "MoveMul=99" : l.StartsWith("Bullets=") ? "Bullets=-3" : l));
        Restart();
        Assert.True(Self.God);
        // They come back clamped to 5 and 1.
        Assert.Equal(5f, Self.MoveMul);
        Assert.Equal(1, Self.Bullets);

        Plugin.EspOn.Value = false; Plugin.Ui2W.Value = 1500f;
        OpenSettings();
        Click("恢复默认配置"); Click("再点一次确认");
        Assert.True(Toasted("已恢复默认（还没保存，要保存请再点「保存配置」）"));
        Assert.False(Self.God);
        Assert.Equal(1f, Self.MoveMul);
        Assert.True(Plugin.EspOn.Value);
        // Ui2W goes back to 1440 and EspOn to true.
        Assert.Equal(1440f, Plugin.Ui2W.Value);
        // Reset changes values in memory only; settings.txt keeps God=True until saved.
        Assert.Contains("God=True", File.ReadAllLines(SettingsTxt));   // 还没保存
    }

    [Fact]
    public void ActionLogListsMergesFiltersAndClears()
    {
        ActLog.Items.Clear();
        var bob = Join("Bob", BobId); var eve = Join("Eve", EveId);
        HNet.GrantShared(BobId, "Bob", 1); HNet.GrantShared(EveId, "Eve", 1);
        // The two heals by the same player merge, giving 3 entries.
        Request(bob, "heal", BobId); Request(bob, "heal", BobId); Request(bob, "kill", EveId); Request(eve, "heal", EveId);
        Assert.True(Toasted("Bob · 回满血") && Toasted("Eve · 回满血"));
        Tap(KeyCode.F6);
        Click("工具"); Click("日志");
        Assert.True(Shows("共 3 条"));
        // Rows are shown newest first.
        Assert.Equal(new[] { "Eve", "回满血", "Bob", "杀死", "Bob", "回满血" },
            Gui.Screen.SkipWhile(d => !d.Text.StartsWith("共 3 条")).Where(d => d.Text is "Bob" or "Eve" or "回满血" or "杀死").Select(d => d.Text));
        Click("Bob");
        // Clicking a player filters the list to their 2 rows.
        Assert.True(Shows("共 2 条"));
        Assert.True(Gui.ClickAfter("别人用功能时弹通知")); Engine.Frames(2);
        Assert.False(Plugin.LogNotify.Value);
        // Waiting 4 seconds puts the next request outside the merge window, so it adds a row.
        Seconds(4f);
        Request(bob, "revive", BobId);
        // With notifications off the row is added without a toast.
        Assert.True(Shows("共 3 条") && !Toasted("Bob · 复活"));
        Click("清空日志");
        Assert.True(Shows("共 0 条") && Shows("还没有记录。"));
        Assert.Empty(ActLog.Items);
    }

    [Fact]
    public void KeyCaptureCancelsClearsTakesMouseAndTimesOutButNeverClearsTheMenuKey()
    {
        var god = Keys.Find("God").Key;
        void Capture(string id, KeyCode k) { Keys.StartCapture(id); Gui.Key(k); Engine.Frames(2); }
        Capture("God", KeyCode.J);
        Assert.Equal(KeyCode.J, god.Value);
        // Escape cancels: J stays and capture ends.
        Capture("God", KeyCode.Escape);
        Assert.Equal(KeyCode.J, god.Value);
        Assert.Null(Keys.Capturing);
        // Backspace clears the binding to None.
        Capture("God", KeyCode.Backspace);
        Assert.Equal(KeyCode.None, god.Value);
        // The menu key cannot be cleared and stays F6.
        Capture("menu", KeyCode.Backspace);
        Assert.Equal(KeyCode.F6, Plugin.MenuKey.Value);
        // A click during capture binds Mouse0.
        Keys.StartCapture("God"); Gui.ClickAt(5f, 5f); Engine.Frames(2);
        Assert.Equal(KeyCode.Mouse0, god.Value);
        // 捕获中按菜单键：绑给这一项，菜单不开
        Keys.StartCapture("God"); InputFeed.Tap(KeyCode.F6); Gui.Key(KeyCode.F6); Engine.Frames(2);
        Assert.True(god.Value == KeyCode.F6 && !Ui.Open);
        Keys.StartCapture("God");
        // A capture left alone has ended after 15.2 seconds.
        Seconds(15.2f);
        Assert.Null(Keys.Capturing);
        // 聊天打字时快捷键不响应
        Capture("God", KeyCode.H);
        // With chat active the bound key does nothing.
        ChatManager.instance.chatActive = true;
        Tap(KeyCode.H);
        Assert.False(Self.God);
    }

    [Fact]
    public void SettingsFileKeepsDefaultsForMissingOrBadLinesAndClampsNumbers()
    {
        // Rainbow is set beforehand to show that a key missing from the file goes back to its
        // default.
        Self.Rainbow = true;
        File.WriteAllLines(SettingsTxt, new[] { "no equals", "=True", "Unknown=5", " God = True ", "Stiff=yes", "FlySpeed=abc",
            "Bullets=2.6", "WingSize=0", "WingColor=99", "EyePreset=-5", "EyeColorL=#FF0000", "EyeColorR=00FF00", "RainbowSpeed=1e9" });
        Self.Load();
        Assert.True(Self.God);
        // Spaces around key and value are trimmed, so God is read; yes is not a bool, so Stiff
        // stays false.
        Assert.False(Self.Stiff || Self.Rainbow);
        // FlySpeed abc keeps 2, 2.6 rounds to 3 bullets, WingSize 0 clamps to 0.3, WingColor 99 to
        // the last name index, EyePreset -5 to -1 and RainbowSpeed 1e9 to 12.
        Assert.Equal((2f, 3, 0.3f, WingFx.Names.Length - 1, -1, 12f), (Self.FlySpeed, Self.Bullets, Self.WingSize, Self.WingColor, Self.EyePreset, Self.RainbowSpeed));
        // A colour written with # is refused and the default stays; without # it is read as green.
        Assert.Equal(new Color(0.45f, 0.55f, 1f), Self.EyeColorL);
        Assert.Equal(Color.green, Self.EyeColorR);
    }

    [Fact]
    public void LogMergesSamePlayerAndOpWithinTwoSecondsKeeps600AndToastsOthersOnly()
    {
        ActLog.Items.Clear();
        ActLog.Add("1", "A", "heal"); ActLog.Add("1", "A", "heal");
        ActLog.Add("2", "B", "heal"); ActLog.Add("1", "A", "kill"); ActLog.Add("1", "A", "heal"); ActLog.Add("1", "A", "");
        // Both later heals by 1 merge into the first, even with other entries in between, and the
        // empty op is dropped; Items runs oldest first.
        Assert.Equal(new[] { "1heal", "2heal", "1kill" }, ActLog.Items.Select(x => x.Sid + x.Op));
        // Moving the first entry's time back 2 seconds puts it outside the window, so the next
        // heal adds a fourth entry.
        ActLog.Items[0].T -= 2;
        ActLog.Add("1", "A", "heal");
        Assert.Equal(4, ActLog.Items.Count);
        for (int i = 0; i < 700; i++) ActLog.Add("3", "C", "op" + i);
        // 700 more entries keep the list at 600 by dropping the oldest, with the newest last.
        Assert.Equal(600, ActLog.Items.Count);
        Assert.Equal("op699", ActLog.Items[^1].Op);
        ActLog.Add(HNet.MySid, "Host", "tp"); ActLog.Add("4", "D", "tp");
        Engine.Frames(2);
        // My own action shows no toast while another player's does, with the op's display text.
        Assert.True(!Toasted("Host · 传送玩家") && Toasted("D · 传送玩家"));
    }

    static PlayerAvatar Join(string name, string sid)
    {
        var a = GameWorld.AddRemote(name, sid);
        // Marks the joined player with the plug-in's version property, as a player running it.
        HNet.PlayerOf(a).SetCustomProperties(new Hashtable { { "hm.v", HNet.ModVersion } });
        Engine.Frame();
        return a;
    }

    // 对方那份插件发给房主的请求（事件 148：[操作, 参数]）
    static void Request(PlayerAvatar from, string op, params object[] args)
    {
        // Delivers event 148 from that player's actor number with op and args, then runs two
        // frames for the host to handle it.
        PhotonNetwork.NetworkingClient.OnEvent(new ExitGames.Client.Photon.EventData { Code = 148, Sender = HNet.PlayerOf(from).ActorNumber, CustomData = new object[] { op, args } });
        Engine.Frames(2);
    }
}
