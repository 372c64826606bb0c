// Stand-in for the game's GameManager: single or multiplayer mode, lobby type and the join settings the menu sets.
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public }
    public static GameManager instance;
    public int gameMode;
    public bool localTest, connectRandom;
    public LobbyTypes lobbyType;
    void Awake() => instance = this;
    public void SetConnectRandom(bool _connectRandom) => connectRandom = _connectRandom;
    public void SetLobbyType(LobbyTypes _lobbyType) => lobbyType = _lobbyType;
}
