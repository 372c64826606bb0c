// Stand-in for the game's PlayerController (the local player's movement): walks/sprints/crouches by its speed fields, jumps, falls to the ground plane.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public string playerSteamID = "";
    public Rigidbody rb;
    public PlayerCollisionGrounded CollisionGrounded;
    public float MoveSpeed = 2f, SprintSpeed = 4f, CrouchSpeed = 1f;
    public float playerOriginalMoveSpeed, playerOriginalSprintSpeed, playerOriginalCrouchSpeed;
    public float EnergyStart = 40f, EnergyCurrent = 40f, JumpForce = 5f, JumpCooldown;
    public int JumpExtra, JumpExtraCurrent;
    public float InputDisableTimer, overrideSpeedTimer, overrideTimeScaleTimer, overrideDisableTurnTimer, overrideTurnRotationTimer, antiGravityTimer;
    void Awake() => instance = this;
    void Start() { playerOriginalMoveSpeed = MoveSpeed; playerOriginalSprintSpeed = SprintSpeed; playerOriginalCrouchSpeed = CrouchSpeed; }
    public void AntiGravity(float _time) => antiGravityTimer = _time;
    public void OverrideDisableTurn(float _time) => overrideDisableTurnTimer = _time;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        float dt = Time.deltaTime;
        InputDisableTimer -= dt; JumpCooldown -= dt; overrideSpeedTimer -= dt; overrideTimeScaleTimer -= dt;
        overrideDisableTurnTimer -= dt; overrideTurnRotationTimer -= dt; antiGravityTimer -= dt;
        var a = playerAvatarScript;
        if (!rb || rb.isKinematic || !a || a.isDisabled || a.isTumbling || InputDisableTimer > 0f) return;
        bool grounded = CollisionGrounded && CollisionGrounded.Grounded;
        if (SemiFunc.InputHold(InputKey.Jump) && JumpCooldown <= 0f && (grounded || JumpExtraCurrent > 0))
        {
            if (!grounded) JumpExtraCurrent--;
            var v = rb.linearVelocity; v.y = JumpForce; rb.linearVelocity = v;
            JumpCooldown = 0.25f;
            if (CollisionGrounded) CollisionGrounded.Grounded = false;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        var a = playerAvatarScript;
        if (!rb || rb.isKinematic) return;
        float dt = Time.fixedDeltaTime;
        var v = rb.linearVelocity;
        bool input = a && !a.isDisabled && !a.isTumbling && InputDisableTimer <= 0f;
        if (input)
        {
            var cam = a.localCamera;
            if (cam && overrideDisableTurnTimer <= 0f) transform.rotation = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
            Vector2 m = SemiFunc.InputMovement();
            bool sprint = SemiFunc.InputHold(InputKey.Sprint) && EnergyCurrent > 0f, crouch = SemiFunc.InputHold(InputKey.Crouch);
            float speed = crouch ? CrouchSpeed : sprint ? SprintSpeed : MoveSpeed;
            var dir = Vector3.ClampMagnitude(transform.forward * m.y + transform.right * m.x, 1f) * speed;
            if (sprint && m.sqrMagnitude > 0f) EnergyCurrent = Mathf.Max(0f, EnergyCurrent - dt);
            else EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + dt);
            v.x = dir.x; v.z = dir.z;
        }
        else { v.x *= 0.9f; v.z *= 0.9f; }
        if (rb.useGravity && antiGravityTimer <= 0f) v.y -= 9.81f * dt;
        var p = transform.position + v * dt;
        bool grounded = p.y <= 0f;
        if (grounded) { p.y = 0f; if (v.y < 0f) v.y = 0f; JumpExtraCurrent = JumpExtra; }
        if (CollisionGrounded) CollisionGrounded.Grounded = grounded;
        transform.position = p;
        rb.linearVelocity = v;
    }
}

// The controller's ground check.
public partial class PlayerCollisionGrounded : MonoBehaviour
{
    public bool Grounded = true;
}
