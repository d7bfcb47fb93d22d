/*
 * Maps one plugin's entry in a reply's JSON onto the lower-camel names in the JsonProperty
 * attributes. With Required.Default, a missing key leaves its property null and an explicit null
 * is accepted. Every field is kept as the raw string, so the caller parses any times or status.
 */
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// The result of one plugin as the reply reports it.
    /// </summary>
    public class PluginResultDto
    {
        [JsonProperty("name", Required = Required.Default)]
        public string Name { get; set; }

        [JsonProperty("code", Required = Required.Default)]
        public string Code { get; set; }

        [JsonProperty("status", Required = Required.Default)]
        public string Status { get; set; }

        [JsonProperty("output", Required = Required.Default)]
        public string Output { get; set; }

        /// <summary>
        /// No date format is checked, and end is not compared with start.
        /// </summary>
        [JsonProperty("startDateTime", Required = Required.Default)]
        public string StartDateTime { get; set; }

        [JsonProperty("endDateTime", Required = Required.Default)]
        public string EndDateTime { get; set; }

        [JsonProperty("outputS3BucketName", Required = Required.Default)]
        public string OutputS3BucketName { get; set; }

        [JsonProperty("outputS3KeyPrefix", Required = Required.Default)]
        public string OutputS3KeyPrefix { get; set; }
    }
}
