// Stand-in for the game's stunned state: Set stuns the enemy for a time, then it roams again.
using UnityEngine;

public partial class EnemyStateStunned : MonoBehaviour
{
    public Enemy enemy;
    float timer;
    void Awake() { if (!enemy) enemy = GetComponent<Enemy>(); }
    void Update() { if (timer > 0f && (timer -= Time.deltaTime) <= 0f && enemy && enemy.CurrentState == EnemyState.Stunned) enemy.CurrentState = EnemyState.Roaming; }
    public void Set(float _time) { timer = _time; if (enemy) { enemy.CurrentState = EnemyState.Stunned; enemy.TargetPlayerAvatar = null; } }
}
