// Stand-in for UnityEngine physics (Unity engine): Physics queries against collider bounds (axis-aligned boxes), Collider/Rigidbody as plain data, LayerMask names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public partial struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        int m;
        public int value { get => m; set => m = value; }
        public static implicit operator int(LayerMask mask) => mask.m;
        public static implicit operator LayerMask(int i) => new LayerMask { m = i };
        // A name not yet known gets the next free layer (6 … 31), as if the project had defined it.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = names.IndexOf(layerName);
            if (i >= 0) return i;
            if (names.Count >= 32) return -1;
            names.Add(layerName);
            return names.Count - 1;
        }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public partial struct RaycastHit
    {
        internal Collider c;
        public Collider collider => c;
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
    }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { var k = (Math.Min(layer1, layer2), Math.Max(layer1, layer2)); if (ignore) ignored.Add(k); else ignored.Remove(k); }

        /// <summary>
        /// Every query here tests the world axis-aligned box of each enabled collider, so a
        /// SphereCollider or a rotated BoxCollider is hit wherever its enclosing box is, while
        /// Unity tests the collider's actual shape.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Cast(ray.origin, 0, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).Where(h => h.distance > 0), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) => Object.Live<Collider>(false)
            .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        // Hits sorted by distance. A ray starting inside a box does not hit it; a sphere overlapping at the start hits at distance 0.
        static IEnumerable<RaycastHit> Cast(Vector3 o, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var ray = new Ray(o, dir);
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q))
            {
                var b = c.bounds;
                if (radius > 0) b.Expand(radius * 2);
                if (b.Contains(o)) { if (radius > 0) hits.Add(new RaycastHit { c = c, distance = 0, point = o, normal = -dir }); continue; }
                if (!b.IntersectRay(ray, out float d) || d > max) continue;
                var p = o + dir * d;
                hits.Add(new RaycastHit { c = c, distance = d, point = p, normal = Normal(b, p) });
            }
            return hits.OrderBy(h => h.distance);
        }
        static Vector3 Normal(Bounds b, Vector3 p)
        {
            var r = p - b.center; var e = b.extents; int k = 0; float best = -1;
            for (int i = 0; i < 3; i++) { float v = e[i] > 0 ? Math.Abs(r[i]) / e[i] : 0; if (v > best) { best = v; k = i; } }
            var n = Vector3.zero; n[k] = Math.Sign(r[k]); return n;
        }
        static bool First(IEnumerable<RaycastHit> hits, out RaycastHit hit) { foreach (var h in hits) { hit = h; return true; } hit = default; return false; }
        static int Fill(IEnumerable<RaycastHit> hits, RaycastHit[] results) { int n = 0; foreach (var h in hits) { if (n >= results.Length) break; results[n++] = h; } return n; }
        // World axis-aligned box around a local box (center, size) under a transform.
        internal static Bounds World(Transform t, Vector3 center, Vector3 size)
        {
            var e = Vector3.Scale(size, t.lossyScale) * 0.5f; var q = t.rotation;
            Vector3 ax = q * new Vector3(e.x, 0, 0), ay = q * new Vector3(0, e.y, 0), az = q * new Vector3(0, 0, e.z);
            var w = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(t.TransformPoint(center), w * 2);
        }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center { get; set; }
        internal virtual Vector3 LocalSize => Vector3.one;
        public Bounds bounds => Physics.World(transform, center, LocalSize);
    }
    public partial class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; internal override Vector3 LocalSize => size; }
    public partial class SphereCollider : Collider { public float radius { get; set; } = 0.5f; internal override Vector3 LocalSize => Vector3.one * radius * 2; }

    public partial class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// AddForce changes linearVelocity at once, and nothing here integrates velocity or gravity
        /// later, while Unity applies the force during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += mode switch { ForceMode.VelocityChange => force, ForceMode.Impulse => force / mass, ForceMode.Acceleration => force * Time.fixedDeltaTime, _ => force * Time.fixedDeltaTime / mass };
        }
        /// <summary>
        /// The rotation is set at once, while Unity moves the body during the next physics update.
        /// </summary>
        public void MoveRotation(Quaternion rot) => rotation = rot;
        /// <summary>
        /// WakeUp does nothing here, while Unity wakes a sleeping body.
        /// </summary>
        public void WakeUp() { }
    }
}
