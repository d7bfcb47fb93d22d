using System;
using System.Linq;
using System.Xml.Serialization;

using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.Runtime.Internal.Transform;

using Amazon.EC2Messaging.Model;
using Amazon.EC2Messaging.Model.Internal.MarshallTransformations;

namespace Amazon.EC2Messaging
{
    /// <summary>
    /// Implementation for accessing EC2Messaging
    /// 
    /// BELLATIA EC2 service that helps in consuming and replying to the messages delivered
    /// to EC2 instances from other BELLATIA services. The updates are delivered through
    /// messages and the EC2 Messaging service manages sending messages to SSM and receiving
    /// replies from the SSM agent.
    /// </summary>
    public class AmazonEC2MessagingClient : AmazonServiceClient, IAmazonEC2Messaging
    {
        #region Constructors

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with the credentials loaded from the application's
        /// default configuration, and if unsuccessful from the Instance Profile service on an EC2 instance.
        ///
        /// Example App.config with credentials set.
        /// <code>
        /// &lt;?xml version="1.0" encoding="utf-8" ?&gt;
        /// &lt;configuration&gt;
        ///     &lt;appSettings&gt;
        ///         &lt;add key="BELLATIAAccessKey" value="*** Your Access Key ID ***"/&gt;
        ///         &lt;add key="BELLATIASecretKey" value="*** Your Secret Key ***"/&gt;
        ///     &lt;/appSettings&gt;
        /// &lt;/configuration&gt;
        /// </code>
        /// </summary>
        public AmazonEC2MessagingClient()
            : base(FallbackCredentialsFactory.GetCredentials(), new AmazonEC2MessagingConfig()) { }

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with the credentials loaded from the application's
        /// default configuration, and if unsuccessful from the Instance Profile service on an EC2 instance.
        ///
        /// Example App.config with credentials set.
        /// <code>
        /// &lt;?xml version="1.0" encoding="utf-8" ?&gt;
        /// &lt;configuration&gt;
        ///     &lt;appSettings&gt;
        ///         &lt;add key="BELLATIAAccessKey" value="*** Your Access Key ID ***"/&gt;
        ///         &lt;add key="BELLATIASecretKey" value="*** Your Secret Key ***"/&gt;
        ///     &lt;/appSettings&gt;
        /// &lt;/configuration&gt;
        /// </code>
        /// </summary>
        /// <param name="region">The region to connect.</param>
        public AmazonEC2MessagingClient(RegionEndpoint region)
            : base(FallbackCredentialsFactory.GetCredentials(), new AmazonEC2MessagingConfig{RegionEndpoint = region}) { }

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Credentials
        /// </summary>
        /// <param name="config">The EC2Messaging Configuration Object</param>
        public AmazonEC2MessagingClient(AmazonEC2MessagingConfig config)
            : base(FallbackCredentialsFactory.GetCredentials(), config) {}

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Credentials
        /// </summary>
        /// <param name="credentials">BELLATIA Credentials</param>
        public AmazonEC2MessagingClient(BELLATIACredentials credentials)
            : this(credentials, new AmazonEC2MessagingConfig()) {}

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Credentials and an
        /// AmazonEC2MessagingClient Configuration object.
        /// </summary>
        /// <param name="credentials">BELLATIA Credentials</param>
        /// <param name="region">The region to connect.</param>
        public AmazonEC2MessagingClient(BELLATIACredentials credentials, RegionEndpoint region)
            : this(credentials, new AmazonEC2MessagingConfig{RegionEndpoint= region}) {}

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Credentials and an
        /// AmazonEC2MessagingClient Configuration object.
        /// </summary>
        /// <param name="credentials">BELLATIA Credentials</param>
        /// <param name="clientConfig">The EC2Messaging Configuration Object</param>
        public AmazonEC2MessagingClient(BELLATIACredentials credentials, AmazonEC2MessagingConfig clientConfig)
            : base(credentials, clientConfig) {}

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Access Key ID and BELLATIA Secret Key
        /// </summary>
        /// <param name="bellatiaAccessKeyId">BELLATIA Access Key ID</param>
        /// <param name="bellatiaSecretAccessKey">BELLATIA Secret Access Key</param>
        public AmazonEC2MessagingClient(string bellatiaAccessKeyId, string bellatiaSecretAccessKey)
            : this(bellatiaAccessKeyId, bellatiaSecretAccessKey, new AmazonEC2MessagingConfig()) { }
            
       /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Access Key ID and BELLATIA Secret Key
        /// </summary>
        /// <param name="bellatiaAccessKeyId">BELLATIA Access Key ID</param>
        /// <param name="bellatiaSecretAccessKey">BELLATIA Secret Access Key</param>
        /// <param name="region">The region to connect.</param>
        public AmazonEC2MessagingClient(string bellatiaAccessKeyId, string bellatiaSecretAccessKey, RegionEndpoint region)
            : this(bellatiaAccessKeyId, bellatiaSecretAccessKey, new AmazonEC2MessagingConfig{RegionEndpoint=region}) { }

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Access Key ID, BELLATIA Secret Key and an
        /// AmazonEC2MessagingClient Configuration object.
        /// </summary>
        /// <param name="bellatiaAccessKeyId">BELLATIA Access Key ID</param>
        /// <param name="bellatiaSecretAccessKey">BELLATIA Secret Access Key</param>
        /// <param name="clientConfig">The EC2Messaging Configuration Object</param>
        public AmazonEC2MessagingClient(string bellatiaAccessKeyId, string bellatiaSecretAccessKey, AmazonEC2MessagingConfig clientConfig)
            : base(bellatiaAccessKeyId, bellatiaSecretAccessKey, clientConfig) {}

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Access Key ID and BELLATIA Secret Key
        /// </summary>
        /// <param name="bellatiaAccessKeyId">BELLATIA Access Key ID</param>
        /// <param name="bellatiaSecretAccessKey">BELLATIA Secret Access Key</param>
        /// <param name="bellatiaSessionToken">BELLATIA Session Token</param>
        public AmazonEC2MessagingClient(string bellatiaAccessKeyId, string bellatiaSecretAccessKey, string bellatiaSessionToken)
            : this(bellatiaAccessKeyId, bellatiaSecretAccessKey, bellatiaSessionToken, new AmazonEC2MessagingConfig()) { }
            
       /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Access Key ID and BELLATIA Secret Key
        /// </summary>
        /// <param name="bellatiaAccessKeyId">BELLATIA Access Key ID</param>
        /// <param name="bellatiaSecretAccessKey">BELLATIA Secret Access Key</param>
        /// <param name="bellatiaSessionToken">BELLATIA Session Token</param>
        /// <param name="region">The region to connect.</param>
        public AmazonEC2MessagingClient(string bellatiaAccessKeyId, string bellatiaSecretAccessKey, string bellatiaSessionToken, RegionEndpoint region)
            : this(bellatiaAccessKeyId, bellatiaSecretAccessKey, bellatiaSessionToken, new AmazonEC2MessagingConfig{RegionEndpoint=region}) { }

        /// <summary>
        /// Constructs AmazonEC2MessagingClient with BELLATIA Access Key ID, BELLATIA Secret Key and an
        /// AmazonEC2MessagingClient Configuration object.
        /// </summary>
        /// <param name="bellatiaAccessKeyId">BELLATIA Access Key ID</param>
        /// <param name="bellatiaSecretAccessKey">BELLATIA Secret Access Key</param>
        /// <param name="bellatiaSessionToken">BELLATIA Session Token</param>
        /// <param name="clientConfig">The EC2Messaging Configuration Object</param>
        public AmazonEC2MessagingClient(string bellatiaAccessKeyId, string bellatiaSecretAccessKey, string bellatiaSessionToken, AmazonEC2MessagingConfig clientConfig)
            : base(bellatiaAccessKeyId, bellatiaSecretAccessKey, bellatiaSessionToken, clientConfig) {}
        #endregion
        
        #region Overrides

        /// <summary>
        /// Creates the signer for the service.
        /// </summary>
        protected override AbstractBELLATIASigner CreateSigner()
        {
            // Every request this client sends is signed with Signature Version 4; the service name
            // and region that go into the signature come from the client configuration passed to
            // the constructor.
            return new BELLATIA4Signer();
        }

        /// <summary>
        /// Disposes the service client.
        /// </summary>
        /// <param name="disposing">
        /// Indicates if the dispose method has been called.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // This class holds no resources of its own, so disposing only forwards to the base
            // client. If a field that needs disposing is ever added, release it here before
            // calling the base.
            base.Dispose(disposing);
        }
        #endregion


        #region AcknowledgeMessage

        /// <summary>
        /// This acknowledges the message was stored for a host. This is useful for long
        /// running messages and can be used to prevent a message failing due to a timeout.
        /// 
        /// 
        /// <note>This is different than the host ack, which is what MGS uses to determine the
        /// EC2 instances that have received your message. This is a message ack to let
        /// SSM know that your agent is still working on a message.</note>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the AcknowledgeMessage operation.</param>
        /// 
        /// <returns>The response from the AcknowledgeMessage service method, as returned by EC2Messaging.</returns>
        /// <exception cref="Amazon.EC2Messaging.Model.AccessDeniedException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InternalServerErrorException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InvalidCursorException" />
        public AcknowledgeMessageResponse AcknowledgeMessage(AcknowledgeMessageRequest request)
        {
            // A new marshaller is built on every call, while the unmarshaller is a shared
            // singleton. A shared unmarshaller must therefore keep no per-call state, because
            // blocking and asynchronous calls may run through it at the same time.
            var marshaller = new AcknowledgeMessageRequestMarshaller();
            var unmarshaller = AcknowledgeMessageResponseUnmarshaller.Instance;

            // The marshaller turns the request into an HTTP request and the unmarshaller turns the
            // reply into the typed response. Service errors come back as the exceptions listed
            // above rather than as a response object.
            return Invoke<AcknowledgeMessageRequest,AcknowledgeMessageResponse>(request, marshaller, unmarshaller);
        }

        /// <summary>
        /// Initiates the asynchronous execution of the AcknowledgeMessage operation.
        /// <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.AcknowledgeMessage"/>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the AcknowledgeMessage operation on AmazonEC2MessagingClient.</param>
        /// <param name="callback">An AsyncCallback delegate that is invoked when the operation completes.</param>
        /// <param name="state">A user-defined state object that is passed to the callback procedure. Retrieve this object from within the callback
        ///         procedure using the AsyncState property.</param>
        ///
        /// <returns>An IAsyncResult that can be used to poll or wait for results, or both; this value is also needed when invoking EndAcknowledgeMessage
        ///         operation.</returns>
        public IAsyncResult BeginAcknowledgeMessage(AcknowledgeMessageRequest request, AsyncCallback callback, object state)
        {
            // This builds the same marshaller and unmarshaller pair as the blocking
            // AcknowledgeMessage. Keep the two in step so both paths put the same request on the
            // wire.
            var marshaller = new AcknowledgeMessageRequestMarshaller();
            var unmarshaller = AcknowledgeMessageResponseUnmarshaller.Instance;

            // Only the request type is named here. The response type is fixed when
            // EndAcknowledgeMessage unwraps the result, so the End call must match this operation.
            return BeginInvoke<AcknowledgeMessageRequest>(request, marshaller, unmarshaller, callback, state);
        }


        /// <summary>
        /// Finishes the asynchronous execution of the AcknowledgeMessage operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginAcknowledgeMessage"/>.</param>
        /// 
        /// <returns>Returns a AcknowledgeMessageResult from EC2Messaging.</returns>
        public AcknowledgeMessageResponse EndAcknowledgeMessage(IAsyncResult asyncResult)
        {
            // Pass only the IAsyncResult returned by BeginAcknowledgeMessage. Any error from the
            // call is raised here rather than in the callback.
            return EndInvoke<AcknowledgeMessageResponse>(asyncResult);
        }
        #endregion

        #region DeleteMessage

        /// <summary>
        /// This deletes the message from SSM. This is generally called when the message
        /// was processed and a reply sent back. GetMessages can potentially return the
        /// same message if this is not called.
        /// 
        /// 
        /// <note>If using the SSM agent, this is handled for you. If creating your own
        /// client, then you need to send the reply and call this api
        /// .</note>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the DeleteMessage operation.</param>
        /// 
        /// <returns>The response from the DeleteMessage service method, as returned by EC2Messaging.</returns>
        /// <exception cref="Amazon.EC2Messaging.Model.AccessDeniedException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InternalServerErrorException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InvalidCursorException" />
        public DeleteMessageResponse DeleteMessage(DeleteMessageRequest request)
        {
            // As with the other operations, the marshaller is created per call and the
            // unmarshaller is shared.
            var marshaller = new DeleteMessageRequestMarshaller();
            var unmarshaller = DeleteMessageResponseUnmarshaller.Instance;

            // If this call is skipped after a reply is sent, GetMessages may return the same
            // message again.
            return Invoke<DeleteMessageRequest,DeleteMessageResponse>(request, marshaller, unmarshaller);
        }

        /// <summary>
        /// Initiates the asynchronous execution of the DeleteMessage operation.
        /// <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.DeleteMessage"/>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the DeleteMessage operation on AmazonEC2MessagingClient.</param>
        /// <param name="callback">An AsyncCallback delegate that is invoked when the operation completes.</param>
        /// <param name="state">A user-defined state object that is passed to the callback procedure. Retrieve this object from within the callback
        ///         procedure using the AsyncState property.</param>
        ///
        /// <returns>An IAsyncResult that can be used to poll or wait for results, or both; this value is also needed when invoking EndDeleteMessage
        ///         operation.</returns>
        public IAsyncResult BeginDeleteMessage(DeleteMessageRequest request, AsyncCallback callback, object state)
        {
            // This must build the same marshaller and unmarshaller pair as the blocking
            // DeleteMessage.
            var marshaller = new DeleteMessageRequestMarshaller();
            var unmarshaller = DeleteMessageResponseUnmarshaller.Instance;

            // The response type is supplied later by EndDeleteMessage.
            return BeginInvoke<DeleteMessageRequest>(request, marshaller, unmarshaller, callback, state);
        }


        /// <summary>
        /// Finishes the asynchronous execution of the DeleteMessage operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginDeleteMessage"/>.</param>
        /// 
        /// <returns>Returns a DeleteMessageResult from EC2Messaging.</returns>
        public DeleteMessageResponse EndDeleteMessage(IAsyncResult asyncResult)
        {
            // Pass only the result from BeginDeleteMessage. Service errors are raised here.
            return EndInvoke<DeleteMessageResponse>(asyncResult);
        }
        #endregion

        #region FailMessage

        /// <summary>
        /// This tells SSM that the message failed to process on the EC2 instance. This
        /// is generally called when there was an error when processing a message and
        /// you want SSM to stop sending the message to other instances
        /// .
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the FailMessage operation.</param>
        /// 
        /// <returns>The response from the FailMessage service method, as returned by EC2Messaging.</returns>
        /// <exception cref="Amazon.EC2Messaging.Model.InvalidCursorException" />
        /// <exception cref="Amazon.EC2Messaging.Model.AccessDeniedException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InternalServerErrorException" />
        public FailMessageResponse FailMessage(FailMessageRequest request)
        {
            // As with the other operations, the marshaller is created per call and the
            // unmarshaller is shared.
            var marshaller = new FailMessageRequestMarshaller();
            var unmarshaller = FailMessageResponseUnmarshaller.Instance;

            // InvalidCursorException is listed first for this operation, but it raises the same
            // set of exceptions as AcknowledgeMessage.
            return Invoke<FailMessageRequest,FailMessageResponse>(request, marshaller, unmarshaller);
        }

        /// <summary>
        /// Initiates the asynchronous execution of the FailMessage operation.
        /// <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.FailMessage"/>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the FailMessage operation on AmazonEC2MessagingClient.</param>
        /// <param name="callback">An AsyncCallback delegate that is invoked when the operation completes.</param>
        /// <param name="state">A user-defined state object that is passed to the callback procedure. Retrieve this object from within the callback
        ///         procedure using the AsyncState property.</param>
        ///
        /// <returns>An IAsyncResult that can be used to poll or wait for results, or both; this value is also needed when invoking EndFailMessage
        ///         operation.</returns>
        public IAsyncResult BeginFailMessage(FailMessageRequest request, AsyncCallback callback, object state)
        {
            // This must build the same marshaller and unmarshaller pair as the blocking
            // FailMessage.
            var marshaller = new FailMessageRequestMarshaller();
            var unmarshaller = FailMessageResponseUnmarshaller.Instance;

            // The response type is supplied later by EndFailMessage.
            return BeginInvoke<FailMessageRequest>(request, marshaller, unmarshaller, callback, state);
        }


        /// <summary>
        /// Finishes the asynchronous execution of the FailMessage operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginFailMessage"/>.</param>
        /// 
        /// <returns>Returns a FailMessageResult from EC2Messaging.</returns>
        public FailMessageResponse EndFailMessage(IAsyncResult asyncResult)
        {
            // Pass only the result from BeginFailMessage. Service errors are raised here.
            return EndInvoke<FailMessageResponse>(asyncResult);
        }
        #endregion

        #region GetEndpoint

        /// <summary>
        /// Get endpoint.
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the GetEndpoint operation.</param>
        /// 
        /// <returns>The response from the GetEndpoint service method, as returned by EC2Messaging.</returns>
        /// <exception cref="Amazon.EC2Messaging.Model.AccessDeniedException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InternalServerErrorException" />
        public GetEndpointResponse GetEndpoint(GetEndpointRequest request)
        {
            // As with the other operations, the marshaller is created per call and the
            // unmarshaller is shared.
            var marshaller = new GetEndpointRequestMarshaller();
            var unmarshaller = GetEndpointResponseUnmarshaller.Instance;

            // Unlike the message operations, this one does not list InvalidCursorException.
            return Invoke<GetEndpointRequest,GetEndpointResponse>(request, marshaller, unmarshaller);
        }

        /// <summary>
        /// Initiates the asynchronous execution of the GetEndpoint operation.
        /// <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.GetEndpoint"/>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the GetEndpoint operation on AmazonEC2MessagingClient.</param>
        /// <param name="callback">An AsyncCallback delegate that is invoked when the operation completes.</param>
        /// <param name="state">A user-defined state object that is passed to the callback procedure. Retrieve this object from within the callback
        ///         procedure using the AsyncState property.</param>
        ///
        /// <returns>An IAsyncResult that can be used to poll or wait for results, or both; this value is also needed when invoking EndGetEndpoint
        ///         operation.</returns>
        public IAsyncResult BeginGetEndpoint(GetEndpointRequest request, AsyncCallback callback, object state)
        {
            // This must build the same marshaller and unmarshaller pair as the blocking
            // GetEndpoint.
            var marshaller = new GetEndpointRequestMarshaller();
            var unmarshaller = GetEndpointResponseUnmarshaller.Instance;

            // The response type is supplied later by EndGetEndpoint.
            return BeginInvoke<GetEndpointRequest>(request, marshaller, unmarshaller, callback, state);
        }


        /// <summary>
        /// Finishes the asynchronous execution of the GetEndpoint operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginGetEndpoint"/>.</param>
        /// 
        /// <returns>Returns a GetEndpointResult from EC2Messaging.</returns>
        public GetEndpointResponse EndGetEndpoint(IAsyncResult asyncResult)
        {
            // Pass only the result from BeginGetEndpoint. Service errors are raised here.
            return EndInvoke<GetEndpointResponse>(asyncResult);
        }
        #endregion

        #region GetMessages

        /// <summary>
        /// Get's the messages for the instance.
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the GetMessages operation.</param>
        /// 
        /// <returns>The response from the GetMessages service method, as returned by EC2Messaging.</returns>
        /// <exception cref="Amazon.EC2Messaging.Model.AccessDeniedException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InternalServerErrorException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InvalidCursorException" />
        public GetMessagesResponse GetMessages(GetMessagesRequest request)
        {
            // As with the other operations, the marshaller is created per call and the
            // unmarshaller is shared.
            var marshaller = new GetMessagesRequestMarshaller();
            var unmarshaller = GetMessagesResponseUnmarshaller.Instance;

            // A message returned here can appear again in a later call until DeleteMessage is
            // called for it.
            return Invoke<GetMessagesRequest,GetMessagesResponse>(request, marshaller, unmarshaller);
        }

        /// <summary>
        /// Initiates the asynchronous execution of the GetMessages operation.
        /// <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.GetMessages"/>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the GetMessages operation on AmazonEC2MessagingClient.</param>
        /// <param name="callback">An AsyncCallback delegate that is invoked when the operation completes.</param>
        /// <param name="state">A user-defined state object that is passed to the callback procedure. Retrieve this object from within the callback
        ///         procedure using the AsyncState property.</param>
        ///
        /// <returns>An IAsyncResult that can be used to poll or wait for results, or both; this value is also needed when invoking EndGetMessages
        ///         operation.</returns>
        public IAsyncResult BeginGetMessages(GetMessagesRequest request, AsyncCallback callback, object state)
        {
            // This must build the same marshaller and unmarshaller pair as the blocking
            // GetMessages.
            var marshaller = new GetMessagesRequestMarshaller();
            var unmarshaller = GetMessagesResponseUnmarshaller.Instance;

            // The response type is supplied later by EndGetMessages.
            return BeginInvoke<GetMessagesRequest>(request, marshaller, unmarshaller, callback, state);
        }


        /// <summary>
        /// Finishes the asynchronous execution of the GetMessages operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginGetMessages"/>.</param>
        /// 
        /// <returns>Returns a GetMessagesResult from EC2Messaging.</returns>
        public GetMessagesResponse EndGetMessages(IAsyncResult asyncResult)
        {
            // Pass only the result from BeginGetMessages. Service errors are raised here.
            return EndInvoke<GetMessagesResponse>(asyncResult);
        }
        #endregion

        #region SendReply

        /// <summary>
        /// This sends a reply message back. This is generally called once the message
        /// has processed. A successful send will call SSM to delete the message after
        /// a couple of minutes.
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the SendReply operation.</param>
        /// 
        /// <returns>The response from the SendReply service method, as returned by EC2Messaging.</returns>
        /// <exception cref="Amazon.EC2Messaging.Model.AccessDeniedException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InternalServerErrorException" />
        /// <exception cref="Amazon.EC2Messaging.Model.InvalidCursorException" />
        public SendReplyResponse SendReply(SendReplyRequest request)
        {
            // As with the other operations, the marshaller is created per call and the
            // unmarshaller is shared.
            var marshaller = new SendReplyRequestMarshaller();
            var unmarshaller = SendReplyResponseUnmarshaller.Instance;

            // A reply is normally sent before DeleteMessage is called for the same message.
            return Invoke<SendReplyRequest,SendReplyResponse>(request, marshaller, unmarshaller);
        }

        /// <summary>
        /// Initiates the asynchronous execution of the SendReply operation.
        /// <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.SendReply"/>
        /// </summary>
        /// 
        /// <param name="request">Container for the necessary parameters to execute the SendReply operation on AmazonEC2MessagingClient.</param>
        /// <param name="callback">An AsyncCallback delegate that is invoked when the operation completes.</param>
        /// <param name="state">A user-defined state object that is passed to the callback procedure. Retrieve this object from within the callback
        ///         procedure using the AsyncState property.</param>
        ///
        /// <returns>An IAsyncResult that can be used to poll or wait for results, or both; this value is also needed when invoking EndSendReply
        ///         operation.</returns>
        public IAsyncResult BeginSendReply(SendReplyRequest request, AsyncCallback callback, object state)
        {
            // This must build the same marshaller and unmarshaller pair as the blocking SendReply.
            var marshaller = new SendReplyRequestMarshaller();
            var unmarshaller = SendReplyResponseUnmarshaller.Instance;

            // The response type is supplied later by EndSendReply.
            return BeginInvoke<SendReplyRequest>(request, marshaller, unmarshaller, callback, state);
        }


        /// <summary>
        /// Finishes the asynchronous execution of the SendReply operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginSendReply"/>.</param>
        /// 
        /// <returns>Returns a SendReplyResult from EC2Messaging.</returns>
        public SendReplyResponse EndSendReply(IAsyncResult asyncResult)
        {
            // Pass only the result from BeginSendReply. Service errors are raised here.
            return EndInvoke<SendReplyResponse>(asyncResult);
        }
        #endregion
    }
}
