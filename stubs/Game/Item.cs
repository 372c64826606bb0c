// Stand-in for the game's Item asset: an item's name, kind and the prefab spawned for it.
using UnityEngine;

public partial class Item : ScriptableObject
{
    public string itemName = "", itemNameLocalized;
    public SemiFunc.itemType itemType;
    public bool disabled;
    public PrefabRef prefab;
}
