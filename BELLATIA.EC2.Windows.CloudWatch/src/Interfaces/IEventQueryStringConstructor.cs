/*
 * Contract for building event log query strings for a log name and level.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IEventQueryStringConstructor
    {
        /// <summary>
        /// Selects events after a previous timestamp.
        /// </summary>
        string CreateQueryStringByTimestamp(string logName, string level, DateTimeOffset previousTimestamp);

        string CreateQueryStringByEventRecordId(string logName, string level, long eventRecordId);

        /// <summary>
        /// The record-id overloads start from a given event record id. The WithLimit forms either
        /// take a size limit or leave it out, and LogQuerySizeLimit holds a limit that can be set.
        /// </summary>
        string CreateQueryStringByEventRecordIdWithLimit(string logName, string level, long eventRecordId);

        string CreateQueryStringByEventRecordIdWithLimit(string logName, string level, long eventRecordId, int querySizeLimit);

        int LogQuerySizeLimit { get; set; }
    }
}
