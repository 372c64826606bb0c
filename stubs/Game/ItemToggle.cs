// Stand-in for the game's ItemToggle: the item's on/off switch (a gun fires when it is switched on).
using UnityEngine;

public partial class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID = -1;
    public void ToggleItem(bool _toggle, int _player = -1) { toggleState = _toggle; playerTogglePhotonID = _player; }
}
