// Stand-in for the Unity engine: UnityEvent and UnityAction, the listener lists UI widgets raise.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Runtime listeners, called in the order they were added; Invoke works on a snapshot of the list.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal readonly List<Delegate> _listeners = new List<Delegate>();

        internal void AddInternal(Delegate d) { if (d != null) _listeners.Add(d); }
        internal void RemoveInternal(Delegate d) { if (d != null) _listeners.RemoveAll(x => x.Equals(d)); }
        internal Delegate[] Snapshot() => _listeners.ToArray();

        public void RemoveAllListeners() => _listeners.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddInternal(call);
        public void RemoveListener(UnityAction call) => RemoveInternal(call);
        public void Invoke()
        {
            foreach (var d in Snapshot()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddInternal(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveInternal(call);
        public void Invoke(T0 arg0)
        {
            foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }
}
