// Stand-in for the game's PhysGrabHinge (doors and lids): open/closed state, an impulse opens it.
using UnityEngine;

public partial class PhysGrabHinge : MonoBehaviour
{
    public bool broken, closed = true, dead;
    public float closeDisableTimer;
    void Update() { if (closeDisableTimer > 0f) closeDisableTimer -= Time.deltaTime; }
    public void OpenImpulse() => closed = false;
}
