/*
 * Adapts a SmartThreadPool to IThreadPool: each action runs through Utils.RunSafe with this
 * class's logger, and each returned IWorkItemResult is wrapped in a SmartThreadPoolJobItemAdapter,
 * which WaitAny unwraps again. When both a timeout and a timeout action are given, the queued item
 * arms a ThreadingTimerAdapter as it starts, and OnTimeout queues the timeout action as a separate
 * item if the original has not completed.
 */
using System;
using System.Linq;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Tools.Execute.Timer;
using Amazon.ZalraLor.Config.Tools.Util;
using Amib.Threading;

namespace Amazon.ZalraLor.Config.Tools.Execute.ThreadPool
{
    /// <summary>
    /// Wrapper for SmartThreadPool.
    /// </summary>
    public class SmartThreadPoolAdapter : IThreadPool
    {
        private readonly SmartThreadPool threadPool;

        private static readonly ILogger Log = LogFactory.GetLogger(typeof(SmartThreadPoolAdapter));

        public bool IsShuttingDown { get { return threadPool.IsShuttingdown; } }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="threadPool">Internal ThreadPool implementation</param>
        public SmartThreadPoolAdapter(SmartThreadPool threadPool)
        {
            this.threadPool = threadPool;
        }

        public IThreadPoolJobItem QueueWorkItem(Action action, int timeoutInMillis = -1, Action timeoutAction = null)
        {
            IWorkItemResult jobDataResult = null;

            // A timeout of -1 or a null timeout action selects the plain path, so a timeout given
            // without an action is ignored.
            if (timeoutInMillis == -1 || timeoutAction == null)
            {
                jobDataResult = threadPool.QueueWorkItem(() => Utils.RunSafe(action, Log));
            }
            else
            {
                jobDataResult = threadPool.QueueWorkItem(() =>
                                                         {
                                                             // The timer is created inside the item, so the
                                                             // timeout counts from when a pool thread starts the
                                                             // action, not from queueing: with 5000 ms and an
                                                             // action lasting 7000 ms, the timer fires at 5000
                                                             // ms.
                                                             var timer = new ThreadingTimerAdapter(timeoutInMillis);
                                                             // The handler reads jobDataResult when it fires, not
                                                             // when it is attached, so it sees the value assigned
                                                             // once QueueWorkItem has returned, or null before that.
                                                             timer.TimeElapsed += () => OnTimeout(timer, jobDataResult, timeoutAction);
                                                             timer.Start();

                                                             Utils.RunSafe(action, Log);

                                                             // Stopping after the action means an action that
                                                             // ends before the due time never triggers the
                                                             // timeout action.
                                                             timer.Stop();
                                                         });
            }

            return new SmartThreadPoolJobItemAdapter(jobDataResult);
        }

        public int WaitAny(IThreadPoolJobItem[] jobs, int timeoutInMillis)
        {
            // Every job must be a SmartThreadPoolJobItemAdapter, or the cast throws.
            IWorkItemResult[] workItems = jobs.Select(j => ((SmartThreadPoolJobItemAdapter) j).WorkItemResult).ToArray();
            int retVal = SmartThreadPool.WaitAny(workItems, timeoutInMillis, true);

            // Any result outside the array's index range, such as the timeout indication, is
            // reported as -1.
            if (0 <= retVal && retVal < workItems.Count())
            {
                return retVal;
            }
            else
            {
                return -1;
            }
        }

        public void Shutdown(bool forceAbort, int timeoutInMillis)
        {
            Log.DebugFormat("SmartThreadPool has been requested to stop within {0} ms.", timeoutInMillis);
            threadPool.Shutdown(forceAbort, timeoutInMillis);
        }


        private void OnTimeout(ITimer timer, IWorkItemResult workItemResult, Action timeoutAction)
        {
            timer.Stop();

            // The timeout action runs beside the still-running original action, which is not
            // cancelled here.
            if (workItemResult == null || !workItemResult.IsCompleted)
            {
                threadPool.QueueWorkItem(() => Utils.RunSafe(timeoutAction, Log));
            }
        }
    }
}
