using Amazon.ZalraLor.Config.Internal.ParameterResolution;
using log4net;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// Shape of an incoming command payload. Parse resolves parameters before binding the JSON to
    /// this shape.
    /// </summary>
    internal class CommandDto
    {
        /// <summary>
        /// Cancel messages, identified by topic prefix, carry no template, so parameter resolution
        /// is skipped for them.
        /// </summary>
        private const string CancelTopicPrefix = "bellatia.ssm.cancelCommand";
        private ILog log = LogManager.GetLogger(typeof(CommandDto));

        [JsonProperty("cancelMessageId", Required = Required.Default)]
        public string CancelMessageId { get; set; }

        [JsonProperty("commandId", Required = Required.Default)]
        public string CommandId { get; set; }

        /// <summary>
        /// Parameters that were specified in the SendCommand action. These can be merged with the configuration data to build the final application configuration. SSM specific.
        /// </summary>
        [JsonProperty("Parameters", Required = Required.Default)]
        public object OverrideParameters { get; set; }

        /// <summary>
        /// Document to be used. Specified by the user in SendCommand action. Can be name or fully qualified name. SSM specific.
        /// </summary>
        [JsonProperty("documentName", Required = Required.Default)]
        public string DocumentName { get; set; }

        [JsonProperty("DocumentContent", Required = Required.Default)]
        public object DocumentContent { get; set; }

        /// <summary>
        /// The prefix of the bucket's keyspace that output logs will be written to. SSM specific.
        /// </summary>
        [JsonProperty("outputS3KeyPrefix", Required = Required.Default)]
        public string OutputS3KeyPrefix { get; set; }

        /// <summary>
        /// The name of the bucket to which output logs will be written. SSM specific
        /// </summary>
        [JsonProperty("outputS3BucketName", Required = Required.Default)]
        public string OutputS3BucketName { get; set; }

        /// <summary>
        /// Resolution runs first and fills ProcessedPayload, which PopulateObject then reads.
        /// Reversing the order would bind an unset payload.
        /// </summary>
        internal static CommandDto Parse(ISsmMdsMessage ssmMdsMessage)
        {
            var command = new CommandDto();
            ResolveParameter(ssmMdsMessage);
            JsonConvert.PopulateObject(ssmMdsMessage.ProcessedPayload, command);
            return command;
        }

        private static void ResolveParameter(ISsmMdsMessage ssmMdsMessage)
        {
            if (ssmMdsMessage.Message.Topic.StartsWith(CancelTopicPrefix))
            {
                ssmMdsMessage.ProcessedPayload = ssmMdsMessage.Message.Payload;
                return;
            }
            IParameterResolver parameterResolver = new SsmParameterResolver();
            ssmMdsMessage.ProcessedPayload = parameterResolver.Resolve(ssmMdsMessage.Message.Payload);
        }

        internal DocumentDto GetDocument()
        {
            var document = new DocumentDto();

            // Document content is optional. Without it, the document holds only the command-level
            // fields set below.
            if (DocumentContent != null && !string.IsNullOrEmpty(DocumentContent.ToString()))
            {
                JsonConvert.PopulateObject(DocumentContent.ToString(), document);
            }
            // These assignments run after PopulateObject, so command fields take precedence over
            // matching fields in the document content.
            document.CancelMessageId = CancelMessageId;
            // Command documents always reply and never update association status.
            document.SendReply = true;
            document.UpdateAssociationStatus = false;
            document.OverrideParameters = OverrideParameters;
            document.DocumentName = DocumentName;
            document.CommandId = CommandId;
            document.OutputS3BucketName = OutputS3BucketName;
            document.OutputS3KeyPrefix = OutputS3KeyPrefix;

            return document;
        }

    }
}
