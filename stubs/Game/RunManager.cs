// Stand-in for the game's RunManager: the level list and the current level; ChangeLevel counts the level and builds the next one a moment later; a wipe goes to the arena, then to the lobby menu; leaving the room goes to the main menu, and the lobby menu joins the room the menu chose (lobbyJoin).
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
    public float restartTime = 0.5f, restartTimer, arenaTime = 5f, arenaTimer;
    void Awake() => instance = this;
    void Update()
    {
        if (restarting) { if ((restartTimer -= Time.deltaTime) <= 0f) { restarting = false; StandIn.GameWorld.BuildLevel(); if (lobbyJoin && SemiFunc.RunIsLobbyMenu() && !PhotonNetwork.InRoom) PhotonNetwork.JoinRoom(DataDirector.instance.networkJoinServerName); } return; }
        // The arena after a wipe lasts arenaTime, then the run is over (ChangeLevel with _levelFailed from the arena).
        if (SemiFunc.RunIsArena()) { if (SemiFunc.IsMasterClientOrSingleplayer() && (arenaTimer += Time.deltaTime) >= arenaTime) ChangeLevel(false, true, ChangeLevelType.Normal); return; }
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
        // A lost run leaves the arena for the lobby menu and its save is dropped (DataDirector.SaveDeleteCheck).
        if (_levelFailed && SemiFunc.RunIsArena()) { next = levelLobbyMenu; if (DataDirector.instance) DataDirector.instance.SaveDeleteCheck(); }
        else if (_levelFailed) next = levelArena.FirstOrDefault() ?? levelLobby;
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
        restartTimer = restartTime; arenaTimer = 0f;
        if (LevelGenerator.Instance) LevelGenerator.Instance.Generated = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveToMainMenu() => ChangeLevel(false, false, ChangeLevelType.MainMenu);
    public void LeavePhotonRoom() { if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom(); LeaveToMainMenu(); }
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
