using System;
using System.Linq;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Represents a schedule for a plugin.
    /// </summary>
    public interface ISchedule
    {
        /// <summary>
        /// Gets the start date.
        /// </summary>
        /// <value>
        /// The start date.
        /// </value>
        DateTimeOffset StartDate { get; }

        /// <summary>
        /// Gets the end date.
        /// </summary>
        /// <value>
        /// The end date.
        /// </value>
        DateTimeOffset EndDate { get; }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>
        /// The start time.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "StartTime")]
        String StartTime { get; set; }


        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        /// <value>
        /// The end time.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "EndTime")]
        String EndTime { get; set; }


        /// <summary>
        /// Gets or sets the days of week the task should execute on.
        /// </summary>
        /// <value>
        /// The days of week.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "DaysOfWeek")]
        String[] DaysOfWeek { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether times in the schedule are in UTC or local time.
        /// </summary>
        /// <value>
        /// <c>true</c> if times are in UTC; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "UseUniversalTime")]
        bool UseUniveralTime { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether this task should execute exactly once and remove itself from the system when
        /// the scheduled date/time is reached.
        /// </summary>
        /// <value>
        /// <c>true</c> if run once; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "RunOnce")]
        bool RunOnce { get; set; }


        /// <summary>
        /// Gets or sets the frequency (in units) to execute the task (e.g. 1, 2, 3 etc.). Defaults to 1 day.
        /// Tasks are always scheduled to execute on day, hour, or minute boundaries. The first time the task executes is defined
        /// by the StartDate property. Only used for minute, hourly, daily, weekly, and monthly recurrence patterns.
        /// </summary>
        /// <value>
        /// The frequency.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "Frequency")]
        Int32 Frequency { get; set; }

        /// <summary>
        /// Gets or sets the frequency unit.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "FrequencyUnit")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        FrequencyUnit FrequencyUnit { get; set; }

        /// <summary>
        /// Gets or sets the crontab expression. See the Quartz CRON trigger documentation for details on how to specify
        /// a valid expression:
        /// 
        /// http://quartz-scheduler.org/generated/2.1.1/html/qs-all/#page/Quartz_Scheduler_Documentation%2Fcrontrigger.html%23
        /// 
        /// Specifying an expression with local time zone and clock hour reference means that a schedule's times automatically adjust
        /// for daylight savings time (DST). It is possible to override this behavior with the "UseUniversalTime" setting.
        /// 
        /// During transitions to and from DST, some hours are counted twice (from DST to local) or are missed (local to DST).
        /// 
        /// This implementation verifies that the expression is valid by ensuring all fields match the regular
        /// expression patterns for the corresponding values.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "CrontabExpression")]
        String CrontabExpression { get; set; }

    }
}
