// Stand-in for UnityEngine.Events (Unity engine): plain UnityEvent with runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// A listener with no argument.
    /// </summary>
    public delegate void UnityAction();

    /// <summary>
    /// A listener with one argument.
    /// </summary>
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Shared listener list. Listeners are not copied by Instantiate, as in Unity.
    /// </summary>
    public abstract class UnityEventBase
    {
        [NonSerialized]
        private List<Delegate> _calls;

        /// <summary>
        /// Removes every listener added from code.
        /// </summary>
        public void RemoveAllListeners()
        {
            _calls?.Clear();
        }

        internal void AddCall(Delegate call)
        {
            (_calls ??= new List<Delegate>()).Add(call);
        }

        internal void RemoveCall(Delegate call)
        {
            _calls?.RemoveAll(c => c.Equals(call));
        }

        /// <summary>
        /// The listeners at the time of the call, so listeners may add or remove listeners while it runs.
        /// </summary>
        internal Delegate[] Calls()
        {
            return _calls == null ? Array.Empty<Delegate>() : _calls.ToArray();
        }
    }

    /// <summary>
    /// An event without argument.
    /// </summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        /// <summary>
        /// Adds a listener.
        /// </summary>
        public void AddListener(UnityAction call)
        {
            AddCall(call);
        }

        /// <summary>
        /// Removes a listener.
        /// </summary>
        public void RemoveListener(UnityAction call)
        {
            RemoveCall(call);
        }

        /// <summary>
        /// Calls every listener in the order they were added.
        /// </summary>
        public void Invoke()
        {
            foreach (Delegate call in Calls())
                ((UnityAction)call)();
        }
    }

    /// <summary>
    /// An event with one argument.
    /// </summary>
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        /// <summary>
        /// Adds a listener.
        /// </summary>
        public void AddListener(UnityAction<T0> call)
        {
            AddCall(call);
        }

        /// <summary>
        /// Removes a listener.
        /// </summary>
        public void RemoveListener(UnityAction<T0> call)
        {
            RemoveCall(call);
        }

        /// <summary>
        /// Calls every listener in the order they were added.
        /// </summary>
        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in Calls())
                ((UnityAction<T0>)call)(arg0);
        }
    }
}
