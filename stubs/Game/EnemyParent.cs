// Stand-in for the game's EnemyParent: the enemy's root; spawns it when set up, despawns it on death, respawns after a timer.
using UnityEngine;

public partial class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public string enemyName = "";
    public bool SetupDone, Spawned, firstSpawnPointUsed;
    public float DespawnedTimer, SpawnedTimer = 300f;
    float spawnedTimerPause;
    void Start() { if (EnemyDirector.instance && !EnemyDirector.instance.enemiesSpawned.Contains(this)) EnemyDirector.instance.enemiesSpawned.Add(this); }
    void OnDestroy() { if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Remove(this); }
    void Update()
    {
        float dt = Time.deltaTime;
        if (!SetupDone || !Enemy) return;
        if (!Spawned) { if ((DespawnedTimer -= dt) <= 0f) Spawn(); return; }
        if (spawnedTimerPause > 0f) spawnedTimerPause -= dt;
        else if ((SpawnedTimer -= dt) <= 0f) Despawn();
    }
    public void DespawnedTimerSet(float _time, bool _min) => DespawnedTimer = _min ? Mathf.Min(DespawnedTimer, _time) : _time;
    public void SpawnedTimerPause(float _time) => spawnedTimerPause = _time;
    internal void Spawn()
    {
        Spawned = true;
        SpawnedTimer = 300f;
        Enemy.gameObject.SetActive(true);
        if (Enemy.HasRigidbody) Enemy.Rigidbody.gameObject.SetActive(true);
        if (Enemy.HasHealth) { Enemy.Health.healthCurrent = Enemy.Health.health; Enemy.Health.dead = false; }
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.TargetPlayerAvatar = null;
        SemiFunc.EnemySpawn(Enemy);
        Enemy.CurrentState = EnemyState.Roaming;
    }
    internal void Despawn()
    {
        Spawned = false;
        DespawnedTimer = 60f;
        Enemy.CurrentState = EnemyState.Despawn;
        Enemy.TargetPlayerAvatar = null;
        Enemy.gameObject.SetActive(false);
        if (Enemy.HasRigidbody) Enemy.Rigidbody.gameObject.SetActive(false);
    }
}
