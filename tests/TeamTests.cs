// Team and lists jobs (C1–C10, H1): the Players, Control, Punish and Lists pages run by the host against remote players.
using System.IO;
using System.Linq;
using HostToolkit;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using HNet = HostToolkit.Net;

public class TeamTests : PluginTest
{
    /// <summary>
    /// Seventeen-digit ids beginning 7656119, the shape the Lists page accepts when banning by
    /// SteamID.
    /// </summary>
    const string BobId = "76561198000001002", EveId = "76561198000001003", TomId = "76561198000001004";
    /// <summary>
    /// Grants and bans file. Its first line is a header, so saved records are read from index 1
    /// onward.
    /// </summary>
    string HostData => Path.Combine(Root, "BepInEx", "config", "HostToolkit", "hostdata.txt");

    // A remote player; with mod, it publishes its version as its own copy of the plug-in would.
    static PlayerAvatar Join(string name, string sid, bool mod = false)
    {
        var a = GameWorld.AddRemote(name, sid);
        // Publishing hm.v with ModVersion is what marks a player as modded. Tom joins without it,
        // so he is the one player counted as lacking the plug-in and later cannot be given rights.
        if (mod) HNet.PlayerOf(a).SetCustomProperties(new Hashtable { { "hm.v", HNet.ModVersion } });
        Engine.Frame();
        return a;
    }
    /// <summary>
    /// Lets six seconds of frames pass, opens the menu with F6, goes to the team tab and the given
    /// page, then clicks 清空 before any player is picked.
    /// </summary>
    static void Open(string page) { Seconds(6f); Tap(KeyCode.F6); Click("队伍"); Click(page); Click("清空"); }
    /// <summary>
    /// The roster label is the name, two spaces, current health and HP, e.g. "Bob  100HP", so a
    /// change in health changes the text to click.
    /// </summary>
    static void Pick(PlayerAvatar p) => Click(p.playerName + "  " + p.playerHealth.health + "HP");
    static bool InRoom(string sid) => PhotonNetwork.PlayerList.Any(p => p.UserId == sid);

    [Fact]
    public void RosterGrantsAndSavesRightsDroppingSessionOnesAtNextStart()
    {
        // Bob and Eve have the plug-in and Tom does not, so the roster counts four with the host
        // and reports one unmodded player.
        Join("Bob", BobId, true); Join("Eve", EveId, true); Join("Tom", TomId);
        Open("玩家");
        Assert.True(Shows("共 4 人") && Shows("v1.3.1") && Shows("未装模组") && Shows("SteamID " + BobId));
        Assert.True(Shows("1 名玩家没装本模组"));
        // The duration toggle is chosen before each grant button. Index 1 on the second grant aims
        // at the second row, Eve, so Bob gets a session share and Eve permanent owner rights.
        Click("仅限本次"); Click("给共享");
        Click("永久"); Click("给房主权限", 1);
        Assert.Equal(Role.Shared, HNet.RoleOf(BobId));
        Assert.Equal(Role.CoOwner, HNet.RoleOf(EveId));
        Assert.True(Shows("共享主机 仅限本次") && Shows("房主权限 永久"));
        Assert.Contains(StandIn.Net.Sent, l => l.Contains("toastf, [房主给了你共享主机：{0}, 仅限本次]"));
        Assert.False(Gui.Screen.Last(d => d.Text == "给共享").Enabled);
        // Only Eve's grant is written: tag, SteamID, name, expiry -1 for permanent and level 2,
        // separated by tabs. Bob's session grant has expiry 0, and the format test shows such
        // grants are not written.
        Assert.Equal($"G\t{EveId}\tEve\t-1\t2", File.ReadAllLines(HostData)[1]);
        // A full restart reloads the file, so only the permanent grant survives and the load line
        // counts one shared host.
        Program.Stop(); Engine.Reset(); StandIn.Net.Reset(); Program.Start();
        Assert.Equal(new[] { EveId }, Store.Grants.Keys);
        Assert.Contains(Log(), l => l.Contains("共享主机 1 人，封禁 0 人"));
    }

    [Fact]
    public void HandsOverTheRoomAndCancels()
    {
        Join("Bob", BobId, true);
        Open("玩家");
        Click("转交房间");
        // Hand-over writes the heir's SteamID into room property hm.h and raises Bob to co-owner.
        // Cancelling leaves the key holding an empty string rather than removing it.
        Assert.Equal(BobId, PhotonNetwork.CurrentRoom.CustomProperties["hm.h"]);
        Assert.Equal(Role.CoOwner, HNet.RoleOf(BobId));
        Assert.True(Shows("房主退出后接管"));
        Click("取消转交");
        Assert.Equal("", PhotonNetwork.CurrentRoom.CustomProperties["hm.h"]);
    }

    [Fact]
    public void KicksAndBansAndRefusesTheBannedWhenTheyComeBack()
    {
        var bob = Join("Bob", BobId); Join("Eve", EveId);
        Open("玩家");
        Click("踢出");
        Assert.False(InRoom(BobId));
        // Unity's bool conversion on the avatar is false once it is destroyed, so this checks that
        // the kick removed Bob's object as well as his player.
        Assert.False(bob);
        Click("封禁");
        Assert.False(InRoom(EveId));
        // A ban is saved at once as a B record with SteamID and name. The trailing time field
        // varies and is not compared.
        Assert.StartsWith($"B\t{EveId}\tEve\t", File.ReadAllLines(HostData)[1]);
        // Eve rejoins and is gone again a little over a second later because she is banned, while
        // Bob, only kicked, may come back and stays.
        Join("Eve", EveId); Seconds(1.1f);
        Assert.False(InRoom(EveId));
        Join("Bob", BobId); Seconds(1.1f);
        Assert.True(InRoom(BobId));
    }

    [Fact]
    public void KillsRevivesHealsPullsAndGoesTo()
    {
        var bob = Join("Bob", BobId); var eve = Join("Eve", EveId);
        Open("控制");
        Pick(bob); Click("杀死");
        Assert.True(bob.deadSet && !eve.deadSet);
        Click("复活"); Click("回满血");
        Assert.False(bob.deadSet);
        Assert.Equal(100, bob.playerHealth.health);
        Click("全部杀死");
        Assert.True(bob.deadSet && eve.deadSet);
        Click("全部复活");
        Assert.False(bob.deadSet || eve.deadSet);
        Click("玩家");
        Click("拉到我面前");
        // 拉到我面前 brings Bob to the host, and 我传过去 at index 1 moves the host to the second row, Eve,
        // so both checks measure distance from the host.
        Assert.True(Vector3.Distance(bob.transform.position, Admin.Me.transform.position) < 2f);
        Click("我传过去", 1);
        Assert.True(Vector3.Distance(eve.transform.position, Admin.Me.transform.position) < 2f);
    }

    [Fact]
    public void TeleportsChosenPlayersAndAllToADestination()
    {
        var bob = Join("Bob", BobId); var eve = Join("Eve", EveId);
        Open("玩家");
        var ep = RoundDirector.instance.extractionPointList[1].transform.position;
        // Destination labels are one-based, so 提交点 2 is extractionPointList[1]. Eve staying more
        // than five units away shows that only the picked player moved.
        Pick(bob); Click("提交点 2"); Click("传送选中玩家");
        Assert.True(Vector3.Distance(ep, bob.transform.position) < 2f && Vector3.Distance(ep, eve.transform.position) > 5f);
        Click("卡车出生点"); Click("传送全部玩家");
        var truck = TruckSafetySpawnPoint.instance.transform.position;
        Assert.True(Vector3.Distance(truck, bob.transform.position) < 2f && Vector3.Distance(truck, eve.transform.position) < 2f);
    }

    [Fact]
    public void ProtectsPlayersUntilSwitchedOff()
    {
        var bob = Join("Bob", BobId);
        Open("控制");
        Pick(bob);
        // Turns on the first three switches of Bob's row. The checks then show 150 damage leaving
        // 100 health, an enemy told to chase him staying Roaming, and a stam message sent as True.
        Click("开启"); Click("开启", 1); Click("开启", 2);
        bob.playerHealth.HurtOther(150, Vector3.zero, true);
        Assert.Equal(100, bob.playerHealth.health);
        var duck = EnemyDirector.instance.enemiesSpawned[0].Enemy;
        duck.SetChaseTarget(bob); Seconds(0.5f);
        Assert.Equal(EnemyState.Roaming, duck.CurrentState);
        Assert.Contains(StandIn.Net.Sent, l => l.Contains("[stam, True]"));
        Assert.True(Shows("当前：Bob"));
        // With all three off, damage applies again (100 minus 30 is 70) and his SteamID is no
        // longer in debugNoVision.
        Click("全部关"); Click("全部关", 1); Click("全部关", 2);
        bob.playerHealth.HurtOther(30, Vector3.zero, true);
        Assert.Equal(70, bob.playerHealth.health);
        Assert.DoesNotContain(BobId, EnemyDirector.instance.debugNoVision);
    }

    [Fact]
    public void PunishmentLoopsRunAndStopRestoringThePlayer()
    {
        var bob = Join("Bob", BobId);
        Open("惩罚");
        Pick(bob);
        // The first punishment cycles: within 0.15 s Bob is below -100, three seconds later he is
        // back above -1, and two seconds after that he is down again. Switching it off puts him
        // within one unit of the truck spawn point.
        Click("开启"); Seconds(0.15f);
        Assert.True(bob.transform.position.y < -100f);
        Seconds(3f);
        Assert.True(bob.transform.position.y > -1f);
        Seconds(2f);
        Assert.True(bob.transform.position.y < -100f);
        Click("关闭");
        Assert.True(Vector3.Distance(TruckSafetySpawnPoint.instance.transform.position, bob.transform.position) < 1f);
        Click("开启", 1); Seconds(2f);
        Assert.True(bob.isTumbling);
        Click("关闭", 1);
        Assert.False(bob.isTumbling);
        Click("开启", 2);
        // Records one letter per frame over 90 frames, D when dead and a when alive. The
        // unanchored pattern needs a death, a revival and another death inside that window.
        string tl = ""; for (int i = 0; i < 90; i++) { Engine.Frame(); tl += bob.deadSet ? "D" : "a"; }
        Assert.Matches("D+a+D", tl);
        Click("关闭", 2); Seconds(1f);
        Assert.False(bob.deadSet);
        // Switch 3 keeps Bob tumbling and within 1.5 units of the host after half a second.
        Click("开启", 3); Seconds(0.5f);
        Assert.True(bob.isTumbling && Vector3.Distance(Admin.Me.transform.position, bob.transform.position) < 1.5f);
        Click("关闭", 3);
        Assert.False(bob.isTumbling);
    }

    [Fact]
    public void WeaponEffectsHoldThePlayerUntilOff()
    {
        var bob = Join("Bob", BobId);
        Open("惩罚");
        Pick(bob);
        var at = bob.transform.position;
        // Switches 5 to 8 are turned on together. After 1.5 s Bob is tumbling, has a pupil-size
        // override running and has been moved.
        for (int i = 5; i <= 8; i++) Click("开启", i);
        Seconds(1.5f);
        Assert.True(bob.isTumbling && bob.pupilSizeOverrideTimer > 0f);
        Assert.NotEqual(at, bob.transform.position);
        Assert.True(Shows("当前：Bob"));
        // The 关闭 controls run one index behind the 开启 ones from here, so on 5 to 8 pair with off 4
        // to 7. Turning them off sends the pupil-size RPC with False.
        for (int i = 5; i <= 8; i++) Click("关闭", i - 1);
        Assert.False(bob.isTumbling);
        Assert.Contains(StandIn.Net.Sent, l => l.StartsWith("rpc OverridePupilSizeActivateRPC") && l.Contains("[False"));
    }

    [Fact]
    public void ScreamerSpawnsFollowsAndDiesWithItsTarget()
    {
        var bob = Join("Bob", BobId);
        Open("惩罚");
        Pick(bob);
        Click("开启", 4); Seconds(0.5f);
        // Single also proves that exactly one Upscream was spawned by the switch.
        var scream = EnemyDirector.instance.enemiesSpawned.Single(e => e.enemyName == "Upscream").Enemy;
        Assert.Equal(bob, scream.TargetPlayerAvatar);
        // After Bob is teleported ten units away the screamer is back within 1.5 units of him.
        // Once he is killed it is destroyed within 2.5 seconds, which the Unity bool check
        // detects.
        Seconds(1.5f); Admin.Teleport(bob, new Vector3(10f, 0f, 0f)); Seconds(0.5f);
        Assert.True(Vector3.Distance(scream.transform.position, bob.transform.position) < 1.5f);
        Admin.Kill(bob); Seconds(2.5f);
        Assert.False(scream);
    }

    [Fact]
    public void ListsBanBySteamIdRefusingMalformedOnesThenUnbanAndRevoke()
    {
        Seconds(6f);
        // A level-2 grant with duration choice 1 is timed, so the Lists page shows Ann with a
        // remaining-time label.
        HNet.GrantShared("76561198000000005", "Ann", 1, 2);
        Tap(KeyCode.F6); Click("工具"); Click("名单");
        Assert.True(Shows("Ann") && Shows("剩 "));
        foreach (var id in new[] { "7656119abc", "123", BobId })
        {
            // Each id is typed into the last text field on screen and banned. 7656119abc has
            // letters and 123 is too short, so both are refused with the format message and leave
            // the ban list empty.
            var f = Gui.Screen.Last(d => d.Kind == "TextField").Rect.center;
            Gui.ClickAt(f.x, f.y); Engine.Frame(); Gui.Type(id); Engine.Frame(); Click("封禁");
            if (id != BobId) Assert.True(Shows("SteamID 应该是 17 位数字（7656119 开头）") && Store.Bans.Count == 0);
        }
        Assert.Equal(new[] { BobId }, Store.Bans.Keys);
        Assert.True(Shows("手动添加"));
        // Unbanning Bob and revoking Ann empties both lists and leaves the saved file with its
        // header line only.
        Click("解封"); Click("撤销");
        Assert.Empty(Store.Bans); Assert.Empty(Store.Grants);
        Assert.Single(File.ReadAllLines(HostData));
    }

    [Fact]
    public void CanTargetFollowsRanksAndExpiry()
    {
        Seconds(1.1f);
        // Grants go straight into the store and are copied into RoomGrants. Here me is the host,
        // co is a permanent level 2, sh a session level 1, pl has no grant, and old is a level 2
        // that expired one second ago, so it reads as Normal.
        string me = HNet.MySid, co = "1", sh = "2", pl = "3", old = "4";
        Store.Grants[co] = new Grant { Sid = co, Expiry = -1, Level = 2 };
        Store.Grants[sh] = new Grant { Sid = sh, Expiry = 0, Level = 1 };
        Store.Grants[old] = new Grant { Sid = old, Expiry = Store.Now - 1, Level = 2 };
        HNet.RoomGrants = new(Store.Grants);
        Assert.Equal(new[] { Role.Owner, Role.CoOwner, Role.Shared, Role.Normal, Role.Normal }, new[] { me, co, sh, pl, old }.Select(HNet.RoleOf));
        // Targeting as shown: the owner may target a co-owner, a co-owner a shared host, and
        // anyone himself. A co-owner may not target the owner, nor a shared host a plain player,
        // nor an expired grant anyone, and an empty id on either side fails.
        Assert.True(HNet.CanTarget(me, co) && HNet.CanTarget(co, sh) && HNet.CanTarget(co, co) && HNet.CanTarget(pl, pl));
        Assert.False(HNet.CanTarget(co, me) || HNet.CanTarget(sh, pl) || HNet.CanTarget(old, pl) || HNet.CanTarget("", pl) || HNet.CanTarget(me, ""));
        // Reviving is looser than targeting: a co-owner may revive the owner, but a shared host
        // still may not revive a plain player.
        Assert.True(HNet.CanRevive(co, me));
        Assert.False(HNet.CanRevive(sh, pl));
    }

    [Fact]
    public void HostDataFormatKeepsLiveGrantsAndBansOnly()
    {
        long now = Store.Now;
        // A crafted file holding: a grant ending in 100 s, an expired one, a session one (expiry
        // 0), a non-numeric expiry, an empty id, one without a level, a ban and a junk line.
        File.WriteAllLines(HostData, new[] { "# header", $"G\t1\tDay\t{now + 100}\t2", $"G\t2\tOld\t{now - 1}\t1", "G\t3\tSes\t0\t1",
            "G\t4\tBad\tx", "G\t\tNoId\t-1", "G\t5\tFour\t-1", "B\t6\tBan\t42", "junk" });
        Store.Load(Path.GetDirectoryName(HostData));
        // Only the live grant and the four-field one load, in file order, and the missing level
        // defaults to 1.
        Assert.Equal(new[] { "1", "5" }, Store.Grants.Keys);
        Assert.Equal(new[] { 2, 1 }, Store.Grants.Values.Select(g => g.Level));
        Store.Grants["7"] = new Grant { Sid = "7", Name = "Ses", Expiry = 0 };
        Store.Grants["8"] = new Grant { Sid = "8", Name = "Gone", Expiry = now - 1 };
        // A name holding a tab and a pipe is written with both turned into spaces, so the record
        // keeps its field count.
        Store.Bans["9"] = new Ban { Sid = "9", Name = "a\tb|c", Time = 7 };
        // PruneExpired drops the expired grant 8 and rewrites the file. Session grant 7 stays in
        // memory but is not written, and DropSessionGrants then removes it.
        Store.PruneExpired();
        Assert.False(Store.Grants.ContainsKey("8"));
        Assert.Equal(new[] { $"G\t1\tDay\t{now + 100}\t2", "G\t5\tFour\t-1\t1", "B\t6\tBan\t42", "B\t9\ta b c\t7" }, File.ReadAllLines(HostData).Skip(1));
        Store.DropSessionGrants();
        Assert.False(Store.Grants.ContainsKey("7"));
        // Duration choice 0 means session (expiry 0) and 6 means permanent (-1). Choice 2 is three
        // days in seconds from now, with five seconds of slack.
        Assert.Equal(0, Store.ExpiryFor(0));
        Assert.Equal(-1, Store.ExpiryFor(6));
        Assert.InRange(Store.ExpiryFor(2) - now, 86400 * 3, 86400 * 3 + 5);
    }

    [Fact]
    public void RefusesGrantsAndBansTheRulesForbid()
    {
        Join("Tom", TomId);
        Seconds(6f);
        // Each of these is refused: rights for Tom, who never published hm.v, and rights or a ban
        // for the host's own SteamID.
        HNet.GrantShared(TomId, "Tom", 6, 2);
        HNet.GrantShared(HNet.MySid, "me", 6, 2);
        Act.Ban(HNet.MySid, "me");
        Assert.Empty(Store.Grants); Assert.Empty(Store.Bans);
        Assert.Contains(Log(), l => l.Contains("Tom 没装本模组，不能给权限"));
        // A grant to a banned SteamID lifts the ban, and the call without a level gives Shared.
        Store.Bans[EveId] = new Ban { Sid = EveId };
        HNet.GrantShared(EveId, "Eve", 6); Engine.Frame();
        Assert.Empty(Store.Bans);
        Assert.Equal(Role.Shared, HNet.RoleOf(EveId));
    }
}
