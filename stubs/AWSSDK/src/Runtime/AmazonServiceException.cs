// Stand-in for the service SDK's Amazon.Runtime exception types.
using System;
using System.Net;

namespace Amazon.Runtime
{
    /// <summary>
    /// Who caused a service error.
    /// </summary>
    public enum ErrorType
    {
        Sender,
        Receiver,
        Unknown
    }

    /// <summary>
    /// An error returned by a service, or a failure to reach it.
    /// </summary>
    public class AmazonServiceException : Exception
    {
        public AmazonServiceException(string message)
            : base(message)
        {
        }

        public AmazonServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public AmazonServiceException(string message, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : this(message, null, errorType, errorCode, requestId, statusCode)
        {
        }

        public AmazonServiceException(string message, Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException)
        {
            ErrorType = errorType;
            ErrorCode = errorCode;
            RequestId = requestId;
            StatusCode = statusCode;
        }

        public ErrorType ErrorType { get; set; }

        public string ErrorCode { get; set; }

        public string RequestId { get; set; }

        public HttpStatusCode StatusCode { get; set; }
    }
}
