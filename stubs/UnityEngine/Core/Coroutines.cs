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
    /// A yield that waits while keepWaiting is true.
    /// </summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>True while the coroutine should stay suspended.</summary>
        public abstract bool keepWaiting { get; }

        /// <summary>Not used.</summary>
        public object Current => null;

        /// <summary>Returns keepWaiting.</summary>
        public bool MoveNext()
        {
            return keepWaiting;
        }

        /// <summary>Does nothing.</summary>
        public virtual void Reset()
        {
        }
    }

    /// <summary>
    /// Waits the given seconds of unscaled time.
    /// </summary>
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private float _until = -1f;

        /// <summary>Creates the wait.</summary>
        public WaitForSecondsRealtime(float time)
        {
            _seconds = time;
        }

        /// <summary>True until the time has passed.</summary>
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f)
                    _until = Time.realtimeSinceStartup + _seconds;
                if (Time.realtimeSinceStartup < _until)
                    return true;
                _until = -1f;
                return false;
            }
        }
    }

    /// <summary>
    /// Waits until the predicate is true.
    /// </summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        /// <summary>Creates the wait.</summary>
        public WaitUntil(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        /// <summary>True while the predicate is false.</summary>
        public override bool keepWaiting => !_predicate();
    }

    /// <summary>
    /// Waits while the predicate is true.
    /// </summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        /// <summary>Creates the wait.</summary>
        public WaitWhile(Func<bool> predicate)
        {
            _predicate = predicate;
        }

        /// <summary>True while the predicate is true.</summary>
        public override bool keepWaiting => _predicate();
    }

    /// <summary>
    /// Handle of a running coroutine; yield it to wait for the coroutine to finish.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal IEnumerator _root;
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
            Coroutine co = new Coroutine { _owner = owner, _root = routine };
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

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in _all)
                if (co._owner == owner && co._root == routine)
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
                case IEnumerator custom:
                    return !custom.MoveNext();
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
                if (current is CustomYieldInstruction custom)
                {
                    if (!custom.keepWaiting)
                        continue;
                    co._wait = custom;
                    return;
                }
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
            public string Name;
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
            _entries.Add(new Entry { Target = target, Name = name, Method = m, Due = Time.time + time, Rate = rate });
        }

        public static void Cancel(MonoBehaviour target, string name)
        {
            _entries.RemoveAll(e => ReferenceEquals(e.Target, target) && (name == null || e.Name == name));
        }

        public static bool IsInvoking(MonoBehaviour target, string name)
        {
            return _entries.Exists(e => ReferenceEquals(e.Target, target) && e.Name == name);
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
                if (e.Rate > 0f)
                    e.Due += e.Rate;
                else
                    _entries.Remove(e);
                Engine.Call(e.Target, e.Method);
            }
        }
    }
}
