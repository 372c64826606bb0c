/*
 * Lays a zero-gravity look over the local player's own tumble body while a config switch is on.
 * Init must run first, because On and Key stay null until it binds them. Tick then flips the
 * switch when the hotkey is pressed and renews a 0.2-second override on each call. ResetAll
 * cancels the override at once, through the body that Tick last renewed.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HostToolkit;

/// <summary>
/// 零重力法杖特效：给自己的身体挂上零重力的蓝色观感。人没在翻滚，所以不会漂浮，也不影响别的东西。
/// </summary>
internal static class ZgFx
{
    internal static ConfigEntry<bool> On;
    internal static ConfigEntry<KeyCode> Key;
    static PhysGrabObject _body;   // 正挂着特效的身体

    internal static void Init(ConfigFile cfg)
    {
        On = cfg.Bind("10.特效", "零重力法杖特效", false, "身上飘着蓝色的零重力特效，只是观感，所有玩家可用");
        Key = cfg.Bind("10.特效", "零重力法杖特效快捷键", KeyCode.None, "按一下开，再按一下关");
    }

    internal static void ResetDefaults()
    {
        On.Value = false;
        Key.Value = KeyCode.None;
    }

    internal static void Tick()
    {
        if (Key.Value != KeyCode.None && Input.GetKeyDown(Key.Value) && !Fun.Typing())
        {
            On.Value = !On.Value;
            Ui.Toast(L.T("零重力法杖特效") + "  " + (On.Value ? Theme.C(L.T("开"), Theme.Ok) : Theme.C(L.T("关"), Theme.Grey)));
        }
        var me = PlayerAvatar.instance;
        // The body is null when the switch is off, when there is no local avatar, after death, or
        // when the avatar has no tumble.
        var body = On.Value && me && !me.deadSet && me.tumble ? me.tumble.physGrabObject : null;
        // 短时长每帧续上：关掉后不再续，0.2 秒内自然消失
        if (!body) { _body = null; return; }
        body.OverrideZeroGravity(0.2f);
        _body = body;
    }

    /// <summary>立刻撤掉特效（离开房间、卸载插件时）。</summary>
    internal static void ResetAll()
    {
        if (_body) _body.OverrideZeroGravity(0f);
        _body = null;
    }
}
