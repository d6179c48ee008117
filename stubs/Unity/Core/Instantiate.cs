// Stand-in for the Unity engine: Instantiate (hierarchy copy and serialized field copy), since the engine cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, true, position, rotation);

        static T Clone<T>(T original, Transform parent, bool stays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                Copier.CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject root;
            Messages.suspended++;
            try
            {
                root = Build(srcGo, map);
                foreach (var kv in map)
                    if (kv.Key is Component) Copier.CopyFields(kv.Key, kv.Value, map);
                root.name = srcGo.name + "(Clone)";
                var t = root.transform;
                Transform st = srcGo.transform;
                if (parent == null || stays)
                {
                    t.m_LocalPosition = st.position;
                    t.m_LocalRotation = st.rotation;
                    if (parent != null) t.m_LocalScale = st.lossyScale;
                }
                if (parent != null) t.SetParent(parent, stays);
                if (pos.HasValue) t.SetPositionAndRotation(pos.Value, rot.Value);
            }
            finally
            {
                Messages.suspended--;
            }
            root.SyncTree();
            return (T)map[original];
        }

        // The copy of one GameObject and its children: new objects, new components made by their constructors.
        static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, m_Active = src.m_Active };
            map[src] = go;
            foreach (var c in src.m_Comps)
                map[c] = c is Transform && c.GetType() == typeof(Transform) ? go.transform : go.AddRaw(c.GetType());
            foreach (var ch in src.transform.m_Children)
                Build(ch.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    // Copies serialized fields as the engine does. Engine stand-in types: every field not [NonSerialized].
    // Others: public non-readonly or [SerializeField] fields. Values: Objects in the copy are remapped,
    // arrays, lists and [Serializable] classes are deep-copied, the rest is shared.
    internal static class Copier
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();
        static int depth;

        static FieldInfo[] Fields(Type type)
        {
            if (cache.TryGetValue(type, out var fs)) return fs;
            var r = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) r.Add(f);
            return cache[type] = r.ToArray();
        }

        static bool Serialized(FieldInfo f)
        {
            var ft = f.FieldType;
            if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(ft)) return false;
            if (f.DeclaringType.Assembly == typeof(Object).Assembly) return true;
            if (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) return false;
            // The engine does not serialize dictionaries, sets and the like.
            return ft == typeof(string) || ft.IsArray || IsList(ft) || typeof(Object).IsAssignableFrom(ft) || !typeof(IEnumerable).IsAssignableFrom(ft);
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType()))
                f.SetValue(dst, Value(f.GetValue(src), f.GetValue(dst), map));
        }

        static object Value(object v, object existing, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null value stays null in the copy. Unity's serializer differs here: it gives a
                // null field of a [Serializable] class type a new default instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var c) ? c : o;
                case string: return v;
            }
            var t = v.GetType();
            // Past ten levels of nesting, this stub shares the value with the original. Unity
            // stops serializing past its depth limit of ten, so those deeper fields are not
            // carried into the clone.
            if (t.IsValueType || depth > 10) return v;
            depth++;
            try
            {
                if (v is Array a)
                {
                    var r = Array.CreateInstance(t.GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) r.SetValue(Value(a.GetValue(i), null, map), i);
                    return r;
                }
                if (IsList(t))
                {
                    var l = (IList)Activator.CreateInstance(t);
                    foreach (var e in (IList)v) l.Add(Value(e, null, map));
                    return l;
                }
                if (v is IDictionary d)
                {
                    var r = (IDictionary)Activator.CreateInstance(t);
                    foreach (DictionaryEntry e in d) r[e.Key] = Value(e.Value, null, map);
                    return r;
                }
                // A field whose class is not [Serializable] ends up as the same shared reference
                // in both the original and the copy. Unity does not serialize such a field, so its
                // clone keeps whatever its own construction gave it.
                if (v is IEnumerable || !t.IsDefined(typeof(SerializableAttribute), false)) return v;
                var target = existing != null && existing.GetType() == t ? existing : New(t);
                CopyFields(v, target, map);
                return target;
            }
            finally
            {
                depth--;
            }
        }

        static object New(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(t);
            }
        }
    }
}
