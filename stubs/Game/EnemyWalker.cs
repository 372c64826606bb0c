// Stand-in for an enemy's own AI component (the game has one per enemy kind, each with a nested State): roams, begins a chase when vision triggers, walks to its target.
using UnityEngine;

public partial class EnemyWalker : MonoBehaviour
{
    public enum State { Idle, Roam, Chase }
    public State currentState;
    public Enemy enemy;
    void Awake() { if (!enemy) enemy = GetComponent<Enemy>(); }
    void Update()
    {
        var e = enemy;
        bool wasChasing = currentState == State.Chase;
        currentState = State.Idle;
        if (wasChasing && e && e.HasNavMeshAgent) e.NavMeshAgent.ResetPath();
        if (!e || !e.EnemyParent || !e.EnemyParent.Spawned || e.HasHealth && e.Health.dead || e.FreezeTimer > 0f || e.CurrentState == EnemyState.Stunned) return;
        if (e.CurrentState == EnemyState.Roaming && e.DisableChaseTimer <= 0f && e.HasVision && GameDirector.instance)
            foreach (var p in GameDirector.instance.PlayerList)
                if (p && p.photonView && e.Vision.VisionTriggered.TryGetValue(p.photonView.ViewID, out bool seen) && seen)
                {
                    if (e.HasStateChaseBegin) { e.StateChaseBegin.TargetPlayer = p; e.CurrentState = EnemyState.ChaseBegin; }
                    else e.SetChaseTarget(p);
                    break;
                }
        if (!e.Chasing) { currentState = State.Roam; return; }
        var t = e.TargetPlayerAvatar;
        if (e.DisableChaseTimer > 0f || !t || t.deadSet) { e.CurrentState = EnemyState.Roaming; e.TargetPlayerAvatar = null; e.TargetPlayerViewID = 0; return; }
        currentState = State.Chase;
        if (e.HasNavMeshAgent) e.NavMeshAgent.SetDestination(t.transform.position);
    }
}
