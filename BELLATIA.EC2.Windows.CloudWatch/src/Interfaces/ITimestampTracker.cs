/*
 * Contract for getting and setting the last timestamp seen for each component id.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ITimestampTracker
    {
        DateTimeOffset GetLastTimestamp(string componentId);

        void SetLastTimestamp(string componentId, DateTimeOffset lastTimestamp);
    }
}
