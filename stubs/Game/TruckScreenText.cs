// Stand-in for the game's TruckScreenText (the truck's departure screen): leaving for the next level, or from the shop.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TruckScreenText : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotoNextLevel() { if (RunManager.instance && SemiFunc.IsMasterClientOrSingleplayer()) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopCompleted() => GotoNextLevel();
}
