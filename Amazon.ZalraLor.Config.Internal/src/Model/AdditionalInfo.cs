using System.Collections.Generic;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// Extra result metadata. Keys are fixed by the JsonProperty names.
    /// </summary>
    public class AdditionalInfo
    {
        [JsonProperty("agent", Required = Required.Default)]
        public Agent Agent { get; set; }

        [JsonProperty("dateTime", Required = Required.Default)]
        public string DateTime { get; set; }        
        
        /// <summary>
        /// This will be sent by service to document execution manager and help it mark document as completed.
        /// </summary>
        [JsonProperty("runId", Required = Required.Default)]
        public string RunId { get; set; }
        
        /// <summary>
        /// This will be sent by agent to share count of steps in different states (success, failed etc.).
        /// </summary>
        [JsonProperty("runtimeStatusCounts", Required = Required.Default)]
        public IDictionary<string, int> RuntimeStatusCounts { get; set; }

        /// <summary>
        /// This will be sent by agent to add metrics from agent. The most common use case would be to send elapsed time for a command execution.
        /// </summary>
        [JsonProperty("metrics", Required = Required.Default)]
        public IDictionary<string, string> Metrics { get; set; }
    }
}
