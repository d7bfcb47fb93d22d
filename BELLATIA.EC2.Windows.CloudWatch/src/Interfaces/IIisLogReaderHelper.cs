/*
 * Contract for reading log data from a directory, tracking progress per component id with a
 * timestamp tracker.
 */
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IIisLogReaderHelper
    {
        IEnumerable<ILogData> Read(string LogDirectoryPath, string componentId, ITimestampTracker timeStampTracker);
    }
}
