// Watchdog (F1–F5) run from the host: aim at a stand-in target, press F / Y, wheel to a row of the panel and left-click it.
using System.Collections;
using System.Linq;
using System.Reflection;
using HostToolkit;
using StandIn;
using UnityEngine;
using Xunit;

public class WatchdogTests : PluginTest
{
    /// <summary>
    /// Remote player id, used both when adding the second player and when checking that each
    /// punishment set records that player by this id.
    /// </summary>
    const string BobId = "76561198000000002";
    static PlayerAvatar Me => PlayerAvatar.instance;
    /// <summary>
    /// Reads entry i of the director's spawned list, so the tests that use index 0 need the level
    /// to have spawned at least one monster during the opening wait.
    /// </summary>
    static Enemy Monster(int i) => EnemyDirector.instance.enemiesSpawned[i].Enemy;
    /// <summary>
    /// Returns the first valuable whose object name contains the text; First throws when nothing
    /// matches, so the test fails at this point.
    /// </summary>
    static ValuableObject Valuable(string name) => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => v.name.Contains(name));
    /// <summary>
    /// .Value throws when TruckPos has no position, so any test that reads Truck needs a level with
    /// a truck.
    /// </summary>
    static Vector3 Truck => Admin.TruckPos().Value;

    /// <summary>
    /// Every test starts from PowersTests.Fresh(), so locks and effects left by an earlier test do
    /// not carry over.
    /// </summary>
    public WatchdogTests() => PowersTests.Fresh();

    // Turns the local camera toward a point (the stand-in's own aim), then lets the hover refresh.
    static void Aim(Vector3 at) { var cam = Camera.main.transform; CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(at - cam.position), true); Engine.Frames(30); }
    /// <summary>
    /// Locking means aiming, then pressing F; asserting LockedState right away makes a missed aim
    /// fail here rather than at the first row click.
    /// </summary>
    static void Lock(Vector3 at) { Aim(at); Tap(KeyCode.F); Assert.NotNull(Watchdog.LockedState); }
    /// <summary>
    /// Aims 0.8 units above the enemy's center transform, the same offset the hover test uses.
    /// </summary>
    static void Lock(Enemy e) => Lock(e.CenterTransform.position + Vector3.up * 0.8f);
    // The highlighted row of the panel (read from the menu's own cursor).
    static string Cur()
    {
        // Cur reads two private static fields of Ui by reflection: the row list and the watchdog
        // cursor index. Renaming either field breaks every test that clicks a row.
        const BindingFlags f = BindingFlags.NonPublic | BindingFlags.Static;
        // The index is not range-checked, so a cursor past the end of _rows makes the IList
        // indexer throw.
        var r = ((IList)typeof(Ui).GetField("_rows", f).GetValue(null))[(int)typeof(Ui).GetField("_wdCur", f).GetValue(null)];
        return (string)r.GetType().GetField("Text").GetValue(r);
    }
    /// <summary>
    /// Sets one scroll value per frame, n times, so each notch is read by a separate update.
    /// </summary>
    static void Wheel(float d, int n = 1) { for (int i = 0; i < n; i++) { InputFeed.Scroll = d; Engine.Frame(); } }
    static void Mouse(int b) { InputFeed.Mouse(b, true); InputFeed.Mouse(b, false); Engine.Frames(2); }
    static void Row(string text)
    {
        // Scrolls down one notch at a time until the highlighted row contains the text, and gives
        // up after 40 notches. Matching uses Contains, so a label that is a substring of an
        // earlier row stops the scroll at that earlier row.
        for (int i = 0; i < 40 && !Cur().Contains(text); i++) Wheel(-1f);
        // If the loop ran out, this assert reports the row that was actually reached.
        Assert.Contains(text, Cur());
        // Left button (0) acts on the highlighted row.
        Mouse(0);
    }
    /// <summary>
    /// Right button (1) steps the panel back one level. At the top level it drops the lock, as the
    /// first test shows by checking Locked right after Back().
    /// </summary>
    static void Back() => Mouse(1);
    /// <summary>
    /// Press, wait s seconds, then release. The two extra frames let the release be processed
    /// before the test measures anything.
    /// </summary>
    static void Hold(KeyCode k, float s) { InputFeed.Press(k); Seconds(s); InputFeed.Release(k); Engine.Frames(2); }
    /// <summary>
    /// Perpendicular distance from p to the camera's view line: crossing the unit forward vector
    /// with the offset leaves only the sideways part. A point 5 ahead and 0.3 to the side gives
    /// 0.3.
    /// </summary>
    static float Off(Vector3 p) { var cam = Camera.main.transform; return Vector3.Cross(cam.forward, p - cam.position).magnitude; }

    [Fact]
    public void LocksWhatIsUnderTheCrosshairAndUnlocks()
    {
        // The six-second wait lets the level load and spawn its monster before Monster(0) reads
        // it.
        Seconds(6f);
        var duck = Monster(0);
        Aim(duck.CenterTransform.position + Vector3.up * 0.8f);
        Assert.Same(duck.EnemyParent, Watchdog.Hover.Enemy);
        // Hovering alone already draws the enemy's display label on screen, before anything is
        // locked.
        Assert.Contains(Gui.Screen, d => d.Text == "掠食系霸主");
        Tap(KeyCode.F);
        Assert.True(Shows("冻结") && Shows("驯化"));
        Back();
        Assert.Null(Watchdog.Locked);
        Assert.False(Shows("驯化"));
        // A point 30 up and 20 ahead of the player hits nothing, so pressing F there must leave
        // Locked null.
        Aim(Me.transform.position + new Vector3(0f, 30f, 20f));
        Tap(KeyCode.F);
        Assert.Null(Watchdog.Locked);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void MonsterIsFrozenBlindedGuardedMovedAndKilled()
    {
        Seconds(6f);
        var duck = Monster(0);
        Lock(duck);
        Row("冻结"); Seconds(0.3f);
        Assert.True(duck.FreezeTimer > 0f);
        // The second click on the freeze row turns freezing back off, so the blind check runs on a
        // monster that is not frozen.
        Row("冻结"); Row("致盲"); Seconds(0.3f);
        Assert.True(duck.Vision.DisableTimer > 0f && duck.DisableChaseTimer > 0f);
        Row("无敌");
        Row("杀死");
        // With invincibility on, the kill row must leave the monster alive.
        Assert.False(duck.Health.dead);
        Row("传送"); Row("卡车");
        // The truck's height is set to 0 before comparing, so the monster is expected at the
        // truck's x and z with a y of 0, to two decimal places.
        Assert.Equal(0f, Vector3.Distance(new Vector3(Truck.x, 0f, Truck.z), duck.transform.position), 2);
        // Back returns to the main rows. The second invincible click turns it off, so kill now
        // works, and a dead monster releases the lock.
        Back(); Row("无敌"); Row("杀死");
        Assert.True(duck.Health.dead);
        Assert.Null(Watchdog.Locked);
    }

    [Fact]
    public void MonsterIsSteeredCarriedSetOnAPlayerAndTamed()
    {
        Seconds(6f);
        var bob = GameWorld.AddRemote("Bob", BobId);
        var duck = Monster(0);
        Lock(duck);
        // The state object is kept so its flags can still be read after the lock is gone.
        var s = Watchdog.LockedState;
        Row("控制"); Row("方向控制");
        float z = duck.transform.position.z;
        Hold(KeyCode.UpArrow, 1f);
        // Holding Up for one second must move the monster more than 2 units along +z.
        Assert.True(duck.transform.position.z > z + 2f);
        Row("视角控制");
        // Picking view control turns direction control off, so only one steering mode is on at a
        // time.
        Assert.True(s.CtrlView && !s.CtrlDir);
        z = duck.transform.position.z;
        Hold(KeyCode.W, 1f);
        Assert.True(duck.transform.position.z > z + 2f);
        // In view control the camera rides with the monster and stays within 2 units of it.
        Assert.True(Vector3.Distance(Camera.main.transform.position, duck.transform.position) < 2f);
        Tap(KeyCode.U); Seconds(0.2f);
        Assert.False(s.CtrlView);
        Row("念力控制");
        // Starting psi control clears the lock while the monster is carried.
        Assert.Null(Watchdog.Locked);
        Aim(Me.transform.position + new Vector3(4f, 2f, 6f)); Seconds(1f);
        // Within a second of aiming elsewhere, the carried body sits within 0.5 of the new aim
        // line.
        Assert.True(Off(duck.Rigidbody.rb.position) < 0.5f);
        Tap(KeyCode.F);
        Assert.False(s.Psi);
        // Opens the target-lock rows, picks the second player's row, then steps back.
        Row("锁定"); Row("Bob"); Back();
        Seconds(2f);
        Assert.Same(bob, duck.TargetPlayerAvatar);
        Assert.Equal(EnemyState.Chase, duck.CurrentState);
        Row("锁定"); Row("取消锁定"); Back();
        Row("驯化"); Seconds(8f);
        // After taming, the monster stays between 1 and 5.5 units from the local player.
        Assert.InRange(Vector3.Distance(duck.transform.position, Me.transform.position), 1f, 5.5f);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void PlayerIsFrozenHealedMovedPunishedKilledAndRevivedFromTheHead()
    {
        Seconds(6f);
        var bob = GameWorld.AddRemote("Bob", BobId);
        bob.transform.position = Me.transform.position + new Vector3(0f, 0f, 6f);
        Lock(bob.transform.position + Vector3.up);
        Row("冻结"); Seconds(0.5f);
        // Freezing a player makes them tumble with a kinematic body and sends a network line
        // containing "[wdf, True]".
        Assert.True(bob.isTumbling && bob.tumble.physGrabObject.rb.isKinematic);
        Assert.Contains(StandIn.Net.Sent, l => l.Contains("[wdf, True]"));
        Row("冻结"); Seconds(0.5f);
        Assert.False(bob.isTumbling);
        // The player is frozen again before psi control starts, and pressing F afterwards ends psi
        // control.
        Row("冻结"); Seconds(0.5f);
        Row("念力控制"); Seconds(0.5f);
        Assert.True(Watchdog.PsiRunning);
        Tap(KeyCode.F);
        bob.playerHealth.health = 40;
        Row("回血");
        Assert.Equal(100, bob.playerHealth.health);
        Row("传送"); Row("卡车");
        // Unlike the monster case, the player is expected at the truck position with its height
        // included.
        Assert.Equal(0f, Vector3.Distance(Truck, bob.transform.position), 2);
        Back(); Row("惩罚");
        var sets = new[] { Admin.FxZap, Admin.TumbleLoop, Admin.FxRoll, Admin.FxBlast, Admin.PinFront };
        // The sets are listed in the same order as PunishNames, so clicking row i must add the id
        // to set i; reordering either side breaks the pairing.
        for (int i = 0; i < sets.Length; i++) { Row(Watchdog.PunishNames[i]); Assert.Contains(BobId, sets[i]); }
        Row("尖啸者锁定"); Seconds(0.5f);
        Assert.True(Admin.HasScreamerSid(BobId));
        Back(); Row("杀死");
        Assert.True(bob.deadSet);
        Tap(KeyCode.F);
        // After the kill, F clears the lock, and aiming at the death head locks it as a separate
        // kind.
        Lock(bob.playerDeathHead.transform.position);
        Assert.Equal(WdKind.Head, Watchdog.LockedKind);
        Row("复活并回满血"); Seconds(1f);
        Assert.False(bob.deadSet);
        Assert.Equal(bob.playerHealth.maxHealth, bob.playerHealth.health);
    }

    [Fact]
    public void ValuableIsFrozenRepricedWithinBoundsRestoredMovedCarriedAndDestroyed()
    {
        Seconds(6f);
        var v = Valuable("Camera");
        var rb = v.physGrabObject.rb;
        // The starting price is kept so the restore row can be checked against it.
        float orig = v.dollarValueCurrent;
        Lock(v.transform.position);
        var s = Watchdog.LockedState;
        Row("冻结"); Seconds(0.2f);
        Assert.True(rb.isKinematic);
        Row("冻结"); Seconds(0.2f);
        Assert.False(rb.isKinematic);
        // Forty notches up must reach exactly 1000000, and forty notches down then land between
        // 100 and 200, which checks both ends of the price range.
        Row("价格"); Wheel(1f, 40); Seconds(0.3f);
        Assert.Equal(1000000f, v.dollarValueCurrent);
        Wheel(-1f, 40); Seconds(0.3f);
        Assert.InRange(v.dollarValueCurrent, 100f, 200f);
        Back(); Row("恢复原价"); Seconds(0.3f);
        Assert.Equal(orig, v.dollarValueCurrent);
        Row("传送"); Row("推车");
        Assert.True(Vector3.Distance(Object.FindObjectOfType<PhysGrabCart>().inCart.position, v.transform.position) < 0.6f);
        Back(); Row("念力控制");
        Aim(Me.transform.position + new Vector3(-2f, 2f, 5f)); Seconds(1f);
        Assert.True(Off(v.transform.position) < 0.3f);
        Wheel(-1f, 30);
        // Psi distance is clamped: 30 notches down end at 1.5 and 60 notches up end at 45.
        Assert.Equal(1.5f, s.PsiDist);
        Wheel(1f, 60);
        Assert.Equal(45f, s.PsiDist);
        Tap(KeyCode.F);
        Row("摧毁"); Engine.Frames(2);
        // A destroyed Unity object converts to false, which is how the destroy row is checked.
        Assert.False(v);
        Assert.Null(Watchdog.Locked);
    }

    [Fact]
    public void ListAndPageShowActiveEffectsAndCancelOneOrAll()
    {
        Seconds(6f);
        var duck = Monster(0);
        Lock(duck);
        var s = Watchdog.LockedState;
        Row("冻结"); Row("致盲");
        Tap(KeyCode.F);
        // With the panel closed, the on-screen counter shows one target with effects on.
        Assert.True(Shows("已启用  1"));
        Tap(KeyCode.Y);
        Row("掠食系霸主");
        Assert.True(Shows("冻结") && Shows("致盲"));
        // Clicking an effect row in the list cancels only that effect and leaves blinding on.
        Row("冻结");
        Assert.True(!s.Freeze && s.Blind);
        Row("打开功能菜单");
        Assert.Same(s, Watchdog.LockedState);
        Assert.True(!s.Freeze && s.Blind);                    // 点「打开功能菜单」的那一下不再落到面板第一行
        Tap(KeyCode.F);
        Tap(KeyCode.F6); Click("自己"); Click("看门狗");
        Assert.True(Shows("掠食系霸主") && Shows("致盲"));
        Click("全部取消");
        Assert.False(s.Blind);
        Assert.True(Shows("当前：无"));
        // After everything is cancelled, Y shows the empty-list message, and a second Y closes the
        // list.
        Tap(KeyCode.F6); Tap(KeyCode.Y);
        Assert.True(Shows("当前没有目标开着功能"));
        Tap(KeyCode.Y);
        Assert.False(Watchdog.ListOpen || Shows("已启用  "));
    }

    [Fact]
    public void RangeStaysIn5To100AndLimitsWhatCanBeLocked()
    {
        Seconds(6f);
        // Assigning 500 is clamped to the 100 maximum.
        Watchdog.Range.Value = 500f;
        Assert.Equal(100f, Watchdog.Range.Value);
        Tap(KeyCode.F6); Click("自己"); Click("看门狗");
        Assert.True(Gui.SetSlider("识别距离", 10f)); Engine.Frames(2);
        Tap(KeyCode.F6);
        var duck = Monster(0);
        Aim(duck.CenterTransform.position + Vector3.up * 0.8f);
        Assert.Null(Watchdog.Hover);
        // With the range set to 10, the far monster gives no hover; teleporting it 8 units ahead
        // brings it inside the range.
        duck.EnemyTeleported(Me.transform.position + new Vector3(0f, 0f, 8f));
        Aim(duck.CenterTransform.position + Vector3.up * 0.8f);
        Assert.Same(duck.EnemyParent, Watchdog.Hover.Enemy);
    }
}
