/*
 * Data model for the agent's language, name, OS name, OS version and version, mapped by Json.NET
 * to short lowercase keys, with helpers that serialize it compactly or indented.
 */
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    public class Agent
    {
        [JsonProperty("lang", Required = Required.Default)]
        public string Language { get; set; }

        [JsonProperty("name", Required = Required.Default)]
        public string Name { get; set; }

        [JsonProperty("os", Required = Required.Default)]
        public string OsName { get; set; }

        [JsonProperty("osver", Required = Required.Default)]
        public string OsVersion { get; set; }

        [JsonProperty("ver", Required = Required.Default)]
        public string Version { get; set; }
        
        /// <summary>
        /// Produces single-line JSON. Null properties are still written as null under Json.NET's
        /// default settings.
        /// </summary>
        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        public string ToJsonStringIndented()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
