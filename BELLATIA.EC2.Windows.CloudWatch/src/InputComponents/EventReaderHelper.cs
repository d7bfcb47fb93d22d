/*
 * Reads new Windows event log entries for a component and returns them as log data, capped by
 * summed message size per call. On newer systems, ReadLogsInNewerOS builds XPath queries through
 * the query string constructor. ProcessEventLogsInNewerOs runs them with EventLogReader and moves
 * the component's record ID bookmark to the highest record ID it kept. After an exception or an
 * empty bounded window it retries with a narrower or unbounded query and may push the bookmark
 * forward. On older systems, ReadLogsInWindowsServer2003 scans System.Diagnostics.EventLog entries
 * newer than the tracked timestamp. Both paths format each entry as one bracketed line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using BELLATIA.EC2.Windows.CloudWatch.EventLog;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Properties;
using BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs;

namespace BELLATIA.EC2.Windows.CloudWatch.InputComponents
{
    /// <summary>
    /// Helper for reading event logs.
    /// </summary>
    public class EventReaderHelper : IEventLogReaderHelper
    {
        private IEventQueryStringConstructor eventQueryStringConstructor;
        private ILogSizeCalculator logSizeCalculator;

        #region Configurables

        /// <summary>
        /// Cap on the summed calculated size of messages returned by one read, 1,048,576 by
        /// default; both read paths stop adding entries once it would be passed.
        /// </summary>
        private int logSizeLimit = 1 * 1024 * 1024;
        #endregion

        /// <summary>
        /// "0" is the level string meaning off; both read methods return an empty array for it
        /// without touching any tracker.
        /// </summary>
        private static readonly string LogLevelOff = 0.ToString();
        private const string Information = "[Information]";
        private const string Warning = "[Warning]";
        private const string Error = "[Error]";
        /// <summary>
        /// Width of the record ID window for the retry after an EventLogException; for example,
        /// bookmark 500 retries with records 501 to 549.
        /// </summary>
        private const int LimitedQueryRange = 50;
        /// <summary>
        /// Jump applied to the bookmark when the unbounded query fails; for example, bookmark 500
        /// becomes 1500, and records 501 to 1500 are never read.
        /// </summary>
        private const int SprintForwardValueInFailure = 1000;

        private ILogger logger;

        /// <summary>
        /// Create a event log reader helper.
        /// </summary>
        /// <param name="logger">Logger for helper to do logging</param>
        /// <param name="eventQueryStringConstructor">Event query string constructor that used to create event query string</param>
        /// <param name="logSizeCalculator"> Helps in calculating log size</param>
        public EventReaderHelper(ILogger logger, IEventQueryStringConstructor eventQueryStringConstructor, ILogSizeCalculator logSizeCalculator)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            if (eventQueryStringConstructor == null)
            {
                throw new ArgumentNullException("eventQueryStringConstructor");
            }

            this.logger = logger;
            this.eventQueryStringConstructor = eventQueryStringConstructor;
            this.logSizeCalculator = logSizeCalculator;
        }

        /// <summary>
        /// Read event logs in the newer OS (newer than Windows Server 2003)
        /// </summary>
        /// <param name="logName">Log name</param>
        /// <param name="logLevel">Log level filter</param>
        /// <param name="componentId">Component Id</param>
        /// <param name="eventRecordIdTracker">Event record ID tracker</param>
        /// <returns></returns>
        public IEnumerable<ILogData> ReadLogsInNewerOS(string logName, string logLevel, string componentId, IEventRecordIdTracker eventRecordIdTracker)
        {
            if (logLevel == LogLevelOff)
            {
                return new EventLogData[0];
            }

            long previousEventRecordID = eventRecordIdTracker.GetLastEventRecordId(componentId);
            logger.LogDebugging("EventRecordId is {0}", previousEventRecordID);
            string queryString;

            bool hasLimitedRange = false;

            // Zero means no bookmark, so only events created in the last minute are queried.
            // Otherwise the query is bounded to the constructor's LogQuerySizeLimit IDs past the
            // bookmark: with the default of 10000, bookmark 500 reads records 501 to 10499.
            if (previousEventRecordID == 0)
            {
                logger.LogDebugging("Query logs generated from 1 minute ago to now since no valid bookmark for log {0} is found.", logName);
                queryString = eventQueryStringConstructor.CreateQueryStringByTimestamp(logName, logLevel, DateTimeOffset.Now - TimeSpan.FromMinutes(1));
                logger.LogDebugging("QueryString is {0}", queryString);
            }
            else
            {
                logger.LogDebugging("Query using eventRecordId.");
                hasLimitedRange = true;
                queryString = eventQueryStringConstructor.CreateQueryStringByEventRecordIdWithLimit(logName, logLevel, previousEventRecordID);
                logger.LogDebugging("QueryString is {0}", queryString);
            }

            #region Customization
            List<ILogData> logs = new List<ILogData>();

            bool isEventLogExceptionThrown;
            bool isInvalidEventExceptionThrown;
            // logsTouched counts every record the reader returned. This includes records skipped
            // for lacking a creation time and the one that overflowed the size cap, not only those
            // added to logs.
            int logsTouched = ProcessEventLogsInNewerOs(logName, queryString, logs, eventRecordIdTracker, componentId, out isEventLogExceptionThrown, out isInvalidEventExceptionThrown);
            logger.LogDebugging("Logs touched {0}", logsTouched);
            // An EventLogException has already cleared logs and left the bookmark unchanged, so
            // the same start is retried with a smaller query: a 50-record window when there is a
            // bookmark, or the last three seconds otherwise.
            if (isEventLogExceptionThrown)
            {
                if (hasLimitedRange)
                {
                    queryString = eventQueryStringConstructor.CreateQueryStringByEventRecordIdWithLimit(logName, logLevel, previousEventRecordID, LimitedQueryRange);
                }
                else
                {
                    queryString = eventQueryStringConstructor.CreateQueryStringByTimestamp(logName, logLevel, DateTimeOffset.Now - TimeSpan.FromSeconds(3));
                }
                logger.LogDebugging("Log message is too long that EventLogReader is not albe to query using current queryString, generating and using new query string with smaller batch {0}", queryString);
                // The out flags are overwritten here, so the check below looks only at whether
                // this retry hit invalid event data.
                ProcessEventLogsInNewerOs(logName, queryString, logs, eventRecordIdTracker, componentId,
                    out isEventLogExceptionThrown, out isInvalidEventExceptionThrown);

                logger.LogDebugging("Logs read using query string that has smaller batch is {0}", logs.Count);

                // If the narrow retry also hit invalid data, the bookmark moves one record
                // forward: bookmark 500 becomes 501, so record 501 is never read. Without a
                // bookmark, previousEventRecordID is 0 and 1 is stored.
                if (isInvalidEventExceptionThrown)
                {
                    logger.LogDebugging("Exception occurred in reading logs with limited range, sprint forward {0} and discard logs from event record ID {1} till {2}.", 1, previousEventRecordID, previousEventRecordID + 1);
                    eventRecordIdTracker.SetLastEventRecordId(componentId, previousEventRecordID + 1);
                }
            }
            else
            {
                // Records with IDs at or past the bounded window's upper limit cannot match the
                // first query. So when that window yields nothing and no exception occurred, the
                // query is repeated with only a lower bound.
                if (logsTouched == 0 && hasLimitedRange) // Read them in one shot if there is no data avaiable in the limited event sets without size limitation
                {
                    queryString = eventQueryStringConstructor.CreateQueryStringByEventRecordId(logName, logLevel, previousEventRecordID);
                    logger.LogDebugging("Read logs again as within limit range there are not logs found, new queryString is {0}", queryString);

                    logsTouched = ProcessEventLogsInNewerOs(logName, queryString, logs, eventRecordIdTracker, componentId,
                     out isEventLogExceptionThrown, out isInvalidEventExceptionThrown);

                    // If even the unbounded query throws, the bookmark is pushed 1000 records
                    // forward so later calls start beyond the failing range.
                    if (isEventLogExceptionThrown)
                    {
                        logger.LogDebugging("Exception occurred in reading logs without limit range, sprint forward {0} and discard logs from event record ID {1} till {2}.", SprintForwardValueInFailure, previousEventRecordID, previousEventRecordID + SprintForwardValueInFailure);
                        eventRecordIdTracker.SetLastEventRecordId(componentId, previousEventRecordID + SprintForwardValueInFailure);
                    }
                    logger.LogDebugging("Logs touched without limitation {0}", logsTouched);
                }
            }
            #endregion

            logger.LogDebugging("Total logs read {0}.", logs.Count);
            // On the retry paths, the list holds only what the last successful query added,
            // because any exception cleared it.
            return logs;
        }

        /// <summary>
        /// Read logs in Windows Server 2003 (or other older OS)
        /// </summary>
        /// <param name="name"></param>
        /// <param name="level"></param>
        /// <param name="componentId"></param>
        /// <param name="timestampTracker"></param>
        /// <returns></returns>
        public IEnumerable<ILogData> ReadLogsInWindowsServer2003(string name, string level, string componentId, ITimestampTracker timestampTracker)
        {
            if (level == LogLevelOff)
            {
                return new EventLogData[0];
            }

            List<ILogData> logs = new List<ILogData>();
            // Entries on this path are selected by their generation time against this tracked
            // timestamp, not by record ID.
            DateTimeOffset timestamp = timestampTracker.GetLastTimestamp(componentId);
            DateTimeOffset lastTimestamp = DateTimeOffset.MinValue;
            int logLevels;
            // A level string that is not a number returns an empty list before the log is opened,
            // and the timestamp stays untouched.
            if (!int.TryParse(level, out logLevels))
            {
                return logs;
            }
            LogLevels levels = (LogLevels)logLevels;
            int size = 0;
            int count = 0;

            using (System.Diagnostics.EventLog log = new System.Diagnostics.EventLog(name))
            {
                // Every entry in the log is enumerated on each call; entries at or before the
                // tracked timestamp are simply skipped.
                foreach (EventLogEntry entry in log.Entries)
                {
                    using (entry)
                    {
                        DateTime dateTime = entry.TimeGenerated;
                        // TimeGenerated is marked as local time, so the implicit conversion
                        // produces a DateTimeOffset with the machine's local offset for the
                        // comparison.
                        dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                        DateTimeOffset logTimestamp = dateTime;
                        if (logTimestamp > timestamp)
                        {
                            ILogData logData = null;
                            switch (entry.EntryType)
                            {
                                case System.Diagnostics.EventLogEntryType.Error:
                                    if ((levels & LogLevels.Error) == LogLevels.Error)
                                    {
                                        logData = CreateLogDataFromEventLogEntry(name, entry, dateTime);
                                    }
                                    break;
                                case System.Diagnostics.EventLogEntryType.Warning:
                                    if ((levels & LogLevels.Warning) == LogLevels.Warning)
                                    {
                                        logData = CreateLogDataFromEventLogEntry(name, entry, dateTime);
                                    }
                                    break;
                                case System.Diagnostics.EventLogEntryType.Information:
                                    if ((levels & LogLevels.Information) == LogLevels.Information)
                                    {
                                        logData = CreateLogDataFromEventLogEntry(name, entry, dateTime);
                                    }
                                    break;
                                // Audit entries are not of the error, warning or information type.
                                // They are kept only when levels is exactly Error | Warning |
                                // Information, the same combination for which the query
                                // constructor adds level 0 to Security log queries.
                                case System.Diagnostics.EventLogEntryType.SuccessAudit:
                                case System.Diagnostics.EventLogEntryType.FailureAudit:
                                    //Security log
                                    if (levels == (LogLevels.Error | LogLevels.Warning | LogLevels.Information))
                                    {
                                        logData = CreateLogDataFromEventLogEntry(name, entry, dateTime);
                                    }
                                    break;
                                default:
                                    break;
                            }

                            if (logData != null)
                            {
                                int logSize = logSizeCalculator.CalculateLogSize(logData.Message);

                                int newSize = size + logSize;
                                // The comparison is strict: an entry that would bring the total to
                                // the limit or past it ends the scan. This break leaves the
                                // foreach, because the switch has already closed.
                                if (newSize < logSizeLimit)
                                {
                                    logs.Add(logData);
                                    count++;
                                    size = newSize;
                                    // Tracks the newest kept timestamp, which is saved as the new
                                    // bookmark only if it is later than the timestamp read at the
                                    // start.
                                    if (logTimestamp > lastTimestamp)
                                    {
                                        lastTimestamp = logTimestamp;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            logger.LogDebugging("Logs read in 2003 is {0}", count);
            if (lastTimestamp != DateTimeOffset.MinValue)
            {
                if (lastTimestamp > timestamp)
                {
                    timestampTracker.SetLastTimestamp(componentId, lastTimestamp);
                }
            }
            
            return logs;
        }

        /// <summary>
        /// Log batch size limit
        /// </summary>
        public int logBatchSizeLimit { get; set; }

        /// <summary>
        /// Formats a classic entry as six bracketed fields (log name, entry type, event ID, source,
        /// machine name, description); an empty message is replaced by a resource default.
        /// </summary>
        private ILogData CreateLogDataFromEventLogEntry(string logName, EventLogEntry entry, DateTimeOffset timeGenerated)
        {
            string description = entry.Message;
            if (string.IsNullOrEmpty(description))
            {
                description = Resources.DefaultEventLogMessage;
            }
            //Example: [Microsoft-Windows-EC2ConfigService] [Information] [2005] [Microsoft-Windows-EC2ConfigService] [<machine name>] [Proc: winrmServiceDelayed Desc: Waiting on credentials service...]
            string message = string.Format("[{0}] [{1}] [{2}] [{3}] [{4}] [{5}]", logName, entry.EntryType, entry.EventID, entry.Source, entry.MachineName, description);
            return new EventLogData(timeGenerated, message);
        }

        private ILogData CreateLogDataFromEventRecord(string logName, EventRecord record, DateTimeOffset timestamp)
        {
            string level = string.Empty;
            // Levels 2, 3 and 4 map to the error, warning and information tags, which already
            // include their brackets. Any other level, or none, leaves the tag empty, giving two
            // spaces between the log name and the ID. record.Id in the message is the event ID,
            // not the record ID.
            if (record.Level.HasValue)
            {
                switch (record.Level.ToString())
                {
                    case "2":
                        level = Error;
                        break;
                    case "3":
                        level = Warning;
                        break;
                    case "4":
                        level = Information;
                        break;
                    default:
                        break;
                }
            }

            string description = string.Empty;
            try
            {
                // FormatDescription can throw EventLogException; the warning is logged and the
                // empty description is then replaced by the resource default below.
                description = record.FormatDescription();
            }
            catch (EventLogException ex)
            {
                logger.LogWarning(string.Format("Reading event log {0} encounter exception, using empty message to replace it. {1}", logName, ex));
            }

            //Issue PDFN47140650556: some event log messages has empty description when loged by EC2Config
            //In this case, need to use some default description instead of empty string as the message of log
            //Or else, we cannot determine whether EC2Config has logged new messages as the last log message is empty string
            if (string.IsNullOrEmpty(description))
            {
                description = Resources.DefaultEventLogMessage;
            }

            //As log messages from providers are formatted in template defined in manifest,
            //we can still identify the log messages uploaded by EC2Config by filtering [Microsoft-Windows-EC2ConfigService] when querying in CloudWatch
            string message = string.Format("[{0}] {1} [{2}] [{3}] [{4}] [{5}]", logName, level, record.Id, record.ProviderName, record.MachineName, description);
            return new EventLogData(timestamp, message);
        }

        /// <summary>
        /// Runs one query and appends entries to the caller's shared list until the size cap is
        /// reached. Only on success does it move the bookmark to the highest record ID appended. It
        /// returns the number of records read.
        /// </summary>
        private int ProcessEventLogsInNewerOs(string logName, string queryString, IList<ILogData> logs, IEventRecordIdTracker eventRecordIdTracker, string componentId, out bool isEventLogExceptionThrown, out bool isInvalidEventExceptionThrown)
        {
            isEventLogExceptionThrown = false;
            isInvalidEventExceptionThrown = false;
            int ret = 0;
            try
            {
                EventLogQuery eventsQuery = new EventLogQuery(logName, PathType.LogName, queryString);
                int size = 0;
                long latestEventRecordId = 0;
                using (EventLogReader eventLogReader = new EventLogReader(eventsQuery))
                {
                    bool shouldRead = true;
                    while (shouldRead)
                    {
                        using (EventRecord eventRecord = eventLogReader.ReadEvent())
                        {
                            if (eventRecord == null)
                            {
                                shouldRead = false;
                            }
                            else
                            {
                                ret++;
                                // Records without a creation time are counted in ret but are
                                // neither added nor used for the bookmark.
                                if (eventRecord.TimeCreated.HasValue)
                                {
                                    // The creation time is converted to UTC with a zero offset, so
                                    // timestamps on this path are UTC, unlike the local-offset
                                    // timestamps of the older path.
                                    DateTimeOffset timestamp = new DateTimeOffset(eventRecord.TimeCreated.Value.ToUniversalTime(), TimeSpan.FromHours(0));
                                    ILogData logData = CreateLogDataFromEventRecord(logName, eventRecord, timestamp);
                                    int logSize = logSizeCalculator.CalculateLogSize(logData.Message);

                                    int newSize = size + logSize;
                                    // The record that would push the total past the cap is not
                                    // added, and its ID does not count toward the bookmark.
                                    if (newSize > logSizeLimit)
                                    {
                                        shouldRead = false;
                                    }
                                    else
                                    {
                                        size = newSize;
                                        logs.Add(logData);
                                        if (eventRecord.RecordId.HasValue)
                                        {
                                            if (eventRecord.RecordId.Value > latestEventRecordId)
                                            {
                                                latestEventRecordId = eventRecord.RecordId.Value;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The bookmark is written only after reading finishes without exception; if no
                // record was kept, the stored bookmark stays as it was.
                if (latestEventRecordId > 0)
                {
                    logger.LogDebugging("SetLastEventRecordId {0}", latestEventRecordId);
                    eventRecordIdTracker.SetLastEventRecordId(componentId, latestEventRecordId);
                }
            }
            catch (EventLogInvalidDataException ex)
            {
                // EventLogInvalidDataException derives from EventLogException, so it is caught
                // first and sets both flags. Both handlers clear the whole shared list, dropping
                // entries appended by earlier calls in the same read too.
                isInvalidEventExceptionThrown = true;
                isEventLogExceptionThrown = true;
                logs.Clear();
                logger.LogWarning("Exception occurred in reading EventLogs {0}", ex.ToString());
            }
            catch (EventLogException ex)
            {
                isEventLogExceptionThrown = true;
                logs.Clear();
                logger.LogWarning("Exception occurred in reading EventLogs {0}", ex.ToString());
            }

            // After an exception, ret still holds the number of records read before the failure.
            return ret;
        }
    }
}
