/*
 * Wraps one MetricDatum so that batching and size calculation can pass it around as IMetricData.
 */
using Amazon.CloudWatch.Model;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    public class MetricData : IMetricData
    {
        public MetricData(MetricDatum metricDatum)
            : base()
        {
            this.MetricDatum = metricDatum;
        }
        public MetricDatum MetricDatum { get; private set; }
    }
}
