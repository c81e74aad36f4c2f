using System;
using System.Collections.Generic;
using System.Threading;

namespace QLog.Sinks
{
    /// <summary>
    /// A queue served by one background thread, which hands each item in order to the action given
    /// to the constructor.
    /// </summary>
    internal class AsyncQueue<T>
    {
        private readonly Queue<T> queue = new Queue<T>();
        private readonly Action<T> processItem;
        private readonly Thread worker;
        private bool busy;
        private bool stopped;

        internal AsyncQueue(Action<T> processItem)
        {
            this.processItem = processItem;
            worker = new Thread(Run) { IsBackground = true, Name = "QLog AsyncQueue" };
            worker.Start();
        }

        internal void Enqueue(T item)
        {
            lock (queue)
            {
                if (stopped) return;
                queue.Enqueue(item);
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Waits until every queued item is processed. Returns false when timeoutMs (-1 waits
        /// without limit) passes first.
        /// </summary>
        internal bool Flush(int timeoutMs = -1)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (queue)
            {
                while (queue.Count > 0 || busy)
                {
                    if (Thread.CurrentThread == worker) return false;
                    int wait = timeoutMs < 0 ? Timeout.Infinite : (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (timeoutMs >= 0 && wait == 0) return false;
                    Monitor.Wait(queue, wait);
                }
            }
            return true;
        }

        /// <summary>
        /// Ends the thread, after the queued items are processed when flush is set; otherwise they
        /// are dropped.
        /// </summary>
        internal void Stop(bool flush)
        {
            if (flush) Flush();
            lock (queue)
            {
                stopped = true;
                queue.Clear();
                Monitor.PulseAll(queue);
            }
            if (Thread.CurrentThread != worker) worker.Join();
        }

        private void Run()
        {
            while (true)
            {
                T item;
                lock (queue)
                {
                    busy = false;
                    Monitor.PulseAll(queue);
                    while (queue.Count == 0 && !stopped) Monitor.Wait(queue);
                    if (stopped) return;
                    item = queue.Dequeue();
                    busy = true;
                }
                try { processItem(item); } catch { }
            }
        }
    }
}
