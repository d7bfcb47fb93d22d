/*
 * Turns System.Threading.Timer into a one-shot ITimer: it is created disarmed, Start arms it to
 * fire once after DueTime, Stop disarms it, and each firing raises TimeElapsed on a timer thread.
 */
using System;
using System.Threading;

namespace Amazon.ZalraLor.Config.Tools.Execute.Timer
{
    /// <summary>
    /// Wrapper for threading timer.
    /// </summary>
    public sealed class ThreadingTimerAdapter : ITimer, IDisposable
    {
        /// <summary>
        /// Minus one millisecond is the infinite value that disables the threading timer.
        /// </summary>
        private static readonly TimeSpan InfiniteTimeSpan = TimeSpan.FromMilliseconds(-1);

        private readonly System.Threading.Timer timer;
        // locked object. since any timer instance always access to private object its better to have a lock object instance per timer instance
        private readonly object lockObj;

        public event TimeElapsedDelegate TimeElapsed;


        public TimeSpan DueTime { get; set; }


        public ThreadingTimerAdapter(TimeSpan dueTime)
        {
            DueTime = dueTime;

            // Both values start infinite, so nothing fires before Start, and the infinite period
            // limits each Start to one tick.
            timer = new System.Threading.Timer(Tick, null, InfiniteTimeSpan, InfiniteTimeSpan);
            lockObj = new object();
        }


        public ThreadingTimerAdapter(long dueTimeInMillis)
            : this(TimeSpan.FromMilliseconds(dueTimeInMillis))
        { }


        ~ThreadingTimerAdapter()
        {
            Dispose();
        }

        
        public void Start()
        {
            lock (lockObj)
            {
                // DueTime is read here, so changing it only affects the next Start.
                timer.Change(DueTime, InfiniteTimeSpan);
            }
        }


        public void Stop()
        {
            lock (lockObj)
            {
                timer.Change(InfiniteTimeSpan, InfiniteTimeSpan);
            }
        }


        public void Dispose()
        {
            timer.Dispose();
        }

        private void Tick(object dummy)
        {
            // The local copy keeps a concurrent unsubscribe from nulling the handler between check
            // and call.
            TimeElapsedDelegate elapsedDelegate = TimeElapsed;
            if (elapsedDelegate != null)
            {
                elapsedDelegate();
            }
        }
    }
}
