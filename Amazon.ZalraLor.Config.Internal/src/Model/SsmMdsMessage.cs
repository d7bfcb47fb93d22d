using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// A systems-management message from the messaging service: its payload, once parameters are resolved,
    /// gives the document to run.
    /// </summary>
    internal class SsmMdsMessage : ISsmMdsMessage
    {
        public SsmMdsMessage(IMdsMessage message)
        {
            Guard.AgainstNull(message, "message");
            Message = message;
        }

        public IMdsMessage Message { get; set; }

        public string ProcessedPayload { get; set; }

        /// <summary>
        /// The document of the command, carrying the message's fields. Its id is the message id, so a cancel
        /// that names the message finds the document.
        /// </summary>
        public DocumentDto GetDocument()
        {
            var document = CommandDto.Parse(this).GetDocument();
            document.DocumentId = Message.MessageId;
            document.MessageId = Message.MessageId;
            document.Destination = Message.Destination;
            document.Topic = Message.Topic;
            document.CreatedDate = Message.CreatedDate;
            document.PayloadDigest = Message.PayloadDigest;
            document.MessagesRequestId = Message.MessagesRequestId;
            document.Metrics = Message.Metrics ?? new System.Collections.Generic.Dictionary<string, string>();
            return document;
        }
    }
}
