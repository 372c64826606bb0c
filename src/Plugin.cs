/*
 * This is the BepInEx entry point. Awake binds the config entries, turns language and theme
 * changes into UI requests, initialises the feature classes, applies the Harmony patch classes and
 * adds the driver components. After that, Update, LateUpdate and OnGUI drive the features every
 * frame; most ticks are wrapped by Guard so one failing feature does not stop the others, and
 * error logging is throttled by LogOnce. While the menu or AI overlay is open, the unlocked cursor
 * is written again in Update, LateUpdate and OnGUI, and game input is held off through
 * MenuInputTick. OnDestroy unhooks the Photon event handler, restores effects and unpatches.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace HostToolkit
{
    [BepInPlugin(Guid, "HostToolkit 房间管理", "1.3.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id also prefixes the Harmony instance id built in Awake.
        /// </summary>
        public const string Guid = "com.branonix.repo.hosttoolkit";
        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<float> UiScale;

        internal static ConfigEntry<bool> EspOn;
        /// <summary>
        /// These two arrays hold one entry per Esp.KindNames element, so index i of each belongs to
        /// the kind bound at index i.
        /// </summary>
        internal static ConfigEntry<float>[] EspKindDistance;
        internal static ConfigEntry<bool>[] EspKinds;
        /// <summary>
        /// There are exactly ten colour entries, stored as RRGGBB text and parsed by
        /// Esp.LoadColors.
        /// </summary>
        internal static ConfigEntry<string>[] EspColors;

        internal static ConfigEntry<KeyCode> FireKey;          // 发射所选武器的一发子弹（可在设置里重绑）

        internal static ConfigEntry<int> BackupMax;
        internal static ConfigEntry<bool> LogNotify;
        internal static ConfigEntry<int> WipeMode;             // 全员阵亡后：0 竞技场+大厅，1 竞技场+重启关卡，2 直接重启关卡
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<int> ThemeIndex;

        // 新界面
        internal static ConfigEntry<int> Ui2Theme;
        internal static ConfigEntry<bool> Ui2Sound;
        /// <summary>
        /// Both sizes are range-limited by their AcceptableValueRange, and ResetConfigDefaults
        /// restores them from DefaultValue.
        /// </summary>
        internal static ConfigEntry<float> Ui2W, Ui2H;

        /// <summary>
        /// The Harmony instance is held so that OnDestroy can call UnpatchSelf on it.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// This flag makes sure Net.OnEvent is added to EventReceived only once, and removed only
        /// if it was added.
        /// </summary>
        private bool _eventHooked;
        internal static Plugin Instance;

        void Awake()
        {
            Log = Logger;
            Instance = this;
            MenuKey = Config.Bind("1.常规", "菜单键", KeyCode.F6, "呼出房间管理界面");
            UiScale = Config.Bind("1.常规", "界面缩放", 0f, "0 = 按屏幕分辨率自动；也可以填 0.8 ~ 2");
            Language = Config.Bind("1.常规", "语言", "zh", "zh / en / ja / ko / vi");
            ThemeIndex = Config.Bind("1.常规", "配色", 0, "0 深色 1 浅色 2 午夜蓝 3 森林绿 4 樱花粉 5 琥珀橙 6 紫罗兰 7 纯黑");
            Ui2Theme = Config.Bind("1.常规", "全新界面配色", 4, "0 曜黑 1 晨雾 2 深空 3 松林 4 樱花 5 琥珀 6 紫罗兰 7 石墨 8 海浪 9 蜜桃 10 薄荷 11 极光");
            Ui2Sound = Config.Bind("1.常规", "点击音效", true, "点按钮和开关时的提示音，经典界面和测试版界面通用");
            Ui2W = Config.Bind("1.常规", "全新界面宽度", 1440f, new ConfigDescription("四角拖动缩放后自动记住", new AcceptableValueRange<float>(680f, 2400f)));
            Ui2H = Config.Bind("1.常规", "全新界面高度", 860f, new ConfigDescription("四角拖动缩放后自动记住", new AcceptableValueRange<float>(470f, 1600f)));
            // Array.IndexOf returns -1 for a language string that is not in L.Codes, and that -1
            // is passed on unchanged.
            L.Set(Array.IndexOf(L.Codes, Language.Value));
            Theme.Apply(ThemeIndex.Value);
            // When the language changes, names and ESP labels cached in the old language are
            // dropped so they are built again.
            L.Changed = () => { Names.ClearCache(); Admin.ClearNameCache(); Esp.Invalidate(); };
            // 配置变更（不论来自哪里）都转成界面的变更请求
            Language.SettingChanged += (_, __) => Ui.RequestLang(Array.IndexOf(L.Codes, Language.Value));
            ThemeIndex.SettingChanged += (_, __) => Ui.RequestTheme(ThemeIndex.Value);
            Ui2Theme.SettingChanged += (_, __) => Ui.RequestTheme2(Ui2Theme.Value);
            EspOn = Config.Bind("2.透视", "总开关", true);

            EspKindDistance = new ConfigEntry<float>[Esp.KindNames.Length];
            for (int i = 0; i < Esp.KindNames.Length; i++)
                EspKindDistance[i] = Config.Bind("2.透视", "距离-" + Esp.KindNames[i], 120f,
                    new ConfigDescription("米", new AcceptableValueRange<float>(5f, 500f)));

            EspKinds = new ConfigEntry<bool>[Esp.KindNames.Length];
            for (int i = 0; i < Esp.KindNames.Length; i++)
                EspKinds[i] = Config.Bind("2.透视", Esp.KindNames[i], i != 2);
            FireKey = Config.Bind("3.快捷键", "发射武器子弹", KeyCode.G, "自身 · 发射所选武器的子弹");
            WipeMode = Config.Bind("4.存档", "全员阵亡后", 0,
                new ConfigDescription("0 进竞技场，然后回大厅；1 进竞技场，然后自动重启关卡；2 跳过竞技场，直接重启关卡。不管选哪个，存档都不会被删",
                    new AcceptableValueRange<int>(0, 2)));
            BackupMax = Config.Bind("4.存档", "手动备份保留数量", 5,
                new ConfigDescription("每个存档最多保留几个手动备份，超出时删最旧的", new AcceptableValueRange<int>(1, 30)));
            LogNotify = Config.Bind("5.日志", "别人用功能时弹通知", true, "其他玩家使用模组功能时，屏幕顶部弹一条提示；可在工具 → 日志里开关");
            EspColors = new ConfigEntry<string>[10];
            // The loop reads Esp.ColorNames and Esp.DefaultColors directly by index, so both must
            // have at least ten entries. Each default colour is stored as hex text.
            for (int i = 0; i < 10; i++)
                EspColors[i] = Config.Bind("2.透视", "颜色-" + Esp.ColorNames[i], Esp.ColorHex(Esp.DefaultColors[i]), "RRGGBB");
            // The bound colour strings, including values already saved in the file, are parsed
            // here once all entries exist.
            Esp.LoadColors();

            Keys.Init(Config);   // 武器快捷键
            ThirdPerson.Init(Config);
            Watchdog.Init(Config);
            Fun.Init(Config);
            Fov.Init(Config);
            Vision.Init(Config);
            ZgFx.Init(Config);
            // Saved data comes from a HostToolkit folder under BepInEx's config path. The Grants
            // and Bans counts it loads appear in the log line at the end of Awake.
            Store.Load(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "HostToolkit"));
            Self.Load();
            Soul.Init(Config);

            // The random suffix makes the id unique to this load, so UnpatchSelf removes only this
            // instance's patches.
            _harmony = new Harmony(Guid + "." + System.Guid.NewGuid().ToString("N"));
            // Each patch class is applied on its own, so a class that fails to patch is logged and
            // the other classes still load.
            foreach (Type t in new[]{ typeof(Patches), typeof(SavePatches), typeof(ThirdPersonPatches), typeof(WatchdogPatches), typeof(DronePatches), typeof(AiPatches), typeof(WingPatches), typeof(FlapPatches) })
            {
                try { _harmony.PatchAll(t); }
                catch (Exception e) { Log.LogError("补丁 " + t.Name + " 加载失败: " + e.Message); }
            }
            gameObject.AddComponent<ThirdPersonDriver>();
            _harmony.PatchAll(typeof(LobbyPatches));
            gameObject.AddComponent<LobbyBrowser>();
            gameObject.AddComponent<WatchdogDriver>();
            Updater.CheckOnce(this);
            Ext.CheckAll(this);
            Log.LogInfo($"HostToolkit v1.3.1 已加载。共享主机 {Store.Grants.Count} 人，封禁 {Store.Bans.Count} 人。按 {MenuKey.Value} 打开界面。");
        }

        /// <summary>
        /// Update calls this every frame because NetworkingClient may not exist yet at startup. The
        /// flag stops it from subscribing twice.
        /// </summary>
        void HookEvents()
        {
            if (_eventHooked || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += Net.OnEvent;
            _eventHooked = true;
        }

        void Update()
        {
            try
            {
                HookEvents();
                // While Keys is capturing a new binding, the menu key and Escape are ignored so
                // the pressed key can be bound instead.
                bool keysCapturing = Keys.Capturing != null;
                if (!keysCapturing)
                {
                    if (MenuKey.Value != KeyCode.None && Input.GetKeyDown(MenuKey.Value)) SetOpen(!Ui.Open);
                    else if (Ui.Open && Input.GetKeyDown(KeyCode.Escape))
                    {
                        // 搜索在打字时先退出输入，再按一次才关窗
                        if (Ui.SearchTyping) Ui.ClearSearch(); else SetOpen(false);
                    }
                }
                Keys.Tick();
                Ui.TickStyle();

                // 没在捕获快捷键、也没在打字时才响应快捷键
                bool canHotkey = Keys.Capturing == null && !Keys.Typing();
                if (ThirdPerson.ToggleKey.Value != KeyCode.None && canHotkey && Input.GetKeyDown(ThirdPerson.ToggleKey.Value))
                    ThirdPerson.Toggle();
                // Game input has to be suppressed again every frame while the menu is open,
                // because MenuInputTick only disables controls for a short time.
                if (Ui.Open) MenuInputTick();

                // AI 球按住 ALT 临时呼出（左右两边都算）
                if (!Ui.Open && !Ai.OverlayOpen && Ai.S.Ball &&
                    (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                { AiBall.Alt = true; MenuInputTick(); }
                else if (AiBall.Alt) { AiBall.Alt = false; if (!Ui.Open && !Ai.OverlayOpen) ReleaseCursor(); }

                // Each feature tick is guarded separately, so an exception in one is logged and
                // the remaining ticks still run this frame.
                Guard(Fun.Tick);
                Guard(Watchdog.Tick);
                Guard(Fun.HostTick);
                Guard(Net.Tick);
                Guard(Net.FastTick);
                Guard(Net.LocalEffectsTick);
                Guard(Admin.Tick);
                Guard(Self.Tick);
                Guard(GhostFx.Tick);
                Guard(Soul.Tick);
                Guard(Eyes.Tick);
                Guard(ZgFx.Tick);
                Guard(Fire.Tick);
                Guard(Warm.Tick);

                Guard(Ai.Tick);
                // AI 界面打开时也喂一次“游戏菜单层”，不然球在屏幕上点了没反应
                if (Ai.OverlayOpen && !Ui.Open) MenuInputTick();
            }
            catch (Exception e) { LogOnce(e); }
        }

        /// <summary>
        /// Guard runs one action and sends any exception to the throttled logger instead of letting
        /// it escape.
        /// </summary>
        static void Guard(Action a) { try { a(); } catch (Exception e) { LogOnce(e); } }

        // 菜单里真的不要任何输入
        internal static void MenuInputTick()
        {
            // The cursor is forced free on every call, not only when the menu opens.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (InputManager.instance)
            {
                // Aiming and the listed controls are disabled for 0.15 s per call. Callers must
                // repeat the call each frame, otherwise game input comes back about 0.15 s after
                // the last call.
                InputManager.instance.DisableAiming(0.15f);
                InputManager.instance.DisableControlsSpecific(0.15f, _blockKeys);
            }
        }

        /// <summary>
        /// These are the game actions held off while a menu layer is open, including Menu itself so
        /// the game's own pause menu does not open over the toolkit.
        /// </summary>
        static readonly List<InputKey> _blockKeys = new List<InputKey>
        {
            InputKey.MoveLeft, InputKey.MoveRight, InputKey.MoveForward, InputKey.MoveBackward,
            InputKey.Jump, InputKey.InteractOrGrab, InputKey.Attack, InputKey.Map,
            InputKey.FlashlightAim, InputKey.FlashlightToggle, InputKey.FlashlightFocus,
            InputKey.FlashlightFocusOther, InputKey.UIToggleEmote, InputKey.UIToggleInventory,
            InputKey.Ping, InputKey.MouseScroll, InputKey.AimTruck, InputKey.LeftClick, InputKey.Menu
        };

        // 恢复到插件刚加载的状态
        internal static void ResetConfigDefaults()
        {
            // Each feature resets its own settings first, and then the general, UI and ESP entries
            // are written back.
            Self.Defaults();
            ThirdPerson.ResetDefaults();
            Keys.ResetDefaults();
            ThemeIndex.Value = 0; Ui2Theme.Value = 0; Ui2Sound.Value = true; Ui2W.Value = (float)Ui2W.DefaultValue; Ui2H.Value = (float)Ui2H.DefaultValue; UiScale.Value = (float)UiScale.DefaultValue;
            EspOn.Value = (bool)EspOn.DefaultValue;
            for (int i = 0; i < EspKindDistance.Length; i++) EspKindDistance[i].Value = (float)EspKindDistance[i].DefaultValue;
            foreach (var e in EspKinds) e.Value = (bool)e.DefaultValue;
            foreach (var e in EspColors) e.Value = (string)e.DefaultValue;
            // The ESP colours are parsed again so the reset hex strings take effect.
            Esp.LoadColors();
        }
        /// <summary>
        /// Both Self.Save and Config.Save are always attempted. The result is false if Self.Save
        /// reports failure or Config.Save throws.
        /// </summary>
        internal static bool SaveAllConfig()
        {
            bool ok = Self.Save();
            try { Instance.Config.Save(); } catch { ok = false; }
            return ok;
        }
        internal static void SetOpen(bool open)
        {
            // Ui.Open is set before the open and close callbacks run, so they already see the new
            // state.
            Ui.Open = open;
            if (open) { Ui.OnOpened(); MenuInputTick(); }
            else
            {
                Ui.OnClosed();
                // Closing the menu also collapses the AI window and hands the cursor back to the
                // game.
                Ai.CollapseThinking();   // 菜单一关就收起 AI 窗口
                ReleaseCursor();
            }
        }
        /// <summary>
        /// This only frees the cursor. It does not block game controls the way MenuInputTick does.
        /// </summary>
        internal static void EnterAiInput()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal static void ReleaseCursor()
        {
            // The cursor is always hidden. It is only locked outside the main menu and lobby menu,
            // and if either check throws it is locked.
            Cursor.visible = false;
            // 主菜单和大厅菜单里不锁定指针
            bool lobby = false; try { lobby = SemiFunc.IsMainMenu() || SemiFunc.RunIsLobbyMenu(); } catch { }
            if (!lobby) Cursor.lockState = CursorLockMode.Locked;
        }

        // 菜单里兜底：非锁定光标每帧再写一次，把某个组件刚发的锁定请求顶回去
        void LateUpdate()
        {
            // LateUpdate runs after every Update, so writing the cursor state here overrides any
            // lock set earlier in the same frame.
            if (Ui.Open || Ai.OverlayOpen || AiBall.Alt || AiBall.Dragging) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // 视野、去雾/亮度和娱乐特效在游戏自己的相机更新之后再写
            Guard(Fov.Apply); Guard(Vision.Apply); Guard(Fun.LateVisual);
        }

        // 渲染时也兜底：菜单里每次重绘补一次未锁定
        void OnGUI()
        {
            // The cursor is also freed during Repaint events, which covers lock requests made
            // after LateUpdate.
            if (Ui.Open || Ai.OverlayOpen || AiBall.Alt || AiBall.Dragging)
            { if (Event.current.type == EventType.Repaint) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
            // These four draw calls share one try block, so an exception in one skips the draws
            // after it for that event.
            try { Fun.DrawVoidOverlay(); Esp.Draw(); Warm.GuiTick(); Ui.Draw(); }
            catch (Exception e) { LogOnce(e); }
        }

        static float _lastErr;
        /// <summary>
        /// At most one error is logged per 5 s of unscaled time. For example, errors at 10.0 s and
        /// 12.0 s log only the first; one at 15.1 s is logged again.
        /// </summary>
        static void LogOnce(Exception ex) { if (Time.unscaledTime - _lastErr > 5f) { _lastErr = Time.unscaledTime; Log.LogError(ex); } }

        /// <summary>
        /// Cleanup is split into separate try blocks, so a failure in one group does not skip the
        /// event unhook or the unpatch.
        /// </summary>
        void OnDestroy()
        {
            try { if (_eventHooked && PhotonNetwork.NetworkingClient != null) PhotonNetwork.NetworkingClient.EventReceived -= Net.OnEvent; } catch { }
            try { Self.OnUnload(); GhostFx.Restore(); } catch { }
            try { Fun.UnloadFx(); ZgFx.ResetAll(); WingFx.Reset(); Icons.Clear(); AiVoice.Unload(); Ai.Shutdown(); AiArt.Clear(); Theme.Dispose(); } catch { }
            try { _harmony?.UnpatchSelf(); } catch { }
            // Closing the menu last releases the cursor and runs the UI close callbacks after the
            // patches are removed.
            if (Ui.Open || Ai.OverlayOpen) SetOpen(false);
        }
    }
}
