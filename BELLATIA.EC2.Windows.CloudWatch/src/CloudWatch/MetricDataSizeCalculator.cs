/*
 * Estimates the request size of a single metric by building a query-string style PutMetricData
 * body for it, always as member 1, and counting its UTF-8 bytes. The output component adds these
 * estimates together to decide when to send its batch.
 */
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatch
{
    public class MetricDataSizeCalculator : IMetricDataSizeCalculator
    {
        // Body start message
        private const string BodyStartPrefix = "Action=PutMetricData";

        // MetricDatum prefix names
        private const string PutMetricDataMetricNamePrefix = "&MetricData.member.1.MetricName=";
        private const string PutMetricDataUnitPrefix = "&MetricData.member.1.Unit=";
        private const string PutMetricDataValuePrefix = "&MetricData.member.1.Value=";
        private const string PutMetricDataDimensionNamePrefix = "&MetricData.member.1.Dimensions.member.1.Name=";
        private const string PutMetricDataDimensionValuePrefix = "&MetricData.member.1.Dimensions.member.1.Value=";
        private const string TimestampPrefix = "&MetricData.member.1.Timestamp=";

        // Append at end
        private const string VersionPrefix = "Version=2010-08-01";

        /// <summary>
        /// Returns 0 for a null wrapper or datum, so such entries add nothing to a batch total.
        /// Each dimension appends both dimension prefixes again: a datum with three dimensions
        /// counts six prefixes, all with index 1.
        /// </summary>
        public int CalculateSize(IMetricData metricData)
        {
            if (metricData == null || metricData.MetricDatum == null)
                return 0;

            var datum = metricData.MetricDatum;

            StringBuilder sb = new StringBuilder();
            sb.Append(BodyStartPrefix);

            sb.Append(PutMetricDataMetricNamePrefix);
            sb.Append(datum.MetricName);

            sb.Append(PutMetricDataUnitPrefix);
            sb.Append(datum.Unit);

            sb.Append(TimestampPrefix);
            // The "O" format writes the timestamp in round-trip ISO 8601 form with fractional
            // seconds.
            sb.Append(datum.Timestamp.ToString("O"));

            sb.Append(PutMetricDataValuePrefix);
            // Uses the current culture's default number formatting, so the byte count depends on
            // the value and on that culture.
            string strValue = datum.Value.ToString();
            sb.Append(strValue);

            // Filling Dimensions
            if (datum.Dimensions != null && datum.Dimensions.Count > 0)
            {
                foreach (var dim in datum.Dimensions)
                {
                    sb.Append(PutMetricDataDimensionNamePrefix);
                    sb.Append(dim.Name);
                    sb.Append(PutMetricDataDimensionValuePrefix);
                    sb.Append(dim.Value);
                }
            }

            sb.Append(VersionPrefix);

            string data = sb.ToString();

            return Encoding.UTF8.GetByteCount(data);
        }
    }
}
