/*
 * Contract for a service that puts a list of metric datums under a namespace and returns whether
 * it worked.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using Amazon.CloudWatch.Model;
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    public interface ICloudWatchService : IBellatiaService
    {
        bool TryPutMetricData(List<MetricDatum> metrics, string nameSpace);
    }
}
