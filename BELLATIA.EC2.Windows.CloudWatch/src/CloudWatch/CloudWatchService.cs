/*
 * Uploads batches of metrics to CloudWatch with the SDK's PutMetricData call, building a new
 * client for the configured region on every attempt. Callers set RegionName and SetCredentials
 * before uploading. When both keys are non-empty they are used; otherwise the client falls back to
 * the SDK's default credential lookup. Service errors are retried up to three times, except a
 * Forbidden reply, which stops at once and may set IsImpaired, the flag the output component
 * checks after a failed put.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Amazon;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    using Interfaces;
    using Properties;

    public class CloudWatchService : ICloudWatchService, IBellatiaService
    {
        /// <summary>
        /// add userAgent suffx for easier log grouping on server side
        /// </summary>
        private const string UserAgentSuffix = "EC2Config-CW-2.2";

        /// <summary>
        /// Max retries allowed when upload fails
        /// </summary>
        private const int MaxRetries = 3;

        /// <summary>
        /// Logger
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// The region name.
        /// </summary>
        public string RegionName { get; set; }

        /// <summary>
        /// Set only through SetCredentials. If either this or _secretKey is null or empty, both are
        /// ignored when a client is built.
        /// </summary>
        private string _accessKey;

        private string _secretKey;

        /// <summary>
        /// Only a Forbidden reply carrying this error code sets IsImpaired to true; a Forbidden
        /// reply with any other code sets it back to false.
        /// </summary>
        private const string AuthenticationErrorCode = "InvalidClientTokenId";

        /// <summary>
        /// Written only in TryPutMetricData's Forbidden branch; no other path resets it.
        /// </summary>
        public bool IsImpaired { get; private set; }

        public CloudWatchService(ILogger logger)
        {
            if (logger == null)
                throw new ArgumentNullException("logger");

            _logger = logger;
        }

        /// <summary>
        /// Stores the keys without checking them. Because each attempt builds a fresh client, new
        /// keys take effect on the next upload.
        /// </summary>
        public void SetCredentials(string accessKey, string secretKey)
        {
            _accessKey = accessKey;
            _secretKey = secretKey;
        }

        /// <summary>
        /// Returns true after the first successful put. A null or empty list returns false without
        /// any call to the service.
        /// </summary>
        public bool TryPutMetricData(List<MetricDatum> metrics, string nameSpace)
        {
            if (metrics == null)
            {
                _logger.LogWarning("Ignoring this batch of metrics because metrics contain no MetricDatum");
                return false;
            }

            if (metrics.Count == 0)
            {
                _logger.LogWarning("Metric size is 0, ignoring this batch.");
                return false;
            }
            bool success = false;
            int retryCount = 0;
            // Every pass sends the same request on a new client. retryCount grows only for
            // non-Forbidden service errors, so three of them in a row end the loop. Exceptions of
            // other types are not caught here and reach the caller.
            while (retryCount < MaxRetries && !success)
            {
                try
                {
                    using (var client = CreateCloudWatchClient())
                    {
                        PutMetricDataRequest putMetricDataRequest = new PutMetricDataRequest()
                        {
                            MetricData = metrics,
                            Namespace = nameSpace,
                        };

                        client.PutMetricData(putMetricDataRequest);
                        _logger.LogDebugging("Send successful of {0} data points.", metrics.Count);
                        success = true;
                        return true;
                    }
                }
                catch (AmazonServiceException cwEx)
                {
                    // A Forbidden reply is not retried and the method returns false at once.
                    if (cwEx != null && cwEx.StatusCode == HttpStatusCode.Forbidden)
                    {
                        IsImpaired = cwEx.ErrorCode == AuthenticationErrorCode;
                        _logger.LogError("Credential is not correct. Setting CloudWatchService IsImpaired to be true, Failed to upload metric to CloudWatch. {0}", cwEx.ToString());
                        return false;
                    }
                    ++retryCount;
                    _logger.LogWarning("Call CloudWatch API failed when uploading metric data, retrying. {0}", cwEx.Message);
                }
            }
            // Reached only after three retriable service errors.
            _logger.LogError("Failed to upload metric to CloudWatch.");
            return false;
        }

        private AmazonCloudWatchClient CreateCloudWatchClient()
        {
            AmazonCloudWatchClient cwClient = null;
            try
            {
                var endPoint = RegionEndpoint.GetBySystemName(RegionName);
                var clientConfig = new AmazonCloudWatchConfig() { RegionEndpoint = endPoint};
                // The Authentication should be based on credentials first and fall back to IAM role.
                if (this.HasSpecificBellatiaCredentials)
                    cwClient = new AmazonCloudWatchClient(new BasicBELLATIACredentials(_accessKey, _secretKey), clientConfig);
                else
                {
                    // No usable explicit keys, so the SDK picks its credentials itself.
                    cwClient = new AmazonCloudWatchClient(clientConfig);
                }
            }
            catch (AmazonServiceException asex)
            {
                _logger.LogError("Could not create CloudWatch Client, {0}", asex.ToString());
                // After logging, the error is rethrown. TryPutMetricData's catch then treats it
                // like any other service error: retried, unless its status is Forbidden.
                throw asex;
            }

            return cwClient;
        }

        /// <summary>
        /// True only when both keys are non-empty. A single key on its own is ignored.
        /// </summary>
        private bool HasSpecificBellatiaCredentials
        {
            get
            {
                return !string.IsNullOrEmpty(_accessKey) && !string.IsNullOrEmpty(_secretKey);
            }
        }
    }
}
