// Stand-in for the Unity engine: the navigation agent and obstacle, since the engine cannot run here.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// Movement goes at a constant speed straight along the path corners, and acceleration,
    /// autoBraking, autoRepath, radius and obstacleAvoidanceType are never read here, whereas
    /// Unity's agent speeds up with acceleration, brakes near the end and steers around other
    /// agents.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        // How far from the mesh a destination may lie.
        private const float Reach = 2f;

        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float acceleration = 8f;
        public float stoppingDistance;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool autoBraking = true;
        public bool autoRepath = true;
        public bool updatePosition = true;
        public bool updateRotation = true;
        public int areaMask = NavMesh.AllAreas;

        [NonSerialized] public bool isStopped;
        [NonSerialized] private NavMeshPath cur = new NavMeshPath();
        [NonSerialized] private int next;
        [NonSerialized] private bool has, simSet;
        [NonSerialized] private Vector3 sim, vel;

        // The agent's position on the mesh: the transform's, or its own while updatePosition is off.
        private Vector3 Feet => updatePosition || !simSet ? transform.position - Vector3.up * baseOffset : sim;

        /// <summary>
        /// Paths are found at once inside SetDestination, so this stub always gives false; in Unity
        /// a path can still be computing after SetDestination returns, and pathPending stays true
        /// until it is ready.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => has;
        public NavMeshPathStatus pathStatus => cur.status;
        public NavMeshPath path => new NavMeshPath { pts = cur.corners, status = cur.status };
        public Vector3 velocity { get => vel; set => vel = value; }

        public Vector3 destination
        {
            get => has ? cur.pts[cur.pts.Length - 1] : Feet;
            set => SetDestination(value);
        }

        public Vector3 nextPosition
        {
            get => Feet;
            set
            {
                sim = value;
                simSet = true;
                if (updatePosition) transform.position = value + Vector3.up * baseOffset;
            }
        }

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.Sample(Feet, NavMesh.Near, areaMask, out _, out _);

        public float remainingDistance
        {
            get
            {
                if (!isOnNavMesh) return float.PositiveInfinity;
                if (!has) return 0f;
                float d = 0f;
                Vector3 p = Feet;
                for (int i = next; i < cur.pts.Length; i++)
                {
                    d += Vector3.Distance(p, cur.pts[i]);
                    p = cur.pts[i];
                }
                return d;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            var p = new NavMeshPath();
            if (!NavMesh.FindPath(Feet, target, areaMask, Reach, p))
            {
                Clear();
                return false;
            }
            cur = p;
            next = 1;
            has = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.FindPath(Feet, targetPosition, areaMask, Reach, path);

        public void ResetPath()
        {
            if (!isOnNavMesh) Debug.LogError("\"ResetPath\" can only be called on an active agent that has been placed on a NavMesh.");
            Clear();
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.Sample(newPosition, NavMesh.Near, areaMask, out _, out Vector3 q)) return false;
            Clear();
            sim = q;
            simSet = true;
            transform.position = q + Vector3.up * baseOffset;
            return true;
        }

        private void Clear()
        {
            cur = new NavMeshPath();
            next = 0;
            has = false;
            vel = Vector3.zero;
        }

        private void OnDisable() => Clear();

        // Walks the path corners at speed, stopping within stoppingDistance of the end; turns toward the motion.
        private void Update()
        {
            float dt = Time.deltaTime;
            Vector3 pos = Feet, start = pos;
            if (has && !isStopped && speed > 0f && dt > 0f)
            {
                float step = speed * dt;
                while (step > 1e-6f && next < cur.pts.Length)
                {
                    bool last = next == cur.pts.Length - 1;
                    float d = Vector3.Distance(pos, cur.pts[next]), stop = last ? stoppingDistance : 0f;
                    if (d <= stop + 1e-4f)
                    {
                        if (last) break;
                        next++;
                        continue;
                    }
                    float m = Mathf.Min(step, d - stop);
                    pos = Vector3.MoveTowards(pos, cur.pts[next], m);
                    step -= m;
                }
            }
            vel = dt > 0f ? (pos - start) / dt : Vector3.zero;
            sim = pos;
            simSet = true;
            if (updatePosition) transform.position = pos + Vector3.up * baseOffset;
            var flat = new Vector3(vel.x, 0f, vel.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape = NavMeshObstacleShape.Capsule;
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public float radius = 0.5f;
        public float height = 2f;
        public bool carving;
        public bool carveOnlyStationary = true;
    }
}
