// Stand-in for the game's ItemMelee: ForceSwing swings the weapon for a while.
using UnityEngine;

public partial class ItemMelee : MonoBehaviour
{
    public float swingTimer;
    void Update() { if (swingTimer > 0f) swingTimer -= Time.deltaTime; }
    public void ForceSwing(float _time) => swingTimer = _time;
}
