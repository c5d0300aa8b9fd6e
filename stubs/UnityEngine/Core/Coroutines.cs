// Stand-in for UnityEngine (Unity engine): coroutines, yield instructions and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of the objects a coroutine can yield.
    /// </summary>
    public class YieldInstruction
    {
    }

    /// <summary>
    /// Waits the given seconds of scaled game time.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        /// <summary>Creates the wait.</summary>
        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    /// <summary>
    /// Resumes at the end of the frame, after LateUpdate.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>
    /// Handle of a running coroutine; yield it to wait for the coroutine to finish.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool _done;
        internal object _wait;
        internal float _until;
        internal int _lastFrame = -1;
    }

    /// <summary>
    /// Runs every coroutine (stepped by the player loop).
    /// </summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> _all = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine { _owner = owner };
            co._stack.Push(routine);
            _all.Add(co);
            Step(co);
            return co;
        }

        public static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co._owner == owner)
                co._done = true;
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in _all)
                if (ReferenceEquals(co._owner, owner))
                    co._done = true;
        }

        public static void Clear()
        {
            _all.Clear();
        }

        /// <summary>Resumes the coroutines whose wait is over (end-of-frame ones when endOfFrame).</summary>
        public static void Run(bool endOfFrame)
        {
            foreach (Coroutine co in _all.ToArray())
            {
                if (co._done)
                    continue;
                if (co._owner == null)
                {
                    co._done = true;
                    continue;
                }
                if ((co._wait is WaitForEndOfFrame) != endOfFrame)
                    continue;
                if (!endOfFrame && co._lastFrame == Time.frameCount)
                    continue;
                if (IsReady(co))
                    Step(co);
            }
            _all.RemoveAll(c => c._done);
        }

        private static bool IsReady(Coroutine co)
        {
            switch (co._wait)
            {
                case WaitForSeconds _:
                    return Time.time >= co._until;
                case Coroutine other:
                    return other._done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        private static void Step(Coroutine co)
        {
            co._lastFrame = Time.frameCount;
            co._wait = null;
            while (!co._done)
            {
                IEnumerator top = co._stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co._owner);
                    co._done = true;
                    return;
                }
                if (co._done)
                    return;
                if (!moved)
                {
                    co._stack.Pop();
                    if (co._stack.Count == 0)
                        co._done = true;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co._stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait)
                    co._until = Time.time + wait._seconds;
                co._wait = current;
                return;
            }
        }
    }

    /// <summary>
    /// Pending MonoBehaviour.Invoke / InvokeRepeating calls (scaled time).
    /// </summary>
    internal static class Invokes
    {
        private sealed class Entry
        {
            public MonoBehaviour Target;
            public MethodInfo Method;
            public float Due;
            public float Rate;
        }

        private static readonly List<Entry> _entries = new List<Entry>();

        public static void Add(MonoBehaviour target, string name, float time, float rate)
        {
            MethodInfo m = ScriptMethods.Find(target.GetType(), name);
            if (m == null)
            {
                Debug.LogError($"Trying to Invoke method: {target.GetType().Name}.{name} couldn't be called.");
                return;
            }
            _entries.Add(new Entry { Target = target, Method = m, Due = Time.time + time, Rate = rate });
        }

        public static void Cancel(MonoBehaviour target)
        {
            _entries.RemoveAll(e => ReferenceEquals(e.Target, target));
        }

        public static void Clear()
        {
            _entries.Clear();
        }

        public static void Run()
        {
            foreach (Entry e in _entries.ToArray())
            {
                if (!_entries.Contains(e) || Time.time < e.Due)
                    continue;
                if (e.Target == null)
                {
                    _entries.Remove(e);
                    continue;
                }
                // A rate of zero or below makes the entry fire once and be removed, and
                // InvokeRepeating passes its rate through unchecked; Unity's InvokeRepeating
                // instead throws a UnityException for a nonzero repeat rate at or below 0.00001,
                // negative rates included.
                if (e.Rate > 0f)
                    e.Due += e.Rate;
                else
                    _entries.Remove(e);
                Engine.Call(e.Target, e.Method);
            }
        }
    }
}
