// Stand-in for the game's SpectateCamera (the camera of a dead local player): exists while spectating, can be placed.
using UnityEngine;

public partial class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    public float overridePositionTimer;
    void Awake() => instance = this;
    void Update() { if (overridePositionTimer > 0f) overridePositionTimer -= Time.deltaTime; }
    public void OverridePosition(Vector3 _position, float _time) { transform.position = _position; overridePositionTimer = _time; }
}
