// Stand-in for the Unity engine: scenes and SceneManager, since the engine cannot run here.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        internal SceneManager.Data data => SceneManager.ByHandle(m_Handle);
        public int handle => m_Handle;
        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null && data.loaded;

        public GameObject[] GetRootGameObjects()
        {
            var r = new List<GameObject>();
            foreach (var g in Object.Live<GameObject>())
                if (g.transform.parent is null && g.m_Scene == m_Handle && !g.m_Destroying) r.Add(g);
            return r.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal class Data
        {
            public int handle;
            public string name;
            public bool loaded = true;
        }

        static readonly List<Data> scenes = new List<Data>();
        static int next;
        internal static Data active = Add("SampleSceneRelay");
        internal static readonly Data Ddol = new Data { handle = -1, name = "DontDestroyOnLoad" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        static Data Add(string name)
        {
            var d = new Data { handle = ++next, name = name };
            scenes.Add(d);
            return d;
        }

        internal static Data ByHandle(int h) => h == Ddol.handle ? Ddol : scenes.Find(d => d.handle == h);

        public static Scene GetActiveScene() => new Scene(active.handle);

        public static bool SetActiveScene(Scene scene)
        {
            var d = scene.data;
            if (d == null || d == Ddol || !d.loaded) return false;
            active = d;
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            var d = scenes.Find(s => s.name == name && s.loaded);
            return new Scene(d != null ? d.handle : 0);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("MoveGameObjectToScene: only root GameObjects can be moved.");
            if (!scene.IsValid()) throw new ArgumentException("MoveGameObjectToScene: invalid scene.");
            go.m_Scene = scene.handle;
        }

        // Stand-in only: builds a scene in code (it is the active scene while build runs and after).
        public static Scene LoadScene(string name, Action<Scene> build)
        {
            var d = Add(name);
            active = d;
            var s = new Scene(d.handle);
            build?.Invoke(s);
            // sceneLoaded always reports Additive here, even though the new scene has just been
            // made active. An additive load in Unity never changes the active scene.
            sceneLoaded?.Invoke(s, LoadSceneMode.Additive);
            return s;
        }

        // Destroys every object of the scene at once, then removes the scene.
        public static AsyncOperation UnloadSceneAsync(string name)
        {
            var d = scenes.Find(s => s.name == name && s.loaded);
            if (d == null)
            {
                Debug.LogError("Scene to unload is invalid: " + name);
                return null;
            }
            var s = new Scene(d.handle);
            foreach (var g in s.GetRootGameObjects()) Object.DestroyImmediate(g);
            // The last loaded scene can be unloaded here, whereas Unity refuses to unload it.
            d.loaded = false;
            if (active == d) active = scenes.Find(x => x.loaded);
            sceneUnloaded?.Invoke(s);
            // isDone is already true on return, while Unity's unload operation completes over
            // later frames.
            return new AsyncOperation { isDone = true };
        }
    }
}
