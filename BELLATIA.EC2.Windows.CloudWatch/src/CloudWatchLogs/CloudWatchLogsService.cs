using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.Runtime;
using System.Net;
using System.Threading;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs
{
    using Interfaces;

    /// <summary>
    /// Talks to CloudWatch Logs: it finds log groups and streams or creates them, uploads events,
    /// tracks the sequence token, and keeps a cache of each group's retention.
    /// </summary>
    public class CloudWatchLogsService : CloudWatchLogsServiceBase
    {   
        /// <summary>
        /// 200 ms for each PutLogEvents call keeps the rate at or under 5 requests per second.
        /// </summary>
        private const int _sleepIntervals = 200;

        /// <summary>
        /// add userAgent suffx for easier log grouping on server side
        /// </summary>
        private const string UserAgentSuffix = "EC2Config-CWL-2.2";

        /// <summary>
        /// Max retries allowed when upload fails
        /// </summary>
        private const int _maxRetries = 3;

        /// <summary>
        /// Error code when credentials don't match
        /// </summary>
        private const string AuthenticationErrorCode = "IncompleteSignatureException";

        /// <summary>
        /// Incorrect client token given with a secret key.
        /// </summary>
        private const string UnrecognizedClientErrorCode = "UnrecognizedClientException";

        private TimeSpan _timeBetweenRetries = TimeSpan.FromSeconds(1.5);

        /// <summary>
        /// A single lock covers both stream creation and PutLogEvents, so the sequence token is
        /// never read or replaced while an upload is in progress.
        /// </summary>
        private object _putLogEventsLocker;

        /// <summary>
        /// Cache of retention per log group. It is filled only after an InvalidParameterException,
        /// so events are not filtered until the service has rejected a batch once.
        /// </summary>
        private Dictionary<string, TimeSpan> _retentionPolicies = new Dictionary<string, TimeSpan>();

        private BELLATIACredentials _explicitCredentials = null;

        public CloudWatchLogsService(ILogger logger)
            : this(logger, null)
        {
        }

        public CloudWatchLogsService(ILogger logger, BELLATIACredentials explicitCredentials)
            : base(logger)
        {
            _putLogEventsLocker = new object();
            _explicitCredentials = explicitCredentials;
        }

        /// <summary>
        /// Only a 400 response with one of the two credential error codes marks the service
        /// impaired; any other error leaves the flag unchanged.
        /// </summary>
        private void MarkImpairedIfAuthenticationError(AmazonServiceException asex)
        {
            if (asex != null && asex.StatusCode == HttpStatusCode.BadRequest)
            {
                IsImpaired = asex.ErrorCode == AuthenticationErrorCode || asex.ErrorCode == UnrecognizedClientErrorCode;
            }
        }

        /// <summary>
        /// Returns false with a one-day retention when the group is missing, when a lookup error is
        /// not retryable, or when three unmarshalling errors happen in a row. Returns
        /// TimeSpan.MaxValue when the group has no expiry.
        /// </summary>
        public override bool TryGetLogGroupRetention(string logGroupName, out TimeSpan logGroupRetention)
        {
            int retryCount = 0;
            bool success = false;
            while (retryCount < _maxRetries && !success)
            {
                try
                {
                    // Asking the service again after an unmarshalling error is the only retry path
                    // here; any other service error ends the method at once.
                    using (var client = GetCloudWatchLogsClient())
                    {
                        var group = this.GetLogGroup(client, logGroupName);
                        success = true;

                        if (group == null)
                        {
                            Logger.LogError(
                                "Could not find a log group with the name '{0}' (log group names are case-sensitive)",
                                logGroupName);

                            // Default retention of a log group when unspecified by the customer is "Never Expire".
                            // Default to 1 day retention to syncronously upload logs matching time range for inexistent log groups.
                            // Background thread will later create the log group and honor "Never Expire" retention on the logs that are older than 1 day.
                            logGroupRetention = TimeSpan.FromDays(1);
                            return false;
                        }

                        if (group.RetentionInDays != null)
                        {
                            logGroupRetention = TimeSpan.FromDays(group.RetentionInDays.Value);
                        }
                        else
                        {
                            logGroupRetention = TimeSpan.MaxValue;
                        }

                        return true;
                    }
                }
                catch (Amazon.Runtime.AmazonServiceException asex)
                {
                    // If CW Logs Service is sick or we cannot authenticate, then mark this component as impaired, so no further calls to CWL will be made.
                    MarkImpairedIfAuthenticationError(asex);

                    // Ignoring asex.ErrorCode here as is it null when AWSSDK throws Amazon.Runtime.AmazonServiceException with message "Error unmarshalling response back".
                    if (asex.Message.StartsWith("Error unmarshalling response back from BELLATIA"))
                    {
                        ++retryCount;
                        Thread.Sleep(_timeBetweenRetries);
                        continue;
                    }
                    else
                    {
                        Logger.LogError(
                            "Unable to get the retention period for the log group '{0}': {1}",
                            logGroupName,
                            asex.Message);

                        // Default retention of a log group when unspecified by the customer is "Never Expire".
                        // Default to 1 day retention to syncronously upload logs matching time range for inexistent log groups.
                        // Background thread will later create the log group and honor "Never Expire" retention on the logs that are older than 1 day.
                        logGroupRetention = TimeSpan.FromDays(1);
                        return false;
                    }
                }
            }

            // Default retention of a log group when unspecified by the customer is "Never Expire".
            // Default to 1 day retention to syncronously upload logs matching time range for inexistent log groups.
            // Background thread will later create the log group and honor "Never Expire" retention on the logs that are older than 1 day.
            logGroupRetention = TimeSpan.FromDays(1);
            return false;
        }

        /// <summary>
        /// Attempt to create the log group if does not exist
        /// </summary>
        /// <param name="logGroupName">The name of the log group to attempt to create</param>
        public override bool TryCreateLogGroupIfNotExist(string logGroupName)
        {
            try
            {
                using (var client = GetCloudWatchLogsClient())
                {
                    if (GetLogGroup(client, logGroupName) == null)
                    {
                        CreateLogGroupRequest request = new CreateLogGroupRequest()
                        {
                            LogGroupName = logGroupName
                        };

                        Logger.LogInformation(
                            "The log group '{0}' does not exist, creating it",
                            logGroupName);

                        return client.CreateLogGroup(request).HttpStatusCode == HttpStatusCode.OK;
                    }

                    return true;
                }
            }
            // If CW Logs Service is sick or we cannot authenticate, then mark this component as impaired, so no further calls to CWL will be made.
            catch (Amazon.Runtime.AmazonServiceException asex)
            {
                MarkImpairedIfAuthenticationError(asex);

                // ignoring asex.ErrorCode as it is null when AWSSDK throws Amazon.Runtime.AmazonServiceException with message "Error unmarshalling response back".
                Logger.LogError(
                    "Unable to create or get the log group '{0}': {1}",
                    logGroupName,
                    asex.Message);

                return false;
            }
        }

        /// <summary>
        /// Attempt to create the log stream if it does not exist
        /// </summary>
        /// <param name="logGroupName">The name of the log group containing the log stream</param>
        /// <param name="logStreamName">The name of the log stream to attempt to create</param>
        /// <param name="sequenceToken">Null if creating the log stream,
        /// otherwise the last know sequence token for the log stream</param>
        public override bool TryCreateLogStreamIfNotExist(
            string logGroupName, string logStreamName, ref string sequenceToken)
        {
            try
            {
                lock (_putLogEventsLocker)
                {
                    using (var client = GetCloudWatchLogsClient())
                    {
                        var stream = GetLogStream(client, logGroupName, logStreamName);
                        if (stream == null)
                        {
                            CreateLogStreamRequest request = new CreateLogStreamRequest
                            {
                                LogGroupName = logGroupName,
                                LogStreamName = logStreamName
                            };
                            Logger.LogInformation(
                                "The log stream '{0}' does not exist in the log group '{1}', creating it",
                                logStreamName,
                                logGroupName);

                            var createLogStreamResponse = client.CreateLogStream(request);
                            sequenceToken = null;

                            return createLogStreamResponse.HttpStatusCode == HttpStatusCode.OK;
                        }

                        sequenceToken = stream.UploadSequenceToken;
                        return true;
                    }
                }
            }
            // If CW Logs Service is sick or we cannot authenticate, then mark this component as impaired, so no further calls to CWL will be made.
            catch (Amazon.Runtime.AmazonServiceException asex)
            {
                MarkImpairedIfAuthenticationError(asex);

                Logger.LogError(
                    "Unable to create or get the log stream '{0}' in the log group '{1}': {2}",
                    logStreamName,
                    logGroupName,
                    asex.Message);

                sequenceToken = null;

                return false;
            }
        }

        /// <summary>
        /// Attempts to upload the specified log data
        /// </summary>
        /// <param name="logGroupName">The name of the log group to put the log data to</param>
        /// <param name="logStreamName">The name of the log stream to put the log data to</param>
        /// <param name="sequenceId">Sequence token of log stream.</param>
        /// <param name="logData">The log data to send</param>
        /// <returns>true if the upload succeeded, otherwise false</returns>
        public override bool TryUploadLogs(
            string logGroupName, string logStreamName, ref string sequenceId, IEnumerable<ICloudWatchLogData> logData)
        {
            // Uses only retention values already cached; a group that has no cached value is not
            // filtered.
            var logEvents = this.FilterLogEventsOlderThanRetentionPolicy(logGroupName,
                logData
                    .Where(l => !String.IsNullOrEmpty(l.Message))
                    .Select(l => CreateInputLogEvent(l)))
                .ToList();

            if (logEvents.Count == 0)
            {
                Logger.LogDebugging("LogEvents Count is 0, no need to upload");
                return true;
            }

            using (var client = GetCloudWatchLogsClient())
            {
                var request = new PutLogEventsRequest()
                {
                    LogEvents = logEvents,
                    LogGroupName = logGroupName,
                    LogStreamName = logStreamName
                };

                PutLogEventsResponse response = null;
                int retryCount = 0;
                bool success = false;
                bool hasCreatedLogStreams = false;
                bool hasUpdatedRetentionPolicy = false;

                // Group creation and the retention refresh run at most once per call and do not
                // use up a retry, so one call can make up to five requests.
                while (retryCount < _maxRetries && !success)
                {
                    try
                    {
                        // We only have 5 requests per second (200 milliseconds for each request)
                        lock (_putLogEventsLocker)
                        {
                            // The sleep tops up each call to 200 ms; a call that already took 200
                            // ms or longer has no sleep at all.
                            DateTimeOffset timestamp = DateTimeOffset.Now;
                            request.SequenceToken = sequenceId;
                            Logger.LogDebugging("start PutLogEvents API call.");
                            response = client.PutLogEvents(request);
                            sequenceId = response.NextSequenceToken;
                            DateTimeOffset timestamp2 = DateTimeOffset.Now;
                            Thread.Sleep(TimeSpan.FromMilliseconds((Math.Max(_sleepIntervals - (timestamp2 - timestamp).TotalMilliseconds,0))));
                        }

                        success = true;
                        Logger.LogDebugging("Retry count in uploading to CloudWatch Log service is {0}", retryCount);
                        // If the SDK returns instead of throwing, any status other than 200 is
                        // reported as a failure with no retry.
                        return response.HttpStatusCode == HttpStatusCode.OK;
                    }
                    catch (InvalidSequenceTokenException)
                    {
                        Logger.LogDebugging("Invalid sequence token with uploading attempt being {0}", retryCount);
                        // Takes the new token straight from the stream. GetLogStream can return
                        // null, and in that case the token becomes null.
                        try
                        {
                            sequenceId = this.GetSequenceToken(client, logGroupName, logStreamName);
                        }
                        catch (Amazon.Runtime.AmazonServiceException lookupEx)
                        {
                            MarkImpairedIfAuthenticationError(lookupEx);
                            Logger.LogWarning(
                                "Unable to get the sequence token for the log stream '{0}' in the log group '{1}': {2}",
                                logStreamName,
                                logGroupName,
                                lookupEx.Message);
                        }

                        ++retryCount;
                        Thread.Sleep(_timeBetweenRetries);
                        continue;
                    }
                    // If CW Logs Service is sick or we cannot authenticate, then mark this component as impaired, so no further calls to CWL will be made.
                    catch (Amazon.Runtime.AmazonServiceException asex)
                    {
                        MarkImpairedIfAuthenticationError(asex);

                        if (this.IsGroupOrStreamDoesNotExistError(asex) && !hasCreatedLogStreams)
                        {
                            Logger.LogInformation(
                                "One or both of the log group '{0}' and log stream '{1}' does not exist, creating them",
                                logGroupName,
                                logStreamName);
                            hasCreatedLogStreams = true;
                            // The result is ignored; the loop tries again, and if the same error
                            // comes back it falls through to the branches below.
                            this.CreateLogGroupAndLogStream(logGroupName, logStreamName, ref sequenceId);
                            continue;
                        }
                        else if (this.IsRetentionPolicyError(asex) && !hasUpdatedRetentionPolicy)
                        {
                            Logger.LogWarning(
                                "Uploading log events to '{0}'/'{1}' failed due to InvalidParameterException, retrying",
                                logGroupName,
                                logStreamName);
                            hasUpdatedRetentionPolicy = true;
                            // Filtering works only when the group's retention can be read; a
                            // missing group leaves the cache unset, so the filter keeps every
                            // event.
                            this.UpdateRetentionPolicy(logGroupName);

                            // Because we failed, we should see if these errors are also due to being too old of logs.
                            request.LogEvents = this.FilterLogEventsOlderThanRetentionPolicy(logGroupName, request.LogEvents).ToList();
                            // When every event is older than the retention there is nothing left
                            // to send, so the call counts as a success.
                            if (request.LogEvents.Count == 0)
                            {
                                return true;
                            }
                        }
                        // Ignoring asex.ErrorCode here as is it null when AWSSDK throws Amazon.Runtime.AmazonServiceException with message "Error unmarshalling response back".
                        // Throttling is serious error. back off interval changed to sleep period for throttled exception. 
                        else if (string.Equals(asex.ErrorCode,"Throttling",StringComparison.OrdinalIgnoreCase)
                            || asex.Message.StartsWith("Error unmarshalling response back from BELLATIA")    
                            || string.Equals(asex.ErrorCode, "OperationAbortedException", StringComparison.OrdinalIgnoreCase) 
                            || string.Equals(asex.Message, "A conflicting operation is currently in progress against this resource. Please try again.", StringComparison.OrdinalIgnoreCase))
                        {                                                   
                            // Throttling, unmarshalling errors and conflicting operations are
                            // treated as temporary and retried after 1.5 s, up to three times in
                            // all.
                            ++retryCount;
                            Logger.LogWarning("{0} retrying now for exception received while trying to uploading logs {1} : {2}", retryCount, asex.ErrorCode, asex.Message);
                            Thread.Sleep(_timeBetweenRetries);
                        }
                        else
                        {
                            Logger.LogError(
                                "Unable to upload log events to the log stream {0} in the log group '{1}': {2} : {3}",
                                logStreamName,
                                logGroupName,
                                asex.Message,
                                asex.ErrorCode);

                            return false;
                        }
                    }
                }
            }

            // Reached only after every retry has been used.
            return false;
        }

        /// <summary>
        /// Set the retention period for the specified log group based on the actual retention period
        /// </summary>
        /// <param name="logGroupName">The log group name to update the retention policy for</param>
        private void UpdateRetentionPolicy(string logGroupName)
        {
            TimeSpan retentionPeriod;
            if (this.TryGetLogGroupRetention(logGroupName, out retentionPeriod))
            {
                // Min retention is 1 day and max is 10 years currently.
                // Changing a log group retention to be less then a year results in service exceptions so using net max of 14 
                if (retentionPeriod > CloudWatchLogsConstants.MaxRetentionTime)
                {
                    // The value is capped at 14 days, so events older than that are always
                    // filtered out once a group has been cached, even when the group keeps logs
                    // longer.
                    retentionPeriod = CloudWatchLogsConstants.MaxRetentionTime;
                }
                this._retentionPolicies[logGroupName] = retentionPeriod;
            }
        }

        /// <summary>
        /// Filters log events that are older than our cache of the retention policy for the specific log group.
        /// </summary>
        private IEnumerable<InputLogEvent> FilterLogEventsOlderThanRetentionPolicy(string logGroupName, IEnumerable<InputLogEvent> logEvents)
        {
            // If we don't have a policy yet, just return
            if (!_retentionPolicies.ContainsKey(logGroupName))
            {
                return logEvents;
            }

            TimeSpan retention = _retentionPolicies[logGroupName];
            // The one-hour margin keeps events that are close to the edge from being sent. For
            // example, with a 14-day retention any event older than 13 days and 23 hours is
            // dropped.
            DateTime maxAge = (DateTime.Now - retention) + TimeSpan.FromHours(1);

            // Comparison uses local time, the same as the Timestamp set in CreateInputLogEvent.
            return logEvents.Where(l => l.Timestamp > maxAge);
        }

        /// <summary>
        /// Creates the log group and log stream
        /// </summary>
        /// <param name="logGroupName">The name of the log group to create</param>
        /// <param name="logStreamName">The name of the log stream to create</param>
        /// <param name="sequenceToken">On return, the sequence token</param>
        private void CreateLogGroupAndLogStream(string logGroupName, string logStreamName, ref string sequenceToken)
        {
            // The group has to be created before the stream; each step logs its own errors and
            // never throws.
            this.TryCreateLogGroupIfNotExist(logGroupName);
            this.TryCreateLogStreamIfNotExist(logGroupName, logStreamName, ref sequenceToken);
        }

        /// <summary>
        /// Determine if the exception is a result of the log group or log stream not existing
        /// </summary>
        /// <param name="asex">The exception</param>
        /// <returns>True if the log group or log stream does not exist, otherwise false</returns>
        private bool IsGroupOrStreamDoesNotExistError(Amazon.Runtime.AmazonServiceException asex)
        {
            return asex.StatusCode == HttpStatusCode.BadRequest
                && asex.ErrorCode == "ResourceNotFoundException";
        }

        /// <summary>
        /// Determine if this request failed due to an invalid parameter exception.
        /// We assume this is for failure due to a log too old for the retention policy.
        /// </summary>
        /// <param name="asex">The exception</param>
        /// <returns>True if the log group is too old for the retention policy, otherwise false</returns>
        private bool IsRetentionPolicyError(Amazon.Runtime.AmazonServiceException asex)
        {
            // Every InvalidParameterException counts, including batches that span more than 24
            // hours, and not only events older than the retention.
            return asex.StatusCode == HttpStatusCode.BadRequest
                && asex.ErrorCode == "InvalidParameterException";
        }

        /// <summary>
        /// Get the endpoint that will be used to access CloudWatch Logs
        /// </summary>
        /// <returns>The endpoint from which CloudWatch Logs will be accessed</returns>
        protected RegionEndpoint GetEndpoint()
        {
            try
            {
                // If the region name is unknown or missing, the method falls back to us-east-1
                // instead of throwing.
                return RegionEndpoint.GetBySystemName(this.RegionName);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(
                    "Could not retrieve the appropriate endpoint for CloudWatch Logs ({0}), defaulting to {1}: {2}",
                    this.RegionName,
                    RegionEndpoint.USEast1.SystemName,
                    ex.Message);

                return RegionEndpoint.USEast1;
            }
        }
        
        /// <summary>
        /// Gets the sequence token of the specified log stream
        /// </summary>
        /// <param name="client">The CloudWatchLogs client to use</param>
        /// <param name="logGroupName">The log group name</param>
        /// <param name="logStreamName">The log stream name</param>
        protected string GetSequenceToken(AmazonCloudWatchLogsClient client, string logGroupName, string logStreamName)
        {
            var logStream = this.GetLogStream(client, logGroupName, logStreamName);
            return logStream == null ? null : logStream.UploadSequenceToken;
        }

        /// <summary>
        /// Get the CloudWatchLogs client
        /// </summary>
        /// <returns>The client</returns>
        protected AmazonCloudWatchLogsClient GetCloudWatchLogsClient()
        {
            try
            {
                var clientConfig = new AmazonCloudWatchLogsConfig()
                {
                    RegionEndpoint = this.GetEndpoint()
                };

                // Credentials are chosen in order: explicit credentials, then session credentials,
                // then basic keys, and finally the SDK's default chain.
                if (_explicitCredentials != null)
                {
                    return new AmazonCloudWatchLogsClient(_explicitCredentials, clientConfig);
                }
                if (this.HasTemporaryBellatiaCredentials)
                {
                    return new AmazonCloudWatchLogsClient(
                        new SessionBELLATIACredentials(this.BellatiaAccessKey, this.BellatiaSecretKey, this.BellatiaSessionToken), clientConfig);
                }
                if (this.HasSpecificBellatiaCredentials)
                {
                    return new AmazonCloudWatchLogsClient(
                        new BasicBELLATIACredentials(this.BellatiaAccessKey, this.BellatiaSecretKey), clientConfig);
                }

                return new AmazonCloudWatchLogsClient(clientConfig);
            }
            catch (AmazonServiceException asex)
            {
                // Any service error while building the client marks the service impaired, whatever
                // the error code.
                IsImpaired = true;
                Logger.LogError("Unable to create the CloudWatch Logs client: {0}", asex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets the specified log group
        /// </summary>
        /// <param name="client">The CloudWatchLogs client to use</param>
        /// <param name="logGroupName">The name of the log group to get</param>
        protected LogGroup GetLogGroup(AmazonCloudWatchLogsClient client, string logGroupName)
        {
            // Matching by prefix can return other groups as well, so the exact name is checked.
            // Only the first page of results is looked at.
            var request = new DescribeLogGroupsRequest
            {
                LogGroupNamePrefix = logGroupName,
            };

            // Select the log group with the exact name we're looking for or null
            return client.DescribeLogGroups(request)
                .LogGroups
                .Where(g => g.LogGroupName == logGroupName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Gets the specified log stream
        /// </summary>
        /// <param name="client">The CloudWatchLogs client to use</param>
        /// <param name="logGroupName">The name of the log group containing the log stream</param>
        /// <param name="logStreamName">The name of the log stream to get</param>
        protected LogStream GetLogStream(AmazonCloudWatchLogsClient client, string logGroupName, string logStreamName)
        {
            // Only the first page of streams is looked at; if a match falls past that page, the
            // method returns null even though the stream exists.
            var request = new DescribeLogStreamsRequest
            {
                LogGroupName = logGroupName,
                LogStreamNamePrefix = logStreamName
            };

            // Select the log stream with the exact name we're looking for or null
            return client.DescribeLogStreams(request)
                .LogStreams
                .Where(s => s.LogStreamName == logStreamName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Creates the input event from the log data
        /// </summary>
        /// <param name="logData">The log data</param>
        /// <returns>The input log event</returns>
        protected InputLogEvent CreateInputLogEvent(ICloudWatchLogData logData)
        {
            // The event time is converted to local time; a DateTimeOffset.MinValue from a failed
            // parse becomes a time far in the past.
            return new InputLogEvent
            {
                Timestamp = logData.Timestamp.LocalDateTime,
                Message = logData.Message
            };
        }

        /// <summary>
        /// The start time of the epoch (new DateTime(1970, 1, 1))
        /// </summary>
        protected static readonly DateTimeOffset Epoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.FromHours(0));
    }
}
