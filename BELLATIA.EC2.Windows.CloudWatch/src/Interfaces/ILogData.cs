/*
 * Log data that carries an extra dictionary of named values.
 */
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ILogData : ICloudWatchLogData
    {
        IDictionary<string, object> AdditionalData { get; }
    }
}
