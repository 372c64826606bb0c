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
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => Physics.World(transform, localBounds.center, localBounds.size);
        public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }; }
        // Like Unity, reading material gives this renderer its own copy the first time.
        bool own;
        public Material material { get { if (!own && mats.Length > 0 && mats[0]) { mats[0] = new Material(mats[0]); own = true; } return mats.FirstOrDefault(); } set { mats = new[] { value }; own = true; } }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class SkinnedMeshRenderer : Renderer { }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Find always returns a new Shader with the given name, even for a name no shader has,
        /// while Unity returns null when it finds no shader.
        /// </summary>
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
        public Color color { get => props.TryGetValue(Shader.PropertyToID("_Color"), out var v) && v is Color c ? c : Color.white; set => SetColor("_Color", value); }
        public bool HasProperty(string name) => props.ContainsKey(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public void SetInt(string name, int value) => props[Shader.PropertyToID(name)] = (float)value;
    }

    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static bool fog { get; set; }
    }

    public partial class ResourceRequest : AsyncOperation { public Object asset { get; internal set; } }

    // Resources.Load* give StandIn.Prefabs entries made as assets (path = registered name, or a folder of names); non-GameObject types come from the live objects of that type.
    public static partial class Resources
    {
        public static T Load<T>(string path) where T : Object => As<T>(StandIn.Prefabs.Asset(path));
        public static T[] LoadAll<T>(string path) where T : Object
        {
            if (!typeof(GameObject).IsAssignableFrom(typeof(T)) && !typeof(Component).IsAssignableFrom(typeof(T))) return FindObjectsOfTypeAll<T>();
            string dir = (path ?? "").TrimEnd('/');
            return StandIn.Prefabs.Names.Where(n => dir == "" || n == dir || n.StartsWith(dir + "/")).ToArray()
                .Select(n => As<T>(StandIn.Prefabs.Asset(n))).Where(x => x).ToArray();
        }
        /// <summary>
        /// The asset is loaded before LoadAsync returns and the request only completes at the next
        /// engine poll, while Unity loads the asset in the background.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var r = new ResourceRequest { asset = Load<T>(path) };
            StandIn.Engine.pollers.Add(() => { r.Finish(); return true; });
            return r;
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>(true, true).ToArray();
        static T As<T>(GameObject go) where T : Object => !go ? null : go as T ?? go.GetComponent<T>();
    }
}
