/*
 * Describes one plugin entry of a document's runtimeConfig. Only properties, settings, result,
 * persisted, sourceDocumentId and the computed pluginResult string appear in JSON. The identity
 * and execution fields are JsonIgnore with internal setters, so after deserialization they keep
 * their defaults until code in this assembly fills them. The constructor supplies a NotStarted
 * result, enabled settings and an unpersisted, sourceless entry.
 */
using System;
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    ///  Plugin interim structure between json deserialization and the order of steps the plugin framework needs to perform.
    /// </summary>
    [Serializable]
    class PluginDto
    {
        /// <summary>
        /// None of the JsonIgnore members round-trip through JSON; they are unset right after a
        /// document is parsed.
        /// </summary>
        [JsonIgnore]
        public string AssemblyPath { get; internal set; }
        [JsonIgnore]
        public bool CriticalPath { get; set; }
        [JsonIgnore]
        public IEnumerable<string> DependsOn { get; internal set; }
        [JsonIgnore]
        public bool Enabled { get; internal set; }
        [JsonIgnore]
        public bool HasConsoleAccess { get; internal set; }
        [JsonIgnore]
        public string Name { get; internal set; }
        [JsonIgnore]
        public string PluginClass { get; internal set; }
        [JsonIgnore]
        public string PluginType { get; internal set; }
        [JsonProperty("properties", Required = Required.Default)]
        public object Properties { get; set; }
        [JsonProperty("settings", Required = Required.Default)]
        public PluginSettingsDto Settings { get; set; }

        [JsonProperty("result", Required = Required.Default)]
        public Result Result { get; set; }

        [JsonIgnore]
        public string NamePath
        {
            get
            {
                // Colons are removed so the name can be used in a path, e.g. "bellatia:runScript"
                // becomes "awsrunScript".
                if (!string.IsNullOrEmpty(Name))
                    return Name.Replace(":", "");
                // An unset name gives an empty string instead of null.
                return string.Empty;
            }
        }

        [JsonProperty("pluginResult", Required = Required.Default)]
        public string ResultString
        {
            get
            {
                if (Result != null)
                    return Result.ToString();
                // Without a result this reports a NotStarted result with code 0 and output "Not
                // Started", so the pluginResult field is never missing from serialized output.
                return new Result { Status = ResultStatus.NotStarted, ResultStandardOut = "Not Started", ResultCode = 0 }.ToString();
            }
        }

        [JsonIgnore]
        public int TimeoutInMilliseconds { get; set; }

        public PluginDto()
        {
            // These defaults stand unless the JSON for the entry supplies its own result or
            // settings.
            Result = new Result
            {
                Status = ResultStatus.NotStarted,
            };

            Settings = new PluginSettingsDto
            {
                StartType = PluginStartType.Enabled
            };

            Persisted = false;
            SourceDocumentId = string.Empty;
        }

        /// <summary>
        /// Although these are public fields rather than properties, the JsonProperty attribute
        /// still makes Json.NET read and write them.
        /// </summary>
        [JsonProperty("persisted", Required = Required.Default)]
        public bool Persisted;

        [JsonProperty("sourceDocumentId", Required = Required.Default)]
        public string SourceDocumentId;

        public string ToJsonStringIndented()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

    }
}
