using System;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs
{
    /// <summary>
    /// Service limits that are shared by log batching and the retention logic.
    /// </summary>
    public struct CloudWatchLogsConstants
    {
        /// <summary>
        /// The maximum size of a message batch is 1MB. 
        /// Defined by the CloudWatch Logs PutLogEvents API.
        /// </summary>
        public const int MaxBatchByteSize = 1048576;

        /// <summary>
        /// PutLogEvents has a limit of 1MB and a rate limit of 5 requests per second (as of 2014-07-14).
        /// Each event includes a 26 byte overhead which is included in the 1MB limit.
        /// Source: CloudWatchLogs team
        /// </summary>
        public const int MessageSizeAdditionalSize = 26;

        /// <summary>
        /// The maximum number of log messages allowed to be included in a call to Amazon.CloudWatchLog.Model.PutLogEvents().
        /// </summary>
        public const int MaxMessageBatchCount = 10000;

        /// <summary>
        /// The Max retention time for cloud watch log event is 14 days. 
        /// Logs events with the timestamp older than 14 days will be expired and put a event of 13 days older will result in service exception.
        /// ==================================
        /// "InvalidParameterException", Message: "Log events in a single PutLogEvents request cannot span more than 24 hours." 
        /// ==================================
        /// yyyy-MM-dd HH:mm:ss,fff [INFO] [DefaultLogger]: Putting events to log group:LogGroup stream:InstanceId
        /// yyyy-MM-dd HH:mm:ss,674 [INFO] [DefaultLogger]: Failed to put log events because of cloudWatchLogsServiceException.ErrorCode:InvalidParameterException;Message:Log events in a single PutLogEvents request cannot span more than 24 hours.
        /// ==================================
        /// </summary>
        public static readonly TimeSpan MaxRetentionTime = TimeSpan.FromDays(14);

        /// <summary>
        /// The Max timestamp difference
        /// Constraints: Events in a single PutLogEvents request cannot span more than 24 hours. Otherwise, the PutLogEvents operation. 
        /// </summary>
        public static readonly TimeSpan MaxTimeSpan = TimeSpan.FromHours(24);
    }
}
