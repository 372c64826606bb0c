// Self jobs (B1–B8, B11, B13): the Self page's switches, buttons and hotkeys on the local avatar in the stand-in level.
using System.Linq;
using HostToolkit;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests open the Self page, flip switches or sliders by label, act on the local avatar and
/// controller, and check health, physics, layers and gun fields; the last tests join a room owned
/// by another player to see what still works without owner rights.
/// </summary>
public class SelfTests : PluginTest
{
    static PlayerAvatar Me => PlayerAvatar.instance;
    static PlayerController Pc => PlayerController.instance;

    static void OpenSelf() { Seconds(6f); Tap(KeyCode.F6); Click("自己"); }
    /// <summary>
    /// Clicks the toggle drawn after the label; the assert names the missing label.
    /// </summary>
    static void Switch(string label) { Assert.True(Gui.ClickAfter(label), "no switch: " + label); Engine.Frames(2); }
    static void Slide(string label, float v) { Assert.True(Gui.SetSlider(label, v), "no slider: " + label); Engine.Frames(2); }
    // Plug-in statics outlive a test while the stand-in clock restarts at 0: a timer left by an earlier test is cleared.
    static void ClearTimer(System.Type t, string f) => t.GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
    // A room someone else created and hosts; with coOwner the owner has given me owner rights (hm.g).
    static void JoinAsGuest(bool coOwner)
    {
        // The room name depends on coOwner, so a second call in the same test joins a new room.
        Photon.Pun.PhotonNetwork.JoinRoom("boss-room-" + coOwner);
        var boss = StandIn.Net.AddPlayer("Boss", "76561190000000009");
        var room = Photon.Pun.PhotonNetwork.CurrentRoom;
        // Making the other player master client and putting their id in hm.o makes them the owner.
        room.MasterClientId = boss.ActorNumber;
        room.CustomProperties["hm.o"] = boss.UserId;
        if (coOwner) room.CustomProperties["hm.g"] = HostToolkit.Net.MySid + ",0,Me,2";
        // Gives the plug-in time to read the new room's rights.
        Seconds(1.2f);
    }
    /// <summary>
    /// Holds the key for the given seconds, then runs one frame after the release.
    /// </summary>
    static void Hold(KeyCode k, float s) { InputFeed.Press(k); Seconds(s); InputFeed.Release(k); Engine.Frame(); }

    [Fact]
    public void SurvivalSwitchesKeepMeUnhurtFullAndStanding()
    {
        OpenSelf();
        Switch("无敌"); Switch("无限体力"); Switch("僵硬"); Switch("怪物无视");
        // A 150 hit leaves full health and no death while 无敌 is on.
        Me.playerHealth.Hurt(150, true);
        Assert.Equal(100, Me.playerHealth.health);
        Assert.False(Me.deadSet);
        Pc.EnergyCurrent = 0f; Engine.Frame();
        // Energy set to 0 is back at EnergyStart after one frame.
        Assert.Equal(Pc.EnergyStart, Pc.EnergyCurrent);
        Me.tumble.TumbleSet(true, false);
        Assert.False(Me.isTumbling);
        // 怪物无视 adds my steam ID to the director's no-vision list.
        Assert.Contains(Me.steamID, EnemyDirector.instance.debugNoVision);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void HealAndReviveMyself()
    {
        OpenSelf();
        Me.playerHealth.Hurt(60, true);
        Click("回满血");
        Assert.Equal(100, Me.playerHealth.health);
        // Admin.Kill goes past the switches; one frame sets the death flag.
        Admin.Kill(Me); Engine.Frame();
        Assert.True(Me.deadSet);
        Click("复活自己");
        Assert.False(Me.deadSet);
        Assert.True(Me.playerHealth.health > 0);
    }

    [Fact]
    public void TeleportsMeToTheChosenDestination()
    {
        OpenSelf();
        Click("提交点 2"); Click("传送过去");
        // The second destination button maps to index 1 of the extraction point list.
        var ep = RoundDirector.instance.extractionPointList[1].transform.position;
        Assert.True(Vector3.Distance(ep, Me.transform.position) < 2f, Me.transform.position.ToString());
    }

    [Fact]
    public void FliesWithWasdAndJumpsInTheAir()
    {
        OpenSelf();
        Switch("飞行穿墙"); Switch("无限跳跃");
        Tap(KeyCode.F6);
        var y = Pc.transform.position.y;
        Hold(KeyCode.Space, 1f);
        // Flying makes the body kinematic, and holding space for a second climbs more than 5
        // units.
        Assert.True(Pc.rb.isKinematic);
        Assert.True(Pc.transform.position.y > y + 5f, Pc.transform.position.ToString());
        // The menu is reopened to switch flying off and then closed, and the body is simulated
        // again.
        Tap(KeyCode.F6); Switch("飞行穿墙"); Tap(KeyCode.F6);
        Assert.False(Pc.rb.isKinematic);
        Seconds(0.3f);
        // Airborne, with no extra jumps used and no velocity, a single frame with space pressed
        // must give upward speed from infinite jump alone.
        Pc.CollisionGrounded.Grounded = false;
        Pc.JumpExtraCurrent = 0; Pc.rb.linearVelocity = Vector3.zero;
        InputFeed.Press(KeyCode.Space); Engine.Frame();
        Assert.True(Pc.rb.linearVelocity.y > 0f);
        InputFeed.Release(KeyCode.Space);
    }

    [Fact]
    public void GhostKeyMovesMyCollidersOffTheOthers()
    {
        OpenSelf();
        var col = Me.GetComponent<Collider>();
        int layer = col.gameObject.layer;
        Tap(KeyCode.N);
        // The ghost key moves the collider's object to layer 2, and a second press restores the
        // layer it had.
        Assert.Equal(2, col.gameObject.layer);
        Tap(KeyCode.N);
        Assert.Equal(layer, col.gameObject.layer);
    }

    [Fact]
    public void MovementMultipliersScaleSpeedsAndJump()
    {
        OpenSelf();
        Switch("启用自定义速度");
        Slide("移动速度", 3f); Slide("跳跃高度", 2f);
        Assert.Equal(Pc.playerOriginalMoveSpeed * 3f, Pc.MoveSpeed, 3);
        // Jump height 2 gives a jump force of 10.
        Assert.Equal(10f, Pc.JumpForce, 3);
        Slide("翻滚速度", 3f);
        Me.tumble.TumbleSet(true, true);
        // With tumble speed 3, a started tumble pushes harder than 12.
        Assert.True(Me.tumble.tumbleForce.magnitude > 12f);
    }

    [Fact]
    public void GrabReachesFarAndHoldsHard()
    {
        OpenSelf();
        Switch("无限抓取范围"); Switch("无限抓取力量");
        Tap(KeyCode.F6);
        var v = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)[0];
        var cam = Me.localCamera.transform;
        // Placed 30 units along the camera's view, beyond normal reach.
        v.transform.position = cam.position + cam.forward * 30f;
        Seconds(0.3f);
        InputFeed.Press(KeyCode.Mouse0); Engine.Frames(2);
        Assert.Same(v.physGrabObject, Me.physGrabber.grabbedPhysGrabObject);
        // Infinite strength sets the grab strength override to 30.
        Assert.Equal(30f, Me.physGrabber.grabStrengthOverride);
    }

    [Fact]
    public void GunSwitchesChangeMyGunAndAutoFireShoots()
    {
        OpenSelf();
        var gun = Object.FindObjectOfType<ItemGun>();
        ClearTimer(typeof(Self), "_gunT");
        Switch("无后座"); Switch("无抖动"); Switch("连发"); Slide("每发子弹数", 5f);
        Tap(KeyCode.F6);
        var cam = Me.localCamera.transform;
        gun.transform.position = cam.position + cam.forward * 2f;
        Seconds(0.3f);
        // Mouse0 is pressed and kept down, which grabs the gun placed 2 units ahead.
        InputFeed.Press(KeyCode.Mouse0); Seconds(1.2f);
        Assert.True(gun.physGrabObject.heldByLocalPlayer);
        Assert.Equal(0f, gun.gunRecoilForce); Assert.Equal(0f, gun.gunRandomSpread); Assert.Equal(0f, gun.cameraShakeMultiplier);
        Assert.Equal(5, gun.numberOfBullets);
        InputFeed.Press(KeyCode.Mouse2); Seconds(1f);
        // Holding the middle button for a second with auto-fire and 5 bullets a shot gives at
        // least 50 shots, 10 rounds of 5.
        Assert.True(gun.shotsFired >= 5 * 10, gun.shotsFired.ToString());
        InputFeed.Release(KeyCode.Mouse2);
        // With every gun switch off and bullets back at 1, after 1.1 seconds the gun's own values
        // are back.
        Tap(KeyCode.F6); Switch("无后座"); Switch("无抖动"); Switch("连发"); Slide("每发子弹数", 1f); Seconds(1.1f);
        Assert.Equal((1f, 2f, 1f, 1, 0.3f), (gun.gunRecoilForce, gun.gunRandomSpread, gun.cameraShakeMultiplier, gun.numberOfBullets, gun.shootCooldown));
    }

    /// <summary>
    /// Records the main camera's position when OnGUI runs, which Unity calls after LateUpdate, so
    /// the test reads the position the frame ended with.
    /// </summary>
    sealed class CamProbe : MonoBehaviour { public static Vector3 At; void OnGUI() => At = Camera.main.transform.position; }

    [Fact]
    public void F9PutsTheCameraBehindMe()
    {
        Seconds(6f);
        new GameObject("probe").AddComponent<CamProbe>();
        Engine.Frame();
        var eye = CamProbe.At;
        Tap(KeyCode.F9);
        // Both points are taken in the avatar's local space, so a z difference below -2 means more
        // than 2 units behind.
        var back = Me.transform.InverseTransformPoint(CamProbe.At) - Me.transform.InverseTransformPoint(eye);
        Assert.True(back.z < -2f, back.ToString());
        Tap(KeyCode.F9);
        // A second F9 puts the camera exactly back.
        Assert.Equal(eye, CamProbe.At);
    }

    [Fact]
    public void SoulFliesTheCameraAndLBringsTheBody()
    {
        Seconds(6f);
        var body = Pc.transform.position;
        Tap(KeyCode.O);
        Assert.True(Soul.Active);
        Hold(KeyCode.W, 1f);
        var cam = CameraPosition.instance.transform.position;
        // While the soul flies with W the body stays within 0.1 and the camera moves more than 8
        // away.
        Assert.True(Vector3.Distance(body, Pc.transform.position) < 0.1f, Pc.transform.position.ToString());
        Assert.True(Vector3.Distance(body, cam) > 8f, cam.ToString());
        Tap(KeyCode.L);
        Assert.False(Soul.Active);
        // L ends it and moves the body to where the camera was, within 1.
        Assert.True(Vector3.Distance(cam, Pc.transform.position) < 1f, Pc.transform.position.ToString());
    }

    [Fact]
    public void WithoutOwnerRightsOnlyTheOpenSwitchesWork()
    {
        OpenSelf();
        JoinAsGuest(false);
        Assert.True(Shows("其余功能需要房主给房主权限"));
        Switch("无敌"); Switch("僵硬");
        // Without rights God still works, but Stiff does not take.
        Assert.True(Self.God); Assert.False(Self.Stiff);
        Tap(KeyCode.N);
        Assert.False(Self.Ghost);
        Assert.True(Shows("幽灵：没有权限"));
        // NoAggro set directly is not applied without rights.
        Self.NoAggro = true; Engine.Frame();
        Assert.DoesNotContain(Me.steamID, EnemyDirector.instance.debugNoVision);
        Me.playerHealth.Hurt(30, true);
        Assert.Equal(100, Me.playerHealth.health);
        // The revive button is drawn disabled.
        Assert.False(Gui.Screen.First(d => d.Text == "复活自己").Enabled);

        JoinAsGuest(true);
        Assert.False(Shows("其余功能需要房主给房主权限"));
        // Stiff was refused earlier, so this click turns it on.
        Switch("僵硬");
        Me.tumble.TumbleSet(true, false);
        Assert.False(Me.isTumbling);
        // NoAggro, still set from above, now applies.
        Assert.Contains(Me.steamID, EnemyDirector.instance.debugNoVision);
        Self.God = false; Admin.Kill(Me); Engine.Frame();
        Click("复活自己");
        // As a co-owner the revive goes out as a network message rather than being done locally.
        Assert.Contains(StandIn.Net.Sent, l => l.Contains("revive"));
    }

    [Fact]
    public void SwitchingOffOrLosingRightsHandsEveryValueBack()
    {
        OpenSelf();
        float move = Pc.MoveSpeed, jump = Pc.JumpForce, range = Me.physGrabber.grabRange;
        Switch("启用自定义速度"); Slide("移动速度", 3f); Slide("跳跃高度", 2f); Switch("无限抓取范围");
        Switch("启用自定义速度"); Switch("无限抓取范围");
        // Turning custom speed and infinite reach off restores the values read before.
        Assert.Equal((move, jump, range), (Pc.MoveSpeed, Pc.JumpForce, Me.physGrabber.grabRange));
        Switch("怪物无视"); Switch("启用自定义速度");
        Assert.Contains(Me.steamID, EnemyDirector.instance.debugNoVision);
        JoinAsGuest(false);
        // Losing rights by joining as a plain guest removes me from no-vision and restores the
        // move speed while custom speed is still on.
        Assert.DoesNotContain(Me.steamID, EnemyDirector.instance.debugNoVision);
        Assert.Equal(move, Pc.MoveSpeed);
    }
}
