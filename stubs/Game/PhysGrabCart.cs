// Stand-in for the game's PhysGrabCart (pushable cart): a cart with the box transform items ride in.
using UnityEngine;

public partial class PhysGrabCart : MonoBehaviour
{
    public Transform inCart;
}
