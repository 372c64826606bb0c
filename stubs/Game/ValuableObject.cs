// Stand-in for the game's ValuableObject (loot with a dollar value): the host rolls the value from its preset and sends it to the others.
using Photon.Pun;
using UnityEngine;

public partial class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableValuePreset valuePreset;
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet;
    void Start() => DollarValueSetLogic();
    public void DollarValueSetLogic()
    {
        if (dollarValueSet || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        float v = valuePreset ? Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax)) : 100f;
        DollarValueSetRPC(v);
        var pv = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && pv) pv.RPC("DollarValueSetRPC", RpcTarget.Others, v);
    }
    [PunRPC]
    void DollarValueSetRPC(float _value) { dollarValueOriginal = dollarValueCurrent = _value; dollarValueSet = true; }
}

// The value range a valuable rolls from.
public partial class ValuableValuePreset : ScriptableObject
{
    public float valueMin = 100f, valueMax = 1000f;
}
