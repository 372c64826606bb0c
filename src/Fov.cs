/*
 * Optional field-of-view override. Init binds an on/off switch and a degree value limited to
 * 30–120, and ResetDefaults turns it off and loads GameDefault. When on, Apply writes the value to
 * every camera CameraZoom holds, except while spectating or on a menu level.
 */
using BepInEx.Configuration;
using HarmonyX = HarmonyLib.Harmony;

namespace HostToolkit;

internal static class Fov
{
    internal static ConfigEntry<bool> On;
    internal static ConfigEntry<float> Value;

    internal static void Init(ConfigFile cfg)
    {
        On = cfg.Bind("8.视野", "启用", false, "自己调视野，所有玩家可用");
        Value = cfg.Bind("8.视野", "视野", 70f,
            new ConfigDescription("度。「默认」按钮会回到游戏原版的默认视野",
                new AcceptableValueRange<float>(30f, 120f)));
    }

    internal static float GameDefault()
    {
        var cz = CameraZoom.Instance;
        return cz && cz.playerZoomDefault > 1f ? cz.playerZoomDefault : 70f;
    }

    internal static void ResetDefaults()
    {
        On.Value = false;
        Value.Value = GameDefault();
    }

    internal static void Apply()
    {
        if (!On.Value) return;
        var cz = CameraZoom.Instance;
        if (!cz || cz.cams == null) return;
        if (SpectateCamera.instance || SemiFunc.MenuLevel()) return;
        // live is the game's current zoom offset from its own default. E.g. zoomFinal 80 with
        // default 70 adds +10, so a 90° setting becomes 100°, clamped to 5–150.
        var live = cz.zoomFinal - cz.playerZoomDefault;
        var fov = UnityEngine.Mathf.Clamp(Value.Value + live, 5f, 150f);
        foreach (var c in cz.cams)
            if (c) c.fieldOfView = fov;
    }
}
