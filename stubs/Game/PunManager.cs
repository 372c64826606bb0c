// Stand-in for the game's PunManager (game RPCs over Photon): the host sends the stats dictionaries, clients take them; the upgrade command.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Photon.Pun;
using UnityEngine;

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public PhotonView photonView;
    void Awake() { instance = this; if (!photonView) photonView = GetComponent<PhotonView>(); }
    public void SyncAllDictionaries()
    {
        var sm = StatsManager.instance;
        if (sm && photonView && SemiFunc.IsMultiplayer()) photonView.RPC("ReceiveSyncData", RpcTarget.Others, JsonSerializer.Serialize(sm.dictionaryOfDictionaries), true);
    }
    public void SyncAllDictionariesDelta() => SyncAllDictionaries();
    [PunRPC, MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveSyncData(string _data, bool finalChunk)
    {
        var sm = StatsManager.instance;
        if (!sm || string.IsNullOrEmpty(_data)) return;
        foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(_data)) sm.DictionarySet(kv.Key, kv.Value);
        if (finalChunk) sm.statsSynced = true;
    }
    [PunRPC]
    public void TesterUpgradeCommandRPC(string _steamID, string _upgradeName, int _upgradeNum, PhotonMessageInfo _info)
    {
        var sm = StatsManager.instance;
        if (!sm || !sm.dictionaryOfDictionaries.TryGetValue("playerUpgrade" + _upgradeName, out var d)) return;
        d[_steamID] = (d.TryGetValue(_steamID, out var n) ? n : 0) + _upgradeNum;
    }
}
