// Fire, wing, eye colour and zero-g looks, FOV and no-fog through the plug-in in the stand-in level.
using HostToolkit;
using StandIn;
using UnityEngine;
using Xunit;

public class FxTests : PluginTest
{
    static PlayerAvatar Me => PlayerAvatar.instance;

    /// <summary>
    /// Lets 6 s of game time pass, opens the menu and selects the rail group.
    /// </summary>
    static void Open(string group) { Seconds(6f); Tap(KeyCode.F6); Click(group); }
    /// <summary>
    /// Fails with the label's name when no switch follows it. The two frames let the change take
    /// effect before anything is asserted.
    /// </summary>
    static void Switch(string label) { Assert.True(Gui.ClickAfter(label), "no switch: " + label); Engine.Frames(2); }

    /// <summary>
    /// 左轮手枪 chooses the revolver, and F6 shuts the menu before G. The camera is turned to face the
    /// first spawned enemy, so the shot must leave it at 50 health.
    /// </summary>
    [Fact]
    public void GFiresTheChosenWeaponAtTheCrosshair()
    {
        Open("自己");
        Click("左轮手枪");
        Tap(KeyCode.F6);
        var duck = EnemyDirector.instance.enemiesSpawned[0].Enemy;
        var cam = Me.localCamera.transform;
        cam.rotation = Quaternion.LookRotation(duck.Rigidbody.transform.position - cam.position);
        Tap(KeyCode.G);
        Assert.Equal(50, duck.Health.healthCurrent);
    }

    [Fact]
    public void WingsShowColouredAndSizedThenReset()
    {
        Open("自己");
        var wings = Me.transform.Find("Tumble Wings");
        var r = wings.GetComponent<Renderer>();
        Switch("翅膀常显"); Click("红");
        Assert.True(Gui.SetSlider("翅膀大小", 2f)); Engine.Frames(2);
        Assert.True(wings.gameObject.activeSelf);
        // The red choice is expected as (1, 0.2, 0.2). Switching off must bring back white and
        // unit scale within 0.5 s.
        Assert.Equal(new Color(1f, 0.2f, 0.2f), r.material.color);
        Assert.Equal(Vector3.one * 2f, wings.localScale);
        Switch("翅膀常显"); Seconds(0.5f);
        Assert.False(wings.gameObject.activeSelf);
        Assert.Equal(Color.white, r.material.color);
        Assert.Equal(Vector3.one, wings.localScale);
    }

    [Fact]
    public void EyeHexFieldKeepsAPartlyTypedColourAndTakesSixDigits()
    {
        Open("自己");
        Switch("眼睛变色"); Click("自定义"); Seconds(0.5f);
        Click("738CFF");
        // With only "73" typed, the field still shows "73" rather than being reset. Six digits,
        // 73FF00, then set the left eye to (0x73/255, 1, 0).
        Gui.Type("73"); Engine.Frames(3);
        Assert.Contains(Gui.Screen, d => d.Kind == "TextField" && d.Text == "73");
        Gui.Type("73FF00"); Engine.Frames(3);
        Assert.Equal(new Color(0x73 / 255f, 1f, 0f), Self.EyeColorL);
    }

    [Fact]
    public void ZeroGLookTakesGravityOffMyBodyUntilSwitchedOff()
    {
        Open("自己");
        var body = Me.tumble.physGrabObject.rb;
        Switch("零重力法杖特效");
        Assert.False(body.useGravity);
        Switch("零重力法杖特效"); Seconds(0.5f);
        Assert.True(body.useGravity);
    }

    [Fact]
    public void FovSliderSetsTheCameraFieldOfView()
    {
        Open("自己");
        Switch("自定义视野");
        Assert.True(Gui.SetSlider("视野", 100f)); Engine.Frames(2);
        Assert.Equal(100f, Camera.main.fieldOfView);
        Switch("自定义视野");
        // Switching off must put the field of view back to 70.
        Assert.Equal(70f, Camera.main.fieldOfView);
    }

    [Fact]
    public void NoFogTurnsTheFogOffAndBack()
    {
        Open("世界");
        Assert.True(RenderSettings.fog);
        Switch("去雾");
        Assert.False(RenderSettings.fog);
        Switch("去雾");
        Assert.True(RenderSettings.fog);
    }
}
