// Stand-in for the game's PhysGrabber (the player's grab beam): a ray from the camera picks a PhysGrabObject, held in front while the grab key is down.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabber : MonoBehaviour
{
    /// <summary>
    /// While the grab key is held, RayCheck picks an object only if none is grabbed, and the object
    /// is then set at the hit distance in front of the camera. Releasing starts grabDisableTimer,
    /// which blocks new grabs.
    /// </summary>
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedPhysGrabObject;
    public bool grabbed;
    public float grabRange = 4f, grabStrength = 1f, grabDistance;
    public float grabStrengthOverride, grabStrengthOverrideTimer, grabDisableTimer;
    void Update()
    {
        if (grabStrengthOverrideTimer > 0f) grabStrengthOverrideTimer -= Time.deltaTime;
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (!playerAvatar || !playerAvatar.isLocal) return;
        bool held = SemiFunc.InputHold(InputKey.Grab) && !playerAvatar.isDisabled && grabDisableTimer <= 0f;
        if (!held) { if (grabbed) ReleaseObject(0, 0f); return; }
        RayCheck(!grabbed);
        var o = grabbedPhysGrabObject;
        var cam = playerAvatar.localCamera ? playerAvatar.localCamera.transform : transform;
        if (o) o.transform.position = cam.position + cam.forward * grabDistance;
        else if (grabbed) ReleaseObject(0, 0f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RayCheck(bool _grab)
    {
        var cam = playerAvatar && playerAvatar.localCamera ? playerAvatar.localCamera.transform : transform;
        float max = Mathf.Min(10f, grabRange);
        if (!_grab || !Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, max)) return;
        var o = hit.collider ? hit.collider.GetComponentInParent<PhysGrabObject>() : null;
        if (!o || o.overrideGrabDisableTimer > 0f) return;
        grabbed = true; grabbedPhysGrabObject = o; grabDistance = hit.distance;
        o.playerGrabbing.Add(this); o.lastPlayerGrabbing = playerAvatar; o.grabbedTimer = 0.5f;
        o.heldByLocalPlayer = playerAvatar && playerAvatar.isLocal;
    }
    public void OverrideGrabStrength(float _strength, float _time) { grabStrengthOverride = _strength; grabStrengthOverrideTimer = _time; }
    public void OverrideGrabRelease(int _photonViewID, float _time) => ReleaseObject(_photonViewID, _time);
    public void ReleaseObject(int _photonViewID, float _disableTimer)
    {
        var o = grabbedPhysGrabObject;
        if (o) { o.playerGrabbing.Remove(this); if (o.playerGrabbing.Count == 0) o.heldByLocalPlayer = false; }
        grabbed = false; grabbedPhysGrabObject = null; grabDisableTimer = _disableTimer;
    }
}
