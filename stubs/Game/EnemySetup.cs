// Stand-in for the game's EnemySetup asset: a named list of prefabs spawned together as one enemy group.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}
