/*
 * Describes one updatable package as read from the manifest and resolves a requested version into
 * a download path and an expected checksum.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    /// <summary>
    /// Pairs a version with the checksum expected for that version's file. VersionsConverter stores
    /// the version as a string in JSON.
    /// </summary>
    [Serializable]
    public class PackageDetail
    {
        public PackageDetail(Version version, string checksum) { 
            this.Version = version;
            this.Checksum = checksum;
        }

        [JsonConverter(typeof(VersionsConverter))]
        public Version Version { get; set; }

        public string Checksum { get; set; }
    }

    [Serializable]
    public class UpdateDetail
    {
        [JsonProperty("Name", Required = Required.Always)]
        public string UpdateName { get; private set; }

        [JsonProperty("FileName", Required = Required.Always)]
        public string FileName { get; private set; }

        [JsonProperty("AvailableVersions", Required = Required.Always)]
        public Collection<PackageDetail> AvailableVersions { get; private set; }

        public UpdateDetail()
        {
            AvailableVersions = new Collection<PackageDetail>();
        }

        public UpdateDetail(string updateName, string fileName, Collection<PackageDetail> versions)
        {
            UpdateName = updateName;
            FileName = fileName;
            AvailableVersions = versions;
        }

        /// <summary>
        /// Picks the highest Version by System.Version ordering, so 3.10.0 ranks above 3.9.0. It
        /// throws InvalidDataException when no versions are listed.
        /// </summary>
        public PackageDetail LatestVersion
        {
            get
            {
                var latest = AvailableVersions.OrderByDescending(v => v.Version).FirstOrDefault();
                if (latest == null)
                    throw new InvalidDataException("No available version");

                return latest;
            }
        }

        /// <summary>
        /// The "Latest" marker from UpdateArgs resolves to the newest listed version. Any other
        /// text is parsed by the Version constructor, which throws on malformed input such as
        /// "abc", and it is not checked against the list here.
        /// </summary>
        public Version UpdateTargetVersion(string targetVersion)
        {
            if (targetVersion == UpdateArgs.Latest)
                return LatestVersion.Version;
            else
             return new Version(targetVersion);
        }

        /// <summary>
        /// Fills the placeholders in the folder template in turn. For example, a manifest at
        /// ".../updates/manifest.json" gives the {ManifestPathRoot} value ".../updates/". Region
        /// and manifest substitutions run only when their placeholders appear.
        /// </summary>
        public string GetDownloadFilePath(string folderStructure, Version version, string manifestPath, string region)
        {
            Guard.AgainstNull(folderStructure);
            Guard.AgainstNull(version);

            var finalPath = folderStructure.Replace("{PackageName}", UpdateName);

            finalPath = finalPath.Replace("{FileName}", FileName);
            finalPath = finalPath.Replace("{PacakgeVersion}", version.ToString());
            if (finalPath.Contains("{Region}"))
            {
                finalPath = finalPath.Replace("{Region}", region);
            }

            if (finalPath.Contains("{ManifestPathRoot}"))
            {
                // Resolving "." against the manifest URI gives its containing directory.
                // manifestPath must be an absolute URI, or the Uri constructor throws.
                var manifestUri = new Uri(new Uri(manifestPath), ".");
                finalPath = finalPath.Replace("{ManifestPathRoot}", manifestUri.ToString());
            }

            return finalPath;
        }

        public string GetDownloadFileHash(Version version)
        {
            Guard.AgainstNull(version);

            // Matches by Version equality, so "1.0" and "1.0.0" do not match, because their Build
            // fields differ.
            var packageDetail = AvailableVersions.FirstOrDefault(a => a.Version == version);
            if (packageDetail == null) {
                throw new InvalidDataException(String.Format("Version {0} is not supported", version));
            }

            return packageDetail.Checksum;
        }
    }
}
