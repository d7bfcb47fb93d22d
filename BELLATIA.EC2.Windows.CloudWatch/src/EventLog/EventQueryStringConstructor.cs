using System;
using System.Text;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch.EventLog
{
    /// <summary>
    /// Constructor for constructing query string used in querying logs using EventLogReader
    /// </summary>
    public class EventQueryStringConstructor : IEventQueryStringConstructor
    {
        private static string queryListTemplate = "<QueryList>{0}</QueryList>";
        private static string queryTemplate = "<Query Path=\"{0}\">{1}</Query>";
        private static string selectTemplate = "<Select Path=\"{0}\">*[{1}]</Select>";
        private static string systemTemplate = "System[{0}]";
        private static string levelTemplate = "(Level = {0})";

        /// <summary>
        /// &amp;gt; and &amp;lt; are escaped because the query is embedded in the QueryList XML.
        /// </summary>
        private const string TimestampTemplate = @"TimeCreated[@SystemTime &gt; '{0}']";
        private const string EventRecordIdTemplate = @"(EventRecordID &gt; {0})";
        private const string EventRecordIdTemplateWithLimit = @"(EventRecordID &gt; {0}) and (EventRecordID &lt; {1})";

        /// <summary>
        /// Query string constructed from a timestamp
        /// </summary>
        /// <param name="logName">Target log</param>
        /// <param name="previousTimestamp">The constructed query string will include this value as a condition.</param>
        /// <param name="level">Log level. Refer to <see cref="LogLevels"/></param>
        /// <returns>A query string</returns>
        public string CreateQueryStringByTimestamp(string logName, string level, DateTimeOffset previousTimestamp)
        {
            // The timestamp is rendered in UTC with the round-trip "O" format, whatever the offset
            // of the input.
            string systemTemplate = string.Format(TimestampTemplate, previousTimestamp.UtcDateTime.ToString("O"));
            return this.CreateGenericQueryString(logName, level, systemTemplate);
        }

        /// <summary>
        /// Create a query string from event record id
        /// </summary>
        /// <param name="logName">Target log</param>
        /// <param name="level">Log level. Refer to <see cref="LogLevels"/></param>
        /// <param name="eventRecordId">The event record ID</param>
        /// <returns>A query string</returns>
        public string CreateQueryStringByEventRecordId(string logName, string level, long eventRecordId)
        {
            string systemTemplate = string.Format(EventRecordIdTemplate, eventRecordId, eventRecordId);
            return this.CreateGenericQueryString(logName, level, systemTemplate);
        }

        /// <summary>
        /// Create a query string with a query size limit from a event record id
        /// </summary>
        /// <param name="logName">Target log</param>
        /// <param name="level">Log level. Refer to <see cref="LogLevels"/></param>
        /// <param name="eventRecordId">The event record ID</param>
        /// <returns>A query string</returns>
        public string CreateQueryStringByEventRecordIdWithLimit(string logName, string level, long eventRecordId)
        {
            // Both bounds are exclusive. Bookmark 500 with the default 10000 gives IDs 501 to
            // 10499.
            string systemTemplate = string.Format(EventRecordIdTemplateWithLimit, eventRecordId, eventRecordId + this.logQuerySizeLimit);
            return this.CreateGenericQueryString(logName, level, systemTemplate);
        }

        /// <summary>
        /// Create a query string with a query size limit from a event record id
        /// </summary>
        /// <param name="logName">Target log</param>
        /// <param name="level">Log level. Refer to <see cref="LogLevels"/></param>
        /// <param name="eventRecordId">The event record ID</param>
        /// <param name="querySizeLimit">Query size</param>
        /// <returns>A query string</returns>
        public string CreateQueryStringByEventRecordIdWithLimit(string logName, string level, long eventRecordId, int querySizeLimit)
        {
            // Same window with a caller-given width. Width 50 from bookmark 500 gives IDs 501 to
            // 549.
            string systemTemplate = string.Format(EventRecordIdTemplateWithLimit, eventRecordId, eventRecordId + querySizeLimit);
            return this.CreateGenericQueryString(logName, level, systemTemplate);
        }

        public int LogQuerySizeLimit { get { return this.logQuerySizeLimit; } set { this.logQuerySizeLimit = value; } }

        private int logQuerySizeLimit = 10000;
        private string CreateGenericQueryString(string logName, string level, string template)
        {
            // Enum.Parse accepts an enum name, a comma-separated list of names or a numeric
            // string. It throws ArgumentException for anything else.
            LogLevels logLevels = (LogLevels)System.Enum.Parse(typeof(LogLevels), level);

            string queryLevelTemplate = @" ( {0} ) ";
            StringBuilder levels = new StringBuilder();

            // Security audit events have Level 0. They are added only when exactly Error, Warning
            // and Information are all selected.
            if (string.Compare(logName, "Security", System.StringComparison.OrdinalIgnoreCase) == 0 &&
                logLevels == (LogLevels.Error | LogLevels.Warning | LogLevels.Information))
            {
                string securitylevel = string.Format(levelTemplate, "0");

                if (levels.Length != 0)
                {
                    levels.Append(" or ");
                }

                levels.Append(securitylevel);
            }

            if ((logLevels & LogLevels.Information) == LogLevels.Information)
            {
                string informationTemplate = string.Format(levelTemplate, "4");

                if (levels.Length != 0)
                {
                    levels.Append(" or ");
                }

                levels.Append(informationTemplate);
            }

            if ((logLevels & LogLevels.Warning) == LogLevels.Warning)
            {
                string warningTemplate = string.Format(levelTemplate, "3");

                if (levels.Length != 0)
                {
                    levels.Append(" or ");
                }

                levels.Append(warningTemplate);
            }

            if ((logLevels & LogLevels.Error) == LogLevels.Error)
            {
                string errorTemplate = string.Format(levelTemplate, "2");

                if (levels.Length != 0)
                {
                    levels.Append(" or ");
                }

                levels.Append(errorTemplate);
            }

            // Example: Information and Error with bookmark 5 give " ( (Level = 4) or (Level = 2) )
            // and (EventRecordID &gt; 5)".
            string levelTemplates = string.Format(queryLevelTemplate, levels.ToString());
            string systemTemplates = string.Empty;
            systemTemplates = string.Format(systemTemplate, levelTemplates + " and " + template);
            // The result is wrapped as QueryList > Query Path=log > Select Path=log with
            // *[System[...]].
            string query = string.Format(queryTemplate, logName, string.Format(selectTemplate, logName, systemTemplates));

            return string.Format(queryListTemplate, query);
        }

        private double CalculateInterval(DateTimeOffset previousTimestamp)
        {
            return (DateTimeOffset.Now - previousTimestamp).TotalMilliseconds;
        }
    }
}
