// Stand-in for the game's DataDirector: network settings the main menu's join flow reads, and the save-delete check.
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

public partial class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkRegion = "", networkServerName = "", networkJoinServerName = "";
    public TypedLobby customLobby = new TypedLobby("standin", LobbyType.Default);
    void Awake() => instance = this;
    public string PhotonVersionGet() => Application.version;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveDeleteCheck() { if (RunManager.instance && RunManager.instance.allPlayersDead && StatsManager.instance) StatsManager.instance.SaveFileDelete(StatsManager.instance.saveFileCurrent); }
}
