// Stand-in for the Unity engine: UnityEvent and UnityAction, since the engine cannot run here.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
    }

    // Runtime listeners only; they are not serialized, so Instantiate does not copy them.
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private List<UnityAction> calls;

        public void AddListener(UnityAction call) => (calls ??= new List<UnityAction>()).Add(call);
        /// <summary>
        /// Removes only the first match, here and in UnityEvent&lt;T0&gt;; Unity removes every
        /// runtime listener with the same target and method.
        /// </summary>
        public void RemoveListener(UnityAction call) => calls?.Remove(call);
        public void RemoveAllListeners() => calls?.Clear();

        public void Invoke()
        {
            if (calls == null) return;
            foreach (var c in calls.ToArray()) c();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0>> calls;

        public void AddListener(UnityAction<T0> call) => (calls ??= new List<UnityAction<T0>>()).Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls?.Remove(call);
        public void RemoveAllListeners() => calls?.Clear();

        public void Invoke(T0 arg0)
        {
            if (calls == null) return;
            foreach (var c in calls.ToArray()) c(arg0);
        }
    }
}
