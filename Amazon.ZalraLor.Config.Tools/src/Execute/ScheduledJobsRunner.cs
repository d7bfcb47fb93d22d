using System;
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Tools.Schedule;

namespace Amazon.ZalraLor.Config.Tools.Execute
{
    /// <summary>
    /// Runs PluginRunners in an async mode
    /// </summary>
    public class ScheduledJobsRunner<T, TR>
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof (ScheduledJobsRunner<T, TR>));
        private readonly HashSet<IJobRunner<TR>> activeRunners;
        private readonly Func<T, IJobRunner<TR>> jobRunnerFactory;
        private readonly IJobsScheduler<T> jobScheduler;
        private readonly object lockObj;
        private readonly Action postJobAction;
        private bool atLeastOneJobDone;
        private bool stopped;

        public ScheduledJobsRunner(IJobsScheduler<T> jobScheduler, Func<T, IJobRunner<TR>> jobRunnerFactory,
            Action postJobAction)
        {
            this.jobScheduler = jobScheduler;
            this.jobRunnerFactory = jobRunnerFactory;
            this.postJobAction = postJobAction;
            atLeastOneJobDone = false;
            activeRunners = new HashSet<IJobRunner<TR>>();
            lockObj = new object();
            stopped = false;
        }

        /// <summary>
        /// It runs plugins for instance.
        /// </summary>
        public void RunJobs()
        {
            // iterate while there are still enabled jobs
            while (!jobScheduler.IsDone())
            {
                // iterate over plugins available for running
                foreach (var jobData in jobScheduler.AvailableJobs())
                {
                    // Declared outside the lock so Start runs without holding it.
                    IJobRunner<TR> jobRunner;
                    lock (lockObj)
                    {
                        // if plugin runner was stopped stop rightaway
                        if (stopped)
                            return;

                        // create a runner in a lock
                        // to avoid creating a plugin runner
                        // while another thread is trying to stop
                        jobRunner = jobRunnerFactory(jobData);
                        // create a job runner here, add job completed handler, add it to the list
                        jobRunner.JobCompleted += (result, exc) => PostExecuteCallback(jobRunner, jobData, exc);
                        // Subscribed and tracked before Start, so a job that finishes at once is
                        // still removed and reported to the scheduler.
                        activeRunners.Add(jobRunner);
                    }

                    // try to run a plugin. could throw
                    try
                    {
                        // A failing Start is logged and reported as done; the loop carries on with
                        // the remaining jobs.
                        jobRunner.Start();
                    }
                    catch (Exception e)
                    {
                        PostExecuteCallback(jobRunner, jobData, e);
                    }
                }

                // Runs on this thread after a batch if any job completed since the last call;
                // several completions trigger it once.
                if (postJobAction != null && atLeastOneJobDone)
                {
                    atLeastOneJobDone = false;
                    postJobAction();
                }
            }
        }

        /// <summary>
        /// goes through it's runners and asks them to stop gracefully
        /// </summary>
        public void StopAll(StopType stopType)
        {
            // Stopping the scheduler first makes a blocked AvailableJobs return so RunJobs can
            // exit.
            jobScheduler.Stop();
            IList<IJobRunner<TR>> runners;
            lock (lockObj)
            {
                // Set under the same lock as runner creation, so no runner is created after this
                // copy and missed by the stop loop.
                stopped = true;
                runners = new List<IJobRunner<TR>>(activeRunners);
            }
            // out of the lock to avoid potential deadlock
            foreach (var runner in runners)
                try
                {
                    runner.Stop(stopType);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to stop plugin", e);
                }
        }

        private void PostExecuteCallback(IJobRunner<TR> sender, T jobId, Exception e)
        {
            // Raised from JobCompleted, on whichever thread the runner fires it.
            Log.DebugFormat("PostExecuteCallback: Removing {0}", jobId);
            lock (lockObj)
            {
                activeRunners.Remove(sender);
                atLeastOneJobDone = true;
            }
            if (e != null)
                Log.Error("", e);
            // Reporting the job done removes it from the dependency graph, letting its dependents
            // become available.
            jobScheduler.JobDone(jobId);
        }

        ///<summary>
        /// Counts the jobs that are currently active
        ///</summary>
        public int CountActiveJobs()
        {
            lock (lockObj)
            {
                if (activeRunners != null)
                {
                    Log.DebugFormat("Active plugins count {0}", activeRunners.Count);
                    return activeRunners.Count;
                }
            }
            return 0;
        }
    }
}
