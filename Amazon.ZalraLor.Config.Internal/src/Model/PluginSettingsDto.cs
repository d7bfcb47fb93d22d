using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// The "settings" of a runtimeConfig step.
    /// </summary>
    [Serializable]
    internal class PluginSettingsDto
    {
        [JsonProperty("startType", Required = Required.Default)]
        [JsonConverter(typeof(StringEnumConverter))]
        public PluginStartType StartType { get; set; }
    }

    /// <summary>
    /// The start types of worker plugins, which are those of all plugins.
    /// </summary>
    internal static class WorkerStartType
    {
        public const PluginStartType Enabled = PluginStartType.Enabled;
        public const PluginStartType Disabled = PluginStartType.Disabled;
    }
}
