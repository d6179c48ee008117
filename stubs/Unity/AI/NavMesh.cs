// Stand-in for the Unity engine: the navigation mesh as flat walkable rectangles, since the engine cannot run here.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public bool hit;
        public int mask;
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance
    }

    public enum NavMeshObstacleShape { Capsule, Box }

    public class NavMeshPath
    {
        internal Vector3[] pts = new Vector3[0];

        public Vector3[] corners => (Vector3[])pts.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners() => pts = new Vector3[0];
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // How far a path end or an agent may be from the walkable surface.
        internal const float Near = 1f;
        private const float Eps = 0.01f;

        internal class Area
        {
            public float x0, x1, z0, z1, y;

            public bool Contains(Vector3 p) => p.x >= x0 - Eps && p.x <= x1 + Eps && p.z >= z0 - Eps && p.z <= z1 + Eps;
            public Vector3 Clamp(Vector3 p) => new Vector3(Mathf.Clamp(p.x, x0, x1), y, Mathf.Clamp(p.z, z0, z1));
        }

        private static readonly Dictionary<int, Area> areas = new Dictionary<int, Area>();
        private static int nextId;

        // Stand-in only: a flat walkable rectangle at center.y.
        public static int AddArea(Vector3 center, Vector2 sizeXZ)
        {
            areas[++nextId] = new Area
            {
                x0 = center.x - sizeXZ.x * 0.5f, x1 = center.x + sizeXZ.x * 0.5f,
                z0 = center.z - sizeXZ.y * 0.5f, z1 = center.z + sizeXZ.y * 0.5f, y = center.y,
            };
            return nextId;
        }

        public static void RemoveArea(int id) => areas.Remove(id);

        public static void ClearAreas() => areas.Clear();

        private static bool Connected(Area a, Area b) => Mathf.Abs(a.y - b.y) < 1f
            && a.x0 <= b.x1 + Eps && b.x0 <= a.x1 + Eps && a.z0 <= b.z1 + Eps && b.z0 <= a.z1 + Eps;

        internal static bool Sample(Vector3 p, float max, int mask, out Area best, out Vector3 point)
        {
            best = null;
            point = p;
            // Every rectangle counts as area 0, so a mask without bit 0 finds nothing here, while
            // Unity would still match surfaces of the other area types it names.
            if ((mask & 1) == 0) return false;
            float bd = max;
            foreach (Area a in areas.Values)
            {
                Vector3 q = a.Clamp(p);
                float d = Vector3.Distance(p, q);
                if (best == null ? d <= max : d < bd)
                {
                    best = a;
                    bd = d;
                    point = q;
                }
            }
            return best != null;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            if (Sample(sourcePosition, maxDistance, areaMask, out _, out Vector3 q))
            {
                hit = new NavMeshHit { position = q, normal = Vector3.up, distance = Vector3.Distance(sourcePosition, q), hit = true, mask = 1 };
                return true;
            }
            float inf = float.PositiveInfinity;
            hit = new NavMeshHit { position = new Vector3(inf, inf, inf), distance = inf };
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
            => FindPath(sourcePosition, targetPosition, areaMask, Near, path);

        // Both ends on the mesh and on connected areas: corners are the ends plus one point per area crossing.
        internal static bool FindPath(Vector3 from, Vector3 to, int mask, float reach, NavMeshPath path)
        {
            path.pts = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            if (!Sample(from, Near, mask, out Area a, out Vector3 p) || !Sample(to, reach, mask, out Area b, out Vector3 e)) return false;
            List<Area> route = Route(a, b);
            // Unreachable targets give false and PathInvalid in this stub, whereas Unity returns
            // true with a PathPartial path that ends as close to the target as the mesh allows.
            if (route == null) return false;
            var list = new List<Vector3> { p };
            for (int i = 1; i < route.Count; i++)
            {
                Area u = route[i - 1], v = route[i];
                Vector3 last = list[list.Count - 1];
                var c = new Vector3(Mathf.Clamp(last.x, Mathf.Max(u.x0, v.x0), Mathf.Min(u.x1, v.x1)), (u.y + v.y) * 0.5f,
                    Mathf.Clamp(last.z, Mathf.Max(u.z0, v.z0), Mathf.Min(u.z1, v.z1)));
                if (Mathf.Abs(c.x - last.x) + Mathf.Abs(c.z - last.z) > 1e-3f) list.Add(c);
            }
            list.Add(e);
            path.pts = list.ToArray();
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        // Breadth-first search over touching areas; null when b cannot be reached from a.
        private static List<Area> Route(Area a, Area b)
        {
            var prev = new Dictionary<Area, Area> { [a] = null };
            var queue = new Queue<Area>();
            queue.Enqueue(a);
            while (queue.Count > 0)
            {
                Area u = queue.Dequeue();
                if (u == b)
                {
                    var route = new List<Area>();
                    for (Area x = b; x != null; x = prev[x]) route.Insert(0, x);
                    return route;
                }
                foreach (Area v in areas.Values)
                {
                    if (!prev.ContainsKey(v) && Connected(u, v))
                    {
                        prev[v] = u;
                        queue.Enqueue(v);
                    }
                }
            }
            return null;
        }

        // True with hit.position where the straight line from source (on the mesh) to target leaves the walkable areas.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            if (!Sample(sourcePosition, Near, areaMask, out Area cur, out Vector3 s))
            {
                hit = new NavMeshHit { position = sourcePosition, hit = true, mask = 0 };
                return true;
            }
            float dx = targetPosition.x - s.x, dz = targetPosition.z - s.z;
            for (int guard = 0; guard < 256; guard++)
            {
                float tx = Slab(cur.x0, cur.x1, s.x, dx), tz = Slab(cur.z0, cur.z1, s.z, dz), te = Mathf.Min(tx, tz);
                if (te >= 1f)
                {
                    Vector3 end = new Vector3(targetPosition.x, cur.y, targetPosition.z);
                    hit = new NavMeshHit { position = end, normal = Vector3.up, distance = Vector3.Distance(s, end), mask = 1 };
                    return false;
                }
                Vector3 at = new Vector3(s.x + dx * te, cur.y, s.z + dz * te);
                Vector3 ahead = new Vector3(s.x + dx * (te + 1e-4f), cur.y, s.z + dz * (te + 1e-4f));
                Area next = null;
                foreach (Area o in areas.Values)
                {
                    if (o != cur && Connected(cur, o) && o.Contains(ahead) && Mathf.Min(Slab(o.x0, o.x1, s.x, dx), Slab(o.z0, o.z1, s.z, dz)) > te + 1e-5f)
                    {
                        next = o;
                        break;
                    }
                }
                if (next == null)
                {
                    Vector3 n = tx < tz ? new Vector3(-Mathf.Sign(dx), 0f, 0f) : new Vector3(0f, 0f, -Mathf.Sign(dz));
                    hit = new NavMeshHit { position = at, normal = n, distance = Vector3.Distance(s, at), hit = true, mask = 1 };
                    return true;
                }
                cur = next;
            }
            hit = new NavMeshHit { position = s, hit = true, mask = 1 };
            return true;
        }

        // The line parameter at which s + t * d leaves [lo, hi].
        private static float Slab(float lo, float hi, float s, float d) => d > 0f ? (hi - s) / d : d < 0f ? (lo - s) / d : float.PositiveInfinity;
    }
}
