// Stand-in for the game's LevelGenerator: whether the level (and its navigation mesh) is built, and the truck's level point.
using UnityEngine;

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated, NavMeshReady;
    public LevelPoint LevelPathTruck;
    void Awake() => Instance = this;
}
