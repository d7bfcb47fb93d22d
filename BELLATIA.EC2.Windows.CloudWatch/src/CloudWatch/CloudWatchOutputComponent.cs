using System;
using Amazon.CloudWatch.Model;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    using Interfaces;
    using Properties;

    /// <summary>
    /// Batches metric data and sends it to CloudWatch in one PutMetricData call, keeping each batch
    /// within a byte budget and a count of 20.
    /// </summary>
    public class CloudWatchOutputComponent : ComponentBase, ICloudWatchOutputComponent
    {
        private string _nameSpace;

        private ILogger _logger;

        private ICloudWatchService _cloudWatchService;

        private IMetricDataSizeCalculator _metricDataSizeCalculator;

        private const string PutMetricDataNameSpacePrefix = "&Namespace=";

        /// Int is immutable and is passed by value, so do not need explicit readonly.
        private int NamespaceDataSize = Encoding.UTF8.GetByteCount(PutMetricDataNameSpacePrefix);

        private List<MetricDatum> metrics = new List<MetricDatum>();

        private DateTimeOffset _lastPutMetricDataCallTimeStamp = DateTimeOffset.MinValue;

        private readonly TimeSpan MaxIntervalToPutMetricData = TimeSpan.FromMinutes(5);

        // Tracking the accumulated size of metrics.
        private int sizeSoFar;

        // Maximum accumulated size of metrics that we are going to batch request.
        private const int MaxBatchSize = 39960;

        // Smallest MetricDatum has size 256. For example,
        // {"MetricName":"a","Timestamp":"2014/04/11 12:23:42 +0000","Unit":"Count","Value":0.0}
        private const int MinMetricDatumSize = 256;

        // Maximum batch count of MetricDatum uploaded to CW
        private const int MaxBatchCount = 20;

        /// <summary>
        /// Guards metrics and sizeSoFar, which every SendMetricData call changes.
        /// </summary>
        private object uploadLock = new object();

        public CloudWatchOutputComponent(ILogger logger, ICloudWatchService cloudWatchService, IMetricDataSizeCalculator metricDataSizeCalculator)
            : base(logger, ComponentType.Output)
        {
            if (cloudWatchService == null)
                throw new ArgumentNullException("CloudWatchService");

            if (metricDataSizeCalculator == null)
                throw new ArgumentNullException("metricDataSizeCalculator");

            _logger = logger;
            _cloudWatchService = cloudWatchService;
            _metricDataSizeCalculator = metricDataSizeCalculator;
        }

        /// <summary>
        /// A null input returns at once; an empty input can still flush the cache when the interval
        /// check below fires.
        /// </summary>
        public void SendMetricData(IContext context, IEnumerable<IMetricData> metricData)
        {
            if (metricData == null)
                return;
            Logger.LogDebugging("SendingMetricData, size is {0}.", metricData.Count());
            lock (uploadLock)
            {
                foreach (var data in metricData)
                {
                    // The size comes from the query string that MetricDataSizeCalculator builds,
                    // not from the object's own serialized form.
                    int size = _metricDataSizeCalculator.CalculateSize(data);

                    // If adding this metric would exceed MaxBatchSize.
                    if ((size + sizeSoFar) > MaxBatchSize)
                    {
                        // Flushing first lets the new datum start a fresh batch; a datum too large
                        // for any batch is skipped after the flush.
                        SendCacheData();

                        // Skip the metric if it still does not fit after the cache was sent.
                        if ((size + sizeSoFar) >= MaxBatchSize)
                            continue;
                    }

                    // If the metric batch is full.
                    if (metrics.Count == MaxBatchCount)
                    {
                        // Flush at exactly 20 so the call never carries more than MaxBatchCount
                        // data.
                        SendCacheData();
                    }

                    /// Use MetricDatum rather than MetricData to re-furnish EC2Config
                    /// which should only upload MetricDatum to CloudWatch.
                    metrics.Add(data.MetricDatum);
                    // The calculator returns 0 for a null datum, so such an entry adds to the
                    // count but not to the size.
                    sizeSoFar += size;
                }

                // Send the cached metrics if nothing has been sent for too long.
                if (DateTimeOffset.Now - _lastPutMetricDataCallTimeStamp > MaxIntervalToPutMetricData)
                {
                    // Runs after the loop, so a trickle of small batches still gets sent at least
                    // once every five minutes even when the limits are never hit.
                    SendCacheData();
                }
            }
        }

        /// <summary>
        /// Sends the cached batch. On success the cache is cleared. On failure one datum is
        /// dropped, so repeated failures make the batch shrink.
        /// </summary>
        private void SendCacheData()
        {
            if (metrics.Count == 0)
                return;

            // A failure returned from the service already includes its own retries.
            if (!_cloudWatchService.TryPutMetricData(metrics, _nameSpace))
            {
                // If CW is sick, then mark this component as impaired, so no further PutMetricData calls will be made.
                if (_cloudWatchService.IsImpaired)
                {
                    // An impaired component keeps its cache, and the lock still covers later
                    // calls.
                    base.IsImpaired = true;
                    _logger.LogError(Resources.CloudWatchUploadingFailedMessage);
                    return;
                }

                // When retry limits reached, drop one metric
                metrics.RemoveAt(0);
                // The dropped datum's real size is not known here, so the running total goes down
                // only by the smallest possible datum size, 256.
                sizeSoFar -= MinMetricDatumSize;
            }
            else
            {
                // only mark it after we successfully call PutMetricData.
                _lastPutMetricDataCallTimeStamp = DateTimeOffset.Now;
                // The timestamp is set only on success, so after a failure the interval check
                // stays true and the next call tries again.
                metrics.Clear();
                sizeSoFar = 0;
            }
        }

        /// <summary>
        /// Requires both NameSpace and Region. AccessKey and SecretKey are used only when both are
        /// present; otherwise empty strings are stored and the client falls back to the instance
        /// role.
        /// </summary>
        public override bool Configure(Interfaces.Configuration.IComponentConfiguration configuration)
        {
            if (!base.Configure(configuration))
                return false;

            if (configuration.Parameters.ContainsKey("NameSpace") &&
                configuration.Parameters.ContainsKey("Region"))
            {
                _nameSpace = configuration.Parameters["NameSpace"];
                string accessKey = string.Empty;
                string secretKey = string.Empty;
                if (configuration.Parameters.ContainsKey("AccessKey") &&
                    configuration.Parameters.ContainsKey("SecretKey"))
                {
                    accessKey = configuration.Parameters["AccessKey"];
                    secretKey = configuration.Parameters["SecretKey"];
                }
                string regionName = configuration.Parameters["Region"];
                _cloudWatchService.RegionName = regionName;
                _cloudWatchService.SetCredentials(accessKey, secretKey);
                if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey))
                {
                    Logger.LogInformation("Configuration does not have AccessKey or SecretKey , try to use IAM credentials instead.");
                }
                return true;
            }

            if (!configuration.Parameters.ContainsKey("Region"))
                Logger.LogError(Resources.ConfigurationNoRegionMessage);
            if (!(configuration.Parameters.ContainsKey("NameSpace")))
                Logger.LogError(Resources.ConfigurationNoNamespaceMessage);

            return false;
        }

        public struct ParameterNames
        {
            public const string NameSpace = "NameSpace";

            public const string AccessKey = "AccessKey";

            public const string SecretKey = "SecretKey";

            public const string Region = "Region";
        }
    }
}
