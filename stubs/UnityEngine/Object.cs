// Stand-in for UnityEngine.Object / ScriptableObject (Unity engine): identity, name, alive/destroyed test, Destroy at frame end, Instantiate, Find*.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// DontDestroyOnLoad does nothing here, while Unity moves the object to a scene that survives
    /// scene loads.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int lastId;
        internal static readonly List<WeakReference<Object>> loose = new List<WeakReference<Object>>();
        readonly int id = Interlocked.Increment(ref lastId);
        string _name;
        internal bool destroyed, doomed;
        public Object() { if (!(this is GameObject) && !(this is Component)) lock (loose) loose.Add(new WeakReference<Object>(this)); }
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        internal object MemberwiseCopy() => MemberwiseClone();
        internal virtual void Cloned() { } // after Instantiate's shallow copy of a non-scene object: a type may copy its own nested data here
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !this;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null) || b.destroyed;
            if (ReferenceEquals(b, null)) return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) { if (obj && !obj.doomed) { obj.doomed = true; StandIn.Engine.doomed.Add(obj); } }
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, position, rotation);
        static T Clone<T>(T original, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) { var c = (T)original.MemberwiseCopy(); c.destroyed = c.doomed = false; c.name = original.name + "(Clone)"; c.Cloned(); return c; }
            GameObject go = src.prefab != null ? StandIn.Prefabs.Make(src.prefab) : null;
            if (go == null) go = GameObject.Copy(src, null);
            if (pos.HasValue) go.transform.position = pos.Value;
            if (rot.HasValue) go.transform.rotation = rot.Value;
            if (original is GameObject) return (T)(Object)go;
            int i = src.comps.IndexOf((Component)(Object)original);
            return (T)(Object)(i < go.comps.Count && go.comps[i].GetType() == original.GetType() ? go.comps[i] : go.GetComponent(original.GetType()));
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored, so InstanceID gives the same order as None, while Unity then
        /// sorts the result by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();

        // Scene objects (GameObjects and their components, assets left out), then live non-scene objects (ScriptableObjects, materials …).
        internal static IEnumerable<T> Live<T>(bool inactive, bool assets = false) where T : Object
        {
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || (go.asset && !assets) || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (var c in go.comps.ToArray()) if (c is T t && c) yield return t;
            }
            Object[] rest;
            lock (loose) rest = loose.Select(w => w.TryGetTarget(out var o) ? o : null).ToArray();
            foreach (var o in rest) if (o is T t && t) yield return t;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
