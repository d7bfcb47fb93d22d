using System;

using Amazon.EC2Messaging.Model;

namespace Amazon.EC2Messaging
{
    /// <summary>
    /// Interface for accessing EC2Messaging
    /// 
    /// BELLATIA EC2 service that helps in consuming and replying to the messages delivered
    /// to EC2 instances from other BELLATIA services. The updates are delivered through
    /// messages and the EC2 Messaging service manages sending messages to SSM and receiving
    /// replies from the SSM agent.
    /// </summary>
    public interface IAmazonEC2Messaging : IDisposable
    {        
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
        AcknowledgeMessageResponse AcknowledgeMessage(AcknowledgeMessageRequest request);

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
        IAsyncResult BeginAcknowledgeMessage(AcknowledgeMessageRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// Finishes the asynchronous execution of the AcknowledgeMessage operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginAcknowledgeMessage"/>.</param>
        /// 
        /// <returns>Returns a AcknowledgeMessageResult from EC2Messaging.</returns>
        AcknowledgeMessageResponse EndAcknowledgeMessage(IAsyncResult asyncResult);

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
        DeleteMessageResponse DeleteMessage(DeleteMessageRequest request);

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
        IAsyncResult BeginDeleteMessage(DeleteMessageRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// Finishes the asynchronous execution of the DeleteMessage operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginDeleteMessage"/>.</param>
        /// 
        /// <returns>Returns a DeleteMessageResult from EC2Messaging.</returns>
        DeleteMessageResponse EndDeleteMessage(IAsyncResult asyncResult);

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
        FailMessageResponse FailMessage(FailMessageRequest request);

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
        IAsyncResult BeginFailMessage(FailMessageRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// Finishes the asynchronous execution of the FailMessage operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginFailMessage"/>.</param>
        /// 
        /// <returns>Returns a FailMessageResult from EC2Messaging.</returns>
        FailMessageResponse EndFailMessage(IAsyncResult asyncResult);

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
        GetEndpointResponse GetEndpoint(GetEndpointRequest request);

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
        IAsyncResult BeginGetEndpoint(GetEndpointRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// Finishes the asynchronous execution of the GetEndpoint operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginGetEndpoint"/>.</param>
        /// 
        /// <returns>Returns a GetEndpointResult from EC2Messaging.</returns>
        GetEndpointResponse EndGetEndpoint(IAsyncResult asyncResult);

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
        GetMessagesResponse GetMessages(GetMessagesRequest request);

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
        IAsyncResult BeginGetMessages(GetMessagesRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// Finishes the asynchronous execution of the GetMessages operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginGetMessages"/>.</param>
        /// 
        /// <returns>Returns a GetMessagesResult from EC2Messaging.</returns>
        GetMessagesResponse EndGetMessages(IAsyncResult asyncResult);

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
        SendReplyResponse SendReply(SendReplyRequest request);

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
        IAsyncResult BeginSendReply(SendReplyRequest request, AsyncCallback callback, object state);

        /// <summary>
        /// Finishes the asynchronous execution of the SendReply operation.
        /// </summary>
        /// 
        /// <param name="asyncResult">The IAsyncResult returned by the call to <seealso cref="Amazon.EC2Messaging.IAmazonEC2Messaging.BeginSendReply"/>.</param>
        /// 
        /// <returns>Returns a SendReplyResult from EC2Messaging.</returns>
        SendReplyResponse EndSendReply(IAsyncResult asyncResult);

        #endregion

    }
}
