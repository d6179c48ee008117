// Stand-in for the Unity engine: GameObject and its component lookups, since the engine cannot run here.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Comps = new List<Component>();
        internal bool m_Active = true, m_Destroying;
        internal int m_Scene;
        /// <summary>
        /// Any int is accepted here, while Unity only takes layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string can be set and compared here, while Unity throws when a tag that is not
        /// defined in the Tag Manager is assigned or searched for, and CompareTag logs an error for
        /// one.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.active.handle;
            Attach(new Transform());
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)m_Comps[0];
        public Scene scene => new Scene(transform.root.gameObject.m_Scene);
        public bool activeSelf => m_Active;
        public bool activeInHierarchy => m_Active && !m_Destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal bool Live => activeInHierarchy && !m_Destroying;
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            SyncTree();
        }

        // Runs Awake/OnEnable/OnDisable over this object and its children (parents first).
        internal void SyncTree()
        {
            if (Messages.suspended > 0 || m_Destroyed) return;
            foreach (var c in m_Comps.ToArray()) c.Sync();
            foreach (var ch in transform.m_Children.ToArray()) ch.gameObject.SyncTree();
        }

        void Attach(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t && m_Comps.Count > 0)
            {
                // A RectTransform takes the Transform's place, its links and its local values.
                var old = transform;
                t.m_Children.AddRange(old.m_Children);
                foreach (var ch in t.m_Children) ch.m_Parent = t;
                t.m_Parent = old.m_Parent;
                if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = t;
                t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
                m_Comps[0] = t;
                Kill(old);
            }
            else m_Comps.Add(c);
        }

        internal Component AddRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent attributes are not consulted in this stub, while Unity adds the
        /// components a type requires before adding the type itself.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = AddRaw(type);
            c.Sync();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Comps) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Comps) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Collect<T>(false, false, true);
        public Component[] GetComponents(Type type) => Collect(type, false, false, true);
        public T GetComponentInChildren<T>(bool includeInactive = false) => First(Collect<T>(true, false, includeInactive));
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => First(Collect(type, true, false, includeInactive));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(true, false, includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect(type, true, false, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => First(Collect<T>(false, true, includeInactive));
        public Component GetComponentInParent(Type type, bool includeInactive = false) => First(Collect(type, false, true, includeInactive));
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Collect<T>(false, true, includeInactive);

        static T First<T>(T[] a) => a.Length > 0 ? a[0] : default;

        T[] Collect<T>(bool down, bool up, bool inactive)
        {
            var r = new List<T>();
            foreach (var c in Collect(typeof(T), down, up, inactive)) r.Add((T)(object)c);
            return r.ToArray();
        }

        // Components of this object, then of its children (depth first) or of its parents.
        Component[] Collect(Type type, bool down, bool up, bool inactive)
        {
            var r = new List<Component>();
            void Walk(GameObject g)
            {
                if (inactive || g.activeInHierarchy)
                    foreach (var c in g.m_Comps) if (type.IsInstanceOfType(c)) r.Add(c);
                if (down) foreach (var ch in g.transform.m_Children) Walk(ch.gameObject);
            }
            if (up)
                for (var t = transform; t != null; t = t.parent) Walk(t.gameObject);
            else Walk(this);
            return r.ToArray();
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var r = new List<GameObject>();
            foreach (var g in Live<GameObject>()) if (g.tag == tag && g.activeInHierarchy) r.Add(g);
            return r.ToArray();
        }

        public static GameObject FindWithTag(string tag)
        {
            var a = FindGameObjectsWithTag(tag);
            return a.Length > 0 ? a[0] : null;
        }

        public static GameObject Find(string name)
        {
            // Only a full name match counts here, so a name with '/' finds nothing, while Unity
            // reads such a name as a path down the hierarchy.
            foreach (var g in Live<GameObject>()) if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        // Shared built-in meshes with the primitives' bounds.
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!meshes.TryGetValue(type, out var mesh) || mesh == null)
            {
                Vector3 size = type switch
                {
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                    PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                    PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                    _ => Vector3.one,
                };
                meshes[type] = mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        // Destroy of a GameObject: OnDisable over the whole tree, then OnDestroy, children too.
        internal static void DestroyTree(GameObject go)
        {
            void Mark(GameObject g)
            {
                g.m_Destroying = true;
                foreach (var ch in g.transform.m_Children) Mark(ch.gameObject);
            }
            void Disable(GameObject g)
            {
                foreach (var c in g.m_Comps.ToArray()) c.Sync();
                foreach (var ch in g.transform.m_Children.ToArray()) Disable(ch.gameObject);
            }
            void Kill(GameObject g)
            {
                foreach (var c in g.m_Comps.ToArray())
                {
                    Coroutine.StopAll(c);
                    if (c.m_Awoken && !c.m_Destroyed) Messages.Call(c, "OnDestroy");
                }
                foreach (var ch in g.transform.m_Children.ToArray()) Kill(ch.gameObject);
                foreach (var c in g.m_Comps) Object.Kill(c);
                Object.Kill(g);
            }
            if (go.m_Destroying) return;
            Mark(go);
            Disable(go);
            var t = go.transform;
            t.m_Parent?.m_Children.Remove(t);
            Kill(go);
        }
    }
}
