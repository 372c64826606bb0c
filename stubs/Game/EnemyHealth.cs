// Stand-in for the game's EnemyHealth: plain health that Hurt lowers; at 0 the enemy dies and despawns.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100, healthCurrent = 100;
    public bool dead;
    void Awake() { if (!enemy) enemy = GetComponent<Enemy>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent > 0) return;
        dead = true;
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }
}
