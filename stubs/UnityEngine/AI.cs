// Stand-in for UnityEngine.AI (Unity engine): a flat world where every point is on the nav mesh and paths are straight lines; NavMeshAgent as plain data.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public partial class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, hit = true, mask = 1 }; return true; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) { path.corners = new[] { sourcePosition, targetPosition }; path.status = NavMeshPathStatus.PathComplete; return true; }
    }

    public partial class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 destination { get; set; }
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;
        public bool SetDestination(Vector3 target) { destination = target; hasPath = true; return true; }
        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; ResetPath(); return true; }
    }
}
