/*
 * Contract for a component that gets metric data inside a context.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch.PerformanceCounterComponent
{
    public interface IMetricDataInputComponent
    {
        void GetMetricData(IContext context);
    }
}
