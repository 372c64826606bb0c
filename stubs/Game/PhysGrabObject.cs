// Stand-in for the game's PhysGrabObject (anything players can grab): rigidbody, grab state, timed overrides, a plain physics step.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
    /// <summary>
    /// Override methods set rigidbody state at once, and Update counts each timer down, restoring
    /// kinematic, gravity and mass only when a positive timer crosses zero, while the other timers
    /// just run negative. Grabbers register in playerGrabbing, and lastPlayerGrabbing clears once
    /// grabbedTimer runs out.
    /// </summary>
    public Rigidbody rb;
    public PhotonView photonView;
    public PhysGrabTransformSync photonTransformView;
    public PhysGrabImpactDetector impactDetector;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    public bool heldByLocalPlayer, isEnemy, isKinematic, isMaster, isPlayer, spawned;
    public float grabbedTimer, overrideKinematicTimer, timerAlterDeactivate;
    public float overrideGrabDisableTimer, overrideIndestructibleTimer, overrideZeroGravityTimer, overrideMassTimer, networkTrackerTimer;
    public float massOriginal = 1f;
    public Vector3 targetPos, prevTargetPos;
    public Quaternion targetRot = Quaternion.identity, prevTargetRot = Quaternion.identity;
    void Awake()
    {
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (rb) massOriginal = rb.mass;
        isMaster = SemiFunc.IsMasterClientOrSingleplayer();
    }
    void Update()
    {
        float dt = Time.deltaTime;
        grabbedTimer -= dt; timerAlterDeactivate -= dt; overrideGrabDisableTimer -= dt; overrideIndestructibleTimer -= dt; networkTrackerTimer -= dt;
        if (overrideKinematicTimer > 0f && (overrideKinematicTimer -= dt) <= 0f && rb) rb.isKinematic = isKinematic = false;
        if (overrideZeroGravityTimer > 0f && (overrideZeroGravityTimer -= dt) <= 0f && rb) rb.useGravity = true;
        if (overrideMassTimer > 0f && (overrideMassTimer -= dt) <= 0f && rb) rb.mass = massOriginal;
        if (grabbedTimer <= 0f) lastPlayerGrabbing = null;
    }
    // Plain physics step: a free body moves with its velocity, slowing down, above the ground plane (players move in PlayerController/PlayerTumble).
    void FixedUpdate()
    {
        if (!rb || rb.isKinematic || isPlayer || rb.linearVelocity.sqrMagnitude < 1e-6f) return;
        var p = rb.position + rb.linearVelocity * Time.deltaTime;
        rb.position = new Vector3(p.x, Mathf.Max(p.y, 0f), p.z);
        rb.linearVelocity *= 0.95f;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject() { if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(gameObject); else Destroy(gameObject); }
    public void NetworkTrackerOverride(float _time) => networkTrackerTimer = _time;
    /// <summary>
    /// Loops over a copy because each ReleaseObject removes that grabber from playerGrabbing.
    /// </summary>
    public void OverrideGrabDisable(float _time) { overrideGrabDisableTimer = _time; foreach (var g in playerGrabbing.ToArray()) if (g) g.ReleaseObject(photonView ? photonView.ViewID : 0, _time); }
    public void OverrideIndestructible(float _time) => overrideIndestructibleTimer = _time;
    public void OverrideKinematic(float _time) { overrideKinematicTimer = _time; if (rb) rb.isKinematic = isKinematic = _time > 0f; }
    public void OverrideMass(float _mass, float _time) { overrideMassTimer = _time; if (rb) rb.mass = _mass; }
    public void OverrideZeroGravity(float _time) { overrideZeroGravityTimer = _time; if (rb) rb.useGravity = _time <= 0f; }
    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.position = targetPos = prevTargetPos = _position;
        transform.rotation = targetRot = prevTargetRot = _rotation;
        if (rb) { rb.position = _position; rb.rotation = _rotation; rb.linearVelocity = Vector3.zero; }
    }
}

// The object's network transform sync (the game's own class, not PUN's): send rate and extrapolation overrides.
public partial class PhysGrabTransformSync : MonoBehaviour
{
    public int throttleDivisor = 1;
    public float extrapolateOverrideTimer;
    public void ThrottleDivisorSet(int _divisor) => throttleDivisor = _divisor;
    public void OverrideExtrapolate(float _time, float _amount) => extrapolateOverrideTimer = _time;
}

// The object's impact detector: whether a hit may break it.
public partial class PhysGrabImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
}
