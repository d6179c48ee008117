// Stand-in for the Unity engine: colliders, CharacterController and Rigidbody, since the engine cannot run here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A collider's world shape: an oriented box (c, r, h = half extents) or a sphere (c, rad).
    internal struct Shape
    {
        public Vector3 c, h;
        public Quaternion r;
        public float rad;
        public bool sphere;

        public Vector3 Axis(int i) => r * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        public float H(int i) => i == 0 ? h.x : i == 1 ? h.y : h.z;

        public Vector3 Extents
        {
            get
            {
                if (sphere) return Vector3.one * rad;
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = Axis(i) * H(i);
                    e += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
                }
                return e;
            }
        }

        public static Shape Ball(Vector3 c, float rad) => new Shape { c = c, r = Quaternion.identity, rad = rad, sphere = true };
    }

    public class Collider : Component
    {
        // Every collider ever made; destroyed ones are pruned by Physics.SimulateTriggers and skipped by queries.
        internal static readonly List<Collider> all = new List<Collider>();

        public bool enabled = true;
        public bool isTrigger;

        public Collider()
        {
            all.Add(this);
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                // This is computed even for a disabled collider or an inactive object, whereas
                // Unity's bounds is an empty box in those cases.
                Shape s = GetShape();
                return new Bounds(s.c, s.Extents * 2f);
            }
        }

        internal bool Live => this != null && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal Shape GetShape() => ShapeAt(transform.position, transform.rotation);

        internal virtual Shape ShapeAt(Vector3 pos, Quaternion rot) => Box(pos, rot, Vector3.zero, Vector3.zero);

        internal Vector3 Scale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        private protected Shape Box(Vector3 pos, Quaternion rot, Vector3 center, Vector3 size)
        {
            Vector3 s = Scale;
            return new Shape { c = pos + rot * Vector3.Scale(center, s), r = rot, h = Vector3.Scale(size, s) * 0.5f };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Shape ShapeAt(Vector3 pos, Quaternion rot) => Box(pos, rot, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override Shape ShapeAt(Vector3 pos, Quaternion rot)
        {
            Vector3 s = Scale;
            return Shape.Ball(pos + rot * Vector3.Scale(center, s), radius * Mathf.Max(s.x, s.y, s.z));
        }
    }

    // Treated as the box around the capsule.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override Shape ShapeAt(Vector3 pos, Quaternion rot)
        {
            float d = radius * 2f, l = Mathf.Max(height, d);
            return Box(pos, rot, center, new Vector3(direction == 0 ? l : d, direction == 1 ? l : d, direction == 2 ? l : d));
        }
    }

    // Treated as the box of its mesh's bounds (a unit box without a mesh).
    public class MeshCollider : Collider
    {
        public bool convex;
        public Mesh sharedMesh;

        internal override Shape ShapeAt(Vector3 pos, Quaternion rot)
        {
            // In Unity a MeshCollider with no mesh collides with nothing, unlike the unit box used
            // here.
            if (sharedMesh == null) return Box(pos, rot, Vector3.zero, Vector3.one);
            Bounds b = sharedMesh.bounds;
            return Box(pos, rot, b.center, b.size);
        }
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    // Treated in queries as its upright bounding box.
    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public float skinWidth = 0.08f;
        public float stepOffset = 0.3f;
        public float slopeLimit = 45f;
        [NonSerialized] public bool isGrounded;
        [NonSerialized] public Vector3 velocity;

        internal override Shape ShapeAt(Vector3 pos, Quaternion rot)
        {
            Vector3 s = Scale;
            float r = radius * Mathf.Max(s.x, s.z);
            return new Shape
            {
                c = pos + rot * Vector3.Scale(center, s),
                r = Quaternion.identity,
                h = new Vector3(r, Mathf.Max(height * 0.5f * s.y, r), r),
            };
        }

        // Translates the transform; a downward move lands on (and steps up onto) the first solid collider below.
        public CollisionFlags Move(Vector3 motion)
        {
            // Only downward motion collides here: upward and sideways moves pass through
            // colliders, and radius, slopeLimit and the Sides and Above flags are never used.
            // Unity instead sweeps the capsule in every direction and honours the slope limit.
            Vector3 start = transform.position, p = start + motion;
            CollisionFlags flags = CollisionFlags.None;
            isGrounded = false;
            if (enabled && motion.y <= 0f)
            {
                float feet = GetShape().c.y - GetShape().h.y;
                float newFeet = feet + motion.y;
                Vector3 from = new Vector3(p.x, feet + stepOffset, p.z);
                float len = stepOffset - motion.y + skinWidth;
                if (Physics.Cast(from, Vector3.down, out RaycastHit hit, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore, transform))
                {
                    p.y += hit.point.y - newFeet;
                    isGrounded = true;
                    flags |= CollisionFlags.Below;
                }
            }
            transform.position = p;
            velocity = Time.deltaTime > 0f ? (p - start) / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }

    /// <summary>
    /// This class holds only settings and a velocity field; unlike Unity's Rigidbody, nothing in it
    /// integrates velocity or applies gravity.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        [NonSerialized] public Vector3 velocity;
    }
}
