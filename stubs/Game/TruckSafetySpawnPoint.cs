// Stand-in for the game's TruckSafetySpawnPoint (safe spot in the truck): marks the truck's position.
using UnityEngine;

public partial class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;
    void Awake() => instance = this;
}
