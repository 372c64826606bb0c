// Stand-in for the game's CameraPosition: the camera rig position, which OverridePosition takes over for a while.
using UnityEngine;

public partial class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public bool overridePositionActive;
    float overrideTimer;
    void Awake() => instance = this;
    void Update() { if (overridePositionActive && (overrideTimer -= Time.deltaTime) <= 0f) overridePositionActive = false; }
    public void OverridePosition(Vector3 _position, float _time) { transform.position = _position; overrideTimer = _time; overridePositionActive = true; }
}
