// Stand-in for the game's PlayerTumble (a player falling over into a ragdoll): tumble state, hold and stun timers, launch force.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    public float tumbleOverrideTimer, tumbleStunTimer, disableLookAtCameraTimer, tumbleTime;
    public Vector3 tumbleForce, tumbleTorque;
    void Update()
    {
        float dt = Time.deltaTime;
        tumbleOverrideTimer -= dt; tumbleStunTimer -= dt; disableLookAtCameraTimer -= dt;
        if (!isTumbling) return;
        tumbleTime += dt;
        if (tumbleOverrideTimer <= 0f && tumbleStunTimer <= 0f && tumbleTime > 1f) TumbleSet(false, false);
    }
    void FixedUpdate()
    {
        var rb = physGrabObject ? physGrabObject.rb : null;
        if (!isTumbling || !rb) return;
        rb.linearVelocity += tumbleForce; rb.angularVelocity += tumbleTorque;
        tumbleForce = tumbleTorque = Vector3.zero;
        if (GetComponent<PlayerController>()) return;
        // No controller moves this body (another player's avatar): the push carries it, slowing down, on the ground plane.
        var p = transform.position + rb.linearVelocity * Time.fixedDeltaTime;
        if (p.y < 0f) p.y = 0f;
        transform.position = p;
        rb.linearVelocity *= 0.95f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _reset = false)
    {
        if (!_isTumbling && !_reset && tumbleOverrideTimer > 0f) return;
        isTumbling = _isTumbling; tumbleTime = 0f;
        if (playerAvatar) playerAvatar.isTumbling = _isTumbling;
        if (_isTumbling && _playerInput) tumbleForce += transform.forward * 2f;
        if (!_isTumbling) tumbleForce = tumbleTorque = Vector3.zero;
    }
    public void TumbleRequest(bool _isTumbling, bool _playerInput) => TumbleSet(_isTumbling, _playerInput);
    public void TumbleForce(Vector3 _force) => tumbleForce += _force;
    public void TumbleTorque(Vector3 _torque) => tumbleTorque += _torque;
    public void TumbleStunTime(float _time) => tumbleStunTimer = Mathf.Max(tumbleStunTimer, _time);
    public void OverrideTumbleHold(float _time) => tumbleOverrideTimer = _time;
    public void OverrideDisableLookAtCamera(float _time) => disableLookAtCameraTimer = _time;
}
