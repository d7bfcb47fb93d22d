/*
 * Contract for measuring the size of one metric data item.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    public interface IMetricDataSizeCalculator
    {
        int CalculateSize(IMetricData metricData);
    }
}
