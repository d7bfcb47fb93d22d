/*
 * Wraps the EC2 messaging client for the message dispatcher. Each operation builds a request,
 * sends it, and reports the outcome to a shared IPollSettings. Every operation except GetMessages
 * sends through exponential retry limited to CoralUtil.RetryableExceptions. A success resets the
 * poll backoff, except for AcknowledgeMessage, and a failure calls UpdateSettings, which may
 * lengthen the interval or stop polling. Exceptions are caught and never rethrown, so callers
 * cannot tell a failed acknowledge, delete, fail or reply from a successful one.
 * SendReplyAndDeleteMessage chains a reply and a delete unless offline mode is on.
 */
using System;
using Ec2EventLogger = Amazon.ZalraLor.Config.Impl;
using Ec2Config = Amazon.ZalraLor.Config.Contracts;
using Amazon.EC2Messaging;
using Amazon.EC2Messaging.Model;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Retry;
using System.Net.Sockets;

namespace Amazon.ZalraLor.Config.Internal.Client.Coral
{
    internal class MdsAdapter
    {
        private readonly Ec2Config.ILogger log = Ec2EventLogger.LogFactory.GetLogger(typeof(MdsAdapter));
        private readonly int maxConsecutiveErrors;
        private readonly IAmazonEC2Messaging mdsClient;
        /// <summary>
        /// Backoff state that every operation below updates on success or failure.
        /// </summary>
        private readonly IPollSettings pollSettings;

        /// <summary>
        /// Builds PollSettings from a new PollConfig, so its minimum, maximum and threshold are all
        /// the int default of zero.
        /// </summary>
        public MdsAdapter(IAmazonEC2Messaging mdsClient)
            : this(mdsClient, new PollSettings())
        {
        }

        /// <summary>
        /// Lets a caller share or substitute the backoff state, for example one instance configured
        /// with real limits.
        /// </summary>
        public MdsAdapter(IAmazonEC2Messaging mdsClient, IPollSettings pollSettings)
        {
            this.mdsClient = mdsClient;
            this.maxConsecutiveErrors = Constants.Instance.ErrorThreshold;
            this.pollSettings = pollSettings;
        }

        public void AcknowledgeMessage(string messageId)
        {
            log.InfoFormat("AcknowledgeMessage for MessageId: {0}", messageId);
            var request = new AcknowledgeMessageRequest { MessageId = messageId };
            try
            {
                // Invoke runs the wrapped call under the retry policy. Only an exception that
                // escapes all retries reaches the catch block below.
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => mdsClient.AcknowledgeMessage(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();
            }
            catch (Exception ex)
            {
                // A failure here feeds the backoff. A successful acknowledge does not reset the
                // interval, unlike delete, fail, get and reply.
                pollSettings.UpdateSettings(
                    OperationNameEnum.AcknowledgeMessage,
                    PluginNameEnum.MessageDispatcherPlugin, ex);
                CoralUtil.LogException(ex, string.Format("AcknowledgeMessage for MessageId: {0} failed", messageId));
            }
        }

        public void DeleteMessage(string messageId)
        {
            log.InfoFormat("DeleteMessage for MessageId: {0}", messageId);
            var request = new DeleteMessageRequest { MessageId = messageId };
            try
            {
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => mdsClient.DeleteMessage(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();
                log.DebugFormat("DeleteMessage was successful - resetting polling frequency of messaging dispatcher plugin");
                // A successful delete returns the dispatcher to the minimum poll interval and sets
                // continueToPoll back to true.
                pollSettings.ResetSettings();
            }
            catch (Exception ex)
            {
                // The exception is swallowed after updating the backoff and logging it, so the
                // caller proceeds as if the delete had happened.
                pollSettings.UpdateSettings(
                    OperationNameEnum.DeleteMessage,
                    PluginNameEnum.MessageDispatcherPlugin, ex);
                CoralUtil.LogException(ex, string.Format("DeleteMessage for MessageId - {0} failed", messageId));
            }
        }

        public void FailMessage(string messageId, FailureType failureType)
        {
            log.DebugFormat("FailMessage for MessageId: {0}, FailureType: {1}", messageId, failureType);
            var request = new FailMessageRequest
                {
                    MessageId = messageId,
                    FailureType = failureType
                };
            try
            {
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => mdsClient.FailMessage(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();
                log.DebugFormat("FailMessage was successful - resetting polling frequency of messaging dispatcher plugin");
                // Same reset as after a delete: a working service call clears any accumulated
                // backoff.
                pollSettings.ResetSettings();
            }
            catch (Exception ex)
            {
                pollSettings.UpdateSettings(
                    OperationNameEnum.FailMessage,
                    PluginNameEnum.MessageDispatcherPlugin, ex);
                CoralUtil.LogException(ex, string.Format("FailMessage for MessageId: {0} with {1} failed", messageId, failureType));
            }
        }

        public GetMessagesResponse GetMessages(
            string messageRequestId, string destination, int visibilityTimeout)
        {
            var request = new GetMessagesRequest
            {
                Destination = destination,
                MessagesRequestId = messageRequestId,
                VisibilityTimeoutInSeconds = visibilityTimeout
            };
            // This empty response object is what callers receive when the call throws, instead of
            // an exception.
            var response = new GetMessagesResponse();
            try
            {
                // Not wrapped in retry: a single failure goes straight to UpdateSettings and is
                // not logged through CoralUtil.
                response = mdsClient.GetMessages(request);
                log.DebugFormat("getMessages was successful - resetting polling frequency of messaging dispatcher plugin");
                pollSettings.ResetSettings();
            }
            catch (Exception ex)
            {
                pollSettings.UpdateSettings(
                    OperationNameEnum.GetMessages,
                    PluginNameEnum.MessageDispatcherPlugin, ex);
            }
            return response;
        }

        public void SendReply(string messageId, string payload)
        {
            log.DebugFormat("Sending reply for MessageId: {0}", messageId);
            // A new GUID is made per SendReply call. Retries inside this call reuse the same
            // request and therefore the same ReplyId, but a second SendReply for the same message
            // sends a different one.
            var replyId = Guid.NewGuid().ToString();
            var request = new SendReplyRequest
                {
                    MessageId = messageId,
                    Payload = payload,
                    ReplyId = replyId
                };
            try
            {
                Retryable.WithExponentialRetry(
                    Retryable.Wrap(() => mdsClient.SendReply(request)),
                    45000, 1000,
                    CoralUtil.RetryableExceptions).Invoke();
                log.InfoFormat(
                    "Sent reply for MessageId: {0}, ReplyId: {1}", messageId, replyId);
                log.DebugFormat("SendReply was successful - resetting polling frequency of messaging dispatcher plugin");
                pollSettings.ResetSettings();
            }
            catch (Exception ex)
            {
                // Logs before updating the backoff, the reverse of the order the other operations
                // use.
                CoralUtil.LogException(ex, string.Format("SendReply for MessageId - {0} failed for replyId - {1}", messageId, replyId));
                pollSettings.UpdateSettings(
                    OperationNameEnum.SendReply,
                    PluginNameEnum.MessageDispatcherPlugin, ex);
            }
        }

        /// <summary>
        /// The reply goes first. Because SendReply swallows its own failure, DeleteMessage still
        /// runs even when the reply could not be sent.
        /// </summary>
        public void SendReplyAndDeleteMessage(string messageId, string payload)
        {
            // Offline mode skips both calls, leaving the message neither replied to nor deleted.
            if (Constants.Instance.OfflineModeEnabled)
            {
                log.DebugFormat("Ec2Config is running under offline mode - hence not sending reply back to MDS");
                return;
            }
            SendReply(messageId, payload);
            DeleteMessage(messageId);
        }
    }
}
