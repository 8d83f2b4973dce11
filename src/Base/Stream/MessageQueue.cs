/*
 * Blocking producer-consumer queue: Enqueue adds to a concurrent queue and signals an auto-reset
 * event, and Dequeue waits on that event only while the queue is empty. Release and Dispose set
 * the event to wake a waiting consumer.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Shared.Base.Stream
{
    public class MessageQueue<T> : IDisposable
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly AutoResetEvent _takeEvent = new AutoResetEvent(false);

        public int Count => _queue.Count;

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            _takeEvent.Set();
        }

        /// <summary>
        /// If woken with nothing to take, as after Release, TryDequeue fails and default(T) is
        /// returned, so callers must handle that value.
        /// </summary>
        public T Dequeue()
        {
            if (_queue.IsEmpty)
            {
                _takeEvent.WaitOne();
            }

            _queue.TryDequeue(out var item);
            return item;
        }

        public void Dispose()
        {
            Release();
        }

        /// <summary>
        /// Will wake up any task currently waiting for an item in the queue.
        /// </summary>
        public void Release()
        {
            _takeEvent.Set();
        }
    }
}
