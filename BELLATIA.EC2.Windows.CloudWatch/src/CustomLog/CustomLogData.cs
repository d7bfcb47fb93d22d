using System;
using System.Collections.Generic;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    /// <summary>
    /// CustomLogData contains timestamp and log message.
    /// </summary>
    public class CustomLogData : ILogData
    {
        /// <summary>
        /// With this constructor AdditionalData stays null.
        /// </summary>
        public CustomLogData(DateTimeOffset timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }

        public CustomLogData(DateTimeOffset timestamp, string message, IDictionary<string, object> additionalData)
        {
            Timestamp = timestamp;
            Message = message;
            // Keeps the given dictionary.
            AdditionalData = additionalData;
        }

        /// <summary>
        /// Timestamp of log
        /// </summary>
        public DateTimeOffset Timestamp { get; private set; }
        
        /// <summary>
        ///  Message of log.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Additional data
        /// </summary>
        public IDictionary<string, object> AdditionalData { get; private set; }
    }
}
