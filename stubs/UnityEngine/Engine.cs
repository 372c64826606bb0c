// Stand-in host side of the Unity engine: data root, the frame loop that runs MonoBehaviour messages and coroutines, input feed, prefab registry, web host map.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class Setup
    {
        public static string Root = Path.GetFullPath(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STANDIN_DATA")) ? "standin-data" : Environment.GetEnvironmentVariable("STANDIN_DATA"));
    }

    public static partial class Engine
    {
        public static float Step = 1f / 60f;
        public static readonly List<string> Errors = new List<string>();
        internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly List<Func<bool>> pollers = new List<Func<bool>>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void Frame()
        {
            // Each frame moves the clock on by the fixed Step, unlike Unity, where deltaTime is
            // the real time since the last frame.
            Time.dt = Step; Time.t += Step; Time.frames++;
            var all = behaviours.ToArray();
            foreach (var b in all) if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
            Each(all, "Update");
            // FixedUpdate runs exactly once a frame, after Update, unlike Unity, which runs it
            // before Update at its own fixed rate, zero or several times a frame.
            Each(all, "FixedUpdate");
            foreach (var p in pollers.ToArray()) { bool done = true; Try("web", () => done = p()); if (done) pollers.Remove(p); }
            Routines(all, false);
            Each(all, "LateUpdate");
            var gui = all.Where(b => Msg(b.GetType(), "OnGUI") != null).ToArray();
            // OnGUI runs once a frame here, unlike Unity, which calls it several times a frame,
            // once for each GUI event such as layout and repaint.
            Try("OnGUI", () => Gui.Pass(() => Each(gui, "OnGUI")));
            Routines(behaviours.ToArray(), true);
            InputFeed.EndFrame();
            Flush();
        }
        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (b && b.awoken) Call(b, "OnApplicationQuit");
            Clear();
        }
        public static void Reset()
        {
            Clear();
            lock (Object.loose) { foreach (var w in Object.loose) if (w.TryGetTarget(out var o)) o.destroyed = true; Object.loose.Clear(); }
            pollers.Clear();
            Time.dt = 0;   // the clock runs on, as across a scene change: the plug-in's static timers stay valid
            InputFeed.Clear();
            Errors.Clear();
        }
        static void Clear()
        {
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null).ToArray()) Kill(go);
            Flush();
        }

        static bool Live(MonoBehaviour b) => b && b.enabled && b.awoken && b.gameObject.activeInHierarchy;
        static void Each(MonoBehaviour[] list, string msg) { foreach (var b in list) if (Live(b)) Call(b, msg); }
        static void Routines(MonoBehaviour[] list, bool endOfFrame)
        {
            foreach (var b in list) if (b && b.gameObject.activeInHierarchy) foreach (var c in b.routines.ToArray()) c.Step(endOfFrame);
        }
        static void Flush()
        {
            while (doomed.Count > 0) { var d = doomed.ToArray(); doomed.Clear(); foreach (var o in d) Kill(o); }
            if (Time.frames % 60 == 0) lock (Object.loose) Object.loose.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
        }

        // The message method of that name on the type or a base class below MonoBehaviour (private ones too), no parameters.
        internal static MethodInfo Msg(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out var m)) return m;
            for (var k = t; m == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod(name, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }
        internal static void Call(MonoBehaviour b, string msg) => Call(b, Msg(b.GetType(), msg));
        internal static void Call(MonoBehaviour b, MethodInfo m)
        {
            if (m == null) return;
            try { if (m.Invoke(b, null) is IEnumerator e && b && b.gameObject.activeInHierarchy) b.StartCoroutine(e); }
            catch (TargetInvocationException e) { Error(b.GetType().Name + "." + m.Name, e.InnerException ?? e); }
            catch (Exception e) { Error(b.GetType().Name + "." + m.Name, e); }
        }
        internal static void Error(string where, Exception e)
        {
            string s = where + ": " + e;
            lock (Errors) Errors.Add(s);
            Console.Error.WriteLine(s);
        }
        static void Try(string where, Action a) { try { a(); } catch (Exception e) { Error(where, e); } }

        internal static void Register(MonoBehaviour b)
        {
            var t = b.GetType();
            if (!orders.TryGetValue(t, out int o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int i = behaviours.Count;
            while (i > 0 && orders[behaviours[i - 1].GetType()] > o) i--;
            behaviours.Insert(i, b);
        }
        internal static void Wake(Component c)
        {
            if (c.awoken) return;
            c.awoken = true;
            if (c is MonoBehaviour b) { Call(b, "Awake"); Sync(b); }
        }
        // OnEnable / OnDisable when enabled-and-active changes.
        static void Sync(MonoBehaviour b)
        {
            bool want = b.enabled && b.awoken && !b.destroyed && b.gameObject.activeInHierarchy;
            if (want == b.enabledNow) return;
            b.enabledNow = want;
            Call(b, want ? "OnEnable" : "OnDisable");
        }
        internal static void Enablement(Behaviour b) { if (b is MonoBehaviour m) Sync(m); }
        internal static void Activation(GameObject go, bool active)
        {
            foreach (var c in go.comps.ToArray())
            {
                if (active) Wake(c);
                if (c is MonoBehaviour b) { Sync(b); if (!active) b.StopAllCoroutines(); }
            }
            foreach (var ch in go.transform.children.ToArray()) if (ch.gameObject.activeSelf) Activation(ch.gameObject, active);
        }

        // Destroy now: children first, then each component (OnDisable, OnDestroy), then the object.
        internal static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var ch in go.transform.children.ToArray()) Kill(ch.gameObject);
                for (int i = go.comps.Count - 1; i > 0; i--) Kill(go.comps[i]);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                go.destroyed = true;
                GameObject.all.Remove(go);
            }
            else if (o is Transform t) Kill(t.gameObject);
            else if (o is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.enabledNow) { b.enabledNow = false; Call(b, "OnDisable"); }
                    if (b.awoken) Call(b, "OnDestroy");
                    b.StopAllCoroutines();
                    behaviours.Remove(b);
                }
                c.destroyed = true;
                c.gameObject?.comps.Remove(c);
            }
            else o.destroyed = true;
        }
    }

    public static partial class InputFeed
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<KeyCode> pendingUp = new List<KeyCode>();
        public static Vector3 MousePosition;
        public static float Scroll;
        public static string Typed;
        public static void Press(KeyCode k) { if (held.Add(k)) down.Add(k); }
        public static void Release(KeyCode k) { if (down.Contains(k)) pendingUp.Add(k); else if (held.Remove(k)) up.Add(k); }
        public static void Tap(KeyCode k) { Press(k); Release(k); }
        public static void Mouse(int button, bool down) { if (down) Press(KeyCode.Mouse0 + button); else Release(KeyCode.Mouse0 + button); }
        public static void EndFrame()
        {
            down.Clear(); up.Clear();
            foreach (var k in pendingUp) if (held.Remove(k)) up.Add(k);
            pendingUp.Clear();
            Scroll = 0; Typed = null;
        }
        internal static void Clear() { held.Clear(); down.Clear(); up.Clear(); pendingUp.Clear(); Scroll = 0; Typed = null; MousePosition = Vector3.zero; }
    }

    public static partial class Prefabs
    {
        static readonly Dictionary<string, Func<GameObject>> makers = new Dictionary<string, Func<GameObject>>();
        internal static int loading;
        public static void Add(string name, Func<GameObject> make) => makers[name] = make;
        public static GameObject Make(string name)
        {
            if (name == null || !(makers.TryGetValue(name, out var f) || makers.TryGetValue(Path.GetFileName(name), out f))) return null;
            var go = f();
            if (go) go.prefab = name;
            return go;
        }
        internal static IEnumerable<string> Names => makers.Keys;
        // What Resources.Load gives: the same object made as an asset (not in the scene, no messages until instantiated).
        static readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();
        internal static GameObject Asset(string name)
        {
            if (name != null && assets.TryGetValue(name, out var a) && a) return a;
            loading++;
            try { a = Make(name); } finally { loading--; }
            if (a) assets[name] = a;
            return a;
        }
    }

    public static partial class Web
    {
        public static readonly Dictionary<string, string> HostMap = (Environment.GetEnvironmentVariable("STANDIN_HOSTMAP") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
    }
}
