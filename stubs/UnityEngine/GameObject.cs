// Stand-in for UnityEngine.GameObject (Unity engine): a named holder of components in the stand-in scene, active flag, layer, tag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> comps = new List<Component>();
        internal bool asset = StandIn.Prefabs.loading > 0;
        internal string prefab;
        bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform => (Transform)comps[0];
        public GameObject(string name) { this.name = name; AddComponent(typeof(Transform)); all.Add(this); }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !asset && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            // Every shape but Sphere gets a BoxCollider and no MeshFilter is added here, unlike
            // Unity, which gives capsules and cylinders a CapsuleCollider and planes and quads a
            // MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>(); else go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) && comps.Count > 0) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb) StandIn.Engine.Register(mb);
            if (activeInHierarchy) StandIn.Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)comps.FirstOrDefault(c => c is T && c);
        public Component GetComponent(Type type) => comps.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => comps.Where(c => c is T && c).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => InChildren<T>(false).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();
        public T GetComponentInParent<T>() => InParents<T>().FirstOrDefault();
        IEnumerable<T> InChildren<T>(bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            foreach (var c in GetComponents<T>()) yield return c;
            foreach (var ch in transform.children.ToArray()) foreach (var c in ch.gameObject.InChildren<T>(inactive)) yield return c;
        }
        IEnumerable<T> InParents<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy) foreach (var c in t.gameObject.GetComponents<T>()) yield return c;
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) StandIn.Engine.Activation(this, !was);
        }

        // Instantiate without a prefab name: a new object with the same name, transform values and a shallow copy of each component, children likewise.
        internal static GameObject Copy(GameObject src, Transform parent, bool root = true)
        {
            var go = new GameObject(src.name + (root ? "(Clone)" : "")) { layer = src.layer, tag = src.tag, _active = false, hideFlags = src.hideFlags };
            Transform s = src.transform, d = go.transform;
            if (parent) d.SetParent(parent, false);
            d.localPosition = s.localPosition; d.localRotation = s.localRotation; d.localScale = s.localScale;
            foreach (var c in src.comps.Skip(1).ToArray())
            {
                if (!c) continue;
                var k = (Component)c.MemberwiseCopy();
                k.go = go; k.destroyed = k.doomed = false; k.awoken = k.started = k.enabledNow = false;
                if (k is MonoBehaviour mb) { mb.routines = new List<Coroutine>(); StandIn.Engine.Register(mb); }
                go.comps.Add(k);
            }
            foreach (var ch in s.children.ToArray()) Copy(ch.gameObject, d, false).transform.localPosition = ch.localPosition;
            go.SetActive(src._active);
            return go;
        }
    }
}
