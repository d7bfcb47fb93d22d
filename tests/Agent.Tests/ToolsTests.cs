/*
 * Tests job scheduling. DependentJobsScheduler works over a DirectedGraph of one-time schedules.
 * ScheduledJobsRunner builds a job runner for each id. AsyncJobRunner runs the work on a shared
 * SmartThreadPool. RunJobs runs on its own thread, and the 10-second Join turns a hang into a test
 * failure instead of a stuck run. AddEdge(x, y) makes x wait on y.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Tools.Execute;
using Amazon.ZalraLor.Config.Tools.Execute.ThreadPool;
using Amazon.ZalraLor.Config.Tools.Execute.Timer;
using Amazon.ZalraLor.Config.Tools.Schedule;
using Amazon.ZalraLor.Config.Tools.Util;
using Amib.Threading;
using Xunit;

namespace Agent.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// The pool is shared by the tests of one instance; AsyncJobRunner queues its work items on
        /// it.
        /// </summary>
        private readonly SmartThreadPoolAdapter pool = new SmartThreadPoolAdapter(new SmartThreadPool());

        [Fact]
        public void JobsRunInDependencyOrder()
        {
            // c waits on b, b waits on a.
            var graph = new DirectedGraph<string>(new[] { "a", "b", "c" });
            graph.AddEdge("c", "b");
            graph.AddEdge("b", "a");
            var schedules = new Dictionary<string, JobSchedule>
            {
                { "a", JobSchedule.OneTime() }, { "b", JobSchedule.OneTime() }, { "c", JobSchedule.OneTime() }
            };
            var order = new List<string>();
            var scheduler = new DependentJobsScheduler<string>(graph, schedules, t => new ThreadingTimerAdapter(t));
            var runner = new ScheduledJobsRunner<string, string>(scheduler,
                id => new AsyncJobRunner<string>(pool, () => { Thread.Sleep(50); lock (order) order.Add(id); return id; }, null, null),
                null);

            var run = new Thread(runner.RunJobs);
            run.Start();
            // Once RunJobs returns, every one-time job has been handled.
            Assert.True(run.Join(10000));
            Assert.Equal(new[] { "a", "b", "c" }, order);
        }

        /// <summary>
        /// Start always throws and JobCompleted is never raised, so the scheduler alone must decide
        /// the job is over.
        /// </summary>
        private class FailingStartRunner : IJobRunner<string>
        {
            public event JobRunnerCompletedEventHandler<string> JobCompleted;
            public void Start() { throw new InvalidOperationException("cannot start"); }
            public void Stop(StopType stopType) { }
        }

        [Fact]
        public void JobWhoseStartFailsIsDoneAndItsDependentsRun()
        {
            var graph = new DirectedGraph<string>(new[] { "a", "b" });
            graph.AddEdge("b", "a");
            var schedules = new Dictionary<string, JobSchedule> { { "a", JobSchedule.OneTime() }, { "b", JobSchedule.OneTime() } };
            var ran = new List<string>();
            var scheduler = new DependentJobsScheduler<string>(graph, schedules, t => new ThreadingTimerAdapter(t));
            var runner = new ScheduledJobsRunner<string, string>(scheduler,
                id => id == "a" ? (IJobRunner<string>) new FailingStartRunner() : new AsyncJobRunner<string>(pool, () => { lock (ran) ran.Add(id); return id; }, null, null),
                null);

            var run = new Thread(runner.RunJobs);
            run.Start();
            Assert.True(run.Join(10000));
            Assert.Equal(new[] { "b" }, ran);
        }

        [Fact]
        public void HungJobIsStoppedAtItsTimeout()
        {
            var finished = false;
            Exception reported = null;
            var done = new ManualResetEvent(false);
            // The body never returns. The 300 passed last is the job's timeout, after which the
            // completion callback receives a TimeoutException.
            var runner = new AsyncJobRunner<string>(pool, () => { Thread.Sleep(Timeout.Infinite); finished = true; return "x"; }, null,
                (result, e) => { reported = e; done.Set(); }, 300);

            runner.Start();
            Assert.True(done.WaitOne(10000));
            Assert.IsType<TimeoutException>(reported);
            // A short wait, then a check that the body never ran past its sleep, so the report
            // came from the timeout alone.
            Thread.Sleep(200);
            Assert.False(finished);
        }
    }
}
