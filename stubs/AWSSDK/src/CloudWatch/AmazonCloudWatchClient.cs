// Stand-in for the service SDK's metrics client (Amazon.CloudWatch): each datum put is appended as one line to
// the file <store>/cloudwatch/<region>/<namespace>.log of the local folder store.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;

namespace Amazon.CloudWatch
{
    public class AmazonCloudWatchConfig : ClientConfig
    {
    }

    /// <summary>
    /// A unit of a metric, such as <c>Percent</c> or <c>Bytes</c>.
    /// </summary>
    public class StandardUnit
    {
        private readonly string _value;

        public StandardUnit(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class AmazonCloudWatchClient : IDisposable
    {
        private static readonly object FileLock = new object();

        public AmazonCloudWatchClient(AmazonCloudWatchConfig config)
            : this(null, config)
        {
        }

        public AmazonCloudWatchClient(BELLATIACredentials credentials, AmazonCloudWatchConfig config)
        {
            Credentials = credentials;
            Config = config;
        }

        public BELLATIACredentials Credentials { get; private set; }

        public AmazonCloudWatchConfig Config { get; private set; }

        /// <summary>
        /// Appends one line per datum: timestamp (UTC, round-trip), name, value, unit, then the dimensions as name=value.
        /// </summary>
        public PutMetricDataResponse PutMetricData(PutMetricDataRequest request)
        {
            if (string.IsNullOrEmpty(request.Namespace))
                throw new AmazonServiceException("The parameter Namespace is required.", ErrorType.Sender,
                    "MissingParameter", Guid.NewGuid().ToString(), System.Net.HttpStatusCode.BadRequest);

            var region = Config.RegionEndpoint == null ? RegionEndpoint.USEast1.SystemName : Config.RegionEndpoint.SystemName;
            var fileName = request.Namespace.Replace('/', '_').Replace('\\', '_') + ".log";
            var path = LocalStore.PathOf("cloudwatch", region, fileName);
            var lines = new StringBuilder();
            foreach (var datum in request.MetricData)
            {
                lines.Append(datum.Timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(datum.MetricName).Append('\t')
                    .Append(datum.Value.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(datum.Unit);
                if (datum.Dimensions != null)
                    lines.Append('\t').Append(string.Join(",", datum.Dimensions.Select(d => d.Name + "=" + d.Value)));
                lines.Append('\n');
            }

            // The stub appends the data to a local file instead of sending it to the service.
            // Apart from a missing Namespace, it checks none of the service's limits on the
            // request.
            lock (FileLock)
                File.AppendAllText(path, lines.ToString());
            return new PutMetricDataResponse();
        }

        /// <summary>
        /// Dispose does nothing here, unlike the SDK client, which releases its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
