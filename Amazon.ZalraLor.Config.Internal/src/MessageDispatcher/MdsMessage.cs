/*
 * Holds the fields of one dispatcher message, built in one of two ways. The first constructor
 * copies them from a received Message and adds the request id of the batch it came in. The second
 * builds a message locally from command parameters and a document, so a command can be run without
 * a received message. That second path addresses the message to this instance, gives it a fresh
 * GUID as request id and serializes a CommandDto as the payload.
 */
using System.Collections.Generic;
using Amazon.EC2Messaging.Model;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.MessageDispatcher
{
    /// <summary>
    /// Object representation of an instance of the Ec2Messaging.Model.Message class 
    /// with the addition of the MessagesRequestId property from the Ec2Messaging.Model.Messages class
    /// </summary>
    internal class MdsMessage : IMdsMessage
    {
        public string Destination { get; set; }

        public string MessageId { get; set; }

        public string Topic { get; set; }

        public string CreatedDate { get; set; }

        public string PayloadDigest { get; set; }

        public string Payload { get; set; }

        public string MessagesRequestId { get; set; }

        public IDictionary<string, string> Metrics { get; set; } 

        public MdsMessage(Message message, string messagesRequestId)
        {
            Destination = message.Destination;
            MessageId = message.MessageId;
            Topic = message.Topic;
            CreatedDate = message.CreatedDate;
            Payload = message.Payload;
            PayloadDigest = message.PayloadDigest;
            MessagesRequestId = messagesRequestId;
            // Metrics starts empty rather than null, so callers can add entries straight away.
            Metrics = new Dictionary<string, string>();
        }

        public MdsMessage(object parameters, object ssmDocument, string commandId)
        {
            string accountId = "123456789012";
            string instanceId = Constants.Instance.InstanceId();
            // The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss pattern, taken from UTC time,
            // with no zone suffix.
            CreatedDate = System.DateTime.UtcNow.ToString("s");
            Destination = instanceId;
            MessagesRequestId = System.Guid.NewGuid().ToString("D");
            // The id joins the three parts with dots; for command "c1" on instance "i-1" it ends
            // in ".c1.i-1", after the literal account id.
            MessageId = GetMessageId(accountId, commandId, instanceId);
            Payload = CreatePayload(commandId, parameters, ssmDocument);
            PayloadDigest = "randomBlob";
            Topic = "bellatia.ssm.sendCommand";
            Metrics = new Dictionary<string, string>();
        }

        private string GetMessageId(string accountId, string commandId, string instanceId)
        {
            return string.Format("{0}.{1}.{2}",accountId, commandId, instanceId);
        }

        private string CreatePayload(string commandId, object parameters, object ssmDocument)
        {
            // DocumentName is a new GUID on every call, so two payloads built for the same command
            // differ.
            var commandDto = new CommandDto
                             {
                                 CommandId = commandId,
                                 DocumentName = System.Guid.NewGuid().ToString("D"),
                                 DocumentContent = ssmDocument,
                                 OverrideParameters = parameters
                             };
            return JsonConvert.SerializeObject(commandDto);
        }
    }
}
