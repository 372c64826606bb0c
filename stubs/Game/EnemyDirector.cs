// Stand-in for the game's EnemyDirector: the level's enemy setups by difficulty, the spawned enemies, and players enemies ignore.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<string> debugNoVision = new List<string>();
    void Awake() => instance = this;
}
