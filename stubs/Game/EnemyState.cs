// Stand-in for the game's EnemyState: the states an enemy's hub moves through.
public enum EnemyState { Spawn, Roaming, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Stunned, Despawn }
