/*
 * Models one outcome entry, pairing text with a kind and an optional error code that ReturnResult
 * collects.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public enum MessageType
    {
        Info = 0,
        NoNeedToUpdate = 1,
        Fail = 2,
    }

    public class ResultMessage
    {
        public MessageType Type { get; set; }

        public UpdateErrorCode? ErrorCode { get; set; }

        public string Message { get; set; }
    }
}
