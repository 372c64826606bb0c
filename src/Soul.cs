/*
 * Lets the local player's view fly free while the body stays where it is. Init binds the keys.
 * Toggle seeds the private position _pos from the current camera and sets Active. While Active,
 * each Tick moves _pos from movement input, keeps it within 200 units of the body, writes it to
 * both CameraPosition and SpectateCamera, and blocks the body's inputs and turning. Bring moves
 * the body to _pos and then calls Stop, which only clears Active. Tick scales movement by
 * Time.deltaTime, so it runs once per frame.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace HostToolkit
{
    // 5.灵魂出窍：相机独立飞行，本体留在原地。
    // 本体的方向/跳跃等输入每帧屏蔽；相机走 CameraPosition / SpectateCamera 两条写入口。
    // 按键可把本体传到灵魂所在处。
    internal static class Soul
    {
        /// <summary>
        /// Null until Init runs, which is why Tick checks them before reading Value.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey, BringKey;
        internal static bool Active;
        /// <summary>
        /// Tick clamps this to 1..60 and doubles it while Aim is held. For example, 12 becomes 24
        /// units per second, or 0.4 per frame at 60 fps.
        /// </summary>
        internal static float Speed = 12f;
        /// <summary>
        /// The soul's world position: Toggle seeds it, Tick moves it and Bring reads it.
        /// </summary>
        private static Vector3 _pos;
        /// <summary>
        /// Inputs handed to DisableControlsSpecific on every Tick while Active, so the body ignores
        /// them while the camera flies.
        /// </summary>
        private static readonly List<InputKey> Block = new List<InputKey>
        {
            InputKey.Movement, InputKey.Jump, InputKey.Crouch, InputKey.Aim, InputKey.Tumble, InputKey.Sprint,
        };

        internal static void Init(ConfigFile cfg)
        {
            ToggleKey = cfg.Bind("5.灵魂出窍", "开关", KeyCode.O, "本体留在原地，视角飞出去");
            BringKey  = cfg.Bind("5.灵魂出窍", "本体传送到灵魂", KeyCode.L, "");
        }

        internal static void Tick()
        {
            // Hotkeys are ignored while Keys reports typing or a key capture, so text entry cannot
            // toggle the mode.
            bool typing = Keys.Capturing != null || Keys.Typing();
            if (!typing)
            {
                // The toggle key wins. Bring is only checked when toggle was not pressed this
                // frame and the mode is already Active.
                if (ToggleKey != null && ToggleKey.Value != KeyCode.None && Input.GetKeyDown(ToggleKey.Value)) Toggle();
                else if (Active && BringKey != null && BringKey.Value != KeyCode.None && Input.GetKeyDown(BringKey.Value)) Bring();
            }
            if (!Active) return;

            var inst = PlayerController.instance;
            var ava = PlayerAvatar.instance;
            // A missing or dead avatar ends the mode rather than leaving the camera detached.
            if (!inst || !ava || ava.deadSet) { Stop(); return; }

            Quaternion aim = CameraAim.Instance ? CameraAim.Instance.transform.rotation : Quaternion.identity;
            InputManager im = InputManager.instance;
            Vector3 input = Vector3.zero;
            if (im)
            {
                // Movement follows the camera's full rotation, so pressing forward while looking
                // down also descends. Without a CameraAim, the identity rotation makes forward
                // world +Z.
                input = aim * Vector3.forward * im.GetMovementY() + aim * Vector3.right * im.GetMovementX();
                if (im.KeyHold(InputKey.Jump)) input += Vector3.up;
                else if (im.KeyHold(InputKey.Crouch)) input -= Vector3.up;
                // Aim doubles the flying speed, while Jump and Crouch add up and down on the line
                // above.
                float spd = Mathf.Clamp(Speed, 1f, 60f) * (im.KeyHold(InputKey.Aim) ? 2f : 1f);
                // Normalizing keeps diagonal plus vertical input at the same speed. The tiny
                // threshold skips motion when there is no input.
                if (input.sqrMagnitude > 0.0001f) _pos += input.normalized * (spd * Time.deltaTime);
                im.DisableControlsSpecific(0.1f, Block);
            }
            // 别飞出去几百米，半径随便定一个比渲染范围小的。
            Vector3 basepos = inst.transform.position;
            // The soul is pulled back onto a 200-unit sphere around the body. For example, with
            // the body at the origin and _pos at (300,0,0), _pos becomes (200,0,0).
            if (Vector3.Distance(_pos, basepos) > 200f) _pos = basepos + (_pos - basepos).normalized * 200f;

            // Both camera paths are written because either instance may be the one in use. The
            // short durations are re-sent each Tick, so they lapse once Active is cleared.
            if (CameraPosition.instance) CameraPosition.instance.OverridePosition(_pos, 0.05f);
            if (SpectateCamera.instance) SpectateCamera.instance.OverridePosition(_pos, 0.05f);
            inst.OverrideDisableTurn(0.1f);

            // 相机在本体外面，让本体照常显示。
            if (ava.playerAvatarVisuals) ava.playerAvatarVisuals.ShowSelfOverride(0.1f);
        }

        internal static void Toggle()
        {
            if (Active) { Stop(); return; }
            var ava = PlayerAvatar.instance;
            // Refuses while dead or disabled. In that case _pos and Active are left untouched.
            if (!ava || ava.deadSet || ava.isDisabled) { Ui.Toast(L.T("现在不能灵魂出窍")); return; }
            var dir = GameDirector.instance;
            Camera cam = dir ? dir.MainCamera : null;
            // The start point falls back from the main camera to CameraPosition, then to the
            // avatar itself.
            _pos = cam ? cam.transform.position : (CameraPosition.instance ? CameraPosition.instance.transform.position : ava.transform.position);
            Active = true;
            Ui.Toast(L.T("灵魂出窍：O 关闭，L 把本体传过来"));
        }

        internal static void Bring()
        {
            var inst = PlayerController.instance;
            var ava = PlayerAvatar.instance;
            if (!inst || !ava) { Stop(); return; }
            // Without a CameraAim, the body keeps its own facing.
            Quaternion aim = CameraAim.Instance ? CameraAim.Instance.transform.rotation : ava.transform.rotation;
            // The target is lifted by 0.1 above the soul's position.
            Vector3 target = _pos + Vector3.up * 0.1f;
            // A tumbling body is moved through its tumble physGrabObject's Teleport. Otherwise the
            // controller transform is set directly.
            if (ava.isTumbling && ava.tumble && ava.tumble.physGrabObject) ava.tumble.physGrabObject.Teleport(target, aim);
            else inst.transform.position = target;
            // Bring always ends the mode, so the view returns to the body.
            Stop();
        }

        internal static void Stop() { Active = false; }
    }
}
