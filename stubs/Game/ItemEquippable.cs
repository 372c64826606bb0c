// Stand-in for the game's ItemEquippable: whether the item sits in a player's inventory.
using UnityEngine;

public partial class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
}
