// Stand-in for the game's PlayerLocalCamera (the local player's eyes): follows the avatar at eye height (not while the camera position is overridden); the aim transform is its own.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerLocalCamera : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float eyeHeight = 1.5f;
    void LateUpdate() { if (playerAvatar && !(CameraPosition.instance && CameraPosition.instance.overridePositionActive)) transform.position = playerAvatar.transform.position + Vector3.up * eyeHeight; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform GetOverrideTransform() => transform;
}
