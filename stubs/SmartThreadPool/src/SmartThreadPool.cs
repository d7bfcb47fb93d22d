// Stand-in for the SmartThreadPool library (Amib.Threading), which no package registry here serves.
// Only the members the project calls: each work item runs on a thread of its own, so a running item
// can be aborted by Cancel(true) and by a forced Shutdown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Amib.Threading
{
    /// <summary>
    /// The handle of one queued work item.
    /// </summary>
    public interface IWorkItemResult
    {
        bool IsCompleted { get; }

        bool IsCanceled { get; }

        /// <summary>
        /// Cancels the item; a running item's thread is aborted when <paramref name="abortExecution"/> is true.
        /// </summary>
        /// <returns>False when the item had already completed.</returns>
        bool Cancel(bool abortExecution);
    }

    /// <summary>
    /// Runs queued actions concurrently, each on its own thread.
    /// </summary>
    public class SmartThreadPool
    {
        private readonly object sync = new object();
        private readonly List<WorkItem> items = new List<WorkItem>();

        public bool IsShuttingdown { get; private set; }

        public IWorkItemResult QueueWorkItem(Action action)
        {
            var item = new WorkItem(action);
            lock (sync)
            {
                if (IsShuttingdown)
                {
                    throw new InvalidOperationException("The thread pool is shutting down.");
                }
                items.RemoveAll(i => i.IsCompleted);
                items.Add(item);
            }
            item.Start();
            return item;
        }

        /// <summary>
        /// Waits until one of the items completes.
        /// </summary>
        /// <returns>The index of a completed item, or <see cref="WaitHandle.WaitTimeout"/> when the time runs out.</returns>
        public static int WaitAny(IWorkItemResult[] waitableResults, int millisecondsTimeout, bool exitContext)
        {
            var handles = waitableResults.Select(r => (WaitHandle) ((WorkItem) r).Done).ToArray();
            return WaitHandle.WaitAny(handles, millisecondsTimeout, exitContext);
        }

        /// <summary>
        /// Stops accepting work and waits for the running items; those still running after the timeout
        /// are aborted when <paramref name="forceAbort"/> is true.
        /// </summary>
        public void Shutdown(bool forceAbort, int millisecondsTimeout)
        {
            WorkItem[] running;
            lock (sync)
            {
                IsShuttingdown = true;
                running = items.ToArray();
            }
            var deadline = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout < 0 ? int.MaxValue : millisecondsTimeout);
            foreach (var item in running)
            {
                var left = deadline - DateTime.UtcNow;
                item.Done.WaitOne(left < TimeSpan.Zero ? TimeSpan.Zero : left);
            }
            if (forceAbort)
            {
                foreach (var item in running.Where(i => !i.IsCompleted))
                {
                    item.Cancel(true);
                }
            }
        }

        private sealed class WorkItem : IWorkItemResult
        {
            private readonly Action action;
            private readonly Thread thread;
            private int canceled;

            internal readonly ManualResetEvent Done = new ManualResetEvent(false);

            internal WorkItem(Action action)
            {
                this.action = action;
                thread = new Thread(Run) { IsBackground = true };
            }

            public bool IsCompleted { get { return Done.WaitOne(0); } }

            public bool IsCanceled { get { return canceled == 1; } }

            internal void Start()
            {
                thread.Start();
            }

            public bool Cancel(bool abortExecution)
            {
                if (IsCompleted || Interlocked.Exchange(ref canceled, 1) == 1)
                {
                    return false;
                }
                if (abortExecution && thread.IsAlive)
                {
                    thread.Abort();
                }
                return true;
            }

            private void Run()
            {
                try
                {
                    if (!IsCanceled)
                    {
                        action();
                    }
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                }
                finally
                {
                    Done.Set();
                }
            }
        }
    }
}
