// Stand-in for the game's CameraAim: holds the local player's aim rotation on its transform.
using UnityEngine;

public partial class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    void Awake() => Instance = this;
    public void SetPlayerAim(Quaternion _rotation, bool _setRotation) => transform.rotation = _rotation;
}
