// Stand-in for the game's wrapper round the enemy's navigation agent: walks the enemy straight to the agent's destination.
using UnityEngine;

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    public UnityEngine.AI.NavMeshAgent Agent;
    public float DefaultSpeed = 3f, DefaultAcceleration = 10f;
    float disableTimer, stopTimer;
    void Update()
    {
        float dt = Time.deltaTime;
        disableTimer -= dt; stopTimer -= dt;
        if (!Agent) return;
        Agent.velocity = Vector3.zero;
        if (disableTimer > 0f || stopTimer > 0f || !Agent.hasPath) return;
        var to = Agent.destination - transform.position;
        if (to.magnitude < 0.05f) { Agent.ResetPath(); return; }
        Agent.velocity = to.normalized * Agent.speed;
        // The enemy moves in a straight line at Agent.speed, ignoring acceleration and obstacles.
        // Unity's NavMeshAgent instead steers along a path over the baked navmesh.
        transform.position = Vector3.MoveTowards(transform.position, Agent.destination, Agent.speed * dt);
    }
    public void Disable(float _time) => disableTimer = _time;
    public void Enable() => disableTimer = 0f;
    public void Stop(float _time) { stopTimer = _time; ResetPath(); }
    public void ResetPath() { if (Agent) Agent.ResetPath(); }
    public void SetDestination(Vector3 _position) { if (Agent) Agent.SetDestination(_position); }
    public void UpdateAgent(float _speed, float _acceleration) { if (Agent) { Agent.speed = _speed; Agent.acceleration = _acceleration; } }
    public void Warp(Vector3 _position, bool _resetPath) { if (Agent) Agent.Warp(_position); else transform.position = _position; if (_resetPath) ResetPath(); }
}
