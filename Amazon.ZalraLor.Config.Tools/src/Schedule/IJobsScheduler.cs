using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Tools.Schedule
{
    /// <summary>
    /// Jobs scheduler abstraction mechanism to separate business logic from
    /// scheduling operation.
    /// </summary>
    /// <typeparam name="T">Type of job to schedule</typeparam>
    public interface IJobsScheduler<T>
    {
        /// <summary>
        /// Determines whether all jobs have been done.
        /// </summary>
        /// <returns>Whether no job left to execute or not</returns>
        bool IsDone();

        /// <summary>
        /// Gets jobs that can be scheduled next
        /// </summary>
        /// <returns>Jobs available to schedule</returns>
        IEnumerable<T> AvailableJobs();

        /// <summary>
        /// Job is done
        /// </summary>
        /// <param name="job">Completed job</param>
        void JobDone(T job);

        /// <summary>
        /// Stops scheduling the jobs
        /// </summary>
        void Stop();
    }
}
