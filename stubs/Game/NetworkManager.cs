// Stand-in for the game's NetworkManager (room callbacks, kick and ban): a kicked player's connection is closed; losing the host sends everyone to the main menu.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public List<string> bannedUserIds = new List<string>();
    void Awake() => instance = this;
    public void KickPlayer(Player _player) { if (PhotonNetwork.IsMasterClient && _player != null && !_player.IsLocal) PhotonNetwork.CloseConnection(_player); }
    public void BanPlayer(Player _player) { if (_player == null) return; bannedUserIds.Add(_player.UserId); KickPlayer(_player); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMasterClientSwitched(Player _newMasterClient) { if (RunManager.instance) RunManager.instance.LeaveToMainMenu(); }
}
