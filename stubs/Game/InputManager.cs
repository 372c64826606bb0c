// Stand-in for the game's InputManager: game actions read from keys (KeyHold raw; the game's own reads through SemiFunc honour the blocks), with timed blocks on movement, aiming and given actions.
using System.Collections.Generic;
using UnityEngine;

public partial class InputManager : MonoBehaviour
{
    /// <summary>
    /// Blocks are stored as Time.time deadlines, so each call replaces the last even if shorter;
    /// KeyHold ignores per-key blocks, while Held and both movement axes apply them.
    /// </summary>
    public static InputManager instance;
    static readonly Dictionary<InputKey, KeyCode> keys = new Dictionary<InputKey, KeyCode>
    {
        [InputKey.MoveForward] = KeyCode.W, [InputKey.MoveBackward] = KeyCode.S, [InputKey.MoveLeft] = KeyCode.A, [InputKey.MoveRight] = KeyCode.D,
        [InputKey.Jump] = KeyCode.Space, [InputKey.Crouch] = KeyCode.LeftControl, [InputKey.Sprint] = KeyCode.LeftShift, [InputKey.Tumble] = KeyCode.Q,
        [InputKey.Grab] = KeyCode.Mouse0, [InputKey.Aim] = KeyCode.Mouse1, [InputKey.Tertiary] = KeyCode.Mouse2, [InputKey.Interact] = KeyCode.E,
        [InputKey.Inventory1] = KeyCode.Alpha1, [InputKey.Inventory2] = KeyCode.Alpha2, [InputKey.Inventory3] = KeyCode.Alpha3, [InputKey.Map] = KeyCode.Tab,
        [InputKey.Menu] = KeyCode.Escape,
    };
    readonly Dictionary<InputKey, float> disabledUntil = new Dictionary<InputKey, float>();
    float movementUntil, aimingUntil;
    void Awake() => instance = this;
    public void DisableMovement(float _time) => movementUntil = Time.time + _time;
    public void DisableAiming(float _time) => aimingUntil = Time.time + _time;
    public void DisableControlsSpecific(float _time, List<InputKey> _keys) { foreach (var k in _keys) disabledUntil[k] = Time.time + _time; }
    public bool KeyHold(InputKey _key) => keys.TryGetValue(_key, out var k) && Input.GetKey(k);
    internal bool Blocked(InputKey _key) => disabledUntil.TryGetValue(_key, out var t) && Time.time < t;
    internal bool Held(InputKey _key) => KeyHold(_key) && !Blocked(_key);
    public float GetMovementX() => Time.time < movementUntil ? 0f : (Held(InputKey.MoveRight) ? 1f : 0f) - (Held(InputKey.MoveLeft) ? 1f : 0f);
    public float GetMovementY() => Time.time < movementUntil ? 0f : (Held(InputKey.MoveForward) ? 1f : 0f) - (Held(InputKey.MoveBackward) ? 1f : 0f);
}
