using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Tools.Execute.Timer;
using Amazon.ZalraLor.Config.Tools.Schedule;

namespace Amazon.ZalraLor.Config.Tools.Execute
{
    /// <summary>
    /// Runs a task a non-negative N number of times
    /// at some pre-defined frequency.
    /// Runs the task forever if N is JobSchedule.Forever.
    /// 
    /// No notification of any task failures is provided.
    /// </summary>
    public class PeriodicJobRunner
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof (PeriodicJobRunner));
        private readonly Action jobCallBack;
        private readonly int nRepeats;
        private readonly Action scheduleDoneCallBack;
        private readonly object lockObj;
        private readonly ITimer timer;
        private int runCount;
        private bool stopped;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="jobSchedule">Scheduling parameters</param>
        /// <param name="jobCallBack">Task to repeat</param>
        /// <param name="scheduleDoneCallBack">Callback for when the command is done executing</param>
        /// <param name="timerFactory">Creates Timer objects</param>
        public PeriodicJobRunner(JobSchedule jobSchedule, Action jobCallBack, Action scheduleDoneCallBack, Func<TimeSpan, ITimer> timerFactory)
        {
            this.jobCallBack = jobCallBack;
            this.scheduleDoneCallBack = scheduleDoneCallBack;
            nRepeats = jobSchedule.NRepeats;
            runCount = 0;
            
            lockObj = new object();
            stopped = false;

            timer = timerFactory(jobSchedule.Period);
            timer.TimeElapsed += TimerCallback;
        }

        private bool HasMoreRuns
        {
            // With nRepeats 2, ticks one and two run the job and the second tick then stops the
            // runner; with nRepeats 0 the job never runs.
            get { return nRepeats == JobSchedule.Forever || runCount < nRepeats; }
        }

        public void Start()
        {
            RunSafe(timer.Start);
        }

        public void Stop()
        {
            RunSafe(() =>
            {
                stopped = true;
                timer.Stop();
                scheduleDoneCallBack();
            });
        }

        private void TimerCallback()
        {
            if (HasMoreRuns)
            {
                RunSafe(() =>
                {
                    // Restarted before the job so a throwing job still leaves the next tick
                    // scheduled; a failed run still counts.
                    timer.Start();
                    runCount++;
                    jobCallBack();
                });
                // After the last run, Stop ends the timer and reports completion.
                if (!HasMoreRuns)
                    Stop();
            }
        }

        private void RunSafe(Action a)
        {
            // Held while the job callback runs, so Start, Stop and ticks never overlap.
            lock (lockObj)
            {
                // Once stopped nothing runs, so the done callback fires at most once and late
                // ticks are ignored.
                if (!stopped)
                {
                    try
                    {
                        a();
                    }
                    catch (Exception exc)
                    {
                        Log.Error("", exc);
                    }
                }
            }
        }
    }
}
