// Stand-in for UnityEngine renderers, Material, Shader, RenderSettings and Resources (Unity engine): plain data, nothing drawn; Resources loads through StandIn.Prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] mats = { };
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => Physics.World(transform, localBounds.center, localBounds.size);
        public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        // Like Unity, reading material gives this renderer its own copy the first time.
        bool own;
        public Material material { get { if (!own && mats.Length > 0 && mats[0]) { mats[0] = new Material(mats[0]); own = true; } return mats.FirstOrDefault(); } set { mats = new[] { value }; own = true; } }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int i)) ids[name] = i = ids.Count + 1; return i; } }
    }

    public partial class Material : Object
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue(Shader.PropertyToID("_MainTex"), out var v) ? v as Texture : null; set => props[Shader.PropertyToID("_MainTex")] = value; }
        public bool HasProperty(string name) => props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => props.ContainsKey(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => props[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.TryGetValue(nameID, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => props[Shader.PropertyToID(name)] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void EnableKeyword(string keyword) => props[Shader.PropertyToID("keyword:" + keyword)] = true;
        public void DisableKeyword(string keyword) => props.Remove(Shader.PropertyToID("keyword:" + keyword));
    }

    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public partial class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    // Resources.Load* give StandIn.Prefabs entries made as assets (path = registered name, or a folder of names); non-GameObject types come from the live objects of that type.
    public static partial class Resources
    {
        public static Object Load(string path) => Load<Object>(path);
        public static T Load<T>(string path) where T : Object => As<T>(StandIn.Prefabs.Asset(path));
        public static Object Load(string path, Type systemTypeInstance) => As<Object>(StandIn.Prefabs.Asset(path), systemTypeInstance);
        public static Object[] LoadAll(string path) => LoadAll<Object>(path);
        public static T[] LoadAll<T>(string path) where T : Object
        {
            if (!typeof(GameObject).IsAssignableFrom(typeof(T)) && !typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(Object)) return FindObjectsOfTypeAll<T>();
            string dir = (path ?? "").TrimEnd('/');
            return StandIn.Prefabs.Names.Where(n => dir == "" || n == dir || n.StartsWith(dir + "/")).ToArray()
                .Select(n => As<T>(StandIn.Prefabs.Asset(n))).Where(x => x).ToArray();
        }
        public static ResourceRequest LoadAsync(string path) => LoadAsync<Object>(path);
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var r = new ResourceRequest { asset = Load<T>(path) };
            StandIn.Engine.pollers.Add(() => { r.Finish(); return true; });
            return r;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>(true, true).ToArray();
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Finish(); return op; }
        static T As<T>(GameObject go, Type type = null) where T : Object
        {
            if (!go) return null;
            type ??= typeof(T);
            if (type.IsInstanceOfType(go)) return go as T;
            return typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) as T : null;
        }
    }
}
