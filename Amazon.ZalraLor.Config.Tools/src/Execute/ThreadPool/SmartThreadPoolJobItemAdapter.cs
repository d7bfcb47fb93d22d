/*
 * Wraps a SmartThreadPool IWorkItemResult as an IThreadPoolJobItem; every member forwards to the
 * wrapped result.
 */
using Amib.Threading;

namespace Amazon.ZalraLor.Config.Tools.Execute.ThreadPool
{
    public class SmartThreadPoolJobItemAdapter : IThreadPoolJobItem 
    {
        /// <summary>
        /// Internal so SmartThreadPoolAdapter.WaitAny can unwrap it.
        /// </summary>
        internal IWorkItemResult WorkItemResult;
        
        public SmartThreadPoolJobItemAdapter(IWorkItemResult workItemResult)
        {
            WorkItemResult = workItemResult;
        }

        public bool IsCompleted { get { return WorkItemResult.IsCompleted; } }
        public bool IsCanceled { get { return WorkItemResult.IsCanceled; } }


        public bool Cancel(bool abortThread)
        {
            return WorkItemResult.Cancel(abortThread);
        }
    }
}
