/*
 * Holds the data shapes exchanged with the messaging service: one request and one response class
 * per operation, the Message record, the FailureType reason and three typed service exceptions.
 * Requests are serialized whole with Json.NET and replies are deserialized into these classes, so
 * property names are the JSON field names. The exceptions are created by the response unmarshaller
 * when an error reply's type code matches their class name.
 */
using System.Collections.Generic;
using System.Net;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Amazon.EC2Messaging.Model
{
    /// <summary>
    /// A message delivered to an instance. Every field travels as a string.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// The date is kept as the text the service sends; it is never parsed into a date value.
        /// </summary>
        public string CreatedDate { get; set; }

        public string Destination { get; set; }

        public string MessageId { get; set; }

        public string Payload { get; set; }

        public string PayloadDigest { get; set; }

        public string Topic { get; set; }
    }

    /// <summary>
    /// Why an instance could not handle a message.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FailureType
    {
        /// <summary>The handler of the message's topic failed.</summary>
        InternalHandlerException,

        /// <summary>No handler takes the message's topic.</summary>
        NoHandlerExists
    }

    public class AcknowledgeMessageRequest : AmazonWebServiceRequest
    {
        /// <summary>
        /// The id of a received Message; the dispatcher sends it right before handing the message
        /// to a plugin.
        /// </summary>
        public string MessageId { get; set; }
    }

    public class AcknowledgeMessageResponse : AmazonWebServiceResponse
    {
    }

    public class DeleteMessageRequest : AmazonWebServiceRequest
    {
        public string MessageId { get; set; }
    }

    public class DeleteMessageResponse : AmazonWebServiceResponse
    {
    }

    public class FailMessageRequest : AmazonWebServiceRequest
    {
        /// <summary>
        /// Sent as "InternalHandlerException" or "NoHandlerExists", not as a number, because of the
        /// converter on the enum.
        /// </summary>
        public FailureType FailureType { get; set; }

        public string MessageId { get; set; }
    }

    public class FailMessageResponse : AmazonWebServiceResponse
    {
    }

    public class GetEndpointRequest : AmazonWebServiceRequest
    {
        public string Destination { get; set; }
    }

    public class GetEndpointResponse : AmazonWebServiceResponse
    {
        public string Endpoint { get; set; }
    }

    public class GetMessagesRequest : AmazonWebServiceRequest
    {
        public string Destination { get; set; }

        /// <summary>
        /// An id chosen by the caller for one fetch. The dispatcher creates a new GUID for each
        /// poll round.
        /// </summary>
        public string MessagesRequestId { get; set; }

        /// <summary>
        /// Always serialized; when left unset it is sent as 0. The dispatcher passes 600.
        /// </summary>
        public int VisibilityTimeoutInSeconds { get; set; }
    }

    public class GetMessagesResponse : AmazonWebServiceResponse
    {
        /// <summary>
        /// Initialised so that a reply with no "Messages" field still gives an empty list.
        /// </summary>
        private List<Message> messages = new List<Message>();

        public string Destination { get; set; }

        /// <summary>
        /// The messages; empty, never null.
        /// </summary>
        public List<Message> Messages
        {
            get { return messages; }
            // A null assignment, including a JSON null from the reply, is replaced by an empty
            // list, so callers can iterate without a null check.
            set { messages = value ?? new List<Message>(); }
        }

        /// <summary>
        /// The dispatcher prefers this echoed id over its own when it wraps each message.
        /// </summary>
        public string MessagesRequestId { get; set; }
    }

    public class SendReplyRequest : AmazonWebServiceRequest
    {
        public string MessageId { get; set; }

        public string Payload { get; set; }

        public string ReplyId { get; set; }
    }

    public class SendReplyResponse : AmazonWebServiceResponse
    {
    }

    /// <summary>
    /// The caller may not use the operation.
    /// </summary>
    public class AccessDeniedException : AmazonServiceException
    {
        /// <summary>
        /// The error code passed in has already had its namespace prefix removed by the
        /// unmarshaller.
        /// </summary>
        public AccessDeniedException(string message, System.Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    /// <summary>
    /// The service failed.
    /// </summary>
    public class InternalServerErrorException : AmazonServiceException
    {
        public InternalServerErrorException(string message, System.Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode)
        {
        }
    }

    /// <summary>
    /// The message id or request id is not known to the service.
    /// </summary>
    public class InvalidCursorException : AmazonServiceException
    {
        public InvalidCursorException(string message, System.Exception innerException, ErrorType errorType, string errorCode, string requestId, HttpStatusCode statusCode)
            : base(message, innerException, errorType, errorCode, requestId, statusCode)
        {
        }
    }
}
