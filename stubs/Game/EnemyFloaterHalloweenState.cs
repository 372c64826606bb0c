// Stand-in for one of the game's enemy-state classes, used here only for the spawn data it gives a room-object instantiation.
using UnityEngine;

public partial class EnemyFloaterHalloweenState : MonoBehaviour
{
    public static object[] SpawnData(PrefabRef _prefab) => null;
}
