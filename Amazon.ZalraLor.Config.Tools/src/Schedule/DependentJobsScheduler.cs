using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Amazon.ZalraLor.Config.Tools.Execute;
using Amazon.ZalraLor.Config.Tools.Execute.Timer;
using Amazon.ZalraLor.Config.Tools.Util;

namespace Amazon.ZalraLor.Config.Tools.Schedule
{
    /// <summary>
    /// Controls job scheduling. 
    /// A job instance depends upon the instances it has dependencies over, and will be available 
    /// only if all instances it dependents on are not available for scheduling.
    /// 
    /// An instance of this class is to be operated by a single thread.
    /// The class itself is not thread-safe.
    /// </summary>
    /// <typeparam name="T">The type than can be used to uniquely identify a job.</typeparam>
    public sealed class DependentJobsScheduler<T> : IJobsScheduler<T>, IDisposable
    {
        /// <summary>
        /// An edge A→B means A waits on B. A node with no outgoing edges is ready, and removing it
        /// frees the nodes pointing to it.
        /// </summary>
        private readonly DirectedGraph<T> dependencyGraph;
        private readonly IDictionary<T, PeriodicJobRunner> jobRunners;
        private readonly object lockObj;
        private readonly ManualResetEvent jobWaitHandle;
        private readonly HashSet<T> startedJobs;

        private bool stopped;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="jobDependencyGraph">A directed graph of job-dependencies</param>
        /// <param name="jobsAndSchedules">Job ids and the corresponding schedules</param>
        /// <param name="timerFactory">Creates Timer objects</param>
        public DependentJobsScheduler(DirectedGraph<T> jobDependencyGraph, IDictionary<T, JobSchedule> jobsAndSchedules, Func<TimeSpan, ITimer> timerFactory)
        {
            dependencyGraph = jobDependencyGraph;
            jobWaitHandle = new ManualResetEvent(true);
            startedJobs = new HashSet<T>();
            stopped = false;

            jobRunners = new Dictionary<T, PeriodicJobRunner>();
            foreach (var entry in jobsAndSchedules)
            {
                // obtain a unique job id
                var jobId = entry.Key;
                // Copied so decrementing NRepeats leaves the caller's schedule untouched.
                var schedule = new JobSchedule(entry.Value);
                // checks whether we need to run the job more than once
                if (schedule.NRepeats != JobSchedule.Forever)
                {                   
                    // The graph node covers the first run, so the runner only handles the rest:
                    // NRepeats 3 leaves 2, and 1 or less gets no runner.
                    schedule.NRepeats -= 1;
                    if (schedule.NRepeats <= 0)
                        continue;
                }
                
                // construct a job runner for Periodic jobs.
                var jobRunner = new PeriodicJobRunner(
                        schedule,
                        () => ScheduleJobAvailable(jobId),
                        () => ScheduleDone(jobId), 
                        timerFactory);

                jobRunners[jobId] = jobRunner;
            }

            lockObj = new object();
        }

        ~DependentJobsScheduler()
        {
            Dispose();
        }

        /// <summary>
        /// Gets a collection of job instances that are available for scheduling.
        /// If no instances are available for scheduling, the calling thread is suspended
        /// until enough instances become available.
        /// </summary>
        public IEnumerable<T> AvailableJobs()
        {
            do
            {
                lock (lockObj)
                {
                    // Reset under the lock before looking, so a Set from JobDone or a timer after
                    // this check still wakes the wait below.
                    jobWaitHandle.Reset();
                    var nodesWithout = dependencyGraph.NodesWithoutOutgoingEdges();
                    nodesWithout = nodesWithout.Where(id => !startedJobs.Contains(id)).ToArray();
                    // Periodic timers start only when a job is first handed out, that is, after
                    // its dependencies are done.
                    StartPeriodicRunners(nodesWithout);
                    startedJobs.UnionWith(nodesWithout);
                    if (nodesWithout.Any() || IsDone())
                        return nodesWithout;
                }
                jobWaitHandle.WaitOne();
            } while (!IsDone());
            return new T[0];
        }

        public void Dispose()
        {
            jobWaitHandle.Close();
        }

        public bool IsDone()
        {
            lock (lockObj)
            {
                // && binds tighter than ||: the scheduler is done when stopped, or when the graph
                // is empty and every periodic runner has finished.
                return stopped || dependencyGraph.NodeCount == 0 && !jobRunners.Any();
            }
        }

        public void JobDone(T jobId)
        {
            lock (lockObj)
            {
                dependencyGraph.RemoveNode(jobId);
                startedJobs.Remove(jobId);
                jobWaitHandle.Set();
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                stopped = true;
                // Copied because runner.Stop calls ScheduleDone, which removes entries from
                // jobRunners during the loop.
                foreach (var runner in jobRunners.Values.ToArray())
                    runner.Stop();
                jobWaitHandle.Set();
            }
        }

        private void ScheduleDone(T jobId)
        {
            lock (lockObj)
            {
                jobRunners.Remove(jobId);
                if (IsDone())
                    jobWaitHandle.Set();
            }
        }

        private void ScheduleJobAvailable(T jobId)
        {
            lock (lockObj)
            {
                // Re-adding the node without edges makes the job available again on the next
                // AvailableJobs pass.
                dependencyGraph.AddNode(jobId);
                jobWaitHandle.Set();
            }
        }

        private void StartPeriodicRunners(IEnumerable<T> jobs)
        {
            foreach (var job in jobs)
            {
                if (jobRunners.ContainsKey(job))
                    jobRunners[job].Start();
            }
        }
    }
}
