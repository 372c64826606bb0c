// Two plug-in users in one room: this host and a second host process (dotnet Host.dll) joined to a relay on loopback;
// requests to the master, commands back, synced roles and switches, hand-over and the owner's save (I8), the watchdog from a non-host seat.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using HostToolkit;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Net = HostToolkit.Net;

public class TwoUsersTests : PluginTest
{
    /// <summary>
    /// Ann is the second process's Steam identity and Me is this host's. Bob and Cy are remote
    /// players added locally.
    /// </summary>
    const string AnnId = "76561190000000002", MeId = "76561190000000101", BobId = "76561190000000003", CyId = "76561190000000004";
    /// <summary>
    /// Set by Meet or Inherit and released in Dispose.
    /// </summary>
    Relay _relay;
    Peer _ann;

    // Ann's host joins the relay first (actor 1: room owner and master), then this host joins.
    void Meet()
    {
        // Serve is given port 0, and the port actually used is read back from _relay.Port for both
        // joins.
        _relay = Relay.Serve(0);
        _ann = new Peer(_relay.Port, Path.Combine(Root, "ann"));
        StandIn.Net.Join("127.0.0.1:" + _relay.Port);
        // Waits until the master's hm.info room property lists this host with the plug-in, as the
        // entry ;Host,1.
        Both(() => PhotonNetwork.CurrentRoom.CustomProperties["hm.info"] is string s && s.Contains(";Host,1"), "the master sees this host with the plug-in");
        Assert.Equal(AnnId, Net.OwnerSid);
    }

    /// <summary>
    /// One step runs twenty frames in the peer, waiting until it has done them, then twenty here.
    /// </summary>
    void Step() { _ann.Do("frames 20"); Engine.Frames(20); }
    void Both(Func<bool> done, string what)
    {
        // Polls for at most 60 steps, then asserts once more so that a timeout fails with the
        // given description.
        for (int i = 0; i < 60 && !done(); i++) Step();
        Assert.True(done(), what);
    }

    void GrantMe()
    {
        // Ann opens her menu and grants owner rights from the team page. The wait ends when the
        // rank arrives on this side.
        _ann.Menu("队伍", "给房主权限");
        Both(() => Net.MyRole == Role.CoOwner, "owner rights reach this side");
    }

    public override void Dispose()
    {
        // The peer is told to quit before this host leaves and before the relay it talks through
        // is stopped.
        _ann?.Dispose();
        StandIn.Net.Leave();
        _relay?.Dispose();
        base.Dispose();
    }

    [Fact]   // N1, H2
    public void CoOwnerRequestRunsOnMasterPlainPlayerRefused()
    {
        Meet();
        Assert.Equal(Role.Normal, Net.MyRole);
        // As a Normal player the request is dropped: after nine steps the truck is not locked and
        // Ann's output never mentions it.
        Act.TruckLock(true);
        for (int i = 0; i < 9; i++) Step();
        Assert.False(Net.TruckLocked || _ann.Saw("锁卡车"));
        GrantMe();
        Assert.Contains(Log(), l => l.Contains("房主给了你房主权限"));
        Act.TruckLock(true);
        // Once this host is co-owner, the same request is carried out by the master, whose log
        // names the sender, Host, with the action.
        Both(() => Net.TruckLocked, "the master ran the co-owner's request");
        Assert.True(_ann.Saw("Host · 锁卡车"));
    }

    [Fact]   // N2, H3
    public void MasterCommandsAndSwitchesReachThePlayer()
    {
        Meet();
        // Ann picks this host by its 100HP row, turns on two switches, then zero gravity from the
        // world page.
        _ann.Menu("队伍", "控制", "100HP", "开启", "开启 #2", "世界");
        _ann.Do("clickafter 全局零重力");
        Both(() => Net.LocalGod && Net.LocalStamina && Sync.Get(Sync.ZeroG) && Sync.Has(3, MeId), "god, stamina, the god list and zero-g from the master");
        Assert.True(PlayerAvatar.instance.playerHealth.godMode);
        GameWorld.AddRemote("Cy", CyId);                      // a player added here gets a number no actor has: the master stays
        // Actor numbers order the list: Ann joined first, this host second and Cy after, and the
        // master stays Ann.
        Assert.Equal(new[] { "Ann", "Host", "Cy" }, PhotonNetwork.PlayerList.OrderBy(p => p.ActorNumber).Select(p => p.NickName));
        Assert.Equal("Ann", PhotonNetwork.MasterClient.NickName);
    }

    [Fact]   // C3
    public void OwnerHandsTheRoomToTheHeirWhoKeepsIt()
    {
        Meet();
        _ann.Menu("队伍", "转交房间");
        Both(() => Net.HeirSid == MeId && Net.MyRole == Role.CoOwner, "this host is the heir");
        // After Ann quits, waits up to 300 polls of 20 ms real time for this host to become
        // master, then two more seconds.
        _ann.Do("quit");
        for (int i = 0; i < 300 && !PhotonNetwork.IsMasterClient; i++) { Thread.Sleep(20); Engine.Frame(); }
        Seconds(2f);
        // The room keeps its name and level and holds only this host, and hm.info now ends with
        // Ann and this host's entry.
        Assert.True(PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Name == "relay");
        Assert.Single(PhotonNetwork.PlayerList);
        Assert.Contains(Log(), l => l.Contains("原主机离开，房间由 Host 接管"));
        Assert.EndsWith("|Ann;Host,1", (string)PhotonNetwork.CurrentRoom.CustomProperties["hm.info"]);
        Assert.True(SemiFunc.RunIsLevel());
    }

    [Fact]   // F6
    public void NonHostWatchdogActsOnTheHost()
    {
        Meet();
        GrantMe();
        // A valuable with Camera in its name is selected by its network id and given a locked
        // price of 5000. Ann's world dump must then show the new price, proving the host applied
        // it.
        var v = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(x => x.name.Contains("Camera"));
        Engine.Frames(30);
        Watchdog.Select("v:" + Watchdog.NetId(v));
        Watchdog.SetPriceUi(Watchdog.LockedState, 5000f);
        Both(() => _ann.World().Contains("Valuable Camera $5000 "), "the host repriced the valuable");
    }

    [Fact]   // I8
    public void HeirKeepsTheOwnersSaveAsAStandInAndTheOwnerGetsHisBack()
    {
        var regions = Relay.Regions;
        Relay.Regions = new[] { regions[0] };   // one region: the owner's browser lists the room wherever it measures best
        // Whatever happens, the region list, the lobby address and the menu are restored so later
        // tests start unchanged.
        try { Inherit(); }
        finally { Relay.Regions = regions; StandIn.Net.Lobby = null; if (Ui.Open) Plugin.SetOpen(false); }
    }

    void Inherit()
    {
        _relay = Relay.Serve(0);
        string ann = Path.Combine(Root, "ann");
        // STANDIN_LOBBY instead of the relay variable keeps Ann out of the relay room at start and
        // skips the constructor's join check. She then hosts a room named Owners.
        _ann = new Peer(_relay.Port, ann, "STANDIN_LOBBY");
        _ann.Do("host Owners", "seconds 2");
        StandIn.Net.Lobby = "127.0.0.1:" + _relay.Port;
        // This host's own team name is set first, so reading TEAM later shows the name came from
        // the owner's save.
        StatsManager.instance.teamName = "Mine";
        Tap(KeyCode.F6); Click("工具"); Click("大厅");
        // Refreshes the single region and waits until the listing is no longer busy and shows
        // Owners, then joins with a confirming second click.
        LobbyBrowser.Refresh(Relay.Regions[0]);
        Both(() => !LobbyBrowser.Busy && Shows("Owners"), "the owner's room is listed");
        Click("加入"); Click("再点一次确认");
        Both(() => PhotonNetwork.CurrentRoom?.Name == "Owners" && StatsManager.instance.statsSynced, "this host joined and has the master's stats (ReceiveSyncData over the relay)");
        _ann.Menu("队伍", "转交房间");
        Both(() => Net.HeirSid == MeId, "this host is the heir");
        _ann.Do("quit");
        for (int i = 0; i < 300 && StatsManager.instance.saveFileCurrent != "SAVE_WORLD_STANDIN"; i++) { Thread.Sleep(20); Engine.Frame(); }
        Assert.Contains(Log(), l => l.Contains("在本机建立代存存档 SAVE_WORLD_STANDIN"));
        Assert.Equal("TEAM", StatsManager.instance.teamName);   // the owner's team, from the save summary he published
        Click("存档");
        Assert.True(Shows("警示：你正在代存房主的存档"));
        // The owner comes back through the lobby and gets his own save again.
        _ann.Dispose();
        // Ann restarts with the same data folder, so her original save is present when she rejoins
        // through the lobby.
        _ann = new Peer(_relay.Port, ann, "STANDIN_LOBBY");
        _ann.Menu("工具", "大厅");
        Both(() => _ann.Screen().Contains("'Owners'"), "the owner sees his room");
        _ann.Do("click 加入", "frames 2", "click 再点一次确认");
        Both(() => _ann.Saw("房主回到房间，存档接回 SAVE_WORLD"), "the owner's save is attached again");
    }

    // A request as the relay hands it on: event 148 from that player's actor number.
    static void Ask(Photon.Realtime.Player from, params object[] payload)
    {
        // Feeds event 148 straight into the Photon client with the given actor as sender, then
        // runs a frame so the request is handled.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 148, Sender = from.ActorNumber, CustomData = payload });
        Engine.Frame();
    }
    static int Money => SemiFunc.StatGetRunCurrency();
    /// <summary>
    /// Writes hm.v into the player's local property table so the sender counts as modded.
    /// </summary>
    static Photon.Realtime.Player Modded(PlayerAvatar a) { var p = Net.PlayerOf(a); p.CustomProperties["hm.v"] = Net.ModVersion; return p; }
    /// <summary>
    /// Session grant (duration 0) at the given level, followed by 1.2 s of frames before the test
    /// goes on.
    /// </summary>
    static void Grant(string sid, int level) { Net.GrantShared(sid, "x", 0, level); Seconds(1.2f); }

    [Fact]
    public void RequestNeedsTheSendersOwnIdentityAndAWellShapedPayload()
    {
        var bob = GameWorld.AddRemote("Bob", BobId);
        var pb = Modded(bob);
        Grant(BobId, 2);
        // None of these pays out: three trailing values, no argument array, a numeric command
        // name, nine arguments, the host as sender, and Bob's avatar carrying Cy's SteamID so the
        // sender no longer matches the grant.
        Ask(pb, "money", new object[] { 1 }, 0, 0, 0);
        Ask(pb, "money");
        Ask(pb, 7, new object[] { 1 });
        Ask(pb, "money", new object[] { 1, 0, 0, 0, 0, 0, 0, 0, 0 });
        Ask(PhotonNetwork.LocalPlayer, "money", new object[] { 1 });
        bob.steamID = CyId;
        Ask(pb, "money", new object[] { 1 });
        Assert.Equal(0, Money);
        bob.steamID = BobId;
        // With the identity restored, eight arguments and two trailing values are accepted, so
        // money becomes 2.
        Ask(pb, "money", new object[] { 2, 0, 0, 0, 0, 0, 0, 0 }, 0, 0);
        Assert.Equal(2, Money);
    }

    [Fact]
    public void RequestRunsByTheSendersRankAndTheTargetsRank()
    {
        var bob = GameWorld.AddRemote("Bob", BobId);
        var cy = GameWorld.AddRemote("Cy", CyId);
        var pb = Modded(bob);
        Seconds(1.2f);
        // Unranked Bob is refused. As shared host (level 1) the money request works but killing Cy
        // does not, and as co-owner (level 2) he may kill Cy but not the host.
        Ask(pb, "money", new object[] { 5 });
        Assert.Equal(0, Money);
        Grant(BobId, 1);
        Ask(pb, "money", new object[] { 5 });
        Ask(pb, "kill", new object[] { CyId });
        Assert.True(Money == 5 && !cy.deadSet);
        Grant(BobId, 2);
        Ask(pb, "kill", new object[] { MeId });
        Ask(pb, "kill", new object[] { CyId });
        Assert.True(cy.deadSet && !PlayerAvatar.instance.deadSet);
    }

    // A second host process joined to the relay, driven by typed commands; its output is kept.
    sealed class Peer : IDisposable
    {
        /// <summary>
        /// _syncs counts the frames 0 markers written so far, and _out collects every output line.
        /// </summary>
        readonly Process _p;
        readonly List<string> _out = new List<string>();
        int _syncs;

        public Peer(int port, string data, string via = "STANDIN_RELAY")
        {
            var si = HostProcess(data);
            // The variable named by via carries the relay address, and the Steam variables give
            // the process Ann's identity.
            si.Environment[via] = "127.0.0.1:" + port;
            si.Environment["STANDIN_STEAMID"] = AnnId;
            si.Environment["STANDIN_STEAMNAME"] = "Ann";
            _p = Process.Start(si);
            // Output arrives on a reader thread, so the list is only touched under its lock.
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.Add(e.Data); };
            _p.BeginOutputReadLine();
            // Lets six seconds pass in the peer. When joining by relay, it must also have logged
            // entering the room relay.
            Do("seconds 6");
            Assert.True(via != "STANDIN_RELAY" || Saw("进入房间 relay"), "the second host joined the relay");
        }

        string[] Lines() { lock (_out) return _out.ToArray(); }
        public bool Saw(string text) => Lines().Any(l => l.Contains(text));

        // Runs the commands and waits (bounded) until the host has done them.
        public void Do(params string[] cmds)
        {
            // Each batch ends with frames 0, and the n-th echoed "> frames 0" line marks this
            // batch as done. The wait also ends if the process exits or after 30 seconds.
            foreach (var c in cmds) _p.StandardInput.WriteLine(c);
            _p.StandardInput.WriteLine("frames 0");
            int n = ++_syncs;
            var until = DateTime.UtcNow.AddSeconds(30);
            while (Lines().Count(l => l == "> frames 0") < n && !_p.HasExited && DateTime.UtcNow < until) Thread.Sleep(5);
        }

        // Opens the menu and clicks these controls, one a frame.
        public void Menu(params string[] texts) => Do(texts.SelectMany(t => new[] { "frames 2", "click " + t }).Prepend("tap F6").ToArray());

        /// <summary>
        /// Only lines printed after the command was sent are returned.
        /// </summary>
        public string World() { int from = Lines().Length; Do("world"); return string.Join("\n", Lines().Skip(from)); }
        public string Screen() { int from = Lines().Length; Do("screen"); return string.Join("\n", Lines().Skip(from)); }

        public void Dispose()
        {
            // Asks the process to quit and kills it with its child processes if it has not exited
            // within ten seconds. Failures are ignored so that disposal still finishes.
            try { _p.StandardInput.WriteLine("quit"); if (!_p.WaitForExit(10000)) _p.Kill(true); } catch (Exception) { }
            _p.Dispose();
        }
    }
}
