using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.MessageDispatcher
{
    /// <summary>
    /// DTO for Offline Command Execution.
    /// </summary>
    internal class OfflineCommandDto
    {
        [JsonProperty("parameters")]
        public object Parameters { get; set; }

        [JsonProperty("ssmDocument", Required = Required.Always)]
        public object SSMDocument { get; set; }
        
        /// <summary>
        /// parse OfflineCommandDto information by given string
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        internal static OfflineCommandDto ParseMdsMessageFromString(string text)
        {
            var offlineCommandDto = new OfflineCommandDto();
            // PopulateObject enforces Required.Always, so text without an "ssmDocument" property
            // throws. Parameters stays null when it is omitted.
            JsonConvert.PopulateObject(text, offlineCommandDto);
            return offlineCommandDto;
        }
    }
}
