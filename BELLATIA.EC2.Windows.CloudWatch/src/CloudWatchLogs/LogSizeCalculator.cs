using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs
{
    /// <summary>
    /// Works out how much of the PutLogEvents byte limit a single message uses.
    /// </summary>
    public class LogSizeCalculator : ILogSizeCalculator
    {
        /// <summary>
        /// PutLogEvents has a limit of 1MB and a rate limit of 5 requests per second (as of 2014-07-14).
        /// Each event includes a 26 byte overhead which is included in the 1MB limit.
        /// Source: CloudWatchLogs team
        /// </summary>
        private readonly int additionalSize = 26;

        public int CalculateLogSize(string logMessage)
        {
            // For example, a 100-byte UTF-8 message counts as 126 bytes toward the 1 MB limit. A
            // null message would throw here.
            return this.additionalSize + Encoding.UTF8.GetByteCount(logMessage);
        }
    }
}
