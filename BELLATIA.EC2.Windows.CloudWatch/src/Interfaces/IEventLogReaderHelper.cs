/*
 * Contract for reading event log entries as log data, with one method per operating system family.
 */
using BELLATIA.EC2.Windows.CloudWatch.EventLog;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IEventLogReaderHelper
    {
        /// <summary>
        /// The newer-OS path keeps its place per component id with an event record id tracker.
        /// </summary>
        System.Collections.Generic.IEnumerable<ILogData> ReadLogsInNewerOS(
            string logName,
            string logLevel,
            string componentId,
            IEventRecordIdTracker eventRecordIdTracker
            );

        /// <summary>
        /// The Windows Server 2003 path keeps its place per component id with a timestamp tracker
        /// instead of record ids.
        /// </summary>
        System.Collections.Generic.IEnumerable<ILogData> ReadLogsInWindowsServer2003(
            string name,
            string level,
            string componentId,
            ITimestampTracker timestampTracker
            );

        int logBatchSizeLimit { get; set; }
    }
}
