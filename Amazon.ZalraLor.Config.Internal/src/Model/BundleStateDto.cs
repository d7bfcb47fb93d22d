/*
 * Records one bundle's name, version and state as JSON under the property names Name, Version and
 * State, with the version as a dotted string and the state as its enum name. Its validation
 * attributes supply the rules that BundleStateDao checks before storing or looking up an entry.
 * Key and ToString derive text from the three stored properties.
 */
using System;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Validation;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Model
{

    /// <summary>
    /// Represent the current state of a bundle
    /// </summary>
    [Serializable]
    [HasSelfValidation]
    public class BundleStateDto
    {

        /// <summary>
        /// PackageID
        /// ex (bellatia.ec2.windows.ssmdocuments)
        /// </summary>
        [JsonProperty("Name", Required = Required.Always)]
        [NotNullValidator(ErrorMessage = "Bundle Name cannot be empty")]
        [StringLengthValidator(5, 100, MessageTemplate = "BundleName must be within [5 , 100] charatcers long.")]
        public string Name { get; set; }

        /// <summary>
        /// Represent the version of the bundle
        /// ex (1.0.0.0)
        /// </summary>
        [JsonProperty("Version", Required = Required.Always)]
        [NotNullValidator(ErrorMessage = "version cannot be null")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.VersionConverter))]
        public Version Version { get; set; }

        /// <summary>
        /// enum represnting the state of the bundle
        /// </summary>
        [JsonProperty("State", Required = Required.Always)]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public BundleStateEnum State { get; set; }

        /// <summary>
        /// Key is derived from Name and Version, so it is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string Key
        {
            get
            {
                return Path.Combine(Name, Version.ToString());
            }
        }

        public override string ToString()
        {
            // Used by BundleStateDao.LogBundleStates to write one debug line per bundle.
            return string.Format("Bundle :: name: {0}, version:{1}, currentstate:{2}", Name, Version, State);
        }
    }
}
