// Saves jobs (I1–I7; I8 in TwoUsersTests): the Saves page lists, writes, loads, renames, backs up, restores and deletes the stand-in game's ES3 save files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HostToolkit;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Dicts = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>;

/// <summary>
/// Each test starts from the fresh data folder made by PluginTest and drives the Saves page through
/// clicks, or calls the Saves methods directly, then checks both the screen and the ES3 files on
/// disk.
/// </summary>
public class SavesTests : PluginTest
{
    static StatsManager Sm => StatsManager.instance;
    static RunManager Rm => RunManager.instance;
    const string Me = "76561190000000101";

    // Plug-in statics outlive a test while the stand-in clock restarts at 0.
    public SavesTests()
    {
        // The private statics _lastSaved and _retryAt are set to -999 through reflection, so a
        // time stored in an earlier test cannot appear to lie ahead of the restarted clock and
        // hold back saving.
        foreach (var f in new[] { "_lastSaved", "_retryAt" }) typeof(Saves).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -999f);
        Saves.ResumeAuto(); Saves.MarkDirty(); HostToolkit.Net.MarkDirty();
    }

    /// <summary>
    /// Each save lives in its own folder, Root/persistent/saves/&lt;name&gt;/&lt;name&gt;.es3.
    /// SAVE_WORLD is the default name.
    /// </summary>
    string Dir(string n = "SAVE_WORLD") => Path.Combine(Root, "persistent", "saves", n);
    string Main(string n = "SAVE_WORLD") => Path.Combine(Dir(n), n + ".es3");
    /// <summary>
    /// Files are read and written with AES keyed by StatsManager.totallyNormalString, so Money and
    /// Write need StatsManager.instance to exist.
    /// </summary>
    static ES3Settings S(string file) => new ES3Settings(file, ES3.EncryptionType.AES, Sm.totallyNormalString);
    /// <summary>
    /// The dictionary indexers throw KeyNotFoundException when the file has no runStats or currency
    /// entry, since the default passed in is an empty dictionary.
    /// </summary>
    static int Money(string file) => ES3.Load("dictionaryOfDictionaries", null, new Dicts(), S(file))["runStats"]["currency"];
    /// <summary>
    /// Writes a minimal save holding a team name and runStats with level 3, the given currency and
    /// save level 1.
    /// </summary>
    static void Write(string file, string team, int money) { ES3.Save("teamName", team, S(file)); ES3.Save("dictionaryOfDictionaries", new Dicts { ["runStats"] = new() { ["level"] = 3, ["currency"] = money, ["save level"] = 1 } }, S(file)); }
    /// <summary>
    /// Six seconds of frames pass before F6 is tapped. Seconds converts to whole frames by
    /// truncating s / Engine.Step.
    /// </summary>
    static void Open() { Seconds(6f); Tap(KeyCode.F6); Click("工具"); Click("存档"); }
    /// <summary>
    /// Destructive actions take two clicks: the action, then its confirm prompt.
    /// </summary>
    static void Confirm(string text, int nth = 0) { Click(text, nth); Click("再点一次确认"); }
    /// <summary>
    /// Throws unless Me has been added to playerUpgradeHealth, which is why the load test calls
    /// PlayersAddAll first.
    /// </summary>
    static int Health => Sm.dictionaryOfDictionaries["playerUpgradeHealth"][Me];

    [Fact]
    public void ListsTheFilesAndSavesNow()
    {
        Open();
        GameWorld.AddRemote("Bob", "76561190000000002");
        SemiFunc.StatSetRunCurrency(45);
        Click("立即保存当前存档"); Click("刷新列表");
        Assert.True(Shows("等级 1  ·  关卡  ·  资金 $45K") && Shows("最后一次存档时在场的玩家：Host, Bob") && Shows("TEAM"));
        Assert.Equal(45, Money(Main()));
        // Saving now also leaves a _BACKUP1 copy next to the main file.
        Assert.True(File.Exists(Path.Combine(Dir(), "SAVE_WORLD_BACKUP1.es3")));
    }

    [Fact]
    public void LoadBringsBackMoneyLevelAndUpgrades()
    {
        Open();
        Lvl.Go(Rm.levelShop[0], 0); Seconds(1f);
        SemiFunc.StatSetRunCurrency(45); Sm.PlayersAddAll(); Sm.dictionaryOfDictionaries["playerUpgradeHealth"][Me] = 2;
        Click("立即保存当前存档");
        // Money, health and level are all changed after the save, so the assertion shows that
        // loading restores each of the three.
        SemiFunc.StatSetRunCurrency(0); Sm.dictionaryOfDictionaries["playerUpgradeHealth"][Me] = 0;
        Lvl.Go(Rm.levels[1], 0); Seconds(1f);
        Confirm("读取"); Seconds(1f);
        Assert.Equal((45, 2, "Level - Shop"), (SemiFunc.StatGetRunCurrency(), Health, Rm.levelCurrent.name));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void RenameWritesTheTeamNameIntoTheFileAndTheGame()
    {
        Open();
        // nth 1 clicks the second drawn item whose text is TEAM. Gui.Type then sends its text to
        // GUI.focus, or to the last field if nothing has focus.
        Click("重命名"); Click("TEAM", 1); Gui.Type("Night Owls"); Engine.Frames(2); Click("确定");
        // Renaming also stores teamNameChanged as true in the file.
        Assert.Equal(("Night Owls", true), (ES3.Load("teamName", null, "", S(Main())), ES3.Load("teamNameChanged", null, false, S(Main()))));
        Assert.Equal("Night Owls", Sm.teamName);
        Assert.True(Shows("Night Owls"));
    }

    [Fact]
    public void ManualBackupsArePrunedAndARestoreKeepsThePreRestoreCopy()
    {
        foreach (var d in new[] { "20250101", "20250102", "20250103" })
        {
            var f = Path.Combine(Dir(), "SAVE_WORLD_MANUAL_" + d + "_090000.es3");
            // Each seeded manual backup gets a last-write time taken from the date in its name.
            Write(f, "Old " + d, 77); File.SetLastWriteTime(f, System.DateTime.ParseExact(d, "yyyyMMdd", null));
        }
        Open();
        Assert.True(Gui.SetSlider("手动备份保留数量", 2f)); Engine.Frames(2);
        // With four manual files after this backup and the limit set to two, only two remain.
        // Sorted by name, the last of the three seeded files comes first.
        Click("备份");
        var manuals = Directory.GetFiles(Dir(), "*_MANUAL_*").Select(Path.GetFileName).OrderBy(n => n).ToList();
        Assert.Equal(2, manuals.Count);
        Assert.Equal("SAVE_WORLD_MANUAL_20250103_090000.es3", manuals[0]);
        var before = File.ReadAllBytes(Main());
        Click("恢复备份"); Assert.True(Gui.ClickAfter("2025-01-03")); Engine.Frames(2); Click("确认恢复"); Seconds(1f);
        // A restore first copies the current main file to _PRERESTORE, byte for byte.
        Assert.Equal(before, File.ReadAllBytes(Path.Combine(Dir(), "SAVE_WORLD_PRERESTORE.es3")));
        Assert.Equal(("Old 20250103", 77, "Level - Shop"), (Sm.teamName, SemiFunc.StatGetRunCurrency(), Rm.levelCurrent.name));
        // Restoring that pre-restore copy brings the main file back to its state before the first
        // restore.
        Click("恢复备份"); Assert.True(Gui.ClickAfter("还原前的存档")); Engine.Frames(2); Click("确认恢复"); Seconds(1f);
        Assert.Equal(before, File.ReadAllBytes(Main()));
    }

    [Fact]
    public void DeletesASaveFolderButTheOneInUseOnlyFromTheMainMenu()
    {
        Write(Main("OLD_RUN"), "Old Team", 5); File.SetLastWriteTime(Main("OLD_RUN"), new System.DateTime(2025, 1, 1));
        Open();
        // Deletion targets by row: nth 0 is the in-use SAVE_WORLD, which is refused while a run is
        // open, and nth 1 is OLD_RUN.
        Confirm("删除");
        Assert.True(Shows("这是正在使用的存档，先回到主菜单再删"));
        Confirm("删除", 1);
        Assert.False(Directory.Exists(Dir("OLD_RUN")));
        Rm.LeaveToMainMenu(); Seconds(1f);
        Confirm("删除");
        Assert.False(Directory.Exists(Dir()));
    }

    [Theory]
    [InlineData(0, "Level - Lobby Menu", 10)]
    [InlineData(1, "Level - Manor", 45)]
    [InlineData(2, "Level - Manor", 45)]
    public void AfterAWipeTheChosenPathIsTakenAndTheSaveKept(int mode, string end, int money)
    {
        Open();
        // mode picks one of the three wipe options by index, matching the InlineData rows.
        Click(new[] { "进竞技场，然后回大厅", "进竞技场，然后自动重启关卡", "跳过竞技场，直接重启关卡" }[mode]);
        SemiFunc.StatSetRunCurrency(45); Click("立即保存当前存档"); SemiFunc.StatSetRunCurrency(10);
        PlayerAvatar.instance.PlayerDeath(-1); Engine.Frames(2);
        // Modes 0 and 1 go to the arena two frames after the death; mode 2 does not.
        Assert.Equal(mode != 2, Rm.levelCurrent == Rm.levelArena[0]);
        Seconds(7f);
        // Mode 0 ends in the lobby menu with the unsaved 10 still held in memory. Modes 1 and 2
        // restart Manor with the saved 45.
        Assert.Equal((end, money), (Rm.levelCurrent.name, SemiFunc.StatGetRunCurrency()));
        Assert.Equal(45, Money(Main()));
    }

    [Fact]
    public void AutoSavesOnLeavingAndPausesOnANewerFile()
    {
        Open();
        // A saveVersion of 2, above the game's 1, makes the load pause auto-saving.
        ES3.Save("saveVersion", 2, S(Main()));
        Click("刷新列表"); Confirm("读取");
        Assert.True(Shows("已暂停  存档版本(2)比游戏新(1)"));
        SemiFunc.StatSetRunCurrency(45); Seconds(10f); Rm.LeaveToMainMenu(); Seconds(1f);
        // While paused, leaving writes nothing, so the file still holds 0.
        Assert.Equal(0, Money(Main()));
        Confirm("忽略并恢复自动存档");
        Rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal); Seconds(11f); Rm.LeaveToMainMenu(); Engine.Frames(2);
        // Once resumed, leaving writes 45 and writes saveVersion back as 1.
        Assert.Equal((45, 1), (Money(Main()), ES3.Load("saveVersion", null, 0, S(Main()))));
        Assert.True(Shows("上次自动存档"));
    }

    [Fact]
    public void SaveKeepsTheBackupChainLengthWithTheNewestOnTop()
    {
        Seconds(6f);
        Sm.saveFileCurrent = "";
        // SaveNow returns null on success. With no current save, it creates one and stores its
        // name in saveFileCurrent.
        Assert.Null(Saves.SaveNow()); // no save yet: one is made, with its first backup
        var made = Directory.GetFiles(Dir(Sm.saveFileCurrent)).Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal);
        Assert.Equal(new[] { Sm.saveFileCurrent + ".es3", Sm.saveFileCurrent + "_BACKUP1.es3" }, made);
        // These copies make the chain three backups long before the next save.
        foreach (var n in new[] { 1, 2, 3 }) File.Copy(Main(), Path.Combine(Dir(), "SAVE_WORLD_BACKUP" + n + ".es3"), true);
        Sm.saveFileCurrent = "SAVE_WORLD"; SemiFunc.StatSetRunCurrency(45);
        var before = File.ReadAllBytes(Main());
        Saves.SaveNow();
        Assert.Equal(3, Directory.GetFiles(Dir(), "*_BACKUP*").Length);
        // The chain stays at three files, and the main file from before this save lands in
        // BACKUP3, the highest number.
        Assert.Equal(before, File.ReadAllBytes(Path.Combine(Dir(), "SAVE_WORLD_BACKUP3.es3")));
        Assert.Equal(45, Money(Main()));
    }

    [Fact]
    public void BackupsListAutoThenPreThenManualNewestFirstThenOld()
    {
        var t = System.DateTime.Now;
        // The ages are hours before now and become the files' last-write times.
        foreach (var (n, age) in new[] { ("_BACKUP1", 1), ("_BACKUP2", 5), ("_PRERESTORE", 3), ("_MANUAL_20250101_090000", 4), ("_MANUAL_20250102_090000", 2) })
        {
            var f = Path.Combine(Dir(), "SAVE_WORLD" + n + ".es3");
            File.Copy(Main(), f); File.SetLastWriteTime(f, t.AddHours(-age));
        }
        var b = Saves.List().Single(s => s.Name == "SAVE_WORLD").Backups;
        Assert.Equal(new[] { "auto", "pre", "manual", "manual", "old" }, b.Select(x => x.Kind));
        // BACKUP2 is listed first as auto, the newer manual comes before the older one, and
        // BACKUP1 comes last as old.
        Assert.Equal(new[] { "SAVE_WORLD_BACKUP2.es3", "SAVE_WORLD_MANUAL_20250102_090000.es3", "SAVE_WORLD_BACKUP1.es3" }, new[] { b[0], b[2], b[4] }.Select(x => Path.GetFileName(x.Path)));
    }

    [Fact]
    public void RefusesAnEmptyNameAMissingFileAndAnUnreadableSave()
    {
        Seconds(6f);
        // Each refusal is returned as a message string, not thrown; a name containing "../" is
        // rejected as invalid.
        Assert.Equal("名字不能为空", Saves.Rename("SAVE_WORLD", "   "));
        Assert.Equal("这个存档文件不存在，先恢复备份", Saves.Rename("NOPE", "x"));
        Assert.Equal("这个存档文件不存在，先恢复备份", Saves.Load("NOPE"));
        Assert.Equal("这个存档文件不存在", Saves.ManualBackup("NOPE"));
        Assert.Equal("这个备份文件不存在", Saves.Restore("SAVE_WORLD", Main("NOPE")));
        Assert.Equal("存档名不合法", Saves.Delete("../SAVE_WORLD"));
        File.WriteAllText(Main(), "not a save");
        Assert.Equal("这个存档读不出来，先恢复备份", Saves.Load("SAVE_WORLD"));
        // When the current file can't be read, leaving pauses auto-saving with a reason and leaves
        // the file unchanged.
        Seconds(10f); Rm.LeaveToMainMenu();
        Assert.Equal((true, "当前存档文件读不出来"), (Saves.AutoPaused, Saves.PausedWhy));
        Assert.Equal("not a save", File.ReadAllText(Main()));
    }
}
