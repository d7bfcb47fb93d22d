/*
 * Writes entries to the Windows event log under a fixed source registered to the EC2ConfigService
 * log, through a lazily created singleton. The first Instance access registers the source if it
 * does not exist yet. WriteToEventLog then prefixes each message with a UTC timestamp, a short
 * level tag and a fixed header.
 */
using System;
using System.Diagnostics;

namespace Amazon.ZalraLor.Config.ConsoleLogger
{
        public class Ec2EventLog
        {
            private static volatile Ec2EventLog instance;
            private static readonly object StaticLockObject = new object();
            /// <summary>
            /// Milliseconds follow a comma, and Z is a literal appended to UTC time, not a computed
            /// offset.
            /// </summary>
            private const string LogFormat = @"yyyy'-'MM'-'dd' 'HH':'mm':'ss','fffZ";

            private const string EventLogName = "EC2ConfigService";
            private const string EventLogSource = "Ec2Config.exe";
            private const string EventLogHeader = "Ec2Config";

            public const int WindowsReadyEventId = 5000;

            /// <summary>
            /// Runs once per process, through Instance. Creating an event source typically needs
            /// administrative rights, and any exception here propagates out of Instance.
            /// </summary>
            private Ec2EventLog()
            {
                if (!EventLog.SourceExists(EventLogSource))
                    EventLog.CreateEventSource(EventLogSource, EventLogName);
            }

            public static Ec2EventLog Instance
            {
                get
                {
                    if (instance == null)
                    {
                        lock (StaticLockObject)
                        {
                            if (instance == null)
                            {
                                instance = new Ec2EventLog();
                            }
                        }
                    }

                    return instance;
                }
            }

            public void WriteToEventLog(EventLogEntryType eventLogType, string text, int eventId)
            {
                // For a Warning, the message reads: timestamp, WARN, [Ec2Config], a dash, then the
                // text and a newline. The entry type and eventId are passed to the log as well.
                EventLog.WriteEntry(
                    EventLogSource,
                    string.Format("{0} {1} [{2}] - {3}\n",
                                  DateTime.UtcNow.ToString(LogFormat),
                                  getEventLogTypeStr(eventLogType),
                                  EventLogHeader,
                                  text),
                    eventLogType,
                    eventId);
            }

            /// <summary>
            /// Types other than Information, Error and Warning, such as the audit types, map to an
            /// empty tag, which leaves two spaces after the timestamp.
            /// </summary>
            private string getEventLogTypeStr(EventLogEntryType eventLogType)
            {
                string rt = "";

                switch (eventLogType)
                {
                    case EventLogEntryType.Information:
                        rt = "INFO";
                        break;
                    case EventLogEntryType.Error:
                        rt = "ERROR";
                        break;
                    case EventLogEntryType.Warning:
                        rt = "WARN";
                        break;
                }
                return rt;
            }
        }
}
