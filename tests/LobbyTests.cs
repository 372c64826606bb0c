// The lobby browser (J1–J3) against the relay's lobby, with a second host process; updates and sibling plug-ins (K1–K3)
// against the stand-in package index; the version rules they rest on.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using HostToolkit;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test gets a package index on a local port, and the updater's API host is mapped to it. Some
/// tests add a relay or a second host process, and Dispose undoes all of these before the base
/// teardown.
/// </summary>
public class LobbyTests : PluginTest
{
    const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// The updater's private API address, read by reflection so Publish and the host mapping use
    /// the same URL the plug-in does.
    /// </summary>
    static readonly string Api = (string)typeof(Updater).GetField("ApiUrl", Priv).GetValue(null);
    static readonly string Versions = Path.Combine(Path.GetTempPath(), "hosttoolkit-test-versions.txt");
    /// <summary>
    /// The second listed extension stands as the sibling plug-in in K2 and in the published
    /// versions.
    /// </summary>
    static ExtMod Sib => Ext.Mods[1];
    // Runs before the plug-in starts (field initialisers precede the base constructor): its start-up checks reach the index.
    readonly PackageIndex _index = Serve();
    Relay _relay;
    Process _ann;

    /// <summary>
    /// Publishes 1.3.2 for this plug-in and 2.0.1 for the sibling, then starts the index on a free
    /// port (0) that reads this file. It maps the API host to the index and clears the updater's
    /// and extensions' started flags, so the start-up checks run again against it.
    /// </summary>
    static PackageIndex Serve()
    {
        Publish("1.3.2", "2.0.1");
        var ix = new PackageIndex(0, Versions);
        Web.HostMap[new Uri(Api).Host] = "127.0.0.1:" + ix.Port;
        typeof(Updater).GetField("_started", Priv).SetValue(null, false);
        typeof(Ext).GetField("_running", Priv).SetValue(null, false);
        return ix;
    }
    /// <summary>
    /// Keeps the last two non-empty path parts: "x/y/a/b/" gives "a/b".
    /// </summary>
    static string Key(string url) => string.Join("/", url.Split('/', StringSplitOptions.RemoveEmptyEntries).TakeLast(2));
    /// <summary>
    /// Writes one "key version" line for this plug-in and one for the sibling, as the index reads
    /// them.
    /// </summary>
    static void Publish(string mine, string sib) => File.WriteAllText(Versions, Key(Api) + " " + mine + "\n" + Sib.Ns + "/" + Sib.Pkg + " " + sib + "\n");
    /// <summary>
    /// At most 500 frames with 10 ms sleeps, so a little over 5 s, before the assert fails.
    /// </summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 500 && !done(); i++) { Engine.Frame(); Thread.Sleep(10); } Assert.True(done()); }
    // Ui.Open outlives a restart (static): F6 only when the menu is shut.
    static void Menu(params string[] page) { if (!Ui.Open) Tap(KeyCode.F6); foreach (var p in page) Click(p); }
    /// <summary>
    /// Clears _started so CheckOnce runs again. It waits for the check to finish and returns the
    /// card's status line.
    /// </summary>
    static string Recheck()
    {
        typeof(Updater).GetField("_started", Priv).SetValue(null, false);
        Updater.CheckOnce(Plugin.Instance);
        Until(() => Updater.State != Updater.Phase.Checking);
        Engine.Frames(2);
        return Card();
    }
    static string Card() => Gui.Screen[Gui.Screen.FindIndex(d => d.Text == "更新") + 2].Text;   // the update card's status line

    /// <summary>
    /// Reverses the set-ups in order: the index, the host mapping, the sibling's plug-in entry,
    /// Ann's process, the lobby and relay. It also shuts the menu, since Ui.Open is static.
    /// </summary>
    public override void Dispose()
    {
        _index.Dispose();
        Web.HostMap.Remove(new Uri(Api).Host);
        Chainloader.PluginInfos.Remove(Sib.Guid);
        if (_ann != null && !_ann.HasExited) _ann.Kill();
        StandIn.Net.Leave();
        StandIn.Net.Lobby = null;
        _relay?.Dispose();
        if (Ui.Open) Plugin.SetOpen(false);
        base.Dispose();
    }

    // A relay answers the lobby; the menu's Tools › Lobby page is open; the browser reads a region ("": measure them all).
    void Lobby(string region)
    {
        // An existing relay is reused, so J2 browses the relay Ann is hosting on.
        _relay ??= Relay.Serve(0);
        StandIn.Net.Lobby = "127.0.0.1:" + _relay.Port;
        Menu("工具", "大厅");
        LobbyBrowser.Refresh(region);
        Until(() => !LobbyBrowser.Busy);
        Engine.Frames(2);
    }

    /// <summary>
    /// Every relay region must be measured with a positive ping, listed in ascending ping order,
    /// with the selected one marked 当前. After the relay stops, remeasuring must report the connect
    /// failure.
    /// </summary>
    [Fact]   // J1
    public void LobbyMeasuresRegionsSortedByPingOrShowsTheError()
    {
        Lobby("");
        Assert.Equal(Relay.Regions.OrderBy(c => c), LobbyBrowser.Regions.Select(r => r.Code).OrderBy(c => c));
        Assert.True(LobbyBrowser.Regions.All(r => r.Ping > 0) && LobbyBrowser.Regions.Select(r => r.Ping).SequenceEqual(LobbyBrowser.Regions.Select(r => r.Ping).OrderBy(p => p)));
        Assert.True(Shows(LobbyBrowser.RegionName(LobbyBrowser.SelectedRegion) + "  当前") && Shows(LobbyBrowser.Regions[1].Ping + " ms"));
        _relay.Dispose();
        Click("重新测速");
        Until(() => !LobbyBrowser.Busy);
        Assert.Equal("连接断开：ExceptionOnConnect", LobbyBrowser.Error);
    }

    [Fact]   // J2
    public void LobbyListsAnotherHostsRoomWithDetailsAndJoinsIt()
    {
        _relay = Relay.Serve(0);
        var si = HostProcess(Path.Combine(Root, "ann"));
        si.Environment["STANDIN_LOBBY"] = "127.0.0.1:" + _relay.Port;
        si.Environment["STANDIN_STEAMID"] = "76561190000000002";
        si.Environment["STANDIN_STEAMNAME"] = "Ann";
        _ann = Process.Start(si);
        _ann.StandardInput.WriteLine("host Ann's game\nseconds 2\nworld");   // hosts a public game and publishes its details
        // Reads Ann's output up to the "> world" echo, so the room and its details are published
        // before browsing. The loop also ends if her output closes.
        for (string l; (l = _ann.StandardOutput.ReadLine()) != null && l != "> world";) { }
        Lobby(Relay.Regions[0]);
        Assert.True(Shows("Ann's game") && Shows("装了模组 v1.3.1") && Shows("1/6"));
        Click("详情");
        Assert.True(Shows("房主：Ann") && Shows("所在关卡："));
        Click("加入"); Click("再点一次确认");
        Until(() => PhotonNetwork.CurrentRoom?.Name == "Ann's game");
        Assert.Equal(new[] { "Ann", "Host" }, PhotonNetwork.PlayerList.Select(p => p.NickName));
        Assert.True(SemiFunc.RunIsLobbyMenu());
    }

    [Fact]   // J3
    public void VisibleRoomsAreTaggedAndListedInTheLobby()
    {
        Lobby(Relay.Regions[0]);
        // An invisible room gets no hm.mod tag. Hosting publicly through Net.Host tags the version
        // and lists three properties in the lobby.
        PhotonNetwork.CreateRoom("hidden", new Photon.Realtime.RoomOptions { IsVisible = false, MaxPlayers = 4 });
        Assert.Null(PhotonNetwork.CurrentRoom.CustomProperties["hm.mod"]);
        Assert.True(StandIn.Net.Host("Mine"));
        Assert.Equal("1.3.1", PhotonNetwork.CurrentRoom.CustomProperties["hm.mod"]);
        Assert.Equal(new[] { "server_name", "hm.mod", "hm.info" }, PhotonNetwork.CurrentRoom.PropertiesListedInLobby);
        Seconds(2);
        Lobby(Relay.Regions[0]);
        Assert.Equal(new[] { "Mine" }, LobbyBrowser.Rooms.Select(r => r.RoomName));
        Click("详情");
        Assert.True(Shows("装了模组 v1.3.1") && Shows("房主：Host"));
    }

    /// <summary>
    /// The start-up check saw 1.3.2 against 1.3.1. Republishing 1.3.1 reads as up to date, and
    /// disposing the index makes the recheck fail.
    /// </summary>
    [Fact]   // K1
    public void UpdateCardShowsNewerUpToDateOrFailed()
    {
        Until(() => Updater.State != Updater.Phase.Checking);
        Menu("设置");
        Assert.Equal("发现新版本 1.3.2（你现在是 1.3.1）", Card());
        Publish("1.3.1", "2.0.1");
        Assert.Equal("已是最新版本（1.3.1）", Recheck());
        _index.Dispose();
        Assert.Equal("没能连上模组主页，检查更新失败（不影响使用）", Recheck());
    }

    [Fact]   // K2, K3
    public void ExtensionsShowInstalledAndUpdatesAndEditItsConfig()
    {
        // The sibling is installed at 1.0.0 while 2.0.1 is published. The four other extensions
        // must show 未安装.
        var sib = SiblingPlugin.Add(Sib.Guid, "1.0.0");
        Menu("工具", "扩展");
        Click("检查更新");
        Until(() => !Ext.Checking);
        Engine.Frames(2);
        Assert.True(Shows("已安装 1.0.0") && Shows("有新版本 2.0.1") && Shows("有 1 个模组可以更新") && Shows("去更新"));
        Assert.Equal(4, Gui.Screen.Count(d => d.Text == "未安装"));
        Click("改配置");
        Click("right");
        // Clicks the key button showing H, then presses J to bind it. Index 1 picks the second
        // 保存配置 button.
        Click("H"); Gui.Key(KeyCode.J); Engine.Frames(2);
        Click("保存配置", 1);
        string cfg = File.ReadAllText(sib.Config.ConfigFilePath);
        Assert.Contains("Side = right", cfg);
        Assert.Contains("Key = J", cfg);
        Assert.True(Shows("配置已保存"));
    }
}

// The version rules (no plug-in start needed).
public class VersionRuleTests
{
    /// <summary>
    /// Parts are compared as numbers from the left, with a missing part counting as 0: 1.10 beats
    /// 1.9, and 1.3 equals 1.3.0. Only four parts count, so 1.0.0.0.9 is not newer than 1.0.0.0.
    /// </summary>
    [Theory]
    [InlineData("1.3.2", "1.3.1", true)]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.3", "1.3.0", false)]
    [InlineData("1.3.1", "1.3.1", false)]
    [InlineData("1.2.9", "1.3", false)]
    [InlineData("2.0.0.1", "2.0.0", true)]
    [InlineData("1.0.0.0.9", "1.0.0.0", false)]
    public void NewerComparesUpToFourNumericParts(string site, string mine, bool newer) => Assert.Equal(newer, Updater.IsNewer(site, mine));

    /// <summary>
    /// Only version_number inside the latest block is taken, and spaces around it are allowed. A
    /// value with anything but digits and dots, a missing latest block or empty input gives "".
    /// </summary>
    [Theory]
    [InlineData("{\"version_number\":\"9.9\",\"latest\":{\"name\":\"x\",\"version_number\":\"1.3.2\"}}", "1.3.2")]
    [InlineData("{\"latest\": {\"version_number\": \"1.4.0\"}}", "1.4.0")]
    [InlineData("{\"latest\":{\"version_number\":\"1.4.0-beta\"}}", "")]
    [InlineData("{\"version_number\":\"1.4.0\"}", "")]
    [InlineData("", "")]
    public void LatestIsReadFromTheLatestBlockDigitsAndDotsOnly(string json, string v) => Assert.Equal(v, Updater.ParseLatest(json));
}
