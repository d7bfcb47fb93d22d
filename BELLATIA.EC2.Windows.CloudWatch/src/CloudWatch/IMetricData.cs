/*
 * Wraps one Amazon CloudWatch MetricDatum as engine data.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    public interface IMetricData : IData
    {
        Amazon.CloudWatch.Model.MetricDatum MetricDatum { get; }
    }
}
