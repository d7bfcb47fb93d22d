/*
 * Output component that sends a batch of log data inside a given context.
 */
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ILogOutputComponent : ILogComponent
    {
        void SendLogData(IContext context, IEnumerable<ILogData> logData);
    }
}
