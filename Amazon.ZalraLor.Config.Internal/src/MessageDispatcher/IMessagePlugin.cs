/*
 * Message dispatcher contracts: IMdsMessage carries one message's routing fields, payload and
 * metrics as strings; IMessagePlugin processes or cancels messages for the topics it lists and can
 * be stopped; IPluginRepository validates a topic and maps it to its plugin.
 */
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Contracts;

namespace Amazon.ZalraLor.Config.Internal.MessageDispatcher
{
    public interface IMdsMessage
    {
        string Destination { get; set; }
        string MessageId { get; set; }
        string Topic { get; set; }
        string CreatedDate { get; set; }
        string PayloadDigest { get; set; }
        string Payload { get; set; }
        string MessagesRequestId { get; set; }

        IDictionary<string, string> Metrics { get; set; }
    }
    
    public interface IMessagePlugin : IStopable
    {
        string[] GetTopics();
        void ProcessMessage(IMdsMessage mdsMessage);
        void CancelMessage(IMdsMessage mdsMessage);
    }
    
    public interface IPluginRepository
    {
        bool IsTopicValid(string topic);

        IMessagePlugin GetMessagePlugin(string topic);
    }
}
