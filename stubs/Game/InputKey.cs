// Stand-in for the game's InputKey: the game's named input actions.
public enum InputKey
{
    Movement, MoveForward, MoveBackward, MoveLeft, MoveRight, Jump, Crouch, Sprint, Tumble, Aim, AimTruck, Attack, LeftClick, Grab, Interact, InteractOrGrab,
    Push, Pull, Rotate, Tertiary, Inventory1, Inventory2, Inventory3, Map, Menu, MouseScroll, Ping, FlashlightAim, FlashlightFocus, FlashlightFocusOther,
    FlashlightToggle, UIToggleEmote, UIToggleInventory
}
