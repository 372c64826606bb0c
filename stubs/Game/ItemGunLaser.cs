// Stand-in for the game's laser gun: its beam carries a hurt collider.
using UnityEngine;

public partial class ItemGunLaser : MonoBehaviour
{
    public Beam semiLaser;
    public partial class Beam : MonoBehaviour { public HurtCollider hurtCollider; }
}
