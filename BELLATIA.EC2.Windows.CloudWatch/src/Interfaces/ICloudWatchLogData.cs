/*
 * Log data that has a fixed timestamp and a message that can be replaced.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ICloudWatchLogData : IData
    {
        DateTimeOffset Timestamp { get; }

        string Message { set; get; }
    }
}
