/*
 * Checks the ESP labels through the F6 menu: the master switch, the per-kind switch for monsters,
 * the distance slider for valuables, and a player colour that must reach the config file. Fresh
 * clears the cached label lists before each test.
 */
using System.IO;
using HostToolkit;
using StandIn;
using UnityEngine;
using Xunit;

public class EspTests : PluginTest
{
    // 每个测试的时钟从 0 重新走，而怪物表和物品表按时间一秒一刷，还留着上一个测试的时间戳
    internal static void Fresh()
    {
        Esp.Invalidate();
        typeof(Admin).GetField("_objT", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
    }

    [Fact]
    public void MarksEachKindHidesOffOrFarAndSavesColour()
    {
        Fresh();
        GameWorld.AddRemote("Bob", "76561190000000002");
        // 站到卡车后面 15 米，面朝关卡：卡车、玩家、怪物、贵重物品、提交点都在前方
        PlayerAvatar.instance.Spawn(new Vector3(0f, 0f, -25f), Quaternion.identity, false);
        Tap(KeyCode.F6);
        Click("工具");
        Assert.True(Gui.ClickAfter("总开关"));
        Engine.Frames(2);
        // After the first click the switch is off: the config value is false and no truck label is
        // drawn.
        Assert.False(Plugin.EspOn.Value || Shows("卡车 ["));
        Assert.True(Gui.ClickAfter("总开关"));
        Engine.Frames(2);
        foreach (var s in new[] { "掠食系霸主 [", "畜生 [", "Bob [", "手提音响 [", "普通代币箱 [", "提交点 1 未激活 [", "提交点 2 未激活 [", "卡车 [15m]" })
            Assert.True(Shows(s), s);
        Assert.False(Shows("手枪 ["));   // 武器/物品默认关
        Assert.True(Gui.ClickAfter("怪物", "Button", 1));   // 显示内容 › 怪物 的开关（第 0 个是颜色卡）
        Engine.Frames(2);
        Assert.False(Plugin.EspKinds[1].Value);
        Assert.False(Shows("掠食系霸主 [") || Shows("畜生 ["));
        Assert.True(Gui.SetSlider("显示距离", 10f));           // 贵重物品只看 10 米内：都在 30 米外
        Engine.Frames(2);
        Assert.False(Shows("手提音响 [") || Shows("普通代币箱 ["));
        Assert.True(Shows("Bob [") && Shows("卡车 ["));

        // Index 3 picks the fourth 修改 button, the player colour, which matches EspColors[3]. R at
        // 1 makes the first hex byte FF.
        Click("修改", 3);                                       // 玩家的颜色
        Assert.True(Gui.SetSlider("R", 1f));
        Engine.Frames(2);
        Assert.Equal("FFFF59", Plugin.EspColors[3].Value);
        Assert.Contains("颜色-玩家 = FFFF59", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
    }
}
