/*
 * Pairs a raw dispatcher message with its processed payload and produces the document it
 * describes.
 */
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    internal interface ISsmMdsMessage
    {
        IMdsMessage Message { get; set; }
        string ProcessedPayload { get; set; }

        DocumentDto GetDocument();
    }
}
