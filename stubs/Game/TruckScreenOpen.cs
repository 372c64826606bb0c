// Stand-in for the game's TruckScreenOpen (the truck screen in the lobby): starting it sends the truck to the next level.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TruckScreenOpen : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TruckScreenOpenStart() { if (RunManager.instance && SemiFunc.IsMasterClientOrSingleplayer()) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal); }
}
