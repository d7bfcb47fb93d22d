using Amazon.ZalraLor.Config.Contracts;
using System;

namespace Amazon.ZalraLor.Config.Tools.Execute
{
    /// <summary>
    /// Combination of method of a scheduler and a executioner.
    /// 
    ///   1. it runs a thread and schedules jobs to async exeuctioner.
    ///   2. if the job is finished or canceled then notifies job completed.
    /// </summary>
    /// <typeparam name="T">Job type</typeparam>
    public interface IJobRunner<out T>
    {
        /// <summary>
        /// Event that passes job and whether it is successfully executed or not.
        ///     output job will be null if job executor could not execute the job successfully.
        ///     output exception will be null if it is successfully executed otherwise
        ///     it will be the exception.
        /// </summary>
        event JobRunnerCompletedEventHandler<T> JobCompleted;

        /// <summary>
        /// Start to run jobs
        /// </summary>
        void Start();

        /// <summary>
        /// Stop to run jobs
        /// </summary>
        /// <param name="stopType">Stop type</param>
        void Stop(StopType stopType);
    }

    /// <summary>
    /// Event arguments used to tell which job has been completed and what is the result of this job.
    ///     null job means that the job was not successfully executed.
    ///     null/non-null exception means that eigher the job wa successfully executed or not.
    /// </summary>
    /// <typeparam name="T">Job type</typeparam>
    /// <param name="jobResult">Result of the job execution</param>
    /// <param name="e">Exception</param>
    public delegate void JobRunnerCompletedEventHandler<in T>(T jobResult, Exception e);
}
