using System;
using System.Collections.Generic;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// Class to represent the event log data retrieved from event log.
    /// </summary>
    public class EventLogData : ILogData
    {
        public EventLogData(DateTimeOffset timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }

        /// <summary>
        /// AdditionalData stays null when the two-argument constructor is used, so readers must
        /// check for null.
        /// </summary>
        public EventLogData(DateTimeOffset timestamp, string message, IDictionary<string, object> additionalData)
        {
            Timestamp = timestamp;
            Message = message;
            AdditionalData = additionalData;
        }

        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        public DateTimeOffset Timestamp { get; private set; }

        /// <summary>
        /// Gets or sets the log data.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Additional data.
        /// </summary>
        public IDictionary<string, object> AdditionalData { get; private set; }
    }
}
