// Stand-in for the game's SteamLobbyManager: the Steam lobby this game is in; leaving it drops back to no lobby.
using System.Runtime.CompilerServices;
using Steamworks.Data;
using UnityEngine;

public partial class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Lobby currentLobby, noLobby;
    public Lobby friendGroupingLobby;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        currentLobby.Leave();
        currentLobby = noLobby;
        UpdateSteamFriendGrouping(noLobby);
    }
    public void UpdateSteamFriendGrouping(Lobby _lobby) => friendGroupingLobby = _lobby;
}
