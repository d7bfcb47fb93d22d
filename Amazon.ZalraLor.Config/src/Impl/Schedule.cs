using Amazon.ZalraLor.Config.Contracts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Amazon.ZalraLor.Config.Impl
{
    /// <summary>
    /// A data class containing execution schedule information for task-based plugins.
    /// </summary>
    public class Schedule : ISchedule
    {
        private const Int32 NumberOfHoursPerDay = 24;
        private const Int32 NumberOfDaysPerWeek = 7;
        private const Int32 NumberOfDaysPerNominalMonth = 28;
        /// <summary>
        /// Integer division: 28 / 7 = 4, so weekly frequencies above 4 are rejected when generating
        /// the days-of-month field.
        /// </summary>
        private const Int32 NumberOfWeeksPerNominalMonth = NumberOfDaysPerNominalMonth / NumberOfDaysPerWeek;

        /// <summary>
        /// A five-field expression is treated as native crontab (no seconds field); anything longer
        /// is read with the Quartz field layout.
        /// </summary>
        private const Int32 StandardCronFieldCount = 5;

        private const Int32 StandardCrontabMinutesIndex = 0;
        private const Int32 StandardCrontabHoursIndex = 1;
        private const Int32 StandardCrontabDayOfMonthIndex = 2;
        private const Int32 StandardCrontabMonthIndex = 3;
        private const Int32 StandardCrontabDayOfWeekIndex = 4;

        private const Int32 QuartzCrontabSecondsIndex = 0;
        private const Int32 QuartzCrontabMinutesIndex = 1;
        private const Int32 QuartzCrontabHoursIndex = 2;
        private const Int32 QuartzCrontabDayOfMonthIndex = 3;
        private const Int32 QuartzCrontabMonthIndex = 4;
        private const Int32 QuartzCrontabDayOfWeekIndex = 5;
        private const Int32 QuartzCrontabYearIndex = 6;

        /// <summary>
        /// Fields may be separated by spaces or tabs; runs of separators collapse because empty
        /// entries are dropped when splitting.
        /// </summary>
        private static readonly string[] CronSeparators = new[] { " ", "\t" };

        /// <summary>
        /// Default dates use the local zone's base offset, which ignores daylight saving, so the
        /// offset is fixed for the process regardless of season.
        /// </summary>
        static readonly DateTimeOffset DefaultStartDateTime = new DateTimeOffset(2014, 1, 1, 0, 0, 0, TimeZoneInfo.Local.BaseUtcOffset);
        static readonly DateTimeOffset DefaultEndDateTime = new DateTimeOffset(2098, 1, 1, 0, 0, 0, TimeZoneInfo.Local.BaseUtcOffset);
        static readonly TimeSpan DefaultStartTime = new TimeSpan(3, 0, 0);    // 3 AM default start time (nice quiet period for servers)
        static readonly TimeSpan DefaultEndTime = new TimeSpan(23, 59, 59);
        /// <summary>
        /// Each pattern is anchored and case-insensitive, so "Mon", "monday" and "MONDAY" all match
        /// while "Mo" or "Mond" do not.
        /// </summary>
        static readonly Dictionary<Regex, DayOfWeek> DayOfWeekMatcher = new Dictionary<Regex, DayOfWeek>
        {
            { new Regex("^sun(day)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), DayOfWeek.Sunday },
            { new Regex("^mon(day)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), DayOfWeek.Monday },
            { new Regex("^tue(sday)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), DayOfWeek.Tuesday },
            { new Regex("^wed(nesday)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), DayOfWeek.Wednesday },
            { new Regex("^thu(rsday)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), DayOfWeek.Thursday },
            { new Regex("^fri(day)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), DayOfWeek.Friday },
            { new Regex("^sat(urday)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled), DayOfWeek.Saturday },
        };


        // Crontab uses 1-based indexes for days of week; .NET library uses 0-based indexes.
        static readonly Dictionary<DayOfWeek, string> DayOfWeekToInt = new Dictionary<DayOfWeek, string> 
        {
            { DayOfWeek.Sunday, "1" },
            { DayOfWeek.Monday, "2" },
            { DayOfWeek.Tuesday, "3" },
            { DayOfWeek.Wednesday, "4" },
            { DayOfWeek.Thursday, "5" },
            { DayOfWeek.Friday, "6" },
            { DayOfWeek.Saturday, "7" },
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="Schedule"/> class. The default settings
        /// are in local time, run once a day, every day from 2014 through 2097, with a start time
        /// of 3 AM and an end time of 23:59:59.
        /// </summary>
        public Schedule()
        {
            this.UseUniveralTime = false;
        }


        #region JSON-specific properties

        private DateTimeOffset startDate = DefaultStartDateTime;

        /// <summary>
        /// Gets or sets the start date for the schedule in ISO 8601 format.
        /// </summary>
        /// <value>
        /// The start date.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "StartDate")]
        public string StartDateString
        {
            get { return this.startDate.ToString("s"); }
            // Parsing is culture-invariant so the stored date does not depend on the machine's
            // regional settings; an unparsable value throws FormatException.
            set { this.startDate = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Gets the start date.
        /// </summary>
        /// <value>
        /// The start date.
        /// </value>

        [JsonIgnore]
        public DateTimeOffset StartDate
        {
            get { return this.startDate; }
        }


        private DateTimeOffset endDate = DefaultEndDateTime;

        /// <summary>
        /// Gets or sets the end date for the schedule in ISO 8601 format.
        /// </summary>
        /// <value>
        /// The end date, or "Perpetual" for the default end date.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "EndDate")]
        public string EndDateString
        {
            // The default end date round-trips as the literal "Perpetual" so serialized schedules
            // never carry the far-future placeholder date.
            get { return this.endDate == DefaultEndDateTime ? "Perpetual" : this.endDate.ToString("s"); }
            set { this.endDate = value == "Perpetual" ? DefaultEndDateTime : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Gets the end date.
        /// </summary>
        /// <value>
        /// The end date.
        /// </value>
        [JsonIgnore]
        public DateTimeOffset EndDate
        {
            get { return this.endDate; }
        }

        private TimeSpan startTime = DefaultStartTime;

        /// <summary>
        /// Gets or sets the start time for the task execution in HH:mm:ss format. Only used for hourly, daily, weekly, and monthly recurrence patterns.
        /// </summary>
        /// <value>
        /// In C# a TimeSpan instance can be defined using the 24-hour clock format, for example:
        /// <example>
        /// TimeSpan startTime = new TimeSpan(13, 15, 0)
        /// </example>
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "StartTime")]
        public string StartTime
        {
            get { return this.startTime.ToString(); }
            set 
            {
                // Explicit fields and a crontab expression are mutually exclusive; once an
                // expression is set, every generated-field setter throws.
                if (!String.IsNullOrEmpty(this.crontabExpression))
                {
                    throw new InvalidOperationException("Cannot set both StartTime and CrontabExpression.");
                }
                this.startTime = TimeSpan.Parse(value);
            }
        }


        private TimeSpan endTime = DefaultEndTime;

        /// <summary>
        /// Gets or sets the end time for the task execution in HH:mm:ss format. Only used for hourly, daily, weekly, and monthly recurrence patterns.
        /// </summary>
        /// <value>
        /// In C# a TimeSpan instance can be defined using the 24-hour clock format, for example:
        /// <example>
        /// TimeSpan endTime = new TimeSpan(13, 15, 0)
        /// </example>
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "EndTime")]
        public string EndTime
        {
            get { return this.endTime.ToString(); }
            set
            {
                if (!String.IsNullOrEmpty(this.crontabExpression))
                {
                    throw new InvalidOperationException("Cannot set both EndTime and CrontabExpression.");
                }
                this.endTime = TimeSpan.Parse(value);
            }
        }


        private List<DayOfWeek> daysOfWeek = new List<DayOfWeek>
        {
            System.DayOfWeek.Sunday,
            System.DayOfWeek.Monday,
            System.DayOfWeek.Tuesday,
            System.DayOfWeek.Wednesday,
            System.DayOfWeek.Thursday,
            System.DayOfWeek.Friday,
            System.DayOfWeek.Saturday,
        };

        /// <summary>
        /// Gets or sets the days of week the task should execute on.
        /// </summary>
        /// <value>
        /// The days of week.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "DaysOfWeek")]
        public string[] DaysOfWeek
        {
            // Days serialize as three-letter abbreviations, e.g. Wednesday becomes "Wed", which
            // the setter's patterns accept back.
            get { return this.daysOfWeek.Select(day => day.ToString().Substring(0, 3)).ToArray(); }
            set 
            {
                if (!String.IsNullOrEmpty(this.crontabExpression))
                {
                    throw new InvalidOperationException("Cannot set both DaysOfWeek and CrontabExpression.");
                }
                var list = new List<DayOfWeek>(NumberOfDaysPerWeek);

                foreach (var day in value)
                {
                    // SingleOrDefault assumes the patterns never overlap; a name matching none of
                    // them is rejected with ArgumentException.
                    var matcher = DayOfWeekMatcher.Keys.SingleOrDefault(regex => regex.IsMatch(day));
                    if (matcher == null)
                    {
                        throw new ArgumentException("DaysOfWeek");
                    }

                    list.Add(DayOfWeekMatcher[matcher]);
                }

                // Duplicates are removed and days sorted Sunday first, so ["Tue","mon","Monday"]
                // is stored as Monday, Tuesday and the day count used by the generators is
                // accurate.
                this.daysOfWeek = list.Distinct().OrderBy(day => day).ToList();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether times in the schedule are in UTC or local time.
        /// </summary>
        /// <value>
        /// <c>true</c> if times are in UTC; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "UseUniversalTime")]
        public bool UseUniveralTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this task should execute exactly once and remove itself from the system when
        /// the scheduled date/time is reached.
        /// </summary>
        /// <value>
        ///   <c>true</c> if run once; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "RunOnce")]
        public bool RunOnce { get; set; }

        private int frequency = 1;

        /// <summary>
        /// Gets or sets the frequency (in units) to execute the task (e.g. 1, 2, 3 etc.). Defaults to 1 day.
        /// Tasks are always scheduled to execute on day, hour, or minute boundaries. The first time the task executes is defined
        /// by the StartDate property. Only used for minute, hourly, daily, weekly, and monthly recurrence patterns.
        /// </summary>
        /// <value>
        /// The frequency.
        /// </value>
        [JsonProperty(Required = Required.Default, PropertyName = "Frequency")]
        public int Frequency
        {
            get { return this.frequency; }
            set
            {
                if (!String.IsNullOrEmpty(this.crontabExpression))
                {
                    throw new InvalidOperationException("Cannot set both Frequency and CrontabExpression.");
                }
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                this.frequency = value;
            }
        }


        private FrequencyUnit frequencyUnit = FrequencyUnit.Days;

        /// <summary>
        /// Gets or sets the frequency unit.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "FrequencyUnit")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public FrequencyUnit FrequencyUnit
        {
            get { return this.frequencyUnit; }
            set
            {
                if (!String.IsNullOrEmpty(this.crontabExpression))
                {
                    throw new InvalidOperationException("Cannot set both FrequencyUnit and CrontabExpression.");
                }

                this.frequencyUnit = value;
            }
        }


        private string crontabExpression = String.Empty;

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
        public string CrontabExpression
        {
            get
            {
                // With no explicit expression, a six-field Quartz expression (seconds to
                // day-of-week, no year) is built from the individual settings on every read.
                var expression = String.IsNullOrEmpty(this.crontabExpression)
                    ? string.Format("{0} {1} {2} {3} {4} {5}", GetCrontabSeconds(), GetCrontabMinutes(), GetCrontabHours(), GetCrontabDaysOfMonth(), GetCrontabMonths(), GetCrontabWeekdays())
                    : this.crontabExpression;

                return expression;
            }
            set
            {
                // Validation runs before assignment, so an invalid expression leaves the previous
                // value in place.
                ValidateCrontabExpression(value);

                this.crontabExpression = value;
            }
        }

        #endregion

        #region Crontab generation code

        private string GetCrontabSeconds()
        {
            if (!String.IsNullOrEmpty(this.crontabExpression))
            {
                throw new InvalidOperationException("Internal error: crontabExpression is defined, but we are generating an expression for seconds.");
            }
            return this.startTime.Seconds.ToString(CultureInfo.InvariantCulture);
        }

        private string GetCrontabMinutes()
        {
            if (!String.IsNullOrEmpty(this.crontabExpression))
            {
                throw new InvalidOperationException("Internal error: crontabExpression is defined, but we are generating an expression for minutes.");
            }

            // If minutes are the repeat unit, minutes are recurring.
            return this.frequencyUnit == FrequencyUnit.Minutes && this.frequency < 60
                ? string.Format(CultureInfo.InvariantCulture, "*/{0}", this.frequency)
                : string.Format(CultureInfo.InvariantCulture, "{0}", this.startTime.Minutes);
        }

        private string GetCrontabHours()
        {
            if (!String.IsNullOrEmpty(this.crontabExpression))
            {
                throw new InvalidOperationException("Internal error: crontabExpression is defined, but we are generating an expression for hours.");
            }

            var crontabHours = String.Empty;

            // For day-or-longer recurrence the task fires once per day at the start hour, so no
            // hour range is emitted.
            if (IsRecurrenceMoreThan24Hours())
            {
                crontabHours = string.Format(CultureInfo.InvariantCulture, "{0}", this.startTime.Hours);
            }
            else
            {
                if (this.startTime.Hours == 0 && this.endTime.Hours == NumberOfHoursPerDay - 1)
                {
                    // A step is only added for 2 to 23 hours; a frequency of 1 is just every hour.
                    if ((this.frequencyUnit == FrequencyUnit.Hours) && (1 < this.frequency && this.frequency < NumberOfHoursPerDay))
                    {
                        crontabHours = string.Format(CultureInfo.InvariantCulture, "*/{0}", this.frequency);
                    }
                    else
                    {
                        crontabHours = "*";
                    }
                }
                else
                {
                    if ((this.frequencyUnit == FrequencyUnit.Hours) && (1 < this.frequency && this.frequency < NumberOfHoursPerDay))
                    {
                        // Example: start 08:00, end 18:00, every 3 hours gives "8-18/3".
                        crontabHours = string.Format(CultureInfo.InvariantCulture, "{0}-{1}/{2}", this.startTime.Hours, this.endTime.Hours, this.frequency);
                    }
                    else
                    {
                        crontabHours = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", this.startTime.Hours, this.endTime.Hours);
                    }
                }
            }

            return crontabHours;
        }

        private string GetCrontabDaysOfMonth()
        {
            if (!String.IsNullOrEmpty(this.crontabExpression))
            {
                throw new InvalidOperationException("Internal error: crontabExpression is defined, but we are generating an expression for days of month.");
            }

            var daysOfMonthExpression = String.Empty;

            switch (this.frequencyUnit)
            {
                case FrequencyUnit.Months:
                    daysOfMonthExpression = GetDaysOfMonthExpressionForMonthlyRecurrence();
                    break;
                case FrequencyUnit.Weeks:
                    daysOfMonthExpression = GetDaysOfMonthExpressionForWeeklyRecurrence();
                    break;
                case FrequencyUnit.Days:
                    daysOfMonthExpression = GetDaysOfMonthExpressionForDailyRecurrence();
                    break;
                default:
                    daysOfMonthExpression = GetDaysOfMonthExpressionForHourOrMinuteRecurrence();
                    break;
            }
            return daysOfMonthExpression;
        }

        /// <summary>
        /// Determines whether the recurrence is in days, weeks, or months, or in hours with a frequency >= NumberOfHoursPerDay
        /// </summary>
        private bool IsRecurrenceMoreThan24Hours()
        {
            // Nested conditionals reduce to: hours with frequency of at least 24, or any of days,
            // weeks, months.
            return this.frequencyUnit == FrequencyUnit.Hours
                   && NumberOfHoursPerDay <= this.frequency
                ? true
                : this.frequencyUnit == FrequencyUnit.Days
                    ? true
                    : this.frequencyUnit == FrequencyUnit.Weeks
                        ? true
                        : this.frequencyUnit == FrequencyUnit.Months;
        }

        private bool IsMultiMonthSchedule()
        {
            // Either a span over 31 days or a month change counts, so Jan 31 to Feb 1 is
            // multi-month even though only one day apart.
            return (this.endDate - this.startDate > TimeSpan.FromDays(31) || this.endDate.Month != this.startDate.Month);
        }

        private string GetDaysOfMonthExpressionForMonthlyRecurrence()
        {
            // A single weekday is encoded in the day-of-week field, so day-of-month must be "?";
            // otherwise the start date's day is used.
            return this.daysOfWeek.Count == 1
                ? "?"
                : this.startDate.Day.ToString(CultureInfo.InvariantCulture);
        }

        private string GetDaysOfMonthExpressionForHourOrMinuteRecurrence()
        {
            // Every day of the week means any day of month; a weekday subset puts the restriction
            // in the day-of-week field instead.
            return this.daysOfWeek.Count == NumberOfDaysPerWeek
                ? "*"
                : "?";
        }

        private string GetDaysOfMonthExpressionForDailyRecurrence()
        {
            // A weekday subset is expressed through day-of-week, so day-of-month is left
            // unspecified.
            if (this.daysOfWeek.Count != NumberOfDaysPerWeek)
            {
                return "?";
            }

            var sb = new StringBuilder();

            if (IsMultiMonthSchedule())
            {
                sb.Append("*");
            }
            else
            {
                // Example: the 5th to the 20th of one month, every 2 days, gives "5-20/2".
                sb.AppendFormat("{0}-{1}", this.startDate.Day, this.endDate.Day);
            }

            if (this.frequency != 1)
            {
                sb.AppendFormat("/{0}", this.frequency);
            }

            return sb.ToString();            
        }

        private string GetDaysOfMonthExpressionForWeeklyRecurrence()
        {
            if (NumberOfWeeksPerNominalMonth < this.frequency)
            {
                throw new InvalidOperationException(string.Format("Weekly frequency must be between 1 and {0}.  Frequency is set to {1}.", NumberOfWeeksPerNominalMonth, this.frequency));
            }

            switch (this.daysOfWeek.Count)
            {
                // Quartz does not allow both day fields to be specified together, so a single
                // weekday forces "?" here.
                case 1: // A specific weekday has been specified; the day of the month is irrelevant.
                    return "?"; // "Do not specify value"
            }

            switch (this.frequency)
            {
                case 1: // Every week (bounded by startDate, endDate)
                    return IsMultiMonthSchedule()
                        ? "*/7" // Every multiple of seven from first day of month to end of month
                        : String.Format(CultureInfo.InvariantCulture, "{0}-{1}/7", this.startDate.Day, this.endDate.Day); //  Every seven days from startDate to endDate

                case NumberOfWeeksPerNominalMonth: // Every 4 weeks, the same day of the week
                    return this.startDate.Day.ToString(CultureInfo.InvariantCulture);
            }
            
            // For a frequency between 2 and 3, two days per month are specified (as a comma-separated list of two integers).

            var number = this.frequency * NumberOfDaysPerWeek;

            // Example: start day 10, frequency 2: 10 + 14 = 24, 24 % 28 = 24, giving "10,24".
            // Start day 20, frequency 2: 34 % 28 = 6, giving "6,20".
            var endDay = ((this.startDate.Day + number - 1) % NumberOfDaysPerNominalMonth) + 1;

            var startDay = Math.Min(this.startDate.Day, endDay);

            endDay =  Math.Max(this.startDate.Day, endDay);

            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", startDay, endDay);
        }

        private string GetCrontabWeekdays()
        {
            if (!String.IsNullOrEmpty(this.crontabExpression))
            {
                throw new InvalidOperationException("Internal error: crontabExpression is defined, but we are generating an expression for days of week.");
            }

            var daysOfWeekExpression = String.Empty;

            switch (this.daysOfWeek.Count)
            {
                case 1:
                    daysOfWeekExpression = GetWeekdaysExpressionForSingleWeekday();
                    break;

                case NumberOfDaysPerWeek:
                    // All seven days are covered by the day-of-month field, so day-of-week is "?".
                    daysOfWeekExpression = "?";
                    break;

                default:
                    // Days are mapped to the 1-based Sunday=1 numbering, e.g. Monday and Friday
                    // give "2,6".
                    daysOfWeekExpression = string.Join(",", this.daysOfWeek.Select(d => DayOfWeekToInt[d]).ToArray());
                    break;
            }

            return daysOfWeekExpression;
        }

        private string GetWeekdaysExpressionForSingleWeekday()
        {
            if (this.FrequencyUnit == FrequencyUnit.Weeks)
            {
                return GetWeekdaysExpressionForWeeklyRecurrenceOnSingleWeekday();
            }

            if (this.FrequencyUnit == FrequencyUnit.Months)
            {
                return GetWeekdaysExpressionForMonthlyRecurrence();
            }

            return DayOfWeekToInt[this.daysOfWeek.Single()];
        }

        private string GetWeekdaysExpressionForMonthlyRecurrence()
        {
            // The week ordinal comes from the start day: day 1 to 7 gives #1, 8 to 14 #2, 15 to 21
            // #3, 22 to 28 #4, and 29 onward wraps back to #1 through the modulo.
            return string.Format(CultureInfo.InvariantCulture, "{0}#{1}", DayOfWeekToInt[this.daysOfWeek.Single()], ((this.startDate.Day - 1) / 7 % 4) + 1);
        }

        private string GetWeekdaysExpressionForWeeklyRecurrenceOnSingleWeekday()
        {
            // For frequency choices of 2 or 3, two days are specified; at this level of the decision tree, the chosen day is the
            // first of the pair.  The ternary operator within that case selects the proper value based on current date.

            // Monthly pattern: D#W where D is weekday (1-7, where Sun=1) and W is week (1-5.) 

            var format = "{0}";

            switch (this.frequency)
            {
                case 2:
                    // Picks alternate weeks by where the start day falls in a 14-day cycle; for
                    // Monday starting on day 3, this gives "2#1,2#3".
                    format = ((this.startDate.Day - 1) % 14 < 7) ?
                        "{0}#1,{0}#3" : "{0}#2,{0}#4";
                    break;

                case 3:
                    format = "{0}#1,{0}#4";
                    break;

                case NumberOfWeeksPerNominalMonth:
                    // Braces are doubled so the outer format keeps a {0} placeholder for the
                    // weekday; start day 15 yields "{0}#3".
                    format = string.Format(CultureInfo.InvariantCulture, "{{0}}#{0}", ((this.startDate.Day - 1) / 7 % 4) + 1);
                    break;
            }

            // Frequencies outside 2 to 4 keep the plain "{0}" format, giving just the weekday
            // number.
            return String.Format(CultureInfo.InvariantCulture, format, DayOfWeekToInt[this.daysOfWeek.Single()]);
        }

        private string GetCrontabMonths()
        {
            if (!String.IsNullOrEmpty(this.crontabExpression))
            {
                throw new InvalidOperationException("Internal error: crontabExpression is defined, but we are generating an expression for months.");
            }

            var sb = new StringBuilder();

            // More than 365 days or a year change counts as multi-year, so every month is allowed.
            if (IsMultiYearSchedule())
            {
                sb.Append("*");
            }
            else if (this.startDate.Month != this.endDate.Month)
            {
                // Example: March to June in one year gives "3-6"; with monthly frequency 2 it
                // becomes "3-6/2".
                sb.AppendFormat("{0}-{1}", this.startDate.Month, this.endDate.Month);
            }
            else
            {
                sb.AppendFormat("{0}", this.startDate.Month);
            }

            if (this.frequencyUnit == FrequencyUnit.Months && this.frequency != 1)
            {
                sb.AppendFormat("/{0}", this.frequency);
            }

            return sb.ToString();            
        }

        private bool IsMultiYearSchedule()
        {
            return (this.endDate - this.startDate > TimeSpan.FromDays(365) || this.endDate.Year != this.startDate.Year);
        }

        private static void ValidateCrontabExpression(string expression)
        {
            // Built up front and thrown only when there are too few fields; the other checks throw
            // their own field-specific messages.
            var error = new ArgumentException("Unexpected format in expression '" + expression + "'. See http://www.quartz-scheduler.org/documentation/quartz-1.x/tutorials/crontrigger for syntax.");

            if (string.IsNullOrEmpty(expression))
            {
                throw new ArgumentException("Value for CrontabExpression cannot be null or empty.");
            }
            var pVals = expression.Split(CronSeparators, StringSplitOptions.RemoveEmptyEntries);

            // Exactly five fields means native crontab; six or seven are read as Quartz, and the
            // year is checked only when a seventh field exists.
            var isStandardCronFormat = StandardCronFieldCount == pVals.Length;

            if (pVals.Length < StandardCronFieldCount)
            {
                throw error;
            }

            if (!isStandardCronFormat && !CrontabValidator.IsValidSeconds(pVals[QuartzCrontabSecondsIndex])) { throw new ArgumentException("Seconds field in crontab expression '" + expression + "' is not valid."); }
            if (QuartzCrontabYearIndex < pVals.Length && !CrontabValidator.IsValidYear(pVals[QuartzCrontabYearIndex])) { throw new ArgumentException("Year field in crontab expression '" + expression + "' is not valid."); }

            /*
               QUARTZ: 
                    Seconds will be at index 0
                    Minutes will be at index 1
                    Hours will be at index 2
                    Day-of-Month will be at index 3
                    Month will be at index 4
                    Day-of-Week will be at index 5
                    Year will be at index 6 (Optional)

               NATIVE CRONTAB: 
                    Minutes will be at index 0
                    Hours will be at index 1
                    Day-of-Month will be at index 2
                    Month will be at index 3
                    Day-of-Week will be at index 4
            */

            var minutesIndex = isStandardCronFormat ? StandardCrontabMinutesIndex : QuartzCrontabMinutesIndex;
            if (!CrontabValidator.IsValidMinutes(pVals[minutesIndex]))
            {
                throw new ArgumentException(string.Format("Minutes field in crontab expression '{0}' is not valid.", expression));
            }

            var hoursIndex = isStandardCronFormat ? StandardCrontabHoursIndex : QuartzCrontabHoursIndex;
            if (!CrontabValidator.IsValidHours(pVals[hoursIndex])) 
            {
                throw new ArgumentException(string.Format("Hours field in crontab expression '{0}' is not valid.", expression));
            }
            
            var weekDaysIndex = isStandardCronFormat ? StandardCrontabDayOfWeekIndex : QuartzCrontabDayOfWeekIndex;
            if (!CrontabValidator.IsValidDaysOfWeek(pVals[weekDaysIndex]))
            {
                throw new ArgumentException(string.Format("Days of week field in crontab expression '{0}' is not valid.", expression));
            }
            
            var daysOfMonthIndex = isStandardCronFormat ? StandardCrontabDayOfMonthIndex : QuartzCrontabDayOfMonthIndex;
            if (!CrontabValidator.IsValidDaysOfMonth(pVals[daysOfMonthIndex]))
            {
                throw new ArgumentException(string.Format("Days of month field in crontab expression '{0}' is not valid.", expression));
            }
            
            var monthIndex = isStandardCronFormat ? StandardCrontabMonthIndex : QuartzCrontabMonthIndex;
            if (!CrontabValidator.IsValidMonth(pVals[monthIndex]))
            {
                throw new ArgumentException(string.Format("Months field in crontab expression '{0}' is not valid.", expression));
            }
        }

        #endregion
    }
}
