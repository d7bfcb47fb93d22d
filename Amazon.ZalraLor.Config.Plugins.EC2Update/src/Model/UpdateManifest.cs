/*
 * Models the update manifest: a schema version, a download URI template and the packages with
 * their available versions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    [Serializable]
    public class UpdateManifest
    {
        [JsonProperty("SchemaVersion", Required = Required.Always)]
        public string SchemaVersion { get; set; }

        [JsonProperty("UriFormat", Required = Required.Always)]
        public string UriFormat { get; set; }

        /// <summary>
        /// Required in the JSON. The parameterless constructor also creates an empty collection.
        /// </summary>
        [JsonProperty("Packages", Required = Required.Always)]
        public Collection<UpdateDetail> Packages { get; private set; }

        public UpdateManifest()
        {
            Packages = new Collection<UpdateDetail>();
        }

        /// <summary>
        /// Matches names exactly and case-sensitively. It returns the first match, or null when the
        /// package is not listed.
        /// </summary>
        public UpdateDetail GetUpdateDetail(string name)
        {
            return Packages.FirstOrDefault(u => u.UpdateName == name);
        }
    }

    /// <summary>
    /// Converts System.Version to and from its JSON string form, for example 2.1.0 and "2.1.0".
    /// </summary>
    public class VersionsConverter : JsonConverter
    {

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (serializer == null)
            {
                throw new ArgumentException("Serializer cannot be null");
            }
            // Writes the version's ToString() output.
            serializer.Serialize(writer, value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (serializer == null)
            {
                throw new ArgumentException("Serializer cannot be null");
            }
            string version = serializer.Deserialize<string>(reader);
            // An empty JSON string is read as version 0.0.0, so it sorts below every real version
            // in LatestVersion.
            if (version == "")
                version = "0.0.0";

            return new Version(version);
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(Version).IsAssignableFrom(objectType);
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }
    }
}
