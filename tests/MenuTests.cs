using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HostToolkit;
using StandIn;
using UnityEngine;
using Xunit;

public class MenuTests : PluginTest
{
    /// <summary>
    /// When the private _sized2 flag is false, the window size is read again on the next open. The
    /// drag test clears it after the restart and again when it resets the defaults.
    /// </summary>
    static readonly FieldInfo Sized = typeof(Ui).GetField("_sized2", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Last, so a text drawn more than once resolves to the item drawn latest.
    /// </summary>
    static Gui.Drawn At(string text) => Gui.Screen.Last(d => d.Text == text);
    static void ClickRect(Rect r) { Gui.ClickAt(r.center.x, r.center.y); Engine.Frames(2); }
    static string Cfg() => File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);

    [Fact]
    public void F6OpensAndF6EscOrCrossCloses()
    {
        Tap(KeyCode.F6);
        Assert.True(Ui.Open && Shows("房间管理"));
        Tap(KeyCode.F6);
        Assert.False(Ui.Open);
        Seconds(0.5f);
        Assert.False(Shows("房间管理"));
        Tap(KeyCode.F6);
        Tap(KeyCode.Escape);
        Assert.False(Ui.Open);
        Tap(KeyCode.F6);
        Engine.Frames(30);
        var pill = At("房主").Rect;                       // 标题栏右边的身份胶囊，× 在它右边 10 px
        Gui.ClickAt(pill.xMax + 26f, pill.center.y);
        Engine.Frames(2);
        Assert.False(Ui.Open);
    }

    // The rail groups and their sub-pages, as the menu lists them.
    internal static readonly (string g, string[] pages)[] Groups =
    {
        ("概览", new string[0]), ("自己", new[] { "角色", "代币与服装", "看门狗", "异能" }), ("队伍", new[] { "玩家", "控制", "惩罚" }),
        ("世界", new[] { "世界", "生成", "局内", "关卡" }), ("工具", new[] { "透视", "名单", "存档", "大厅", "扩展", "日志" }),
        ("设置", new string[0]), ("AI", new[] { "聊天", "接口配置", "语音", "记忆与权限" }),
    };

    /// <summary>
    /// For each page, the title must read group › page. The content area (y &gt; 230, x &gt; 460)
    /// must differ from every page seen before, and nothing may be logged to Engine.Errors. A group
    /// without pages counts once, titled by its own name.
    /// </summary>
    [Fact]
    public void EachRailGroupAndSubPageOpensItsPage()
    {
        Tap(KeyCode.F6);
        var seen = new HashSet<string>();
        foreach (var (g, pages) in Groups)
        {
            Click(g);
            for (int i = 0; i < System.Math.Max(1, pages.Length); i++)
            {
                // Page 0 is the one shown right after the group is clicked, so it is not clicked.
                if (i > 0) Click(pages[i]);
                Assert.True(Shows(pages.Length == 0 ? g : g + "  ›  " + pages[i]), g + i);
                // 内容区（页签下面）每页都不一样
                Assert.True(seen.Add(string.Join("|", Gui.Screen.Where(d => d.Rect.y > 230f && d.Rect.x > 460f).Select(d => d.Text))), g + i);
            }
        }
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void SearchListsAFeatureAndOpensItsCardMarked()
    {
        Tap(KeyCode.F6);
        Click("搜索功能…");
        Gui.Type("快捷键");
        Engine.Frames(2);
        Assert.True(Shows("快捷键   设置"));
        Click("快捷键   设置");
        Assert.True(Shows("设置") && Shows("打开 / 关闭菜单") && !Ui.SearchOpen);
        // 标出的卡片多描一圈边（换页滑入 0.25 s 之后量），3 秒后没了
        Seconds(0.5f);
        var marked = Gui.Screen.Where(d => d.Kind == "Style").Select(d => d.Rect).ToList();
        Seconds(3f);
        // Of the Style rects drawn at 0.5 s, exactly one is gone 3 s later. That is the ring, and
        // it must enclose the card's label.
        var ring = marked.Except(Gui.Screen.Where(d => d.Kind == "Style").Select(d => d.Rect)).Single();
        Assert.True(ring.Contains(At("打开 / 关闭菜单").Rect.center));
    }

    [Fact]
    public void TokensPageAddsAndRemovesATokenWithToasts()
    {
        Tap(KeyCode.F6);
        Click("自己");
        Click("代币与服装");
        Click("普通代币 +1");
        Assert.True(Shows("当前拥有 1 个代币"));
        Assert.Contains(Gui.Screen, d => d.Kind == "Box" && d.Text == "添加了 1 个普通代币");
        Click("删除最后 1 个代币");
        Assert.True(Shows("当前拥有 0 个代币") && Shows("删除了 1 个代币"));
        // After 4 s neither toast is drawn.
        Seconds(4f);
        Assert.False(Shows("添加了 1 个普通代币") || Shows("删除了 1 个代币"));
    }

    [Fact]
    public void NewWindowThemeAppliesAndIsSaved()
    {
        Tap(KeyCode.F6);
        Click("设置");
        var label = At("松林");
        // The theme's button is the last one drawn before its 松林 label, and that label belongs to
        // theme 3.
        ClickRect(Gui.Screen.Last(d => d.Kind == "Button" && d.Index < label.Index).Rect);
        Assert.Same(Skin2.Themes[3], Theme.Applied);
        Assert.Equal(3, Plugin.Ui2Theme.Value);
        Assert.Contains("全新界面配色 = 3", Cfg());
    }

    [Fact]
    public void WindowKeepsDraggedSizeAcrossRestart()
    {
        Tap(KeyCode.F6);
        Engine.Frames(30);
        // 按住右下角往右下拖 100 px（输入坐标原点在左下）
        InputFeed.MousePosition = new Vector3(1675f, 115f);
        InputFeed.Mouse(0, true);
        Gui.ClickAt(1675f, 965f);
        Engine.Frames(2);
        InputFeed.MousePosition = new Vector3(1775f, 15f);
        Engine.Frames(2);
        InputFeed.Mouse(0, false);
        Engine.Frames(2);
        Assert.Contains("全新界面宽度 = 1540", Cfg());
        Program.Stop();
        Program.Start();
        Sized.SetValue(null, false);                      // 新进程里窗口还没量过大小
        Tap(KeyCode.F6);
        Assert.Equal(1540f, Plugin.Ui2W.Value);
        Assert.Equal(960f, Plugin.Ui2H.Value);
        Assert.Equal(1540f, (float)typeof(Ui).GetField("_w2", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        // Puts back the default size and clears the flag, so later tests start from the usual
        // window.
        Plugin.Ui2W.Value = 1440f; Plugin.Ui2H.Value = 860f; Sized.SetValue(null, false);
    }
}
