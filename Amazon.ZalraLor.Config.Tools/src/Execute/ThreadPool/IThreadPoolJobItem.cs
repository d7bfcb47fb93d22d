namespace Amazon.ZalraLor.Config.Tools.Execute.ThreadPool
{
    /// <summary>
    /// Thread Pool job item interface. It is an interface to help 
    /// the client to determine whether the job item which returned after queueing is completed or canceled.
    /// </summary>
    public interface IThreadPoolJobItem
    {
        /// <summary>
        /// Whether job is completed.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Whether job is canceled
        /// </summary>
        bool IsCanceled { get; }

        /// <summary>
        /// Cancel the job
        /// </summary>
        /// <param name="abortThread">whether to abort the thread hosting the job or not</param>
        bool Cancel(bool abortThread);
    }
}
