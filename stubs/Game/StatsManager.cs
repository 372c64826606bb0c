// Stand-in for the game's StatsManager: run stats, currency and upgrade dictionaries, player names; save files written and read with ES3 under persistentDataPath/saves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StatsManager : MonoBehaviour
{
    public partial class UpgradeInfo { public string displayName; }
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, UpgradeInfo> upgradesInfo = new Dictionary<string, UpgradeInfo>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    public List<GameManager.LobbyTypes> savedLobbyTypes = new List<GameManager.LobbyTypes>();
    public string folderPath = "Items/", saveFileCurrent = "", teamName = "TEAM", totallyNormalString = "stand-in save key";
    public int backupIndex, saveVersion = 1, latestSaveVersion = 1;
    public bool saveFileReady, statsSynced, teamNameChanged;
    public float timePlayed;
    static readonly string[] Upgrades = { "Health", "Stamina", "Extra Jump", "Tumble Launch", "Tumble Climb", "Death Head Battery", "Map Player Count", "Speed", "Strength", "Range", "Throw", "Crouch Rest", "Tumble Wings" };
    void Awake()
    {
        instance = this;
        DictionarySet("runStats", new Dictionary<string, int> { { "level", 0 }, { "currency", 0 }, { "save level", 0 } });
        foreach (var u in Upgrades)
        {
            var k = "playerUpgrade" + u.Replace(" ", "");
            dictionaryOfDictionaries[k] = new Dictionary<string, int>();
            upgradesInfo[k] = new UpgradeInfo { displayName = u };
        }
    }
    void Update() { if (SemiFunc.RunIsLevel()) timePlayed += Time.deltaTime; }
    // runStats stays the same object as dictionaryOfDictionaries["runStats"].
    public void DictionarySet(string _key, Dictionary<string, int> _values)
    {
        if (_key != "runStats") { dictionaryOfDictionaries[_key] = new Dictionary<string, int>(_values); return; }
        runStats.Clear();
        foreach (var kv in _values) runStats[kv.Key] = kv.Value;
        dictionaryOfDictionaries["runStats"] = runStats;
    }
    public void PlayersAddAll()
    {
        if (!GameDirector.instance) return;
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (!p || string.IsNullOrEmpty(p.steamID)) continue;
            playerNames[p.steamID] = p.playerName;
            foreach (var k in upgradesInfo.Keys) if (!dictionaryOfDictionaries[k].ContainsKey(p.steamID)) dictionaryOfDictionaries[k][p.steamID] = 0;
        }
    }
    static string SaveDir(string _name) => Application.persistentDataPath + "/saves/" + _name;
    static string SavePath(string _name) => SaveDir(_name) + "/" + _name + ".es3";
    ES3Settings Settings(string _path) => new ES3Settings(_path, ES3.EncryptionType.AES, totallyNormalString);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate(string _fileName = "", bool _skipSave = false)
    {
        saveFileCurrent = string.IsNullOrEmpty(_fileName) ? "SAVE_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") : _fileName;
        saveFileReady = true;
        backupIndex = 0;
        if (!_skipSave) SaveGame(saveFileCurrent);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
        if (Directory.Exists(SaveDir(saveFileName))) Directory.Delete(SaveDir(saveFileName), true);
        if (saveFileCurrent == saveFileName) saveFileCurrent = "";
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return;
        string path = SavePath(fileName);
        Directory.CreateDirectory(SaveDir(fileName));
        if (File.Exists(path)) File.Copy(path, SaveDir(fileName) + "/" + fileName + "_BACKUP" + ++backupIndex + ".es3", true);
        var rm = RunManager.instance;
        if (rm) runStats["level"] = rm.levelsCompleted;
        runStats["save level"] = SemiFunc.RunIsShop() ? 1 : SemiFunc.RunIsLobby() ? 2 : 0;
        saveVersion = latestSaveVersion;
        var s = Settings(path);
        ES3.Save("saveVersion", saveVersion, s);
        ES3.Save("teamName", teamName, s);
        ES3.Save("teamNameChanged", teamNameChanged, s);
        ES3.Save("timePlayed", timePlayed, s);
        ES3.Save("dateAndTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), s);
        ES3.Save("playerNames", playerNames, s);
        ES3.Save("dictionaryOfDictionaries", dictionaryOfDictionaries, s);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName, List<string> _playerList = null)
    {
        var s = Settings(SavePath(fileName));
        if (!ES3.FileExists(s)) return;
        saveVersion = ES3.Load("saveVersion", null, 0, s);
        teamName = ES3.Load("teamName", null, teamName, s);
        teamNameChanged = ES3.Load("teamNameChanged", null, false, s);
        timePlayed = ES3.Load("timePlayed", null, 0f, s);
        playerNames = ES3.Load("playerNames", null, new Dictionary<string, string>(), s);
        foreach (var kv in ES3.Load("dictionaryOfDictionaries", null, new Dictionary<string, Dictionary<string, int>>(), s)) DictionarySet(kv.Key, kv.Value);
        saveFileCurrent = fileName;
        saveFileReady = true;
        var rm = RunManager.instance;
        if (!rm) return;
        rm.levelsCompleted = runStats.TryGetValue("level", out var lv) ? lv : 0;
        rm.loadLevel = runStats.TryGetValue("save level", out var sl) ? sl : 0;
    }
}
