/*
 * Moves the local player's camera behind and beside the eye for a third-person view, and keeps
 * aiming and grabbing consistent with that view. Late in each frame, a pose is built from the
 * unshifted eye plus a configured offset, pulled in by a sphere cast. The camera rig is shifted by
 * the difference, and an end-of-frame coroutine puts it back so the next frame's game code sees
 * the original position. The same per-frame pose feeds the aim ray and a helper transform handed
 * to the camera override. Patches also pin the crosshair, hold the body still while idle and swap
 * one grab-range constant.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HostToolkit;

internal static class ThirdPerson
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Distance;
    internal static ConfigEntry<float> Horizontal;
    internal static ConfigEntry<float> Vertical;
    internal static ConfigEntry<KeyCode> ToggleKey;

    internal static void Init(ConfigFile cfg)
    {
        // The AcceptableValueRange limits are attached to the entries, so out-of-range values set
        // through the config are clamped.
        Enabled = cfg.Bind("5.第三人称", "启用", false, "第三人称开关，所有玩家可用");
        Distance = cfg.Bind("5.第三人称", "距离", 3f, new ConfigDescription("相机后退距离，米", new AcceptableValueRange<float>(0.5f, 8f)));
        Horizontal = cfg.Bind("5.第三人称", "左右偏移", 0.55f, new ConfigDescription("负数向左，正数向右，米", new AcceptableValueRange<float>(-2f, 2f)));
        Vertical = cfg.Bind("5.第三人称", "上下偏移", 0.35f, new ConfigDescription("负数向下，正数向上，米", new AcceptableValueRange<float>(-1.5f, 2f)));
        ToggleKey = cfg.Bind("3.快捷键", "切换第三人称", KeyCode.F9, "自身 · 第三人称开关");
    }

    internal static void ResetDefaults()
    {
        // These values duplicate the defaults passed to Bind in Init, so the two must be changed
        // together.
        Enabled.Value = false; Distance.Value = 3f; Horizontal.Value = 0.55f; Vertical.Value = 0.35f;
    }

    internal static void Toggle()
    {
        Enabled.Value = !Enabled.Value;
        Ui.Toast(Localizer.Translate("第三人称") + "  " + (Enabled.Value ? Theme.C(Localizer.Translate("开"), Theme.Ok) : Theme.C(Localizer.Translate("关"), Theme.Grey)));
    }

    internal static bool Active
    {
        get
        {
            // Enabled is null until Init runs, so this reads false instead of throwing.
            if (Enabled == null || !Enabled.Value) return false;
            PlayerAvatar me = PlayerAvatar.instance;
            if (!me || !me.isLocal || me.deadSet || me.isDisabled || me.spectating) return false;
            if (!PlayerController.instance || !CameraPosition.instance || !CameraAim.Instance || !GameDirector.instance || !LevelGenerator.Instance) return false;
            if (!LevelGenerator.Instance.Generated || GameDirector.instance.currentState != GameDirector.gameState.Main || SemiFunc.MenuLevel()) return false;
            if (RecordingDirector.instance || CameraPosition.instance.overridePositionActive) return false;
            return true;
        }
    }

    internal static bool Moving
    {
        get
        {
            var as_ = PlayerController.instance;
            // Blocked input or an open UI also reports false, so BodyPre treats the player as idle
            // then and holds the body rotation.
            if (!as_ || Ui.Open || as_.InputDisableTimer > 0f || GameDirector.instance && GameDirector.instance.DisableInput) return false;
            return SemiFunc.InputMovement().sqrMagnitude > 0.001f;
        }
    }

    static bool EyePose( out Camera cam, out Vector3 eye, out Quaternion rot)
    {
        cam = Esp.GameCam();
        eye = Vector3.zero; rot = Quaternion.identity;
        if (!cam) return false;
        rot = cam.transform.rotation;
        // While the rig is shifted, the camera transform already includes the offset, so the saved
        // pre-shift eye is used to avoid applying the offset twice.
        eye = _applied && _rig ? _eyeBeforeOffset : cam.transform.position;
        return true;
    }

    // 唯一公式 三处注入读同一份 视线射线与视角同源 准星归正与此自洽
    static int _poseFrame = -1;
    /// <summary>
    /// Per-frame cache of the last Pose result, keyed by _poseFrame; setting that to -1 forces a
    /// fresh computation.
    /// </summary>
    static bool _poseOk;
    static Vector3 _posePos;
    static Quaternion _poseRot;

    internal static bool Pose(out Vector3 position, out Quaternion rotation)
    {
        // The cache is reused only within the same frame and only while the rig is unshifted;
        // ApplyRender and Restore reset _poseFrame.
        if (_poseFrame == Time.frameCount && !_applied)
        {
            position = _posePos; rotation = _poseRot; return _poseOk;
        }
        position = Vector3.zero; rotation = Quaternion.identity;
        if (!Active || !EyePose(out var cam, out var eye, out rotation))
        {
            // A failure is cached for the frame as well, so later callers in the same frame get
            // false without recomputing.
            _poseFrame = Time.frameCount; _poseOk = false; return false;
        }
        // Camera-space offset: x is right, y is up, negative z is behind. With the defaults (0.55,
        // 0.35, -3), the length is about 3.07 m.
        var offset = rotation * new Vector3(Horizontal.Value, Vertical.Value, -Distance.Value);
        var length = offset.magnitude;
        // Offsets of 0.01 m or less skip the obstruction test and are used as they are.
        if (length > 0.01f)
        {
            var dir = offset / length; var me = PlayerAvatar.instance;
            int vis = SemiFunc.LayerMaskGetVisionObstruct();
            float clip = length;
            // A 0.15 m sphere is cast from the eye along the offset. Hits at near-zero distance,
            // on the own avatar, or on any PlayerController or PlayerTumble are ignored.
            foreach (var hit in Physics.SphereCastAll(eye, 0.15f, dir, length, vis, QueryTriggerInteraction.Ignore))
            {
                if (!hit.collider || hit.distance <= 0.001f) continue;
                if (hit.collider.GetComponentInParent<PlayerAvatar>() == me) continue;
                if (hit.collider.GetComponentInParent<PlayerController>()) continue;
                if (hit.collider.GetComponentInParent<PlayerTumble>()) continue;
                // The nearest hit stops the camera 0.08 m short of the hit, but never closer than
                // 0.1 m to the eye: a hit at 1.0 gives 0.92, and a hit at 0.12 gives 0.1.
                clip = Mathf.Min(clip, Mathf.Max(0.1f, hit.distance - 0.08f));
            }
            offset = dir * clip;
        }
        position = eye + offset; _posePos = position; _poseRot = rotation; _poseOk = true;
        _poseFrame = Time.frameCount;
        return true;
    }

    internal static bool AimRay(out Ray ray)
    {
        ray = default;
        if (!Pose(out var position, out var rotation)) return false;
        var cam = Esp.GameCam();
        var dir = rotation * Vector3.forward;
        // The direction comes from the screen centre of the camera, with rotation forward as the
        // fallback. The origin is the pose, so the ray starts where the view does.
        if (cam) dir = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)).direction;
        ray = new Ray(position, dir);
        return true;
    }

    static Transform _aim;
    /// <summary>
    /// Lazily creates one hidden, persistent object and reuses it on every call. Returns null when
    /// inactive, which leaves AimPost's original result in place.
    /// </summary>
    internal static Transform AimTransform()
    {
        if (!AimRay(out var ray)) return null;
        if (!_aim)
        {
            var g = new GameObject("HostToolkit ThirdPerson Aim");
            g.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(g);
            _aim = g.transform;
        }
        _aim.SetPositionAndRotation(ray.origin, Quaternion.LookRotation(ray.direction, Vector3.up));
        return _aim;
    }

    static Transform _rig;
    static Vector3 _rigLocal;
    static bool _applied;
    static Vector3 _eyeBeforeOffset;
    static PlayerAvatar _shown;
    internal static void ApplyRender()
    {
        // Undoing any leftover shift first means the eye captured below is the game's own camera
        // position.
        Restore();
        if (!Active) { ReleaseVisuals(); return; }
        var cam = Esp.GameCam();
        var cp = CameraPosition.instance;
        if (!cam || !cp) return;
        // Captured in a LateUpdate with execution order 10000, so it runs after scripts with a
        // lower order.
        _eyeBeforeOffset = cam.transform.position;
        _applied = false;
        _poseFrame = -1;
        if (!Pose(out var position, out var rotation)) return;
        var player = PlayerAvatar.instance;
        // If the local avatar changed, the previous avatar's self-show override is cleared first.
        if (_shown != player) ReleaseVisuals();
        _shown = player;
        // Renewed every frame while active; ReleaseVisuals sets it to 0.
        if (player.playerAvatarVisuals) player.playerAvatarVisuals.ShowSelfOverride(0.2f);
        _rig = cp.transform; _rigLocal = _rig.localPosition;
        // _rigLocal is saved first so Restore can undo this world-space shift exactly.
        _rig.position += position - _eyeBeforeOffset;
        _applied = true;
    }

    internal static void Restore()
    {
        // Safe to call repeatedly: after the first call, _applied is false and nothing moves.
        if (_applied && _rig) _rig.localPosition = _rigLocal;
        _applied = false;
        _poseFrame = -1;
    }

    static void ReleaseVisuals()
    {
        if (_shown && _shown.playerAvatarVisuals) _shown.playerAvatarVisuals.ShowSelfOverride(0f);
        _shown = null;
    }

    internal static void Dispose()
    {
        Restore(); ReleaseVisuals();
        if (_aim) Object.Destroy(_aim.gameObject);
        _aim = null;
    }
}

/// <summary>
/// LateUpdate applies the shift, and the Start coroutine restores it after each frame's rendering.
/// Exceptions are logged at debug level so one bad frame does not stop later ones.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class ThirdPersonDriver : MonoBehaviour
{
    void LateUpdate()
    {
        try { ThirdPerson.ApplyRender(); }
        catch (System.Exception e) { Plugin.Log.LogDebug("[ThirdPerson] " + e.Message); }
    }

    // WaitForEndOfFrame 排渲染后 抢在下帧 LateUpdate 移动前复原 零帧漂移
    IEnumerator Start()
    {
        var wait = new WaitForEndOfFrame();
        // The same WaitForEndOfFrame instance is reused, and the loop runs for as long as the
        // component exists.
        while (true) { yield return wait; ThirdPerson.Restore(); }
    }

    void OnDestroy() { ThirdPerson.Dispose(); }
}

/// <summary>
/// Harmony patches that tie the player, camera, crosshair and grab ray to the third-person view.
/// </summary>
internal static class ThirdPersonPatches
{
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate"), HarmonyPrefix]
    static void BodyPre(PlayerController __instance, out Quaternion? __state)
    {
        __state = null;
        if (__instance != PlayerController.instance || !ThirdPerson.Active) return;
        if (__instance.playerAvatarScript.isTumbling) return;
        if (ThirdPerson.Moving) return;
        if (__instance.overrideDisableTurnTimer > 0f || __instance.overrideTurnRotationTimer > 0f) return;
        // The rotation is captured only for the local, active, non-tumbling, idle player with no
        // turn-override timers running; otherwise __state stays null.
        __state = __instance.transform.rotation;
    }

    [HarmonyPatch(typeof(PlayerController), "FixedUpdate"), HarmonyPostfix]
    static void BodyPost(PlayerController __instance, Quaternion? __state)
    {
        // Writing the captured rotation back undoes any turning FixedUpdate did, so the body stays
        // still while the camera orbits.
        if (__state.HasValue) __instance.transform.rotation = __state.Value;
    }

    [HarmonyPatch(typeof(PlayerLocalCamera), "GetOverrideTransform"), HarmonyPostfix]
    static void AimPost(PlayerLocalCamera __instance, ref Transform __result)
    {
        var me = PlayerAvatar.instance;
        // Applies only to the local player's own camera.
        if (!me || __instance != me.localCamera || !ThirdPerson.Active) return;
        var t = ThirdPerson.AimTransform();
        if (t) __result = t;
    }

    // 指针常随鼠标 视线射线却 camera.right/up 准星失位 强制移回准星
    [HarmonyPatch(typeof(Aim), "UpdateGrabCursorPosition"), HarmonyPrefix]
    static bool CrosshairCentre(Aim __instance)
    {
        if (!ThirdPerson.Active) return true;
        // Private fields are read through Traverse. Returning false skips the original, so the
        // cursor stays at its default position.
        var rt = Traverse.Create(__instance).Field("rect").GetValue<RectTransform>();
        var def = Traverse.Create(__instance).Field("defaultPosition").GetValue<Vector2>();
        if (rt) rt.anchoredPosition = def;
        return false;
    }

    [HarmonyPatch(typeof(PhysGrabber), "RayCheck"), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> RayCheckRange(IEnumerable<CodeInstruction> code)
    {
        bool done = false;
        foreach (var i in code)
        {
            // Only the first float constant equal to 10 is replaced, by a call to GrabMax that
            // pushes a float, so the stack is unchanged. If no such constant exists, the method is
            // left as it was.
            if (!done && i.opcode == OpCodes.Ldc_R4 && i.operand is float v && Mathf.Approximately(v, 10f))
            {
                done = true;
                i.opcode = OpCodes.Call;
                i.operand = AccessTools.Method(typeof(ThirdPersonPatches), nameof(GrabMax));
            }
            yield return i;
        }
    }

    /// <summary>
    /// Returns 10, matching the replaced constant, unless Self.InfGrabRange is set, in which case
    /// it returns 100000.
    /// </summary>
    static float GrabMax() => !Self.InfGrabRange ? 10f : 100000f;
}
