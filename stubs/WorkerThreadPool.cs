// Stand-in for the maker's framework (worker thread pools): a small working replacement that runs
// the queued items on threads of its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace IXVEVO.Imaging.Wjp.Core.Framework.Utility
{
    /// <summary>
    /// A pool of worker threads that run queued work items.
    /// </summary>
    public class WorkerThreadPool : IDisposable
    {
        private static readonly ITracer Tracer = InstrumentationFactory.CreateTracer(typeof(WorkerThreadPool));

        /// <summary>
        /// The number of shutdowns under way in the process.
        /// </summary>
        private static int shutdownsUnderWay;

        private Queue<KeyValuePair<WaitCallback, object>> queue = new Queue<KeyValuePair<WaitCallback, object>>();

        private Thread[] workers;

        private int running;

        private bool stopped;

        /// <summary>
        /// Creates the pool and starts its worker threads.
        /// </summary>
        /// <param name="threads">the number of worker threads</param>
        /// <param name="name">the name of the pool, given to its threads</param>
        protected WorkerThreadPool(int threads, string name)
        {
            this.workers = new Thread[threads];
            for (int i = 0; i < this.workers.Length; i++)
            {
                this.workers[i] = new Thread(this.Work);
                this.workers[i].IsBackground = true;
                this.workers[i].Name = name + i;
                this.workers[i].Start();
            }
        }

        /// <summary>
        /// True while a pool of the process is shutting down, so that work items bail out.
        /// </summary>
        public static bool IsShuttingDown
        {
            get { return Volatile.Read(ref shutdownsUnderWay) > 0; }
        }

        /// <summary>
        /// The number of work items waiting for a worker.
        /// </summary>
        public int NumWorkItemsInQueue
        {
            get { lock (this.queue) return this.queue.Count; }
        }

        /// <summary>
        /// The number of work items that a worker is running.
        /// </summary>
        public int NumWorkItemsRunning
        {
            get { lock (this.queue) return this.running; }
        }

        /// <summary>
        /// Queues a work item.
        /// </summary>
        /// <param name="callback">the work</param>
        /// <param name="state">the argument handed to the work</param>
        public void QueueUserWorkItem(WaitCallback callback, object state)
        {
            lock (this.queue)
            {
                this.queue.Enqueue(new KeyValuePair<WaitCallback, object>(callback, state));
                Monitor.PulseAll(this.queue);
            }
        }

        /// <summary>
        /// Waits until no item is queued or running.
        /// </summary>
        /// <param name="milliseconds">the longest wait</param>
        /// <returns>true when the pool is idle, false when the time ran out first</returns>
        public bool WaitForAllItems(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (this.queue)
            {
                while (this.queue.Count > 0 || this.running > 0)
                {
                    int left = milliseconds - (int)watch.ElapsedMilliseconds;
                    if (left <= 0)
                        return false;
                    Monitor.Wait(this.queue, left);
                }
                return true;
            }
        }

        /// <summary>
        /// Drops the queued items and waits for the running ones to end.
        /// </summary>
        /// <param name="milliseconds">the longest wait</param>
        public void ShutDown(int milliseconds)
        {
            Interlocked.Increment(ref shutdownsUnderWay);
            try
            {
                this.Stop();
                Stopwatch watch = Stopwatch.StartNew();
                foreach (Thread worker in this.workers)
                    worker.Join(Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds));
            }
            finally
            {
                Interlocked.Decrement(ref shutdownsUnderWay);
            }
        }

        /// <summary>
        /// Drops the queued items; the workers end after their running item.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }

        private void Stop()
        {
            lock (this.queue)
            {
                this.queue.Clear();
                this.stopped = true;
                Monitor.PulseAll(this.queue);
            }
        }

        private void Work()
        {
            while (true)
            {
                KeyValuePair<WaitCallback, object> item;
                lock (this.queue)
                {
                    while (this.queue.Count == 0 && !this.stopped)
                        Monitor.Wait(this.queue);
                    if (this.stopped)
                        return;
                    item = this.queue.Dequeue();
                    this.running++;
                }

                try
                {
                    item.Key(item.Value);
                }
                catch (Exception ex)
                {
                    Tracer.Warning("Work() - work item failed", ex);
                }
                finally
                {
                    lock (this.queue)
                    {
                        this.running--;
                        Monitor.PulseAll(this.queue);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A worker thread pool with a set number of threads.
    /// </summary>
    public class PerformanceWorkerThreadPool : WorkerThreadPool
    {
        public PerformanceWorkerThreadPool(int threads, string name)
            : base(threads, name)
        {
        }
    }
}
