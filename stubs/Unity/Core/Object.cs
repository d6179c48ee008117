// Stand-in for the Unity engine: Object, its registry, Destroy and Find, since the engine cannot run here.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public partial class Object
    {
        // Every live Object in creation order; destroyed ones are skipped and pruned now and then.
        internal static readonly List<Object> all = new List<Object>();
        static int dead, nextId;
        static readonly List<(Object obj, double due)> pending = new List<(Object, double)>();

        [NonSerialized] private string m_Name = "";
        [NonSerialized] internal int m_Id;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] public HideFlags hideFlags;

        public Object()
        {
            m_Id = ++nextId;
            all.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string v) => m_Name = v ?? "";

        public int GetInstanceID() => m_Id;

        static bool Dead(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && m_Destroyed;
        public override int GetHashCode() => m_Id;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // Marks an object dead and drops it from the registry (lazily).
        internal static void Kill(Object o)
        {
            if (o.m_Destroyed) return;
            o.m_Destroyed = true;
            if (++dead > 256 && dead > all.Count / 2)
            {
                all.RemoveAll(x => x.m_Destroyed);
                Component.live.RemoveAll(x => x.m_Destroyed);
                dead = 0;
            }
        }

        internal static IEnumerable<T> Live<T>() where T : Object
        {
            for (int i = 0; i < all.Count; i++)
                if (!all[i].m_Destroyed && all[i] is T t) yield return t;
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) pending.Add((obj, Time.now + t));
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        // Runs the due Destroy calls; those made meanwhile (OnDestroy destroying others) are due too.
        internal static void FlushDestroys()
        {
            while (true)
            {
                var due = pending.FindAll(p => p.due <= Time.now + 1e-5);
                if (due.Count == 0) return;
                pending.RemoveAll(p => p.due <= Time.now + 1e-5);
                foreach (var p in due) DestroyNow(p.obj);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) GameObject.DestroyTree(go);
            else if (o is Transform) Debug.LogError("Destroying the Transform component is not allowed; destroy its GameObject.");
            else if (o is Component c) c.DestroyComponent();
            else
            {
                Messages.Call(o, "OnDisable");
                Messages.Call(o, "OnDestroy");
                Kill(o);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A non-root target moves its whole root hierarchy to DontDestroyOnLoad here. Unity
            // acts only on root GameObjects or components on them, and warns otherwise.
            if (go) go.transform.root.gameObject.m_Scene = SceneManager.Ddol.handle;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var a = FindObjectsOfType<T>();
            return a.Length > 0 ? a[0] : null;
        }

        // Live objects only: components and GameObjects of inactive hierarchies are left out.
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var r = new List<T>();
            foreach (var o in Live<T>())
            {
                var go = o as GameObject ?? (o as Component)?.gameObject;
                if (includeInactive || go is null || go.activeInHierarchy) r.Add(o);
            }
            return r.ToArray();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new List<T>(Object.Live<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }
}
