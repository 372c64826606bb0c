// Stand-in for the game's EnemyRigidbody: the enemy's physical body, which follows the enemy's transform unless told not to for a while (a stunned enemy follows its body instead).
using UnityEngine;

public partial class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public float yOffset = 0.5f, positionSpeedChase = 4f, positionSpeedLerpChase = 50f, rotationSpeedChase = 5f, stunResetSpeed = 5f;
    public float overrideFollowPositionTimer, overrideFollowPositionSpeed, overrideFollowPositionLerp;
    float followOff, rotationOff, gravityOff, idleTimer, rotationTimer, rotationSpeed;
    void Update()
    {
        float dt = Time.deltaTime;
        followOff -= dt; rotationOff -= dt; idleTimer -= dt; rotationTimer -= dt; overrideFollowPositionTimer -= dt;
        if (gravityOff > 0f && (gravityOff -= dt) <= 0f && rb) rb.useGravity = true;
        if (!followTarget || !rb || followOff > 0f) return;
        // A stunned enemy's body is loose: the enemy stands (on the ground) where its body is.
        if (enemy && enemy.CurrentState == EnemyState.Stunned) { followTarget.position = new Vector3(rb.position.x, 0f, rb.position.z); return; }
        float speed = overrideFollowPositionTimer > 0f ? overrideFollowPositionSpeed : positionSpeedChase * (idleTimer > 0f ? 0.5f : 3f);
        rb.position = Vector3.MoveTowards(rb.position, followTarget.position + Vector3.up * yOffset, speed * dt);
        if (rotationOff <= 0f) transform.rotation = Quaternion.Slerp(transform.rotation, followTarget.rotation, Mathf.Clamp01((rotationTimer > 0f ? rotationSpeed : rotationSpeedChase) * dt));
    }
    internal void Teleport() { if (followTarget && rb) rb.position = followTarget.position + Vector3.up * yOffset; }
    public void IdleSet(float _time) => idleTimer = _time;
    public void DeactivateFollowTargetPhysics(float _time) => followOff = _time;
    public void DisableFollowPosition(float _time, float _resetSpeed) => followOff = _time;
    public void DisableFollowRotation(float _time, float _resetSpeed) => rotationOff = _time;
    public void OverrideFollowRotation(float _time, float _speed) { rotationTimer = _time; rotationSpeed = _speed; }
    public void DeactivateCustomGravity(float _time) => NoGravity(_time);
    public void OverrideFollowPositionGravityDisable(float _time) => NoGravity(_time);
    public void DisableNoGravity(float _time) => NoGravity(_time);
    void NoGravity(float _time) { gravityOff = _time; if (rb) rb.useGravity = false; }
}
