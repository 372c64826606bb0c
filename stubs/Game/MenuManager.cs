// Stand-in for the game's MenuManager (menu sounds and effects): a click effect plays nothing.
using UnityEngine;

public partial class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Tick }
    public static MenuManager instance;
    void Awake() => instance = this;
    public void MenuEffectClick(MenuClickEffectType _type, object _page = null, float _pitch = 1f, float _volume = 1f, bool _soundOnly = false, bool _dontUpdate = false) { }
}
