// Stand-in for the game's CosmeticWorldObject (a token box): extracting it counts its rarity in the UI and the round.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class CosmeticWorldObject : MonoBehaviour
{
    public bool inExtraction;
    public SemiFunc.Rarity rarity;
    public PhysGrabObject physGrabObject;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractRPC(PhotonMessageInfo _info)
    {
        if (CosmeticWorldObjectUI.instance) CosmeticWorldObjectUI.instance.Add(rarity);
        if (RoundDirector.instance) RoundDirector.instance.CosmeticWorldObjectExtracted(rarity);
        Destroy(gameObject);
    }
}
