// Powers (G1–G7) run from the host: switch a skill on in 自己 › 异能, aim at a stand-in target, press its key.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HostToolkit;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts from Fresh, waits for the level, switches the needed skill on through the menu,
/// then drives keys and aim and checks positions, physics flags and health on the objects it
/// touched.
/// </summary>
public class PowersTests : PluginTest
{
    static PlayerAvatar Me => PlayerAvatar.instance;
    static Vector3 Body => Me.transform.position + Vector3.up * 0.9f;
    static Enemy Monster(int i) => EnemyDirector.instance.enemiesSpawned[i].Enemy;
    /// <summary>
    /// Takes the first valuable whose object name contains the text; First throws when there is
    /// none.
    /// </summary>
    static ValuableObject Valuable(string name) => Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => v.name.Contains(name));
    /// <summary>
    /// Keeps only components whose PhysGrabObject Fun.IsBody accepts, which the tests use to count
    /// the items currently possessed around the player.
    /// </summary>
    static T[] Bodies<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => Fun.IsBody(c.GetComponent<PhysGrabObject>())).ToArray();

    /// <summary>
    /// xUnit builds a new instance for every test, so Fresh runs before each one.
    /// </summary>
    public PowersTests() => Fresh();
    // Time and the level start again in each test: the plug-in's static timers, powers and item lists start again too, as in a fresh game.
    internal static void Fresh()
    {
        Fun.ResetAll(); Admin.ResetAll();
        // Every non-const static of these four classes is reset by its type: floats to 0 and
        // assignable item lists to null. Const fields are skipped because reflection cannot set a
        // literal.
        foreach (var t in new[] { typeof(Watchdog), typeof(Fun), typeof(Admin), typeof(Fire) })
            foreach (var f in t.GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral))
                if (f.FieldType == typeof(float) && !f.IsInitOnly) f.SetValue(null, 0f);
                else if (f.FieldType == typeof(List<Item>) && !f.IsInitOnly) f.SetValue(null, null);
                else if (f.FieldType == typeof(Item[])) System.Array.Clear((Item[])f.GetValue(null));
    }

    /// <summary>
    /// Turns the camera from its own position toward the point, then runs 30 frames so aim-driven
    /// state such as the pull target catches up before the test reads it.
    /// </summary>
    static void Aim(Vector3 at) { var cam = Camera.main.transform; CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(at - cam.position), true); Engine.Frames(30); }
    // The switch of each named skill on the 异能 page (the skill card comes after the hotkey card).
    static void Skills(params string[] names)
    {
        Tap(KeyCode.F6); Click("自己"); Click("异能");
        // The name appears once on the hotkey card and once on the skill card, so the last match
        // (count minus one) picks the switch; the name is the assert message when no button
        // follows it.
        foreach (var n in names) { Assert.True(Gui.ClickAfter(n, "Button", Gui.Screen.Count(d => d.Text == n) - 1), n); Engine.Frames(2); }
        Tap(KeyCode.F6);
    }
    /// <summary>
    /// Offsets are measured from the avatar's feet, not from Body.
    /// </summary>
    static void Place(PhysGrabObject p, Vector3 offset) => p.Teleport(Me.transform.position + offset, Quaternion.identity);

    [Fact]
    public void PossessedWeaponsFireSwingAndThrowOneKindAtATime()
    {
        Seconds(6f);
        var duck = Monster(0);
        // The first monster is moved 7 units ahead along z and frozen for 60 seconds, so it stays
        // a fixed target for every weapon kind.
        duck.EnemyTeleported(Me.transform.position + new Vector3(0f, 0f, 7f));
        duck.Freeze(60f);
        Skills("远程武器附身"); Seconds(0.5f);
        var guns = Bodies<ItemGun>();
        Assert.Equal(6, guns.Length);
        // Possessed guns are triggers and carry a grab-disable timer, so they float around the
        // player without colliding.
        Assert.All(guns, g => Assert.True(g.GetComponent<Collider>().isTrigger && g.physGrabObject.overrideGrabDisableTimer > 0f));
        Aim(duck.Rigidbody.rb.position + Vector3.up * 0.4f);
        Tap(KeyCode.E); Seconds(0.2f);
        // One press fires exactly one of the six guns, and the asserted health shows the hit
        // landed.
        Assert.Single(guns, g => g.shotsFired > 0);
        Assert.Equal(80, duck.Health.healthCurrent);
        Skills("近战武器附身"); Seconds(0.5f);
        // Turning melee on turns gun possession off and removes the gun bodies: only one weapon
        // kind is possessed at a time.
        Assert.False(Fun.OnGuns.Value);
        Assert.Empty(Bodies<ItemGun>());
        var melee = Bodies<ItemMelee>();
        Assert.Equal(6, melee.Length);
        Tap(KeyCode.E); Seconds(0.5f);
        // Exactly one blade is mid-swing and within 2 units of the frozen monster.
        Assert.Single(melee, m => m.swingTimer > 0f && Vector3.Distance(m.transform.position, duck.Rigidbody.rb.position) < 2f);
        Skills("投掷物附身"); Seconds(0.5f);
        Assert.False(Fun.OnMelee.Value);
        Assert.Empty(Bodies<ItemMelee>());
        var bombs = Bodies<ItemGrenade>();
        Assert.Equal(6, bombs.Length);
        // Each grenade sits about 1.3 units from Body; the precision argument 1 compares to one
        // decimal place.
        Assert.All(bombs, b => Assert.Equal(1.3f, Vector3.Distance(b.transform.position, Body), 1));
        Tap(KeyCode.E); Seconds(1f);
        Assert.Equal(30, duck.Health.healthCurrent);
        // The thrown grenade is destroyed once it explodes, and Unity's bool operator makes a
        // destroyed object false, so exactly one entry of the old array matches; the next line
        // shows the ring refilled to six.
        Assert.Single(bombs, b => !b);
        Assert.Equal(6, Bodies<ItemGrenade>().Length);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void PullBringsTheAimedThingBeforeYouWhileHeld()
    {
        Seconds(6f);
        Skills("万象天引");
        var v = Valuable("Camera");
        Aim(v.transform.position);
        // Aiming alone picks the pull target, and its name is drawn on screen.
        Assert.Same(v, Fun.PullTarget.Val);
        Assert.Contains(Gui.Screen, d => d.Text == Fun.PullTarget.Name);
        InputFeed.Press(KeyCode.Z); Seconds(1.5f);
        var cam = Camera.main.transform;
        // While Z is held the valuable is kept one unit in front of the camera and 0.15 below it,
        // within 0.3.
        Assert.True(Vector3.Distance(cam.position + cam.forward - Vector3.up * 0.15f, v.transform.position) < 0.3f);
        InputFeed.Release(KeyCode.Z); Engine.Frames(2);
        var at = v.transform.position;
        // After release, a second of aiming elsewhere leaves the valuable within 0.5 of where it
        // was, so the pull acts only while the key is held.
        Aim(Me.transform.position + new Vector3(5f, 1f, 5f)); Seconds(1f);
        Assert.True(Vector3.Distance(at, v.transform.position) < 0.5f);
    }

    [Fact]
    public void PushThrowsEverythingAroundOutAndKnocksPlayersDown()
    {
        Seconds(6f);
        Skills("神罗天征");
        var bob = GameWorld.AddRemote("Bob", "76561198000000002");
        bob.transform.position = Me.transform.position + new Vector3(2f, 0f, 0f);
        var v = Valuable("Camera");
        Place(v.physGrabObject, new Vector3(0f, 0.5f, 3f));
        Tap(KeyCode.X); Seconds(0.2f);
        // The push knocks the remote player standing 2 units away into tumbling within 0.2
        // seconds.
        Assert.True(bob.isTumbling);
        Seconds(0.8f);
        Assert.True(Vector3.Distance(v.transform.position, Body) > 6f);
        Assert.True(Vector3.Distance(bob.transform.position, Me.transform.position) > 3f);
    }

    [Fact]
    public void RepelFieldKeepsThingsOutUntilSwitchedOff()
    {
        Seconds(6f);
        Skills("无下限");
        var v = Valuable("Camera");
        var rb = v.physGrabObject.rb;
        Place(v.physGrabObject, new Vector3(0f, 0.5f, 6f));
        Tap(KeyCode.J);
        // The valuable is pushed toward the player every frame for 60 frames; with the field on it
        // is still kept more than 3 units away.
        for (int i = 0; i < 60; i++) { rb.linearVelocity = new Vector3(0f, 0f, -4f); Engine.Frame(); }
        Assert.True(Vector3.Distance(v.transform.position, Body) > 3f);
        // A second J switches the field off, and the same push now brings the valuable within 2
        // units.
        Tap(KeyCode.J);
        for (int i = 0; i < 60; i++) { rb.linearVelocity = new Vector3(0f, 0f, -4f); Engine.Frame(); }
        Assert.True(Vector3.Distance(v.transform.position, Body) < 2f);
    }

    [Fact]
    public void FreezeDomainHoldsAllButWeaponsUntilPressedAgain()
    {
        Seconds(6f);
        Skills("无量空处");
        var duck = Monster(0);
        duck.EnemyTeleported(Me.transform.position + new Vector3(3f, 0f, 3f));
        var v = Valuable("Camera");
        Place(v.physGrabObject, new Vector3(-3f, 0.5f, 3f));
        var gun = Object.FindObjectOfType<ItemGun>();
        Tap(KeyCode.K); Seconds(0.5f);
        // The domain makes the valuable kinematic but leaves the gun's body simulated, so weapons
        // are exempt.
        Assert.True(v.physGrabObject.rb.isKinematic && !gun.physGrabObject.rb.isKinematic);
        Assert.True(duck.FreezeTimer > 0f && !duck.GetComponent<EnemyWalker>().enabled);
        // A second K releases both the valuable and the monster.
        Tap(KeyCode.K); Seconds(0.5f);
        Assert.False(v.physGrabObject.rb.isKinematic);
        Assert.True(duck.GetComponent<EnemyWalker>().enabled);
    }

    [Fact]
    public void SwapTradesPlacesWithTheAimedMonster()
    {
        Seconds(6f);
        Skills("天手力");
        var animal = Monster(1);
        Vector3 me0 = Me.transform.position, it0 = animal.Rigidbody.rb.position;
        Aim(animal.CenterTransform.position + Vector3.up * 0.7f);
        Tap(KeyCode.R); Seconds(1f);
        // Each ends within 0.6 of the other's starting position.
        Assert.True(Vector3.Distance(Me.transform.position, it0) < 0.6f);
        Assert.True(Vector3.Distance(animal.transform.position, me0) < 0.6f);
    }

    [Fact]
    public void CrosshairTeleportLandsOnAimedGroundWithinRange()
    {
        Seconds(6f);
        Skills("准星传送");
        var to = Me.transform.position + new Vector3(0f, 0f, 8f);
        Aim(to);
        // A press and release of the middle mouse button fires the teleport.
        InputFeed.Mouse(2, true); InputFeed.Mouse(2, false); Engine.Frames(2);
        Assert.True(Vector3.Distance(to, Me.transform.position) < 0.5f);
        // A point 60 units ahead is not accepted, so the player stays where the first jump left
        // them and the message asserted below is shown.
        Aim(Me.transform.position + new Vector3(0f, 0f, 60f));
        InputFeed.Mouse(2, true); InputFeed.Mouse(2, false); Engine.Frames(2);
        Assert.True(Vector3.Distance(to, Me.transform.position) < 0.5f);
        Assert.True(Shows("准星传送：准星没指到地方"));
    }

    [Fact]
    public void SkillsNeedTheirSwitchRadiiAndRangeAreClampedAndSwapLeavesF()
    {
        Seconds(6f);
        var v = Valuable("Camera");
        Place(v.physGrabObject, new Vector3(0f, 0.5f, 2f));
        // With no switch on, X and K only show the hint: nothing is frozen or pushed.
        Tap(KeyCode.X); Tap(KeyCode.K); Seconds(0.3f);
        Assert.True(Shows("先在 自身 → 娱乐 里打开这个技能的开关"));
        Assert.False(v.physGrabObject.rb.isKinematic);
        Assert.True(Vector3.Distance(v.transform.position, Body) < 2.5f);
        Fun.RepelR.Value = 50f; Fun.VoidR.Value = 1f; Fun.DrillR.Value = 500f;
        // Each radius reads back clamped: 50 becomes 10, 1 becomes 3, 500 becomes 100.
        Assert.Equal((10f, 3f, 100f), (Fun.RepelR.Value, Fun.VoidR.Value, Fun.DrillR.Value));
        Fun.KeySwap.Value = KeyCode.F;
        // Stopping, resetting engine and network and starting again acts as a fresh launch; the
        // swap key set to F is not kept and comes back as R.
        Program.Stop(); Engine.Reset(); StandIn.Net.Reset(); Program.Start();
        Assert.Equal(KeyCode.R, Fun.KeySwap.Value);
    }
}
