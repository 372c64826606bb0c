// Stand-in for the game's GameDirector: the game state, the main camera and the list of players.
using System.Collections.Generic;
using UnityEngine;

public partial class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState = gameState.Main;
    public bool DisableInput;
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}
