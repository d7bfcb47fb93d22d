namespace BELLATIA.EC2.Windows.CloudWatch.IisLog
{
    using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// iis log data
    /// </summary>
    public class IisLogData : ILogData
    {
        public IisLogData(DateTimeOffset timestamp, string message)
        {
            Timestamp = timestamp;
            Message = message;
        }

        public IisLogData(DateTimeOffset timestamp, string message, IDictionary<string, object> additionalData)
        {
            Timestamp = timestamp;
            Message = message;
            // May be null; the two-argument constructor leaves it unset.
            AdditionalData = additionalData;
        }

        // timestamp of the log data
        public DateTimeOffset Timestamp { get; private set; }

        // message of the log data
        public string Message { get; set; }

        // additional custom data 
        public IDictionary<string, object> AdditionalData { get; private set; } 
    }
}
