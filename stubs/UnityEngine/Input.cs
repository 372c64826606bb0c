// Stand-in for UnityEngine.Input / KeyCode / Cursor / Screen / Time / Application / Debug (Unity engine): state fed by StandIn.InputFeed and StandIn.Engine.
using System;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr, Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Input
    {
        public static bool GetKey(KeyCode key) => StandIn.InputFeed.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => StandIn.InputFeed.down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => StandIn.InputFeed.up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => StandIn.InputFeed.MousePosition;
        public static Vector2 mouseScrollDelta => new Vector2(0, StandIn.InputFeed.Scroll);
        public static string inputString => StandIn.InputFeed.Typed ?? "";
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        /// <summary>
        /// Any name but "Mouse ScrollWheel" reads 0 here; Unity reads the axes set up in the Input
        /// Manager and throws for a name that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? StandIn.InputFeed.Scroll : 0f;
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class Time
    {
        internal static float t, dt;
        internal static int frames;
        /// <summary>
        /// time and unscaledTime read the same counter here, so there is no time scale, unlike in
        /// Unity.
        /// </summary>
        public static float time => t;
        public static float unscaledTime => t;
        public static float deltaTime => dt;
        public static float unscaledDeltaTime => dt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => frames;
        public static float realtimeSinceStartup => t;
    }

    public static partial class Application
    {
        public static string persistentDataPath { get { var p = Path.Combine(StandIn.Setup.Root, "persistent"); Directory.CreateDirectory(p); return p; } }
        /// <summary>
        /// A fixed "1.0" here; Unity returns the version set in the player settings.
        /// </summary>
        public static string version => "1.0";
        public static void OpenURL(string url) => Debug.Log("[Application.OpenURL] " + url);
    }

    public static partial class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
