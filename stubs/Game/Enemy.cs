// Stand-in for the game's Enemy: the enemy's hub (state, chase target, timers) linking its parts on the same object.
using Photon.Pun;
using UnityEngine;

public partial class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Spawn;
    public PhotonView PhotonView;
    public EnemyHealth Health;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyVision Vision;
    public EnemyStateChaseBegin StateChaseBegin;
    public EnemyStateStunned StateStunned;
    public bool HasHealth, HasNavMeshAgent, HasRigidbody, HasVision, HasStateChase, HasStateChaseBegin, HasStateStunned;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public float DisableChaseTimer, FreezeTimer;
    float chaseTimer;
    internal bool Chasing => CurrentState == EnemyState.Chase || CurrentState == EnemyState.ChaseSlow;
    void Update()
    {
        float dt = Time.deltaTime;
        if (DisableChaseTimer > 0f) DisableChaseTimer -= dt;
        if (FreezeTimer > 0f) FreezeTimer -= dt;
        if (Chasing && (chaseTimer -= dt) <= 0f) CurrentState = EnemyState.ChaseEnd;
        else if (CurrentState == EnemyState.ChaseEnd) { CurrentState = EnemyState.Roaming; TargetPlayerAvatar = null; TargetPlayerViewID = 0; }
    }
    public void DisableChase(float _time) => DisableChaseTimer = _time;
    public void Freeze(float _time) { FreezeTimer = _time; if (HasNavMeshAgent) NavMeshAgent.Stop(_time); }
    public void SetChaseTimer() => chaseTimer = 10f;
    public void SetChaseTarget(PlayerAvatar _player)
    {
        if (!_player) return;
        TargetPlayerAvatar = _player;
        TargetPlayerViewID = _player.photonView ? _player.photonView.ViewID : 0;
        CurrentState = EnemyState.Chase;
        SetChaseTimer();
    }
    public void EnemyTeleported(Vector3 _position)
    {
        transform.position = _position;
        if (HasNavMeshAgent) NavMeshAgent.Warp(_position, true);
        if (HasRigidbody) Rigidbody.Teleport();
    }
}
