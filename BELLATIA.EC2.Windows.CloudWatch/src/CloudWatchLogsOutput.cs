using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using Amazon.Runtime;
using Amazon;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// Implements ILogOutputComponent to provide logic to upload logs to the CloudWatch Logs service. 
    /// </summary>
    public class CloudWatchLogsOutput : ComponentBase, ILogOutputComponent, ILogComponent
    {
        /// <summary>
        /// A collection of possible parameters that can be passed to the log output component.
        /// </summary>
        public struct ParameterNames
        {
            public const string LogGroup = "LogGroup";
            public const string LogStream = "LogStream";
            public const string SecretKey = "SecretKey";
            public const string Region = "Region";
            public const string AccessKey = "AccessKey";
            public const string SessionToken = "SessionToken";
        }

        /// <summary>The sequence token that must be sent with each request to the CloudWatch Logs service.</summary>
        private string _sequenceToken;

        /// <summary>
        /// Initializes a new instance of the CloudWatchLogsOutput class using the specified ILogger and CloudWatchLogService.
        /// </summary>
        /// <param name="logger">An ILogger implemenation for logging to the EC2ConfigService log file.</param>
        /// <param name="service">An ICloudWatchLogService implementation to upload logs to the CloudWatch Logs service.</param>
        public CloudWatchLogsOutput(ICloudWatchLogService service, ILogger logger)
            : base(logger, ComponentType.Output)
        {
            if (service == null)
                throw new ArgumentNullException("service");
            CloudWatchLogService = service;
        }

        /// <summary>
        /// Initializes the output component using the specified configuration.
        /// </summary>
        /// <param name="configuration">The configuration to use for the output component.</param>
        /// <returns></returns>
        public override bool Configure(IComponentConfiguration configuration)
        {
            bool configured = base.Configure(configuration);
            // The base result is ignored here, so if it fails Configuration may be null and this
            // line throws rather than returning false.
            if (!Configuration.Parameters.ContainsKey(ParameterNames.LogGroup) ||
                !Configuration.Parameters.ContainsKey(ParameterNames.LogStream) ||
                !Configuration.Parameters.ContainsKey(ParameterNames.Region))
            {
                Logger.LogError("The name of the CloudWatch Logs log group and log stream must be specified in the configuration along with the name of the region (e.g. us-east-1).");
                return false;
            }

            CloudWatchLogService.RegionName = Configuration.Parameters[ParameterNames.Region];
            // Temporary credentials are checked first because they need the same AccessKey and
            // SecretKey as explicit credentials plus a SessionToken.
            if (HasTemporaryCredentials)
            {
                CloudWatchLogService.SetTemporaryCredentials(AccessKey, SecretKey, SessionToken);
            }
            else if (HasExplicitCredentials)
            {
                CloudWatchLogService.SetCredentials(AccessKey, SecretKey);
            }
            else
            {
                // Null keys leave the choice of credentials to the service, so no configured keys
                // is a valid setup.
                CloudWatchLogService.SetCredentials(null, null);
            }
            return configured;
        }

        /// <summary>Returns the configured ICloudWatchLogService.</summary>
        protected ICloudWatchLogService CloudWatchLogService { get; private set; }

        /// <summary>Returns the parameter value for LogGroup configured in the current configuration.</summary>
        protected string LogGroup { get { return Configuration.Parameters[ParameterNames.LogGroup]; } }
        /// <summary>Returns the parameter value for LogStream configured in the current configuration.</summary>
        protected string LogStream { get { return Configuration.Parameters[ParameterNames.LogStream]; } }
        /// <summary>Returns the parameter value for Region configured in the current configuration.</summary>
        protected string Region { get { return Configuration.Parameters[ParameterNames.Region]; } }

        /// <summary>Indicates whether the AccessKey and SecretKey parameters are configured.</summary>
        protected bool HasExplicitCredentials
        {
            get
            {
                return Configuration.Parameters.ContainsKey(ParameterNames.AccessKey) &&
                    Configuration.Parameters.ContainsKey(ParameterNames.SecretKey) &&
                    !string.IsNullOrEmpty(Configuration.Parameters[ParameterNames.AccessKey]) &&
                    !string.IsNullOrEmpty(Configuration.Parameters[ParameterNames.SecretKey]);
            }
        }

        /// <summary>Indicates whether the AccessKey, SecretKey, and SessionToken parameters are configured.</summary>
        protected bool HasTemporaryCredentials
        {
            get
            {
                return Configuration.Parameters.ContainsKey(ParameterNames.AccessKey) &&
                    Configuration.Parameters.ContainsKey(ParameterNames.SecretKey) &&
                    Configuration.Parameters.ContainsKey(ParameterNames.SessionToken) &&
                    !string.IsNullOrEmpty(Configuration.Parameters[ParameterNames.AccessKey]) &&
                    !string.IsNullOrEmpty(Configuration.Parameters[ParameterNames.SecretKey]) &&
                    !string.IsNullOrEmpty(Configuration.Parameters[ParameterNames.SessionToken]);
            }
        }

        /// <summary>Returns the parameter value for AccessKey configured in the current configuration.</summary>
        protected string AccessKey { get { return Configuration.Parameters[ParameterNames.AccessKey]; } }
        /// <summary>Returns the parameter value for SecretKey configured in the current configuration.</summary>
        protected string SecretKey { get { return Configuration.Parameters[ParameterNames.SecretKey]; } }
        /// <summary>Returns the parameter value for SessionToken configured in the current configuration.</summary>
        protected string SessionToken { get { return Configuration.Parameters[ParameterNames.SessionToken]; } }

        /// <summary>
        /// Sends the specified log data to the CloudWatch Logs Service.
        /// </summary>
        /// <param name="context">The IContext instance to associate with the operation.</param>
        /// <param name="logData">The ILogData instances to send to the CloudWatch Logs service.</param>
        public void SendLogData(IContext context, IEnumerable<ILogData> logData)
        {
            try
            {
                // Count() enumerates the sequence once here and again during upload, so a lazily
                // produced sequence is evaluated twice.
                if (logData == null || logData.Count() == 0)
                    return;
                
                Logger.LogDebugging("SendLogData to CloudWatchService");
                UploadLogDataInBatches(logData);
            }
            catch (AmazonServiceException)
            {
                // Both handlers only copy the service's impaired state onto this component and
                // rethrow, so the caller still sees the failure.
                if (CloudWatchLogService.IsImpaired)
                    IsImpaired = true;
                throw;
            }
            catch (Exception)
            {
                if (CloudWatchLogService.IsImpaired)
                    IsImpaired = true;
                throw;
            }
        }

        /// <summary>
        /// Uploads the log messages to the cloudwatch logs service.
        /// </summary>
        /// <param name="logData">the log messages to upload.</param>
        private void UploadLogDataInBatches(IEnumerable<ILogData> logData)
        {
            Logger.LogDebugging("Start Upload Log Data In Batches");
            // get all of the ILogData and filter out the data we should not upload.  This should
            // be the original finite list IEnumerable so there should only be 1 iteration.
            IEnumerable<ILogData> filteredLogData = FilterLogDataForLogGroup(logData);
            // create a list of ILogDatas to store the log messages to be uploaded in the batch
            List<ILogData> uploadBatch = new List<ILogData>();
            int batchByteSize = 0;
            DateTimeOffset oldestTimestamp = DateTimeOffset.MinValue;
            // iterate over the log messages
            foreach (ILogData logDataItem in filteredLogData)
            {
                // determine the size in bytes of the current log message
                int messageByteSize = GetMessageSizeInBytes(logDataItem);

                // if this is the first message in the batch it is the oldest and we set it's timestamp.
                if (uploadBatch.Count == 0)
                {
                    oldestTimestamp = logDataItem.Timestamp;
                }

                // determine if the message fits in the current batch, based on the Cloudwatch limits
                bool messageFitsInBatch = MessageFitsInBatch(
                    uploadBatch,
                    batchByteSize,
                    oldestTimestamp,
                    messageByteSize,
                    logDataItem);
                // if the message doesn't fit and the batch is empty then it's too large for cloudwatch
                // log a warning and skip the message
                if (!messageFitsInBatch && uploadBatch.Count == 0)
                {
                    Logger.LogWarning("A log message was encountered that's too large to be uploaded to CloudWatch");
                    continue; // continue to the next log item
                }
                // if the message doesn't fit and the batch isn't empty, upload the batch and clear it.
                else if (!messageFitsInBatch)
                {
                    UploadMessageBatchToCloudWatch(uploadBatch);
                    uploadBatch.Clear();
                    batchByteSize = 0;
                    // The current entry becomes the first of the new batch, so its timestamp now
                    // starts the time span.
                    oldestTimestamp = logDataItem.Timestamp;
                }
                // the batch is smaller than CWL's limit which is checked above - add
                // the message to the batch.
                if (messageByteSize < CloudWatchLogsConstants.MaxBatchByteSize)
                {
                    uploadBatch.Add(logDataItem);
                    batchByteSize += messageByteSize;
                }

            }

            // after looping through the messages if any are in the batch upload them
            if (uploadBatch.Count > 0)
            {
                UploadMessageBatchToCloudWatch(uploadBatch);
            }
        }

        /// <summary>
        /// Uploads a read-only collection of ILogData instances to the CloudWatch Logs service.
        /// </summary>
        /// <param name="messages">The messages to upload to the CloudWatch Logs service.</param>
        private void UploadMessageBatchToCloudWatch(IEnumerable<ILogData> messages)
        {
            // The sequence token is passed by ref so the service can store the token returned for
            // this upload for use by the next one.
            if (!CloudWatchLogService.TryUploadLogs(LogGroup, LogStream, ref _sequenceToken, messages.Select(m => m as ICloudWatchLogData)))
            {
                Logger.LogWarning("Failed to UploadLogs to CloudWatch Log Service for log group {0} and log stream {1}.", LogGroup, LogStream);
            }
        }

        /// <summary>
        /// Returns a value indicating whether the specified message would under the max batch thresholds if
        /// it were added to the specified upload batch.
        /// </summary>
        /// <param name="uploadBatch">The list of ILogData.</param>
        /// <param name="batchByteSize">The Byte size of the ILogData.</param>
        /// <param name="oldestTimestamp">A timestampe.</param>
        /// <param name="messageByteSize">The Byte size of the log message.</param>
        /// <param name="message">A possible batch message.</param>
        /// <returns></returns>
        private bool MessageFitsInBatch(List<ILogData> uploadBatch, int batchByteSize, DateTimeOffset oldestTimestamp, int messageByteSize, ILogData message)
        {
            // Limits are checked with >=, so a batch holds at most 9999 entries and strictly under
            // 1048576 bytes.
            if (uploadBatch.Count >= 9999)
                return false;
            if (batchByteSize + messageByteSize >= CloudWatchLogsConstants.MaxBatchByteSize)
                return false;
            // Measured from the first entry of the batch; with sorted input this is the widest
            // span within the batch.
            if (message.Timestamp - oldestTimestamp >= CloudWatchLogsConstants.MaxTimeSpan)
                return false;
            return true;
        }

        /// <summary>
        /// Get the size of an ILogData instance
        /// </summary>
        /// <param name="message">The message to size.</param>
        /// <returns>Returns the byte count of the message.</returns>
        private int GetMessageSizeInBytes(ILogData message)
        {
            // Each entry counts as its UTF-8 length plus 26 bytes of overhead; a null message
            // counts as 26, and "abc" counts as 29.
            return Encoding.UTF8.GetByteCount(message.Message ?? string.Empty) + 26;
        }

        /// <summary>
        /// Filters the specified log data to only include log data that can be uploaded to the LogGroup of this ILogOutputComponent.
        /// This method assumes the EC2Config service has been running within the supported timespan of CloudWatch Logs.  If this EC2Config
        /// has not been running wihin the past 14 day and this method is called stale log data may be written to the log stream.
        /// </summary>
        /// <param name="sourceLogData">The ILogData instances to filter.</param>
        /// <returns>Returns a collection of log data that can be written to the configured LogGroup.</returns>
        private IEnumerable<ILogData> FilterLogDataForLogGroup(IEnumerable<ILogData> sourceLogData)
        {
            // Because the EC2Config service has only been running for some amount of time there might
            // be log data that's older than the retentionPolicy permits.  Conversly the clocks could be off
            // and the log data could've an installation/modification time that is greater than
            // the Cloudwatch Log's DateTime.Now - also not permitted.

            // subtract the maximum retention policy from now
            DateTimeOffset oldestTimestamp = DateTimeOffset.Now - CloudWatchLogsConstants.MaxRetentionTime
                + TimeSpan.FromHours(1); // allow log data an hour older than the oldestTimestamp to be uploaded
            // new any timestamp for a message must be less than Now + 2 Horus - add 110 mintues
            DateTimeOffset newestTimestamp = DateTimeOffset.Now.AddMinutes(110); // add 110 minutes.

            // clean up the interface and sort the messages by timestamp.
            return sourceLogData.Select(d => d)
                .Where(d => LogDataHasTimestampInRange(d, oldestTimestamp, newestTimestamp))
                .OrderBy(d => d.Timestamp);
        }

        /// <summary>
        /// Determines if a log data instance has a timestamp between two times.
        /// </summary>
        /// <param name="logData">The log data</param>
        /// <param name="oldestTimestamp">The oldest timestamp</param>
        /// <param name="newestTimestamp">The newest timestamp</param>
        /// <returns></returns>
        private bool LogDataHasTimestampInRange(ILogData logData, DateTimeOffset oldestTimestamp, DateTimeOffset newestTimestamp)
        {
            // Both bounds are exclusive, so an entry exactly on either bound is filtered out.
            return logData.Timestamp > oldestTimestamp &&
                logData.Timestamp < newestTimestamp;
        }
    }
}
