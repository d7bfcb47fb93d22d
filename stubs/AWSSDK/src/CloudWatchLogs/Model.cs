// Stand-in for the service SDK's log service model types and errors (Amazon.CloudWatchLogs.Model).
using System;
using System.Collections.Generic;
using System.Net;
using Amazon.Runtime;

namespace Amazon.CloudWatchLogs.Model
{
    public class InputLogEvent
    {
        public DateTime Timestamp { get; set; }

        public string Message { get; set; }
    }

    public class LogGroup
    {
        public string LogGroupName { get; set; }

        public int? RetentionInDays { get; set; }
    }

    public class LogStream
    {
        public string LogStreamName { get; set; }

        public string UploadSequenceToken { get; set; }
    }

    public class CreateLogGroupRequest : AmazonWebServiceRequest
    {
        public string LogGroupName { get; set; }
    }

    public class CreateLogGroupResponse : AmazonWebServiceResponse
    {
    }

    public class CreateLogStreamRequest : AmazonWebServiceRequest
    {
        public string LogGroupName { get; set; }

        public string LogStreamName { get; set; }
    }

    public class CreateLogStreamResponse : AmazonWebServiceResponse
    {
    }

    public class DescribeLogGroupsRequest : AmazonWebServiceRequest
    {
        public string LogGroupNamePrefix { get; set; }
    }

    public class DescribeLogGroupsResponse : AmazonWebServiceResponse
    {
        public List<LogGroup> LogGroups { get; set; }
    }

    public class DescribeLogStreamsRequest : AmazonWebServiceRequest
    {
        public string LogGroupName { get; set; }

        public string LogStreamNamePrefix { get; set; }
    }

    public class DescribeLogStreamsResponse : AmazonWebServiceResponse
    {
        public List<LogStream> LogStreams { get; set; }
    }

    public class PutLogEventsRequest : AmazonWebServiceRequest
    {
        public PutLogEventsRequest()
        {
            LogEvents = new List<InputLogEvent>();
        }

        public List<InputLogEvent> LogEvents { get; set; }

        public string LogGroupName { get; set; }

        public string LogStreamName { get; set; }

        public string SequenceToken { get; set; }
    }

    public class PutLogEventsResponse : AmazonWebServiceResponse
    {
        public string NextSequenceToken { get; set; }
    }

    /// <summary>
    /// An error of the log service: always a sender error with status 400 and the error code of its type name.
    /// </summary>
    public class AmazonCloudWatchLogsException : AmazonServiceException
    {
        /// <summary>
        /// The request id here is a new random GUID each time one of these is built, whereas the
        /// SDK's service exceptions carry the request id of the service's reply.
        /// </summary>
        public AmazonCloudWatchLogsException(string message, string errorCode)
            : base(message, ErrorType.Sender, errorCode, Guid.NewGuid().ToString(), HttpStatusCode.BadRequest)
        {
        }
    }

    public class ResourceNotFoundException : AmazonCloudWatchLogsException
    {
        public ResourceNotFoundException(string message)
            : base(message, "ResourceNotFoundException")
        {
        }
    }

    public class ResourceAlreadyExistsException : AmazonCloudWatchLogsException
    {
        public ResourceAlreadyExistsException(string message)
            : base(message, "ResourceAlreadyExistsException")
        {
        }
    }

    public class InvalidParameterException : AmazonCloudWatchLogsException
    {
        public InvalidParameterException(string message)
            : base(message, "InvalidParameterException")
        {
        }
    }

    public class InvalidSequenceTokenException : AmazonCloudWatchLogsException
    {
        public InvalidSequenceTokenException(string message, string expectedSequenceToken)
            : base(message, "InvalidSequenceTokenException")
        {
            ExpectedSequenceToken = expectedSequenceToken;
        }

        public string ExpectedSequenceToken { get; private set; }
    }
}
