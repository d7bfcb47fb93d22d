/*
 * Records one plugin's persisted state for PluginStateDao, serialized under the exact property
 * names shown with State written as its enum name. Name, State, Type and AssemblyPath are
 * Required.Always, so a stored entry missing any of them fails deserialization of the whole file.
 */
using System;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    [Serializable]
    class PluginStateDto
    {
        [JsonProperty("Name", Required = Required.Always)]
        public string Name { get; set; }

        [JsonProperty("ClassName", Required = Required.Default)]
        public string ClassName { get; set; }

        [JsonProperty("State",Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public PluginStateEnum State { get; set; }

        [JsonProperty("Type",Required = Required.Always)]
        public string Type { get; set; }

        [JsonProperty("AssemblyPath", Required=Required.Always)]
        public string AssemblyPath { get; set; }

        public override string ToString()
        {
            return string.Format("Plugin :: name: {0}, state:{1}, type:{2}, AssemblyPath:{3}", Name, State, Type,
                                 AssemblyPath);
        }

        public bool IsEnabled()
        {
            // Every state other than Enabled counts as not enabled.
            return State == PluginStateEnum.Enabled;
        }
    }
}
