/*
 * BepInEx entry point that binds every setting, applies language and theme, loads stored data,
 * installs the Harmony patch classes and adds driver components. Each Update it subscribes to
 * Photon events once the client exists, handles the menu and third-person keys, and ticks the
 * subsystems in a fixed order. While the menu is open, the cursor is freed again in Update,
 * LateUpdate and OnGUI because the game keeps relocking it. OnDestroy unsubscribes, unloads and
 * unpatches. ReflectionHelper gives cached, exception-free field and property reads.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

[BepInPlugin(Guid, "HostToolkit 房间管理", "1.0.7")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Used both as the BepInEx plugin id and as the prefix of the Harmony id.
    /// </summary>
    public const string Guid = "com.branonix.repo.hosttoolkit";
    internal static BepInEx.Logging.ManualLogSource Log;
    internal static ConfigEntry<KeyCode> MenuKey, FireKey;
    internal static ConfigEntry<float> UiScale, EspDistance;
    internal static ConfigEntry<bool> EspOn;
    internal static ConfigEntry<bool>[] EspKinds;
    internal static ConfigEntry<string>[] EspColors;
    internal static ConfigEntry<int> BackupMax, WipeMode, ThemeIndex;
    internal static ConfigEntry<string> Language;

    HarmonyLib.Harmony _harmony;
    bool _eventHooked;
    /// <summary>
    /// Unscaled time of the last logged error, used by LogOnce.
    /// </summary>
    static float _lastErr;
    internal static Plugin Instance;

    void Awake()
    {
        Log = Logger;
        Instance = this;
        MenuKey = Config.Bind("1.常规", "菜单键", KeyCode.F6, "呼出房间管理界面");
        UiScale = Config.Bind("1.常规", "界面缩放", 0f, "0 = 按屏幕分辨率自动；也可以填 0.8 ~ 2");
        Language = Config.Bind("1.常规", "语言", "zh", "zh / en / ja / ko / vi");
        ThemeIndex = Config.Bind("1.常规", "配色", 0, "0 深色 1 浅色 2 午夜蓝 3 森林绿 4 樱花粉 5 琥珀橙 6 紫罗兰 7 纯黑");
        Localizer.Set(Array.IndexOf(Localizer.Codes, Language.Value));
        Theme.Apply(ThemeIndex.Value);
        // Clears the name caches and ESP state so text is rebuilt in the new language.
        Localizer.Changed = () => { Names.ClearCache(); Admin.ClearNameCache(); VisualEsp.Invalidate(); };
        // 设置文件手动改了也要生效
        Language.SettingChanged += (_, _) => WatchdogMenu.RequestLang(Array.IndexOf(Localizer.Codes, Language.Value));
        // Edits made in the settings file go through WatchdogMenu requests instead of being
        // applied here.
        ThemeIndex.SettingChanged += (_, _) => WatchdogMenu.RequestTheme(ThemeIndex.Value);
        EspOn = Config.Bind("2.透视", "总开关", true, "");
        EspDistance = Config.Bind("2.透视", "最远距离", 120f, "米");
        EspKinds = new ConfigEntry<bool>[VisualEsp.KindNames.Length];
        // Each ESP kind starts enabled except index 2.
        for (int i = 0; i < VisualEsp.KindNames.Length; i++) EspKinds[i] = Config.Bind("2.透视", VisualEsp.KindNames[i], i != 2, "");
        FireKey = Config.Bind("3.快捷键", "发射武器子弹", KeyCode.G, "自身 · 发射所选武器的子弹");
        // The range limits the value to 0..2.
        WipeMode = Config.Bind("4.存档", "全员阵亡后", 0, new ConfigDescription("0 进竞技场，然后回大厅；1 进竞技场，然后自动重启关卡；2 跳过竞技场，直接重启关卡。不管选哪个，存档都不会被删", new AcceptableValueRange<int>(0, 2)));
        BackupMax = Config.Bind("4.存档", "手动备份保留数量", 5, new ConfigDescription("每个存档最多保留几个手动备份，超出时删最旧的", new AcceptableValueRange<int>(1, 30)));
        // Fixed at 10, so VisualEsp.ColorNames and DefaultColors must each have at least 10
        // entries.
        EspColors = new ConfigEntry<string>[10];
        for (int i = 0; i < 10; i++)
            EspColors[i] = Config.Bind("2.透视", "颜色-" + VisualEsp.ColorNames[i], VisualEsp.ColorHex(VisualEsp.DefaultColors[i]), "RRGGBB");
        // Runs after the colour entries are bound so it can read them.
        VisualEsp.LoadColors();
        Keys.Init(Config);
        ThirdPerson.Init(Config);
        Watchdog.Init(Config);
        Store.Load(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "HostToolkit"));
        Self.Load();
        // The random suffix makes the Harmony id unique per instance, so UnpatchSelf removes only
        // these patches.
        _harmony = new HarmonyLib.Harmony(Guid + "." + System.Guid.NewGuid().ToString("N"));
        foreach (var t in new[] { typeof(Patches), typeof(SavePatches), typeof(ThirdPersonPatches), typeof(WatchdogPatches) })
        {
            // Each class is patched on its own, so one failing class is logged and the others
            // still load.
            try { _harmony.PatchAll(t); }
            catch (Exception ex) { Log.LogError("补丁 " + t.Name + " 加载失败: " + ex.Message); }
        }
        gameObject.AddComponent<ThirdPersonDriver>();
        gameObject.AddComponent<WatchdogDriver>();
        Log.LogInfo(string.Format("HostToolkit v{0} 已加载。共享主机 {1} 人，封禁 {2} 人。按 {3} 打开界面。", "1.0.7", Store.Grants.Count, Store.Bans.Count, MenuKey.Value));
    }

    void HookEvents()
    {
        // NetworkingClient can be null early on, so this is retried every frame; the flag stops a
        // second subscription.
        if (_eventHooked || PhotonNetwork.NetworkingClient == null) return;
        PhotonNetwork.NetworkingClient.EventReceived += Net.OnEvent;
        _eventHooked = true;
    }

    void Update()
    {
        try
        {
            HookEvents();
            // While Keys.Capturing is set, the menu and Escape keys are ignored so the pressed key
            // goes to the capture. Escape only closes the menu when the menu key wasn't pressed
            // this frame.
            if (Keys.Capturing == null)
            {
                if (MenuKey.Value != KeyCode.None && Input.GetKeyDown(MenuKey.Value)) SetOpen(!WatchdogMenu.Open);
                else if (WatchdogMenu.Open && Input.GetKeyDown(KeyCode.Escape)) SetOpen(false);
            }
            Keys.Tick();
            // Skipped while a key is being captured or text is being typed.
            if (ThirdPerson.ToggleKey.Value != KeyCode.None && Keys.Capturing == null && !Keys.Typing() && Input.GetKeyDown(ThirdPerson.ToggleKey.Value))
                ThirdPerson.Toggle();
            // The input blocks last 0.15 s, so they are renewed every frame the menu is open and
            // lapse shortly after it closes.
            if (WatchdogMenu.Open) MenuInputTick();
            // Ticks share one try block, so an exception skips every later tick for that frame.
            Watchdog.Tick();
            Net.Tick();
            Net.FastTick();
            Net.LocalEffectsTick();
            Admin.Tick();
            Self.Tick();
            Fire.Tick();
        }
        catch (Exception ex) { LogOnce(ex); }
    }

    internal static void MenuInputTick()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        var input = InputManager.instance;
        if (input)
        {
            // Disables aiming and the keys in _blockKeys for 0.15 s each call.
            input.DisableAiming(0.15f);
            input.DisableControlsSpecific(0.15f, _blockKeys);
        }
    }

    // 菜单打开时屏蔽的游戏按键
    static readonly List<InputKey> _blockKeys = new List<InputKey>
    {
        InputKey.Forward, InputKey.Backward, InputKey.Left, InputKey.Right,
        InputKey.Sprint, InputKey.Tumble, InputKey.Crouch,
        InputKey.Reload, InputKey.RightMouse, InputKey.SwitchSpectateMode,
        InputKey.EquippableDrop, InputKey.EquippableUse,
        InputKey.EquippableSlot1, InputKey.EquippableSlot2, InputKey.EquippableSlot3, InputKey.EquippableSlot4,
        InputKey.MainInteract, InputKey.MainUse, InputKey.Escape
    };

    // 把运行中的功能和各项设置一起退回默认值
    internal static void ResetConfigDefaults()
    {
        Self.Defaults();
        ThirdPerson.ResetDefaults();
        Keys.ResetDefaults();
        // Assigning the value fires SettingChanged, so the theme change goes through RequestTheme.
        // Language is not reset here.
        ThemeIndex.Value = 0;
        UiScale.Value = Convert.ToSingle(UiScale.DefaultValue);
        EspOn.Value = Convert.ToBoolean(EspOn.DefaultValue);
        EspDistance.Value = Convert.ToSingle(EspDistance.DefaultValue);
        foreach (var kind in EspKinds) kind.Value = Convert.ToBoolean(kind.DefaultValue);
        foreach (var color in EspColors) color.Value = Convert.ToString(color.DefaultValue);
        // Reloads so the reset colours take effect right away.
        VisualEsp.LoadColors();
    }

    internal static bool SaveAllConfig()
    {
        // Both saves are always attempted, and either failing returns false. Instance is set in
        // Awake, so this needs Awake to have run.
        bool ok = Self.Save();
        try { Instance.Config.Save(); } catch { ok = false; }
        return ok;
    }

    internal static void SetOpen(bool open)
    {
        WatchdogMenu.Open = open;
        // Opening applies the input blocks at once instead of waiting a frame.
        if (open) { MenuInputTick(); return; }
        ReleaseCursor();
    }

    // 关菜单时立刻把鼠标还给游戏；主菜单和大厅菜单里不锁定鼠标
    internal static void ReleaseCursor()
    {
        Cursor.visible = false;
        bool menu = false;
        // If the menu check throws, the game is treated as in play and the cursor is locked.
        try { menu = SemiFunc.IsMainMenu() || SemiFunc.RunIsLobbyMenu(); } catch { }
        if (!menu) Cursor.lockState = CursorLockMode.Locked;
    }

    // 有些界面（如失败载入）会在 Update 之后继续把鼠标锁回去，这里最后压一次
    void LateUpdate()
    {
        // LateUpdate runs after every Update, so this overrides relocking done earlier in the
        // frame.
        if (WatchdogMenu.Open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }

    void OnGUI()
    {
        // lockState 每帧可能被游戏改回 Locked；在 imgui Repaint 事件时再放开一次
        if (WatchdogMenu.Open && Event.current.type == EventType.Repaint)
        { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        // IMGUI draws in call order, so the menu is painted over the ESP.
        try { VisualEsp.Draw(); WatchdogMenu.Draw(); }
        catch (Exception ex) { LogOnce(ex); }
    }

    static void LogOnce(Exception ex)
    {
        // Logs at most one error per 5 s and drops the rest. With errors at 6 s, 8 s and 12 s,
        // only 6 and 12 are logged. Because _lastErr starts at 0, errors in the first 5 s are not
        // logged.
        if (Time.unscaledTime - _lastErr > 5f) { _lastErr = Time.unscaledTime; Log.LogError(ex); }
    }

    void OnDestroy()
    {
        // Each step has its own try so one failure doesn't stop the rest.
        try { if (_eventHooked && PhotonNetwork.NetworkingClient != null) PhotonNetwork.NetworkingClient.EventReceived -= Net.OnEvent; } catch { }
        try { Self.OnUnload(); } catch { }
        try { _harmony?.UnpatchSelf(); } catch { }
        if (WatchdogMenu.Open) SetOpen(false);
    }
}

// 统一反射：拿不到就返回 null，绝不抛异常
internal static class ReflectionHelper
{
    const System.Reflection.BindingFlags BF = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
    /// <summary>
    /// Keyed by runtime type and name, and misses are stored as null too, so absent members are
    /// looked up only once.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<Tuple<Type, string>, System.Reflection.MemberInfo> _m = new System.Collections.Generic.Dictionary<Tuple<Type, string>, System.Reflection.MemberInfo>();

    static System.Reflection.MemberInfo Find(Type t, string name)
    {
        var key = Tuple.Create(t, name);
        System.Reflection.MemberInfo mi;
        if (_m.TryGetValue(key, out mi)) return mi;
        // A field wins over a property of the same name.
        mi = (System.Reflection.MemberInfo)t.GetField(name, BF) ?? t.GetProperty(name, BF);
        _m[key] = mi;
        return mi;
    }

    public static object Get(object o, string name)
    {
        if (o == null) return null;
        try
        {
            var mi = Find(o.GetType(), name);
            // Static fields are read with a null target.
            if (mi is System.Reflection.FieldInfo f) return f.GetValue(f.IsStatic ? null : o);
            // Write-only properties return null.
            if (mi is System.Reflection.PropertyInfo pr) return pr.CanRead ? pr.GetValue(o) : null;
        }
        catch { }
        return null;
    }

    public static object Call(object o, string name)
    {
        if (o == null) return null;
        // Finds only parameterless methods and isn't cached. Void methods and any failure both
        // return null.
        try { return o.GetType().GetMethod(name, BF, null, Type.EmptyTypes, null)?.Invoke(o, null); }
        catch { return null; }
    }

    public static string Clean(string name)
    {
        if (string.IsNullOrEmpty(name)) return "?";
        // For example, "Cart(Clone) " becomes "Cart", and null or empty becomes "?".
        return name.Replace("(Clone)", "").Trim();
    }
}
