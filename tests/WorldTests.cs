// World jobs (D1–D12): the World pages' switches and buttons on the stand-in level, run as the host.
using System.Linq;
using HostToolkit;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;

public class WorldTests : PluginTest
{
    // The game's assets live as long as the process; here each test makes new ones, so the plug-in's caches of them start empty.
    public WorldTests() { Admin.ClearNameCache(); World.Forget(); }

    /// <summary>
    /// Waits six seconds for the level, opens the menu with F6, then picks the World tab and an
    /// optional sub-page. The half-second waits let each page draw before the next click.
    /// </summary>
    static void OpenWorld(string sub = null) { Seconds(6f); Tap(KeyCode.F6); Seconds(0.5f); Click("世界"); if (sub != null) Click(sub); Seconds(0.5f); }
    /// <summary>
    /// ClickAfter clicks the toggle drawn after the label, and the failure message names the
    /// missing label.
    /// </summary>
    static void Switch(string label) { Assert.True(Gui.ClickAfter(label), "no switch: " + label); Engine.Frames(2); }
    // Double-click the number after 数量 and type a count (the typed text is parsed and clamped as the page does).
    static void Count(string text, string label = "数量", int nth = 0, string kind = "Label") { Seconds(0.5f); for (int i = 0; i < 2; i++) { Assert.True(Gui.ClickAfter(label, kind, nth)); Engine.Frames(2); } Gui.Type(text); Engine.Frames(2); Gui.Key(KeyCode.Return); Engine.Frames(2); }
    static void Money(string text) => Count(text, "改为", 0, "Box");
    // The plug-in rescans the scene on its own clock, which an earlier test in this process may have left ahead (time restarts at 0): wait for it.
    static void Until(System.Func<bool> done) { for (int i = 0; i < 60 && !done(); i++) Seconds(0.5f); }
    /// <summary>
    /// Recomputed on every read, so it reflects valuables that have been destroyed or added since.
    /// </summary>
    static PhysGrabObject[] Valuables => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Select(v => v.physGrabObject).ToArray();

    [Fact]
    public void GlobalSwitchesArePublishedAndApplied()
    {
        // The second player is needed because the orb is expected to appear about 2 units above
        // them.
        var bob = GameWorld.AddRemote("Bob", "76561190000000002");
        OpenWorld();
        Switch("全局零重力"); Switch("全局无限能量"); Switch("贵重物品无重量"); Switch("贵重物品无敌");
        // The battery is drained to 10 so that the refill to 100 by the infinite-energy switch can
        // be seen.
        var gun = Object.FindObjectOfType<ItemBattery>(); gun.batteryLife = 10f;
        Until(() => Valuables.All(p => p.rb.mass == 0.25f) && gun.batteryLife == 100f && Object.FindObjectOfType<ItemOrb>());
        // All four switches on give a flag value of 15. After zero gravity is turned off the value
        // is 14, so zero gravity is bit 1 of the published property.
        Assert.Equal(15, PhotonNetwork.CurrentRoom.CustomProperties["hm.f"]);
        Assert.True(PlayerController.instance.antiGravityTimer > 0f);
        Assert.All(Valuables, p => Assert.True(!p.rb.useGravity && p.rb.mass == 0.25f && p.overrideIndestructibleTimer > 0f));
        Assert.Equal(100f, gun.batteryLife);
        var orb = Object.FindObjectsByType<ItemOrb>(FindObjectsSortMode.None).Single();
        Assert.True(Vector3.Distance(orb.transform.position, bob.transform.position + Vector3.up * 2f) < 1f, orb.transform.position.ToString());
        // While zero gravity is on, destroying the orb still leaves it alive after a frame. It
        // goes away within 1.5 seconds of the switch being turned off.
        orb.GetComponent<PhysGrabObject>().DestroyPhysGrabObject(); Engine.Frame();
        Assert.True(orb);
        Switch("全局零重力"); Seconds(1.5f);
        Assert.False(orb);
        Assert.Equal(14, PhotonNetwork.CurrentRoom.CustomProperties["hm.f"]);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void KillsAndRevivesAllMonsters()
    {
        OpenWorld();
        var eps = EnemyDirector.instance.enemiesSpawned.ToList();
        Click("秒杀全部怪物");
        Assert.All(eps, e => Assert.True(e.Enemy.Health.dead && !e.Spawned));
        // The log reports the count taken from the spawned list, which is two here.
        Assert.Contains(Log(), l => l.Contains("秒杀了 2 只怪"));
        Click("复活全部怪物"); Seconds(1f);
        // Revived monsters are spawned again with health back at 100.
        Assert.All(eps, e => Assert.True(!e.Enemy.Health.dead && e.Spawned && e.Enemy.Health.healthCurrent == 100));
        Assert.Contains(Log(), l => l.Contains("复活了 2 只怪"));
    }

    [Fact]
    public void LockedTruckRefusesDepartureUntilUnlocked()
    {
        OpenWorld();
        var rm = RunManager.instance; var first = rm.levelCurrent;
        Switch("锁定卡车");
        Assert.Equal(true, PhotonNetwork.CurrentRoom.CustomProperties["hm.t"]);
        // With the truck locked, both the truck screen's next-level call and the forced departure
        // are refused, so the level stays the same and both refusal lines are logged.
        Object.FindObjectOfType<TruckScreenText>().GotoNextLevel();
        Click("强制发车"); Seconds(1f);
        Assert.Same(first, rm.levelCurrent);
        Assert.Contains(Log(), l => l.Contains("卡车已被房主锁定，暂时不能发车"));
        Assert.Contains(Log(), l => l.Contains("先关掉「锁定卡车」再强制发车"));
        Switch("锁定卡车"); Click("强制发车"); Seconds(1f);
        // Once unlocked, forced departure moves to the first shop level and counts one completed
        // level.
        Assert.Same(rm.levelShop[0], rm.levelCurrent);
        Assert.Equal(1, rm.levelsCompleted);
    }

    [Fact]
    public void LockedRoomTurnsJoinersAway()
    {
        OpenWorld();
        Switch("锁定房间");
        Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
        // While the room is closed, AddRemote returns null; after the switch is turned off, the
        // same join succeeds.
        Assert.Null(GameWorld.AddRemote("Bob", "76561190000000002"));
        Switch("锁定房间");
        Assert.True(GameWorld.AddRemote("Bob", "76561190000000002"));
    }

    [Fact]
    public void SpawnsTheChosenKindAndCountAtTheChosenPlace()
    {
        OpenWorld("生成"); Click("贵重物品"); Seconds(1f);
        // Choosing the valuables category shows the price range for the spawned items.
        Assert.True(Shows("$1000 ~ $3000"));
        Click("水晶球"); Click("提交点 1"); Count("3"); Click("生成 水晶球");
        var ep = RoundDirector.instance.extractionPointList[0].transform.position;
        var balls = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Where(v => v.name.Contains("Crystal Ball") && Vector3.Distance(v.transform.position, ep) < 3f).ToList();
        Assert.Equal(3, balls.Count);
        // Each of the three balls gets its own price inside the shown range.
        Assert.All(balls, v => Assert.InRange(v.dollarValueCurrent, 1000f, 3000f));
        // The count of 3 set earlier is still in effect for the coin boxes, so the count carries
        // over between categories.
        Click("代币箱"); Click("卡车"); Click("生成 普通代币箱");
        var truck = TruckSafetySpawnPoint.instance.transform.position;
        Assert.Equal(3, Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).Count(c => Vector3.Distance(c.transform.position, truck) < 3f));
        // The index 1 picks the second drawn "医疗包" entry.
        Click("武器 / 道具"); Click("医疗包", 1); Click("我面前"); Click("生成 医疗包");
        Assert.Equal(3, Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Count(i => i.item.itemType == SemiFunc.itemType.healthPack));
        Assert.Contains(Log(), l => l.Contains("生成了 3 个 医疗包"));
    }

    [Fact]
    public void SpawnsMonstersWhereChosenOnceTheLevelIsReady()
    {
        OpenWorld("生成"); Click("怪物");
        LevelGenerator.Instance.Generated = false; Engine.Frames(2);
        // While the level is not generated, the page shows a wait message instead of spawning.
        Assert.True(Shows("场景还没加载完，稍后再刷怪"));
        LevelGenerator.Instance.Generated = true; Engine.Frames(2);
        Click("畜生"); Click("我面前"); Count("2"); Click("刷出 畜生"); Seconds(1f);
        // "In front of me" is checked as 3 units ahead along the player's facing, within 2 units.
        var front = PlayerAvatar.instance.transform.position + PlayerAvatar.instance.transform.forward * 3f;
        var mine = EnemyDirector.instance.enemiesSpawned.Where(e => e.enemyName == "Animal" && e.Spawned && Vector3.Distance(e.Enemy.transform.position, front) < 2f).ToList();
        Assert.Equal(2, mine.Count);
        Click("地图随机"); Click("刷出 畜生"); Seconds(1f);
        // With random placement, both monsters are expected at z exactly 10.
        Assert.Equal(2, EnemyDirector.instance.enemiesSpawned.Count(e => e.enemyName == "Animal" && e.Spawned && e.Enemy.transform.position.z == 10f));
    }

    [Fact]
    public void SpawnCountStaysWithinOneToFifty()
    {
        OpenWorld("生成"); Click("贵重物品");
        // Reads the drawn item two places after the count label, which is the shown number.
        string Shown() => Gui.Screen[Gui.Screen.FindIndex(d => d.Text == "数量") + 2].Text;
        // Values are clamped to 1 through 50: 60 becomes 50, + stays at 50, -5 becomes 1, − stays
        // at 1, and text that does not parse leaves the value at 1.
        Count("60"); Assert.Equal("50", Shown());
        Click("+"); Assert.Equal("50", Shown());
        Count("-5"); Assert.Equal("1", Shown());
        Click("−"); Assert.Equal("1", Shown());
        Count("abc"); Assert.Equal("1", Shown());
    }

    [Fact]
    public void ManagesTheLevelsObjects()
    {
        OpenWorld("局内"); Click("贵重物品");
        // Waits for the plug-in's rescan to draw the rows for this level's valuables.
        Until(() => Shows("拉过来"));
        var cam = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Single(v => v.name.Contains("Camera"));
        Click("拉过来");
        Assert.True(Vector3.Distance(cam.transform.position, Admin.MyFront(1.5f)) < 0.5f, cam.transform.position.ToString());
        Click("全部送到卡车");
        var truck = Admin.TruckPos().Value;
        Assert.All(Valuables, p => Assert.True(Vector3.Distance(p.transform.position, truck) < 1.5f));
        // Destroy-all and delete-all each act only after a second confirming click.
        Click("全部摧毁"); Click("再点一次确认");
        Assert.Empty(Valuables);
        Click("怪物"); Seconds(0.6f);
        var near = EnemyDirector.instance.enemiesSpawned.ToList();
        Click("杀死");
        // The kill button acts on a single monster, so exactly one of the listed monsters ends up
        // dead.
        Assert.Single(near, e => e.Enemy.Health.dead);
        Click("全部删除"); Click("再点一次确认");
        Assert.Empty(EnemyDirector.instance.enemiesSpawned);
        // Deleted monsters are also destroyed as Unity objects.
        Assert.All(near, e => Assert.False(e));
    }

    [Fact]
    public void ChangesOrReloadsTheLevelWithItsNumber()
    {
        OpenWorld("关卡");
        Until(() => Lvl.Options().All(o => o.Level));
        var rm = RunManager.instance;
        // With the level switch on, the count at the second "等级" label sets the new level's
        // number.
        Switch("同时设置等级"); Count("7", "等级", 1);
        Assert.True(Gui.ClickAfter("人类艺术博物馆")); Engine.Frames(2); Click("再点一次确认"); Seconds(1f);
        Assert.Equal("Level - Museum", rm.levelCurrent.name);
        Assert.Equal(7, Lvl.CurrentNumber());
        Assert.True(SemiFunc.LevelGenDone() && EnemyDirector.instance.enemiesSpawned.Count == 2);
        Assert.True(Shows("人类艺术博物馆   等级 7"));
        var duck = EnemyDirector.instance.enemiesSpawned[0];
        Switch("同时设置等级");
        Click("重新加载本关卡"); Click("再点一次确认"); Seconds(1f);
        Assert.Equal("Level - Museum", rm.levelCurrent.name);
        Assert.Equal(7, Lvl.CurrentNumber());
        // Reloading keeps level number 7 even with the switch turned off, and replaces the old
        // monsters.
        Assert.False(duck);
    }

    [Fact]
    public void LevelChangeWaitsUntilTheLevelIsReady()
    {
        OpenWorld("关卡");
        var rm = RunManager.instance; var first = rm.levelCurrent;
        LevelGenerator.Instance.Generated = false;
        Click("重新加载本关卡"); Click("再点一次确认");
        // While the level is not generated, reload is refused with a log message.
        Assert.Contains(Log(), l => l.Contains("当前关卡还没加载完，稍后再试"));
        LevelGenerator.Instance.Generated = true;
        Click("重新加载本关卡"); Click("再点一次确认");
        Assert.True(rm.restarting);
        // A second reload while a change is already in progress returns the busy text instead of
        // starting another.
        Assert.Equal("正在切换关卡，请稍等", Lvl.Reload(0));
        Seconds(1f);
        Assert.Same(first, rm.levelCurrent);
        Assert.Equal(1, Lvl.CurrentNumber());
    }

    [Fact]
    public void SetsAndRevertsMoney()
    {
        OpenWorld("关卡");
        // The index 1 clicks the second "设置" button, the one for money.
        Money("12345"); Click("设置", 1);
        Assert.Equal(12345, SemiFunc.StatGetRunCurrency());
        Assert.True(Shows("$12345"));
        // Revert goes back to the amount before the change, 0 in a fresh run.
        Click("还原");
        Assert.Equal(0, SemiFunc.StatGetRunCurrency());
    }

    [Fact]
    public void MoneyIsParsedAndClamped()
    {
        OpenWorld("关卡");
        Money("-50"); Click("设置", 1);
        Assert.Equal(0, SemiFunc.StatGetRunCurrency());
        // Text that does not parse leaves the earlier 77 in place.
        Money("77"); Money("abc"); Click("设置", 1);
        Assert.Equal(77, SemiFunc.StatGetRunCurrency());
        Money("12345678901"); Click("设置", 1);
        // The eleven-digit input ends up as 123456789, its first nine digits.
        Assert.Equal(123456789, SemiFunc.StatGetRunCurrency());
        // Setting money directly is clamped at zero as well.
        Admin.SetMoney(-5);
        Assert.Equal(0, SemiFunc.StatGetRunCurrency());
    }

    [Fact]
    public void AdjustsMyUpgrades()
    {
        OpenWorld("关卡");
        // Expands the upgrades section only if it is collapsed, because clicking again would fold
        // it.
        if (!Gui.Screen.Any(d => d.Text == "生命值")) { Assert.True(Gui.ClickAfter("道具升级")); Engine.Frames(2); }   // 展开
        // Row finds the first drawn item with the given text at or after the health label, so the
        // buttons of that one row are used.
        Gui.Drawn Row(string b) { int i = Gui.Screen.FindIndex(d => d.Text == "生命值"); return Gui.Screen.Skip(i).First(d => d.Text == b); }
        // Press clicks that exact occurrence by its position among all items with the same text.
        void Press(string b) { var d = Row(b); Assert.True(Gui.Click(b, Gui.Screen.Where(x => x.Text == b).ToList().IndexOf(d))); Engine.Frames(2); }
        var health = StatsManager.instance.dictionaryOfDictionaries["playerUpgradeHealth"];
        // Minus is disabled at level 0.
        Assert.False(Row("−").Enabled);
        Press("+"); Press("+");
        Assert.Equal(2, health[HostToolkit.Net.MySid]);
        Press("−");
        Assert.Equal(1, health[HostToolkit.Net.MySid]);
        Assert.True(Shows("1 级"));
    }

    [Fact]
    public void ActivatesClosesAndFinishesExtractionPoints()
    {
        OpenWorld("关卡");
        var eps = Admin.Extractions();
        if (!Gui.Screen.Any(d => d.Text == "立刻完成")) { Assert.True(Gui.ClickAfter("提交点")); Engine.Frames(2); }   // 展开
        Click("激活");
        Assert.Equal(ExtractionPoint.State.Active, eps[0].currentState);
        // While one point is active, the other points are locked, and the last activate button is
        // drawn disabled.
        Assert.True(eps[1].isLocked);
        Assert.False(Gui.Screen.Where(d => d.Text == "激活").Last().Enabled);
        Click("关闭");
        Assert.Equal(ExtractionPoint.State.Idle, eps[0].currentState);
        Assert.False(eps[1].isLocked || RoundDirector.instance.extractionPointActive);
        // The index 1 finishes the second point directly, which puts it in the extracting state.
        Click("立刻完成", 1);
        Assert.Equal(ExtractionPoint.State.Extracting, eps[1].currentState);
        Assert.True(Shows("提交点 2  已提交"));
    }

    [Fact]
    public void ClearsFogAndBrightensOnlyMyView()
    {
        OpenWorld();
        Switch("去雾"); Switch("提高地图亮度");
        Assert.False(RenderSettings.fog);
        Seconds(0.5f);                                        // 关卡每帧重设自己的环境光 0.2，1.5 倍提亮后一直是 0.36
        Assert.Equal(0.36f, RenderSettings.ambientLight.r, 3);
        // The fog switch is saved to the plug-in's config file.
        Assert.Contains("去雾 = true", System.IO.File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
        Switch("去雾"); Switch("提高地图亮度");
        Assert.True(RenderSettings.fog);
        // Turning both switches off brings the fog back and returns the ambient red to the level's
        // own 0.2.
        Assert.Equal(0.2f, RenderSettings.ambientLight.r, 3);
    }
}
