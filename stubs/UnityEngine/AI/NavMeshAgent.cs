// Stand-in for Unity's NavMeshAgent: each frame it moves straight toward its destination at its
// speed, until it is within its stopping distance. Paths are computed at once (never pending).
// It derives from MonoBehaviour (a Behaviour, as in Unity) because the stand-in frame loop calls
// Update on MonoBehaviours only.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : MonoBehaviour
    {
        Vector3 _destination;
        bool _hasPath;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }

        // The surface is everywhere, so an active agent is always on it.
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool pathPending => false;
        public bool hasPath => _hasPath;
        public Vector3 destination => _hasPath ? _destination : transform.position;

        public float remainingDistance => _hasPath ? Vector3.Distance(transform.position, _destination) : 0f;

        public Vector3 desiredVelocity
        {
            get
            {
                if (!_hasPath || isStopped) return Vector3.zero;
                Vector3 offset = _destination - transform.position;
                return offset.magnitude <= stoppingDistance ? Vector3.zero : offset.normalized * speed;
            }
        }

        public NavMeshPath path
        {
            get
            {
                var result = new NavMeshPath();
                if (_hasPath) NavMesh.CalculatePath(transform.position, _destination, areaMask, result);
                return result;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = target;
            _hasPath = true;
            return true;
        }

        // The agent heads for the last corner of the path.
        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path == null || path.corners.Length == 0) return false;
            _destination = path.corners[path.corners.Length - 1];
            _hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
            => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, path);

        public void ResetPath()
        {
            _hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        void Update()
        {
            float deltaTime = Time.deltaTime;
            if (!_hasPath || isStopped || deltaTime <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 offset = _destination - transform.position;
            float distance = offset.magnitude;
            if (distance <= stoppingDistance)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 direction = offset / distance;
            // Motion ignores acceleration, autoBraking, radius and avoidance, unlike Unity: the
            // agent moves at full speed from its first frame, and each step is capped at the
            // distance left so it never overshoots; e.g. speed 3.5 and deltaTime 0.1 give a 0.35
            // step.
            float step = Mathf.Min(speed * deltaTime, distance);
            transform.position += direction * step;
            // Velocity is overwritten here every frame, so a value set from outside does not move
            // the agent, unlike Unity, where setting velocity drives the agent.
            velocity = direction * (step / deltaTime);
            var flat = new Vector3(direction.x, 0f, direction.z);
            if (updateRotation && flat.sqrMagnitude > 0f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * deltaTime);
        }
    }
}
