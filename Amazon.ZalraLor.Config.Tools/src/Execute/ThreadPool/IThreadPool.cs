using System;

namespace Amazon.ZalraLor.Config.Tools.Execute.ThreadPool
{
    /// <summary>
    /// Wrapper interface for ThreadPool
    /// </summary>
    public interface IThreadPool
    {
        /// <summary>
        /// Mirrors the pool's own shutdown flag. WaitAny returns an index into jobs, or -1 if none
        /// finished in time. A job is timed only when it is given a limit other than -1 and a
        /// fallback action.
        /// </summary>
        bool IsShuttingDown { get; }

        /// <summary>
        /// Wait for any item to be completed
        /// </summary>
        /// <param name="jobs">Thread pool job items</param>
        /// <param name="timeoutInMillis">Timeout</param>
        int WaitAny(IThreadPoolJobItem[] jobs, int timeoutInMillis);


        /// <summary>
        /// Queue an action item
        /// </summary>
        /// <param name="action">Action to run</param>
        /// <param name="timeoutInMillis">Timeout to run the action</param>
        /// <param name="timeoutAction">Action to run on the action is timeout</param>
        /// <returns>An interface that helps to determine the current state of the item such as whether it is canceled or completed</returns>
        IThreadPoolJobItem QueueWorkItem(Action action, int timeoutInMillis = -1, Action timeoutAction = null);


        /// <summary>
        /// Shutdown the internal thread pool
        /// </summary>
        /// <param name="forceAbort">whether to force shutdown to abort ongoing thread</param>
        /// <param name="timeoutInMillis">Time to wait before aborting ongoing thread</param>
        void Shutdown(bool forceAbort, int timeoutInMillis);
    }
}
