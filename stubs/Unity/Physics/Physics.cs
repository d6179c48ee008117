// Stand-in for the Unity engine: physics queries and trigger contacts over the live colliders, since the engine cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        /// <summary>
        /// In this stub this is always the collider's own transform; Unity returns the attached
        /// Rigidbody's transform when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static partial class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction, null);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction, null);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, queryTriggerInteraction, null);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Shape { c = center, h = halfExtents, r = orientation };
            foreach (Collider c in Collider.all)
            {
                if (Hits(c, layermask, queryTriggerInteraction) && Pen(box, c.GetShape(), out _, out _)) return true;
            }
            return false;
        }

        // The capsule is tested as a row of spheres half a radius apart.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0, steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(point0, point1) / Mathf.Max(radius * 0.5f, 0.01f)), 1, 64);
            foreach (Collider c in Collider.all)
            {
                if (n >= results.Length) break;
                if (!Hits(c, layerMask, queryTriggerInteraction)) continue;
                Shape s = c.GetShape();
                for (int k = 0; k <= steps; k++)
                {
                    if (Pen(Shape.Ball(Vector3.Lerp(point0, point1, k / (float)steps), radius), s, out _, out _))
                    {
                        results[n++] = c;
                        break;
                    }
                }
            }
            return n;
        }

        // direction moves colliderA out of colliderB by distance.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
            Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            if (Pen(colliderA.ShapeAt(positionA, rotationA), colliderB.ShapeAt(positionB, rotationB), out direction, out distance)) return true;
            direction = Vector3.zero;
            distance = 0f;
            return false;
        }

        // Transforms are always current here.
        public static void SyncTransforms() { }

        // Each frame: an enabled trigger with a Rigidbody overlapping an enabled CharacterController gets OnTriggerStay(controller).
        internal static void SimulateTriggers()
        {
            Collider.all.RemoveAll(c => c == null);
            var ccs = Collider.all.OfType<CharacterController>().Where(c => c.Live).ToArray();
            if (ccs.Length == 0) return;
            foreach (Collider t in Collider.all.Where(c => c.isTrigger && c.Live && c.attachedRigidbody != null).ToArray())
            {
                foreach (CharacterController cc in ccs)
                {
                    if (!t.Live || !cc.Live || cc.gameObject == t.gameObject || !Pen(t.GetShape(), cc.GetShape(), out _, out _)) continue;
                    // This stub sends only OnTriggerStay, and only to scripts on the trigger's
                    // object; Unity also sends OnTriggerEnter and OnTriggerExit, and sends them to
                    // both objects.
                    foreach (MonoBehaviour mb in t.GetComponents<MonoBehaviour>())
                    {
                        // Disabled scripts are skipped here; Unity still sends trigger messages to
                        // disabled MonoBehaviours.
                        if (mb != null && mb.enabled) Send(mb, cc);
                    }
                }
            }
        }

        private static readonly Dictionary<Type, MethodInfo> stay = new Dictionary<Type, MethodInfo>();

        private static void Send(MonoBehaviour mb, Collider other)
        {
            Type type = mb.GetType();
            if (!stay.TryGetValue(type, out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod("OnTriggerStay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(Collider) }, null);
                }
                stay[type] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(mb, new object[] { other });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static bool Hits(Collider c, int mask, QueryTriggerInteraction q)
            => c.Live && (mask & (1 << c.gameObject.layer)) != 0
               && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers));

        // Nearest hit; colliders under `ignore` are skipped. A ray starting inside a collider does not hit it.
        internal static bool Cast(Vector3 o, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q, Transform ignore)
        {
            hit = default;
            float len = dir.magnitude;
            if (len < 1e-9f) return false;
            Vector3 d = dir / len;
            bool any = false;
            foreach (Collider c in Collider.all)
            {
                if (!Hits(c, mask, q) || (ignore != null && c.transform.IsChildOf(ignore))) continue;
                if (RayShape(c.GetShape(), o, d, out float t, out Vector3 n) && t <= max && (!any || t < hit.distance))
                {
                    any = true;
                    hit = new RaycastHit { point = o + d * t, normal = n, distance = t, collider = c };
                }
            }
            return any;
        }

        private static bool RayShape(Shape s, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            Vector3 m = o - s.c;
            if (s.sphere)
            {
                float b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - s.rad * s.rad, disc = b * b - c;
                if (c <= 0f || b > 0f || disc < 0f) return false;
                t = -b - Mathf.Sqrt(disc);
                n = (o + d * t - s.c).normalized;
                return true;
            }
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = s.Axis(i);
                float lo = Vector3.Dot(m, ax), ld = Vector3.Dot(d, ax), h = s.H(i);
                if (Mathf.Abs(ld) < 1e-9f)
                {
                    if (Mathf.Abs(lo) > h) return false;
                    continue;
                }
                float t1 = (-h - lo) / ld, t2 = (h - lo) / ld;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin)
                {
                    tmin = t1;
                    n = ld > 0f ? -ax : ax;
                }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f) return false;
            t = tmin;
            return true;
        }

        // Overlap test; dir moves a out of b by dist.
        internal static bool Pen(Shape a, Shape b, out Vector3 dir, out float dist)
        {
            dir = Vector3.zero;
            dist = 0f;
            if (a.sphere && b.sphere)
            {
                Vector3 d = a.c - b.c;
                float l = d.magnitude;
                dist = a.rad + b.rad - l;
                dir = l > 1e-6f ? d / l : Vector3.up;
                return dist > 0f;
            }
            if (a.sphere) return BallBox(a, b, out dir, out dist);
            if (b.sphere)
            {
                bool hit = BallBox(b, a, out dir, out dist);
                dir = -dir;
                return hit;
            }
            Vector3 ab = b.c - a.c;
            float best = float.PositiveInfinity;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l = k < 3 ? a.Axis(k) : k < 6 ? b.Axis(k - 3) : Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                if (l.sqrMagnitude < 1e-6f) continue;
                l = l.normalized;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += Mathf.Abs(Vector3.Dot(l, a.Axis(i))) * a.H(i);
                    rb += Mathf.Abs(Vector3.Dot(l, b.Axis(i))) * b.H(i);
                }
                float s = Vector3.Dot(l, ab), o = ra + rb - Mathf.Abs(s);
                if (o <= 0f) return false;
                if (o < best)
                {
                    best = o;
                    dir = s > 0f ? -l : l;
                }
            }
            dist = best;
            return true;
        }

        // dir points from the box out towards the ball.
        private static bool BallBox(Shape ball, Shape box, out Vector3 dir, out float dist)
        {
            Vector3 m = ball.c - box.c, diff = Vector3.zero;
            int axis = 0;
            float inside = float.PositiveInfinity, sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 ax = box.Axis(i);
                float l = Vector3.Dot(m, ax), h = box.H(i), cl = Mathf.Clamp(l, -h, h);
                diff += ax * (l - cl);
                if (h - Mathf.Abs(l) < inside)
                {
                    inside = h - Mathf.Abs(l);
                    axis = i;
                    sign = l >= 0f ? 1f : -1f;
                }
            }
            float len = diff.magnitude;
            if (len > 1e-6f)
            {
                dir = diff / len;
                dist = ball.rad - len;
                return dist > 0f;
            }
            dir = box.Axis(axis) * sign;
            dist = ball.rad + inside;
            return true;
        }
    }
}
