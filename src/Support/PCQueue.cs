/*
 * Runs one background thread per queue that takes items from a BlockingCollection of fixed
 * capacity and passes each to onDequeued, while producers call TryEnqueue from any thread. Dispose
 * stops new items, and the thread finishes the ones already queued before it ends.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A bounded producer-consumer queue: items are handed to onDequeued, one at a time, on the
    /// queue's own thread.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<T> onDequeued;

        private readonly BlockingCollection<T> _items;
        private readonly string _name;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            _name = name;
            _items = new BlockingCollection<T>(capacity);

            new Thread(run) { IsBackground = true, Name = name, Priority = priority }.Start();
        }

        /// <summary>False when the queue is full or disposed.</summary>
        public bool TryEnqueue(T item)
        {
            onConsole?.Invoke("enqueue " + _name);

            try
            {
                // TryAdd without a timeout does not wait: a full queue gives false at once, and
                // after Dispose it throws InvalidOperationException, turned into false.
                return _items.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("dispose " + _name);
            _items.CompleteAdding();
        }

        private void run()
        {
            foreach (T item in _items.GetConsumingEnumerable())
            {
                try
                {
                    // A throwing handler is reported and the loop goes on with the next item.
                    onDequeued?.Invoke(item);
                }
                catch (Exception ex)
                {
                    onException?.Invoke(_name, ex);
                }
            }
        }
    }
}
