/*
 * Turns calls to six messaging operations into JSON requests, and turns the service's JSON replies
 * and error replies back into response objects or exceptions. Each request marshaller passes its
 * operation name to JsonProtocol.Marshall, which serializes the whole request object and sets the
 * target and content-type headers. Each response unmarshaller is a shared singleton over
 * JsonResponseUnmarshaller. For a normal reply, that base class deserializes the body into the
 * operation's response type and copies the HTTP status onto it. For an error reply, it maps the
 * error code to one of three typed exceptions or to a general service exception.
 */
using System;
using System.Net;
using System.Text;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Transform;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.EC2Messaging.Model.Internal.MarshallTransformations
{
    /// <summary>
    /// The wire format: every operation is a POST to the service address whose header
    /// <c>X-Amz-Target</c> names the operation and whose body is the request as JSON
    /// (content type <c>application/x-amz-json-1.1</c>). A reply is the response as JSON; an error reply
    /// is <c>{"__type": code, "message": text}</c> with a 4xx or 5xx status.
    /// </summary>
    internal static class JsonProtocol
    {
        /// <summary>
        /// The operation name is appended to this prefix, so GetMessages is sent as
        /// "EC2WindowsMessageDeliveryService.GetMessages" in the X-Amz-Target header.
        /// </summary>
        internal const string TargetPrefix = "EC2WindowsMessageDeliveryService.";

        internal static IRequest Marshall(AmazonWebServiceRequest request, string operation)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            // The marshalled request keeps a reference to the original request and carries the
            // service name from the client config.
            var marshalled = new DefaultRequest(request, AmazonEC2MessagingConfig.ServiceName);
            marshalled.Headers["X-Amz-Target"] = TargetPrefix + operation;
            marshalled.Headers["Content-Type"] = "application/x-amz-json-1.1";
            // Json.NET writes the request's public properties under their C# names, so an
            // AcknowledgeMessageRequest becomes {"MessageId":"..."}. FailureType is written as its
            // member name because the enum carries StringEnumConverter.
            marshalled.Content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request));
            return marshalled;
        }
    }

    /// <summary>
    /// Reads the JSON reply of one operation; keeps no state, so one instance serves every call.
    /// </summary>
    public abstract class JsonResponseUnmarshaller<TResponse> : ResponseUnmarshaller where TResponse : AmazonWebServiceResponse, new()
    {
        public override AmazonWebServiceResponse Unmarshall(UnmarshallerContext context)
        {
            TResponse response;
            try
            {
                // A reply with an empty or whitespace body, as the operations with empty response
                // classes may send, gives a new response with default values instead of a parse
                // attempt.
                response = string.IsNullOrWhiteSpace(context.ResponseBody) ? new TResponse() : JsonConvert.DeserializeObject<TResponse>(context.ResponseBody);
            }
            catch (JsonException e)
            {
                // A body that is not valid JSON for the response type is reported as a
                // Receiver-side service error. The request id, the status and the parser's
                // exception are kept as the inner cause.
                throw new AmazonServiceException("Error unmarshalling response back from BELLATIA. " + e.Message, e, ErrorType.Receiver, null, context.RequestId, context.StatusCode);
            }
            // The body carries no status, so the HTTP status from the context is set here on every
            // successful reply.
            response.HttpStatusCode = context.StatusCode;
            return response;
        }

        public override AmazonServiceException UnmarshallException(UnmarshallerContext context, Exception innerException, HttpStatusCode statusCode)
        {
            string code = null;
            string message = null;
            try
            {
                // If the body is not valid JSON, the catch below leaves code and message null. The
                // result is then a plain AmazonServiceException carrying the inner exception's
                // message.
                var error = JObject.Parse(context.ResponseBody);
                code = (string) error["__type"];
                // Either a lower-case "message" or a capitalised "Message" key is accepted.
                message = (string) (error["message"] ?? error["Message"]);
            }
            catch (JsonException)
            {
            }
            // Strips any namespace prefix up to the last '#'. For example,
            // "ns#InvalidCursorException" becomes "InvalidCursorException", so the switch below
            // can match it.
            if (code != null && code.Contains("#"))
                code = code.Substring(code.LastIndexOf('#') + 1);
            // When the error body has no message, the text of the transport-level exception is
            // used instead.
            message = message ?? innerException.Message;
            // Status 500 and above counts as the service's fault (Receiver); anything lower counts
            // as the caller's (Sender). For example, 403 gives Sender and 503 gives Receiver.
            var errorType = (int) statusCode >= 500 ? ErrorType.Receiver : ErrorType.Sender;
            // A null code falls to the default case, as does any code not listed here.
            switch (code)
            {
                case "AccessDeniedException":
                    return new AccessDeniedException(message, innerException, errorType, code, context.RequestId, statusCode);
                case "InternalServerErrorException":
                    return new InternalServerErrorException(message, innerException, errorType, code, context.RequestId, statusCode);
                case "InvalidCursorException":
                    return new InvalidCursorException(message, innerException, errorType, code, context.RequestId, statusCode);
                default:
                    return new AmazonServiceException(message, innerException, errorType, code, context.RequestId, statusCode);
            }
        }
    }

    /// <summary>
    /// The request marshallers differ only in the operation name they pass; that name goes straight
    /// into the X-Amz-Target header.
    /// </summary>
    public class AcknowledgeMessageRequestMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return JsonProtocol.Marshall(input, "AcknowledgeMessage");
        }
    }

    public class DeleteMessageRequestMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return JsonProtocol.Marshall(input, "DeleteMessage");
        }
    }

    public class FailMessageRequestMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return JsonProtocol.Marshall(input, "FailMessage");
        }
    }

    public class GetEndpointRequestMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return JsonProtocol.Marshall(input, "GetEndpoint");
        }
    }

    public class GetMessagesRequestMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return JsonProtocol.Marshall(input, "GetMessages");
        }
    }

    public class SendReplyRequestMarshaller : IMarshaller<IRequest, AmazonWebServiceRequest>
    {
        public IRequest Marshall(AmazonWebServiceRequest input)
        {
            return JsonProtocol.Marshall(input, "SendReply");
        }
    }

    /// <summary>
    /// The response unmarshallers differ only in the response type they deserialize into; each
    /// exposes one static Instance.
    /// </summary>
    public class AcknowledgeMessageResponseUnmarshaller : JsonResponseUnmarshaller<AcknowledgeMessageResponse>
    {
        public static readonly AcknowledgeMessageResponseUnmarshaller Instance = new AcknowledgeMessageResponseUnmarshaller();
    }

    public class DeleteMessageResponseUnmarshaller : JsonResponseUnmarshaller<DeleteMessageResponse>
    {
        public static readonly DeleteMessageResponseUnmarshaller Instance = new DeleteMessageResponseUnmarshaller();
    }

    public class FailMessageResponseUnmarshaller : JsonResponseUnmarshaller<FailMessageResponse>
    {
        public static readonly FailMessageResponseUnmarshaller Instance = new FailMessageResponseUnmarshaller();
    }

    public class GetEndpointResponseUnmarshaller : JsonResponseUnmarshaller<GetEndpointResponse>
    {
        public static readonly GetEndpointResponseUnmarshaller Instance = new GetEndpointResponseUnmarshaller();
    }

    public class GetMessagesResponseUnmarshaller : JsonResponseUnmarshaller<GetMessagesResponse>
    {
        public static readonly GetMessagesResponseUnmarshaller Instance = new GetMessagesResponseUnmarshaller();
    }

    public class SendReplyResponseUnmarshaller : JsonResponseUnmarshaller<SendReplyResponse>
    {
        public static readonly SendReplyResponseUnmarshaller Instance = new SendReplyResponseUnmarshaller();
    }
}
