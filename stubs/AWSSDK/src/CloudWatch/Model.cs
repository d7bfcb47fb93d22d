// Stand-in for the service SDK's metrics model types (Amazon.CloudWatch.Model).
using System;
using System.Collections.Generic;
using Amazon.Runtime;

namespace Amazon.CloudWatch.Model
{
    public class Dimension
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// The SDK's MetricDatum also has fields this stub omits, such as StatisticValues and
    /// StorageResolution.
    /// </summary>
    public class MetricDatum
    {
        public string MetricName { get; set; }

        public DateTime Timestamp { get; set; }

        public StandardUnit Unit { get; set; }

        public double Value { get; set; }

        public List<Dimension> Dimensions { get; set; }
    }

    public class PutMetricDataRequest : AmazonWebServiceRequest
    {
        public PutMetricDataRequest()
        {
            MetricData = new List<MetricDatum>();
        }

        public List<MetricDatum> MetricData { get; set; }

        public string Namespace { get; set; }
    }

    public class PutMetricDataResponse : AmazonWebServiceResponse
    {
    }
}
