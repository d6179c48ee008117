// Stand-in for the Unity engine: coroutines and yield instructions, since the engine cannot run here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        readonly Component owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        int resumeFrame;
        double resumeTime;
        object waitFor;

        Coroutine(Component owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // The first step runs at once, as the engine does.
        internal static Coroutine Start(Component owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            running.Add(co);
            co.Advance();
            return co;
        }

        internal void Stop()
        {
            done = true;
            running.Remove(this);
        }

        internal static void StopAll(Component owner)
        {
            foreach (var co in running.ToArray())
                if (ReferenceEquals(co.owner, owner)) co.Stop();
        }

        // Once a frame, after Update: resumes every coroutine whose wait is over.
        internal static void Tick()
        {
            foreach (var co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                if (Time.frameCount < co.resumeFrame || Time.now + 1e-5 < co.resumeTime) continue;
                if (co.waitFor is Coroutine c && !c.done) continue;
                if (co.waitFor is AsyncOperation op && !op.isDone) continue;
                co.Advance();
            }
        }

        void Advance()
        {
            waitFor = null;
            resumeTime = 0;
            resumeFrame = 0;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Stop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        resumeTime = Time.now + w.seconds;
                        resumeFrame = Time.frameCount + 1;
                        break;
                    case Coroutine or AsyncOperation:
                        waitFor = top.Current;
                        break;
                    default:
                        resumeFrame = Time.frameCount + 1;
                        break;
                }
                return;
            }
        }
    }
}
