/*
 * Component that processes a batch of log data inside a given context.
 */
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ILogProcessorComponent : ILogComponent
    {
        void ProcessLogData(IContext context, IEnumerable<ILogData> logData);
    }
}
