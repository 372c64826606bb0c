// Stand-in for the game's SemiFunc (static helpers over the game's singletons and Photon): answers read from the live objects.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static partial class SemiFunc
{
    public enum itemType { item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, mine, orb }
    public enum Rarity { Common, Uncommon, Rare, UltraRare }
    static bool Is(Level l) => RunManager.instance && l && RunManager.instance.levelCurrent == l;
    static bool In(List<Level> ls) => RunManager.instance && ls != null && RunManager.instance.levelCurrent && ls.Contains(RunManager.instance.levelCurrent);
    public static bool IsMultiplayer() => GameManager.instance && GameManager.instance.gameMode == 1 && PhotonNetwork.InRoom;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) => !IsMultiplayer() || _info.Sender == null || _info.Sender.IsMasterClient;
    public static void MainMenuSetMultiplayer() { if (GameManager.instance) GameManager.instance.gameMode = 1; }
    public static bool RunIsLevel() => In(RunManager.instance ? RunManager.instance.levels : null);
    public static bool RunIsShop() => In(RunManager.instance ? RunManager.instance.levelShop : null);
    public static bool RunIsArena() => In(RunManager.instance ? RunManager.instance.levelArena : null);
    public static bool RunIsLobby() => RunManager.instance && Is(RunManager.instance.levelLobby);
    public static bool RunIsLobbyMenu() => RunManager.instance && Is(RunManager.instance.levelLobbyMenu);
    public static bool IsMainMenu() => RunManager.instance && Is(RunManager.instance.levelMainMenu);
    public static bool MenuLevel() => IsMainMenu() || RunIsLobbyMenu() || (RunManager.instance && Is(RunManager.instance.levelSplashScreen));
    public static bool LevelGenDone() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None).ToList();
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
    public static bool InputHold(InputKey _key) => InputManager.instance && InputManager.instance.Held(_key);
    public static Vector2 InputMovement() => InputManager.instance && !InputManager.instance.Blocked(InputKey.Movement) ? new Vector2(InputManager.instance.GetMovementX(), InputManager.instance.GetMovementY()) : Vector2.zero;
    public static int PhotonViewIDPlayerAvatarLocal() => PlayerAvatar.instance && PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;
    static IEnumerable<PlayerAvatar> Players() => GameDirector.instance ? GameDirector.instance.PlayerList.Where(p => p) : Enumerable.Empty<PlayerAvatar>();
    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player _player) => Players().FirstOrDefault(p => p.photonView && p.photonView.Owner == _player);
    public static PlayerAvatar PlayerGetFromSteamID(string _steamID) => Players().FirstOrDefault(p => p.steamID == _steamID);
    static StatsManager Stats => StatsManager.instance;
    public static int StatGetRunCurrency() => Stats && Stats.runStats.TryGetValue("currency", out var c) ? c : 0;
    public static void StatSetRunCurrency(int _value) { if (Stats) Stats.runStats["currency"] = _value; }
    public static void StatSetRunLevel(int _value) { if (Stats) Stats.runStats["level"] = _value; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EnemySpawn(Enemy enemy)
    {
        if (!enemy || !enemy.EnemyParent) return false;
        enemy.EnemyParent.Spawned = true;
        enemy.EnemyParent.gameObject.SetActive(true);
        return true;
    }
}

// A point of the level layout (where things can be placed), and the room it is in.
public partial class LevelPoint : MonoBehaviour
{
    public LevelRoom Room;
}

public partial class LevelRoom : MonoBehaviour
{
    public bool Truck;
}
