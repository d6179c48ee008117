// Stand-in for the Unity engine: the frame loop and Time, since the engine cannot run here.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static double now;
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float time => (float)now;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    // The host program drives the engine one frame at a time.
    public static class EngineLoop
    {
        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.now += dt;
            var comps = Component.live.ToArray();
            foreach (var c in comps)
            {
                if (c.m_On && !c.m_Started && !c.m_Destroyed)
                {
                    c.m_Started = true;
                    if (Messages.Call(c, "Start") is System.Collections.IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
                }
            }
            // No FixedUpdate message is ever sent here, and fixedDeltaTime only stores a value,
            // whereas Unity calls FixedUpdate on a fixed time step before Update.
            Run(comps, "Update");
            Coroutine.Tick();
            Physics.SimulateTriggers();
            Run(Component.live.ToArray(), "LateUpdate");
            Object.FlushDestroys();
        }

        static void Run(Component[] comps, string message)
        {
            foreach (var c in comps)
                if (c.m_On && c.m_Started && !c.m_Destroyed) Messages.Call(c, message);
        }
    }
}
