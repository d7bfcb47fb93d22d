// Stand-in for the service SDK's log service client (Amazon.CloudWatchLogs), on the local folder store:
// a log group is the folder <store>/logs/<region>/<escaped group name>, holding an optional file "retention"
// (days); a log stream is a folder inside it, holding "events.log" (one event a line: UTC time, tab, message
// with \n, \r, \t and \ escaped) and "sequence-token", the token the next put must carry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Amazon.CloudWatchLogs.Model;
using Amazon.Runtime;

namespace Amazon.CloudWatchLogs
{
    public class AmazonCloudWatchLogsConfig : ClientConfig
    {
    }

    public class AmazonCloudWatchLogsClient : IDisposable
    {
        private const string EventsFile = "events.log";
        private const string TokenFile = "sequence-token";
        private const string RetentionFile = "retention";

        private static readonly object StoreLock = new object();

        public AmazonCloudWatchLogsClient(AmazonCloudWatchLogsConfig config)
            : this(null, config)
        {
        }

        public AmazonCloudWatchLogsClient(BELLATIACredentials credentials, AmazonCloudWatchLogsConfig config)
        {
            Credentials = credentials;
            Config = config;
        }

        public BELLATIACredentials Credentials { get; private set; }

        public AmazonCloudWatchLogsConfig Config { get; private set; }

        private string RegionFolder
        {
            get
            {
                var region = Config.RegionEndpoint == null ? RegionEndpoint.USEast1.SystemName : Config.RegionEndpoint.SystemName;
                return Path.Combine(LocalStore.Root, "logs", region);
            }
        }

        private string GroupFolder(string logGroupName)
        {
            // Only an empty name is refused here. The service also refuses log group names longer
            // than 512 characters or with characters outside its allowed set.
            if (string.IsNullOrEmpty(logGroupName))
                throw new InvalidParameterException("The log group name must not be empty.");
            return Path.Combine(RegionFolder, Uri.EscapeDataString(logGroupName));
        }

        private string StreamFolder(string logGroupName, string logStreamName)
        {
            if (string.IsNullOrEmpty(logStreamName))
                throw new InvalidParameterException("The log stream name must not be empty.");
            return Path.Combine(GroupFolder(logGroupName), Uri.EscapeDataString(logStreamName));
        }

        private string ExistingGroupFolder(string logGroupName)
        {
            var folder = GroupFolder(logGroupName);
            if (!Directory.Exists(folder))
                throw new ResourceNotFoundException("The specified log group does not exist.");
            return folder;
        }

        private string ExistingStreamFolder(string logGroupName, string logStreamName)
        {
            ExistingGroupFolder(logGroupName);
            var folder = StreamFolder(logGroupName, logStreamName);
            if (!Directory.Exists(folder))
                throw new ResourceNotFoundException("The specified log stream does not exist.");
            return folder;
        }

        private static string ReadToken(string streamFolder)
        {
            var path = Path.Combine(streamFolder, TokenFile);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        private static int? ReadRetention(string groupFolder)
        {
            var path = Path.Combine(groupFolder, RetentionFile);
            int days;
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out days))
                return days;
            return null;
        }

        private static IEnumerable<string> NamesIn(string folder, string prefix)
        {
            if (!Directory.Exists(folder))
                return Enumerable.Empty<string>();
            return Directory.GetDirectories(folder)
                .Select(d => Uri.UnescapeDataString(Path.GetFileName(d)))
                .Where(n => string.IsNullOrEmpty(prefix) || n.StartsWith(prefix, StringComparison.Ordinal))
                .OrderBy(n => n, StringComparer.Ordinal);
        }

        public CreateLogGroupResponse CreateLogGroup(CreateLogGroupRequest request)
        {
            lock (StoreLock)
            {
                var folder = GroupFolder(request.LogGroupName);
                if (Directory.Exists(folder))
                    throw new ResourceAlreadyExistsException("The specified log group already exists.");
                Directory.CreateDirectory(folder);
                return new CreateLogGroupResponse();
            }
        }

        public CreateLogStreamResponse CreateLogStream(CreateLogStreamRequest request)
        {
            lock (StoreLock)
            {
                ExistingGroupFolder(request.LogGroupName);
                var folder = StreamFolder(request.LogGroupName, request.LogStreamName);
                if (Directory.Exists(folder))
                    throw new ResourceAlreadyExistsException("The specified log stream already exists.");
                Directory.CreateDirectory(folder);
                return new CreateLogStreamResponse();
            }
        }

        public DescribeLogGroupsResponse DescribeLogGroups(DescribeLogGroupsRequest request)
        {
            lock (StoreLock)
            {
                // This stub returns every matching group at once. The service pages its results
                // and returns a NextToken while more remain, and DescribeLogStreams below pages in
                // the same way.
                return new DescribeLogGroupsResponse
                {
                    LogGroups = NamesIn(RegionFolder, request.LogGroupNamePrefix)
                        .Select(n => new LogGroup { LogGroupName = n, RetentionInDays = ReadRetention(GroupFolder(n)) })
                        .ToList()
                };
            }
        }

        public DescribeLogStreamsResponse DescribeLogStreams(DescribeLogStreamsRequest request)
        {
            lock (StoreLock)
            {
                var groupFolder = ExistingGroupFolder(request.LogGroupName);
                return new DescribeLogStreamsResponse
                {
                    LogStreams = NamesIn(groupFolder, request.LogStreamNamePrefix)
                        .Select(n => new LogStream
                        {
                            LogStreamName = n,
                            UploadSequenceToken = ReadToken(StreamFolder(request.LogGroupName, n))
                        })
                        .ToList()
                };
            }
        }

        /// <summary>
        /// Appends the events to the stream when the request carries the stream's current sequence token (none
        /// for a stream never written to), and returns the next token.
        /// </summary>
        public PutLogEventsResponse PutLogEvents(PutLogEventsRequest request)
        {
            lock (StoreLock)
            {
                var streamFolder = ExistingStreamFolder(request.LogGroupName, request.LogStreamName);
                var expected = ReadToken(streamFolder);
                if (!string.Equals(expected, string.IsNullOrEmpty(request.SequenceToken) ? null : request.SequenceToken, StringComparison.Ordinal))
                    throw new InvalidSequenceTokenException(
                        "The given sequenceToken is invalid. The next expected sequenceToken is: " + (expected ?? "null"), expected);

                if (request.LogEvents == null || request.LogEvents.Count == 0)
                    throw new InvalidParameterException("At least one log event must be given.");

                var retention = ReadRetention(GroupFolder(request.LogGroupName));
                // This stub throws for the whole batch. The service instead accepts the batch and
                // reports the events older than the retention period in RejectedLogEventsInfo.
                if (retention.HasValue && request.LogEvents.Any(e => e.Timestamp.ToUniversalTime() < DateTime.UtcNow.AddDays(-retention.Value)))
                    throw new InvalidParameterException("Log events older than the retention period of the log group are not accepted.");

                // Events are written in the order given, with no check that they are in
                // chronological order and no check of the service's limits on batch size and event
                // count.
                var text = new StringBuilder();
                foreach (var logEvent in request.LogEvents)
                {
                    text.Append(logEvent.Timestamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
                        .Append('\t')
                        .Append((logEvent.Message ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"))
                        .Append('\n');
                }
                File.AppendAllText(Path.Combine(streamFolder, EventsFile), text.ToString());

                long count;
                long.TryParse(expected, NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
                var next = (count + 1).ToString("D20", CultureInfo.InvariantCulture);
                File.WriteAllText(Path.Combine(streamFolder, TokenFile), next);
                return new PutLogEventsResponse { NextSequenceToken = next };
            }
        }

        /// <summary>
        /// Dispose does nothing here, unlike the SDK client, which releases its resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
