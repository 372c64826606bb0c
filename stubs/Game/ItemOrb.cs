// Stand-in for the game's ItemOrb: an orb item with an effect radius.
using UnityEngine;

public partial class ItemOrb : MonoBehaviour
{
    public float orbRadius = 1f;
}
