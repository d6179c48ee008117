// Stand-in for the Unity engine: Component, Behaviour, MonoBehaviour and their messages, since the engine cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        // Every component in creation order, for the frame loop.
        internal static readonly List<Component> live = new List<Component>();

        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken, m_On, m_Started;

        public Component()
        {
            live.Add(this);
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string v) { if (m_GameObject != null) m_GameObject.name = v; else base.SetName(v); }
        internal virtual bool IsEnabled => true;

        public bool CompareTag(string t) => m_GameObject.CompareTag(t);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T c) => m_GameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        // Brings Awake/OnEnable/OnDisable in line with the object's state.
        internal void Sync()
        {
            if (m_Destroyed || Messages.suspended > 0) return;
            bool active = m_GameObject.Live;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                Messages.Call(this, "Awake");
                if (m_Destroyed) return;
                active = m_GameObject.Live;
            }
            bool on = active && IsEnabled;
            if (on && !m_On)
            {
                m_On = true;
                Messages.Call(this, "OnEnable");
            }
            else if (!on && m_On)
            {
                m_On = false;
                Messages.Call(this, "OnDisable");
            }
            if (!active) Coroutine.StopAll(this);
        }

        internal void DestroyComponent()
        {
            if (m_On)
            {
                m_On = false;
                Messages.Call(this, "OnDisable");
            }
            Coroutine.StopAll(this);
            if (m_Awoken) Messages.Call(this, "OnDestroy");
            m_GameObject?.m_Comps.Remove(this);
            Kill(this);
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject != null) Sync();
            }
        }

        internal override bool IsEnabled => m_Enabled;
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopAllCoroutines() => Coroutine.StopAll(this);
    }

    // Finds the engine messages (Awake, Update ...) by reflection: private ones too, the most derived declaration wins.
    internal static class Messages
    {
        internal static int suspended;
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(Object) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return cache[(type, name)] = m;
        }

        internal static bool Has(Object o, string name) => Find(o.GetType(), name) != null;

        // Calls the message if the type has it; an exception is logged as the engine does.
        internal static object Call(Object o, string name)
        {
            var m = Find(o.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(o, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
