// Stand-in for the game's ItemAttributes: links a spawned item to its Item asset and grab object.
using UnityEngine;

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName = "";
    public PhysGrabObject physGrabObject;
    void Start() { if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>(); }
}
