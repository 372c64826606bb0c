// Stand-in for UnityEngine.AI (Unity engine): a flat world whose nav mesh is the ground plane y = 0, paths are straight lines; NavMeshAgent as plain data.
namespace UnityEngine.AI
{
    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public partial class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>
        /// Always snaps to y = 0 and ignores areaMask, unlike Unity, which searches the baked nav
        /// mesh.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) }; return Mathf.Abs(sourcePosition.y) <= maxDistance; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) { path.corners = new[] { sourcePosition, targetPosition }; return true; }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public Vector3 velocity { get; set; }
        public Vector3 destination { get; set; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// Nothing moves the agent afterwards, unlike Unity, which steers it along a path each
        /// frame.
        /// </summary>
        public bool SetDestination(Vector3 target) { destination = target; hasPath = true; return true; }
        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition) { transform.position = new Vector3(newPosition.x, 0f, newPosition.z); ResetPath(); return true; }
    }
}
