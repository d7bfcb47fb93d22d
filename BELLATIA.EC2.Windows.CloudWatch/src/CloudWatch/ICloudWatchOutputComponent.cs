/*
 * Contract for an output component that receives metric data, with the running context, and sends
 * it on.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    public interface ICloudWatchOutputComponent : ILogComponent
    {
        void SendMetricData(IContext context, IEnumerable<IMetricData> metricData);
    }
}
