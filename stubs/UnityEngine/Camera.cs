// Stand-in for UnityEngine.Camera / Light (Unity engine): perspective projection over Screen.width x height, no rendering.
using System;
using System.Linq;

namespace UnityEngine
{

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        float aspect => (float)Screen.width / Screen.height;
        // The enabled camera tagged MainCamera, else the first enabled one.
        public static Camera main { get { var all = Object.Live<Camera>(false).Where(c => c.enabled).ToList(); return all.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? all.FirstOrDefault(); } }
        // Viewport: (0,0) bottom-left to (1,1) top-right; z = distance in front of the camera along its forward axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = p.z == 0 ? 1e-6f : p.z;
            return new Vector3(0.5f + p.x / (z * t * aspect) * 0.5f, 0.5f + p.y / (z * t) * 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((v.x - 0.5f) * 2f * t * aspect * v.z, (v.y - 0.5f) * 2f * t * v.z, v.z);
            return transform.position + transform.rotation * local;
        }
        static Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / Screen.width, p.y / Screen.height, p.z);
        /// <summary>
        /// The ray starts at the camera position, unlike Unity, whose ray starts on the near clip
        /// plane.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 pos) { var far = ViewportToWorldPoint(new Vector3(pos.x, pos.y, 1f)); return new Ray(transform.position, far - transform.position); }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
    }

    public partial class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }
}
