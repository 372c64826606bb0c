// Stand-in for the game's RunManager: the level list and the current level; ChangeLevel counts the level and builds the next one a moment later.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, LobbyMenu, MainMenu }
    public static RunManager instance;
    public List<Level> levels = new List<Level>(), levelShop = new List<Level>(), levelArena = new List<Level>();
    public Level levelCurrent, levelLobby, levelLobbyMenu, levelMainMenu, levelRecording, levelSplashScreen, levelTutorial, debugLevel;
    public int levelsCompleted, loadLevel;
    public bool allPlayersDead, lobbyJoin, restarting;
    public float restartTime = 0.5f, restartTimer;
    void Awake() => instance = this;
    void Update()
    {
        if (restarting) { if ((restartTimer -= Time.deltaTime) <= 0f) { restarting = false; StandIn.GameWorld.BuildLevel(); } return; }
        if (!SemiFunc.RunIsLevel() || !SemiFunc.LevelGenDone() || !SemiFunc.IsMasterClientOrSingleplayer() || !GameDirector.instance) return;
        var all = GameDirector.instance.PlayerList.Where(p => p).ToList();
        if (all.Count == 0 || all.Any(p => !p.deadSet)) return;
        allPlayersDead = true;
        ChangeLevel(false, true, ChangeLevelType.Normal);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType)
    {
        Level next;
        if (_levelFailed) next = levelArena.FirstOrDefault() ?? levelLobby;
        else if (debugLevel) next = debugLevel;
        else if (_changeLevelType == ChangeLevelType.LobbyMenu) next = levelLobbyMenu;
        else if (_changeLevelType == ChangeLevelType.MainMenu) next = levelMainMenu;
        else if (SemiFunc.RunIsLevel() && levelShop.Count > 0) next = levelShop[0];
        else if (SemiFunc.RunIsShop() && levelLobby) next = levelLobby;
        else next = levels.Count > 0 ? levels[Random.Range(0, levels.Count)] : levelCurrent;
        if (_completedLevel && !_levelFailed && SemiFunc.RunIsLevel()) SemiFunc.StatSetRunLevel(++levelsCompleted);
        if (!_levelFailed) allPlayersDead = false;
        levelCurrent = next;
        restarting = true;
        restartTimer = restartTime;
        if (LevelGenerator.Instance) LevelGenerator.Instance.Generated = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveToMainMenu() => ChangeLevel(false, false, ChangeLevelType.MainMenu);
    public void LeavePhotonRoom() { if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnApplicationQuit() { }
    public void ResetProgress()
    {
        levelsCompleted = loadLevel = 0;
        allPlayersDead = false;
        var sm = StatsManager.instance;
        if (!sm) return;
        foreach (var d in sm.dictionaryOfDictionaries.Values) d.Clear();
        sm.runStats["level"] = sm.runStats["currency"] = sm.runStats["save level"] = 0;
    }
}
