using System;

namespace Amazon.ZalraLor.Config.Tools.Execute.Timer
{
    /// <summary>
    /// Time elapsed event handler
    /// </summary>
    public delegate void TimeElapsedDelegate();


    /// <summary>
    /// Timer interface to generalize different timer so that required logic wont be bound to any specific timer.
    /// </summary>
    public interface ITimer
    {
        /// <summary>
        /// Raised once DueTime has passed since Start, unless Stop is called first; calling Start
        /// again restarts the countdown.
        /// </summary>
        event TimeElapsedDelegate TimeElapsed;

        /// <summary>
        /// Due time
        /// </summary>
        TimeSpan DueTime { get; set; }


        /// <summary>
        /// Start timer
        /// </summary>
        void Start();


        /// <summary>
        /// Stop timer
        /// </summary>
        void Stop();
    }
}
