// Stand-in for the game's chase-begin state: after a short notice the enemy chases TargetPlayer.
using UnityEngine;

public partial class EnemyStateChaseBegin : MonoBehaviour
{
    public Enemy enemy;
    public PlayerAvatar TargetPlayer;
    float timer;
    void Awake() { if (!enemy) enemy = GetComponent<Enemy>(); }
    void Update()
    {
        if (!enemy || enemy.CurrentState != EnemyState.ChaseBegin) { timer = 0.5f; return; }
        if ((timer -= Time.deltaTime) > 0f) return;
        if (TargetPlayer) enemy.SetChaseTarget(TargetPlayer); else enemy.CurrentState = EnemyState.Roaming;
    }
}
