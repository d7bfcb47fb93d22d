/*
 * Persists the progress of an update as JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public class UpdateContext
    {
        /// <summary>
        /// Required.Always makes deserialization fail when this key is absent. StringEnumConverter
        /// writes the enum name, for example "Staged", rather than its number.
        /// </summary>
        [JsonProperty("updateState", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UpdateState UpdateState { get; set; }

        [JsonProperty("updateResult", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public UpdateResult UpdateResult { get; set; }

        /// <summary>
        /// Optional, so a context file without captured output still loads.
        /// </summary>
        [JsonProperty("UpdateStandardOut", Required = Required.Default)]
        public string UpdateStandardOut { get; set; }
    }
}
