/*
 * Keeps a list of toggle bindings, each pairing a key stored in config with a getter, a setter and
 * a permission check, and flips the matching toggle when its key is pressed. Init must run before
 * Tick, because Tick walks All and reads each entry's config value; Init clears All first, so
 * calling it again rebuilds the list instead of duplicating it. Tick does nothing while a capture
 * is pending or text input has focus. StartCapture records which binding to edit, and CaptureGui
 * then routes the next key either to one of several named config entries or to a binding looked up
 * by Id.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit
{
    internal static class Keys
    {
        /// <summary>
        /// Get reads the current state and Set applies a new one, so a toggle is always computed
        /// from live state. Can decides whether the press is allowed.
        /// </summary>
        internal sealed class Bind
        {
            public string Id;
            public string Name;
            public string Group;
            public Func<bool> Get;
            public Action<bool> Set;
            public Func<bool> Can;
            public ConfigEntry<KeyCode> Key;
        }

        /// <summary>
        /// Tick checks bindings in this order, and bindings that share a key all toggle on the same
        /// press.
        /// </summary>
        public static readonly List<Bind> All = new List<Bind>();

        /// <summary>The binding currently being captured (Options page), or null.</summary>
        public static string Capturing;
        /// <summary>
        /// Holds unscaled time, so the capture timeout still runs when the game's time scale is
        /// zero.
        /// </summary>
        private static float _captureStart;

        public static void Init(ConfigFile cfg)
        {
            All.Clear();
            // —— 自身 ——
            Add(cfg, "God", "无敌", "自身", () => Self.God, v => Self.God = v, () => true);
            Add(cfg, "Stamina", "无限体力", "自身", () => Self.Stamina, v => Self.Stamina = v, () => true);
            Add(cfg, "NoAggro", "怪物无视", "自身", () => Self.NoAggro, v => Self.NoAggro = v, SelfCan);
            Add(cfg, "Fly", "飞行穿墙", "自身", () => Self.Fly, v => Self.Fly = v, SelfCan);
            Add(cfg, "InfJump", "无限跳跃", "自身", () => Self.InfJump, v => Self.InfJump = v, () => true);
            // This is the only binding given a default key; every other one starts as None.
            Add(cfg, "Ghost", "幽灵", "自身", () => Self.Ghost, v => Self.Ghost = v, SelfCan, KeyCode.N);
            Add(cfg, "MoveCustom", "启用自定义速度", "自身", () => Self.MoveCustom, v => Self.MoveCustom = v, SelfCan);
            // —— 世界 ——
            Add(cfg, "ZeroG", "全局零重力", "世界", () => Sync.Get(Sync.ZeroG), v => Act.Global(Sync.ZeroG, v), SelfCan);
            Add(cfg, "InfEnergy", "全局无限能量", "世界", () => Sync.Get(Sync.InfEnergy), v => Act.Global(Sync.InfEnergy, v), SelfCan);
            Add(cfg, "NoRecoil", "无后座", "自身", () => Self.NoRecoil, v => Self.NoRecoil = v, SelfCan);
            Add(cfg, "NoShake", "无抖动", "自身", () => Self.NoShake, v => Self.NoShake = v, SelfCan);
            Add(cfg, "AutoFire", "连发", "自身", () => Self.AutoFire, v => Self.AutoFire = v, SelfCan);
            Add(cfg, "Rainbow", "彩虹变色", "自身", () => Self.Rainbow, v => Self.Rainbow = v, () => true);
            Add(cfg, "Stiff", "僵硬", "自身", () => Self.Stiff, v => Self.Stiff = v, SelfCan);
            Add(cfg, "InfGrabRange", "无限抓取范围", "自身", () => Self.InfGrabRange, v => Self.InfGrabRange = v, () => true);
            Add(cfg, "InfGrabStrength", "无限抓取力量", "自身", () => Self.InfGrabStrength, v => Self.InfGrabStrength = v, SelfCan);
            Add(cfg, "Wings", "翅膀常显", "自身", () => Self.Wings, v => Self.Wings = v, () => true);
            // —— 卡车与房间 ——
            Add(cfg, "TruckLock", "锁定卡车", "卡车与房间", () => Net.TruckLocked, v => Act.TruckLock(v), OwnerCan);
            // The state counts as locked when the room is closed, so the setter passes the inverse
            // to RoomOpen. Can also requires being in a room, because Get reads CurrentRoom.
            Add(cfg, "RoomLock", "锁定房间", "卡车与房间", () => Net.InRoom && !PhotonNetwork.CurrentRoom.IsOpen,
                v => Act.RoomOpen(!v), () => Net.OwnerCanAct && Net.InRoom);
            // —— 贵重物品 ——
            Add(cfg, "ValWeightless", "贵重物品无重量", "贵重物品", () => Admin.ValuablesWeightless, v => Act.Global(Sync.ValWeightless, v), OwnerCan);
            Add(cfg, "ValIndestructible", "贵重物品无敌", "贵重物品", () => Admin.ValuablesIndestructible, v => Act.Global(Sync.ValIndestructible, v), OwnerCan);
            // —— 透视：唯一可绑定的就是总开关。各显示项在透视标签页里开关，开着就显示，无需也不能单独绑定 ——
            Add(cfg, "Esp", "总开关", "透视", () => Plugin.EspOn.Value, v => Plugin.EspOn.Value = v, AnyCan);
        }

        private static bool AnyCan() => true;
        private static bool SelfCan() => Self.Active;
        private static bool OwnerCan() => Net.OwnerCanAct;

        /// <summary>
        /// The config key is the id, so ids must stay unique and unchanged; renaming one leaves its
        /// saved key behind. The description shown in config is the group and the name joined by a
        /// dot.
        /// </summary>
        private static void Add(ConfigFile cfg, string id, string name, string group, Func<bool> get, Action<bool> set, Func<bool> can, KeyCode def = KeyCode.None)
        {
            All.Add(new Bind { Id = id, Name = name, Group = group, Get = get, Set = set, Can = can,
                Key = cfg.Bind("3.快捷键", id, def, group + " · " + name) });
        }

        /// <summary>
        /// Returns the first binding with that id, or null.
        /// </summary>
        public static Bind Find(string id) => All.Find(b => b.Id == id);

        internal static bool Typing()
        {
            // If reading the chat state throws, the exception is swallowed and the overlay and
            // menu checks still decide.
            try { if (ChatManager.instance && ChatManager.instance.chatActive) return true; } catch { }
            return Ai.OverlayOpen || (Ui.Open && GUIUtility.keyboardControl != 0);
        }

        public static void Tick()
        {
            if (Capturing != null || Typing()) return;
            foreach (var b in All)
            {
                var key = b.Key.Value;
                // Keys claimed by Watchdog are skipped, so that feature handles them instead.
                if (key == KeyCode.None || !Input.GetKeyDown(key) || Watchdog.Claims(key)) continue;
                var label = L.T(b.Name);
                if (b.Group == "贵重物品" || b.Group == "透视") label = L.T(b.Group) + " · " + label;
                // A denied press only shows a toast and leaves the state unchanged.
                if (!b.Can()) { Ui.Toast(L.F("{0}：没有权限", label)); continue; }
                bool v = !b.Get();
                b.Set(v);
                Ui.Toast(label + "  " + (v ? Theme.C(L.T("开"), Theme.Ok) : Theme.C(L.T("关"), Theme.Grey)));
            }
        }

        public static void StartCapture(string id) { Capturing = id; _captureStart = Time.unscaledTime; }

        /// <summary>IMGUI pass: grab the next key (or mouse button) for the binding being edited.</summary>
        public static void CaptureGui()
        {
            if (Capturing == null) return;
            var e = Event.current;
            // For example, a capture started at 100.0 s is dropped without any change once a GUI
            // pass runs after 115.0 s.
            if (Time.unscaledTime - _captureStart > 15f) { Capturing = null; return; }
            KeyCode code;
            // Only mouse buttons 0 to 2 are accepted; any other button returns early and leaves
            // the capture pending.
            if (e.type == EventType.MouseDown && e.button >= 0 && e.button <= 2)
                code = e.button == 0 ? KeyCode.Mouse0 : e.button == 1 ? KeyCode.Mouse1 : KeyCode.Mouse2;
            else if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
                code = e.keyCode;
            else return;
            // Consuming the event keeps the captured key from also reaching other IMGUI controls.
            e.Use();
            // Escape cancels without a change, while Backspace or Delete store None. The "menu"
            // entry ignores a clear, so the menu key can never become None.
            if (code == KeyCode.Escape) { Capturing = null; return; }
            bool clear = code == KeyCode.Backspace || code == KeyCode.Delete;
            if (Capturing == "fire") Plugin.FireKey.Value = clear ? KeyCode.None : code;
            else if (Capturing == "funE") Fun.KeyAct.Value = clear ? KeyCode.None : code;
            else if (Capturing == "funZ") Fun.KeyPull.Value = clear ? KeyCode.None : code;
            else if (Capturing == "funX") Fun.KeyPush.Value = clear ? KeyCode.None : code;
            else if (Capturing == "funJ") Fun.KeyRepel.Value = clear ? KeyCode.None : code;
            else if (Capturing == "funK") Fun.KeyVoid.Value = clear ? KeyCode.None : code;
            else if (Capturing == "funSwap") Fun.KeySwap.Value = clear ? KeyCode.None : code;
            else if (Capturing == "funDrill") Fun.KeyDrill.Value = clear ? KeyCode.None : code;
            else if (Capturing == "wdl") Watchdog.ListKey.Value = clear ? KeyCode.None : code;
            else if (Capturing == "wd") Watchdog.Key.Value = clear ? KeyCode.None : code;
            else if (Capturing == "tp3") ThirdPerson.ToggleKey.Value = clear ? KeyCode.None : code;
            else if (Capturing == "aitalk") { Ai.S.TalkKey = clear ? "None" : code.ToString(); Ai.MarkSettings(); }
            else if (Capturing == "aiopen") { Ai.S.OverlayKey = clear ? "None" : code.ToString(); Ai.MarkSettings(); }
            else if (Capturing == "menu") { if (!clear) Plugin.MenuKey.Value = code; }
            else { var b = Find(Capturing); if (b != null) b.Key.Value = clear ? KeyCode.None : code; }
            // Reached for any accepted key, even when the id matched nothing, so the capture
            // always ends here.
            Capturing = null;
        }

        public static void ResetDefaults()
        {
            // Bindings are set to None rather than to the default given in Add, so Ghost loses its
            // N key as well.
            foreach (var b in All) b.Key.Value = KeyCode.None;
            Plugin.MenuKey.Value = (KeyCode)Plugin.MenuKey.DefaultValue;
            Plugin.FireKey.Value = (KeyCode)Plugin.FireKey.DefaultValue;
            ThirdPerson.ToggleKey.Value = (KeyCode)ThirdPerson.ToggleKey.DefaultValue;
            Watchdog.ResetDefaults();
            Fun.ResetDefaults();
            Fov.ResetDefaults();
            Vision.ResetDefaults();
            ZgFx.ResetDefaults();
        }

        public static string KeyName(KeyCode k)
        {
            if (k == KeyCode.None) return L.T("未设置");
            var s = k.ToString();
            // For example, Alpha1 becomes "1" and Keypad5 becomes "Num5"; other names are returned
            // unchanged.
            if (s.StartsWith("Alpha")) return s.Substring(5);
            if (s.StartsWith("Keypad")) return "Num" + s.Substring(6);
            return s;
        }
    }
}
