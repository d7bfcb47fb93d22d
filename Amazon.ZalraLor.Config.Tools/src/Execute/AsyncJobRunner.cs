/*
 * Runs one job on a shared thread pool and reports its outcome through JobCompleted, whether it
 * returns, throws, times out or is stopped. Start queues RunJobCall together with a timeout
 * callback. The job and any stop then race through the lock-guarded state, and only the path that
 * moves it out of Running fires the handler. A stop runs the stop action as a second runner on the
 * same pool and waits for the job. If the job is still running after that, it is cancelled and
 * reported with a TimeoutException.
 */
using System;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Tools.Execute.ThreadPool;
using Amazon.ZalraLor.Config.Tools.Util;

namespace Amazon.ZalraLor.Config.Tools.Execute
{
    public class AsyncJobRunner<T> : IJobRunner<T>
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof(AsyncJobRunner<T>));
        /// <summary>
        /// Always true here; StopDone passes it to Cancel.
        /// </summary>
        private readonly bool abortOnTimeout;
        private readonly int jobTimeoutMillis;
        private readonly object lockObject;
        private readonly Func<T> runAction;
        private readonly Action<StopType> stopAction;
        private readonly int stopTimeoutMillis;
        private readonly IThreadPool threadPool;
        private State state;
        /// <summary>
        /// Set once under the lock, so a Stop call and the pool's timeout callback launch at most
        /// one stop sequence between them.
        /// </summary>
        private bool stopLaunched;
        private IThreadPoolJobItem workItemResult;

        public AsyncJobRunner(IThreadPool threadPool, Func<T> runAction, Action<StopType> stopAction, 
            JobRunnerCompletedEventHandler<T> jobRunnerCompletedEventHandler, int jobTimeoutMillis = -1, int stopTimeoutMillis = -1)
        {
            this.threadPool = threadPool;
            this.runAction = runAction;
            this.stopAction = stopAction;
            if (jobRunnerCompletedEventHandler != null)
            {
                JobCompleted += jobRunnerCompletedEventHandler;
            }
            this.jobTimeoutMillis = jobTimeoutMillis;
            this.stopTimeoutMillis = stopTimeoutMillis;
            abortOnTimeout = true;
            lockObject = new object();
            stopLaunched = false;
        }

        private State JobState
        {
            get
            {
                lock (lockObject)
                {
                    return state;
                }
            }
            set
            {
                lock (lockObject)
                {
                    state = value;
                }
            }
        }

        public event JobRunnerCompletedEventHandler<T> JobCompleted;

        public void Start()
        {
            // bounding wait time for this task, after which it will be considered hang
            // and the handler will be invoked by the thread pool.
            workItemResult = threadPool.QueueWorkItem(RunJobCall, jobTimeoutMillis, TimeoutCall);
        }

        /// <param name="stopType">Whether stop is related to the target business (eg. shutdown)</param>
        public void Stop(StopType stopType)
        {
            // if the response has arrived, then do nothing.
            // otherwise launch a stop attempt, without changing the job state.
            if (JobState == State.Running)
                LaunchStop(State.Stopped, stopType);
        }

        /// <summary>
        /// Test and set happen under one lock, so the job thread and a stopping thread cannot both
        /// see Running and both report. The nested lock taken by JobState is reentrant on the same
        /// thread.
        /// </summary>
        private bool ChangeStateIfRunning(State newState)
        {
            lock (lockObject)
            {
                if (JobState == State.Running)
                {
                    JobState = newState;
                    return true;
                }
                return false;
            }
        }

        private void LaunchStop(State newJobState, StopType stopType)
        {
            lock (lockObject)
            {
                if (stopLaunched)
                    return;
                stopLaunched = true;
            }
            if (stopAction != null)
            {
                const int millisTillJobCancel = 0;
                Action stopActionSafe = () => Utils.RunSafe(() => stopAction(stopType), Log);
                // make sure it's done before the run call, to avoid the scenario of finishing run call
                // before the stop call. This is because the stop call is asynchronous with respect to job call.
                using (var stopStarted = new ManualResetEvent(false))
                {
                    Func<object> func = () =>
                    {
                        // Set comes first so WaitOne returns as soon as the stop job starts,
                        // before the using block disposes the event.
                        stopStarted.Set();
                        stopActionSafe();
                        return null;
                    };
                    // The stop action runs as its own runner bounded by stopTimeoutMillis, so a
                    // hanging stop action hits that runner's timeout path instead of blocking this
                    // thread.
                    new AsyncJobRunner<object>(threadPool, func, null, null, stopTimeoutMillis, millisTillJobCancel)
                        .Start();
                    stopStarted.WaitOne();
                }
                // Gives the job up to stopTimeoutMillis to finish by itself once the stop action
                // has started; StopDone then decides from IsCompleted.
                threadPool.WaitAny(new []{workItemResult}, stopTimeoutMillis);
            }
            StopDone(newJobState);
        }

        /// <summary>
        /// Copying the delegate before the null test keeps a concurrent unsubscribe from leaving it
        /// null at the call.
        /// </summary>
        private void PostExecute(T result, Exception e)
        {
            var handler = JobCompleted;
            if (handler != null)
                handler(result, e);
        }

        /// <summary>
        /// Example: runAction returns 5 after a stop already moved the state to Stopped.
        /// ChangeStateIfRunning returns false and the 5 is dropped, because the handler already got
        /// default(T) with a TimeoutException.
        /// </summary>
        private void RunJobCall()
        {
            JobState = State.Running;
            try
            {
                var result = runAction();
                if (ChangeStateIfRunning(State.Completed))
                    PostExecute(result, null);
            }
            catch (Exception e)
            {
                if (ChangeStateIfRunning(State.Completed))
                    PostExecute(default(T), e);
            }
        }

        /// <summary>
        /// Only a job still in Running is cancelled and reported. If RunJobCall never ran, the
        /// state is still Initial, ChangeStateIfRunning fails and nothing is posted.
        /// </summary>
        private void StopDone(State newJobState)
        {
            // if the task's complete or has been stopped, do nothing
            if (!workItemResult.IsCompleted && ChangeStateIfRunning(newJobState))
            {
                // interrupt running Future this submits for this plugin
                try
                {
                    workItemResult.Cancel(abortOnTimeout);
                }
                catch (Exception e)
                {
                    Log.Error("cancel failed", e);
                }
                try
                {
                    PostExecute(default(T),
                        new TimeoutException("Job timed out or failed to stop when requested!"));
                }
                catch (Exception e)
                {
                    Log.Error("cancel failed", e);
                }
            }
        }

        // timeout call causes an abort if configured so
        private void TimeoutCall()
        {
            // The pool's timeout callback shares stopLaunched with Stop, so whichever arrives
            // first runs the only stop sequence.
            LaunchStop(State.Timeout, StopType.Timeout);
        }

        private enum State
        {
            Initial,
            Running,
            Stopped,
            Timeout,
            Completed
        }

    }
}
