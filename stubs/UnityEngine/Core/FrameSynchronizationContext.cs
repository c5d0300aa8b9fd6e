// Stand-in for UnityEngine (Unity engine): Unity's main-thread SynchronizationContext, pumped once a frame.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Queues await continuations; Engine.Frame runs the ones queued before the pump, on the main thread.
    /// </summary>
    internal sealed class FrameSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<Tuple<SendOrPostCallback, object>> _queue = new ConcurrentQueue<Tuple<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            _queue.Enqueue(Tuple.Create(d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            d(state);
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        public void Pump()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out Tuple<SendOrPostCallback, object> item); n--)
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
