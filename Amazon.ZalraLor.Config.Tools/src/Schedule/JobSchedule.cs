/*
 * Holds a job's repeat period and run count, where NRepeats of Forever (-1) means no limit; both
 * properties are settable.
 */
using System;

namespace Amazon.ZalraLor.Config.Tools.Schedule
{
    public class JobSchedule
    {
        public const int Forever = -1;

        public JobSchedule(TimeSpan period, int nRepeats = Forever)
        {
            Period = period;
            NRepeats = nRepeats;
        }

        /// <summary>
        /// Copies both values, so a caller can change NRepeats on the copy without touching the
        /// source schedule.
        /// </summary>
        public JobSchedule(JobSchedule other) : this(other.Period, other.NRepeats)
        {
        }

        public TimeSpan Period { get; set; }
        public int NRepeats { get; set; }

        public static JobSchedule OneTime()
        {
            return new JobSchedule(TimeSpan.Zero, 1);
        }
    }
}
