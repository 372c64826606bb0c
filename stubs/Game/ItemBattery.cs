// Stand-in for the game's ItemBattery: a charge from 0 to 100 that drains while the item is switched on.
using UnityEngine;

public partial class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public ItemAttributes itemAttributes;
    ItemToggle toggle;
    void Start() { if (!itemAttributes) itemAttributes = GetComponent<ItemAttributes>(); toggle = GetComponent<ItemToggle>(); }
    void Update() { if (toggle && toggle.toggleState) batteryLife = Mathf.Max(0f, batteryLife - 2f * Time.deltaTime); }
    public void SetBatteryLife(int _batteryLife) => batteryLife = Mathf.Clamp(_batteryLife, 0, 100);
}
