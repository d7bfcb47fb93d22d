/*
 * Exercises the update manager's manifest loading, signed-package extraction and version selection
 * against files written to the temp folder. Two small classes supply fixed configuration and a
 * switchable signature check. The shared manager has no security service, while the extraction
 * test builds its own manager with validation enabled and a flag it flips between two identical
 * calls. Manifests and archives are written locally and handed over as file URIs.
 */
using System;
using System.IO;
using System.Linq;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.Common.Impl;
using Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces;
using Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Xunit;

namespace Agent.Tests
{
    public class EC2UpdateTests
    {
        /// <summary>
        /// Only the manifest location, history size, certificate flag and region can be set. The
        /// directory and updater paths return null, and the two package names are fixed strings
        /// that the manifest test's package entries must match.
        /// </summary>
        private class ConfigManager : IConfigManager
        {
            public string ManifestLocation { get; set; }
            public int MaxNumberOfInstallHistory { get; set; }
            public string EC2ConfigUpdaterDirectory { get { return null; } }
            public string EC2ConfigUpdaterFilePath { get { return null; } }
            public string UpdateContextFilePath { get { return null; } }
            public string UpdatesDownloadDirectory { get { return null; } }
            public string EC2ConfigPackage { get { return "EC2Config"; } }
            public string EC2ConfigUpdaterPackage { get { return "EC2ConfigUpdater"; } }
            public bool EnableCertificateValidation { get; set; }
            public string InstanceRegion { get; set; }
        }

        /// <summary>
        /// The result depends only on the public Valid field, so one test can make the same package
        /// fail and then pass. A failure carries ErrorInvalidCertificate and names the source.
        /// </summary>
        private class SecurityService : ISecurityService
        {
            public bool Valid;

            public ReturnResult ValidateCertificate(string source)
            {
                return Valid ? ReturnResult.Succeeded() : ReturnResult.Failed(UpdateErrorCode.ErrorInvalidCertificate, "{0} is not signed", source);
            }
        }

        /// <summary>
        /// One package with three versions. "4.10.2" sorts before "4.9.10" as text but after it as
        /// a version. The empty third version sits in the list, yet the latest lookup must still
        /// return 4.10.2.
        /// </summary>
        private const string Package =
            "{\"Name\":\"EC2Config\",\"FileName\":\"EC2Config.zip\",\"AvailableVersions\":[" +
            "{\"Version\":\"4.9.10\",\"Checksum\":\"a\"},{\"Version\":\"4.10.2\",\"Checksum\":\"b\"},{\"Version\":\"\",\"Checksum\":\"c\"}]}";

        private readonly ExternalResourceManager manager = new ExternalResourceManager(
            new Artifact(LogFactory.GetLogger(typeof(EC2UpdateTests))), null, new ConfigManager());

        /// <summary>
        /// Wraps the package entries in a manifest with a schema version and a URI template. It
        /// writes the manifest under a unique temp name so runs do not collide, and returns its
        /// file URI as the download source.
        /// </summary>
        private string WriteManifest(string packages)
        {
            var path = Path.Combine(Path.GetTempPath(), "manifest-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, "{\"SchemaVersion\":\"1.0\",\"UriFormat\":\"{ManifestPathRoot}{PackageName}/{PacakgeVersion}/{FileName}\",\"Packages\":[" + packages + "]}");
            return new Uri(path).AbsoluteUri;
        }

        [Fact]
        public void ManifestIsDownloadedAndValidated()
        {
            // Both required package names are present, so the manifest succeeds and both entries
            // parse.
            var result = manager.DownloadAndValidateManifest(
                WriteManifest(Package + ",{\"Name\":\"EC2ConfigUpdater\",\"FileName\":\"u.zip\",\"AvailableVersions\":[]}"));
            Assert.True(result.IsSuccessful, result.AllMessages());
            Assert.Equal(2, result.Data.Packages.Count);

            // With only the main package, the manifest is rejected with exactly one
            // ErrorInvalidManifest code and no data.
            var missingUpdater = manager.DownloadAndValidateManifest(WriteManifest(Package));
            Assert.False(missingUpdater.IsSuccessful);
            Assert.Equal(UpdateErrorCode.ErrorInvalidManifest, missingUpdater.ErrorCodes.Single());
            Assert.Null(missingUpdater.Data);

            // An entry with no file name or versions fails earlier, at parsing, and the reason
            // appears in the messages.
            var broken = manager.DownloadAndValidateManifest(WriteManifest("{\"Name\":\"EC2Config\"}"));
            Assert.False(broken.IsSuccessful);
            Assert.Contains("Failed to parse Manifest file", broken.AllMessages());
        }

        [Fact]
        public void PackageIsExtractedOnlyWhenItsSignatureIsValid()
        {
            // A one-entry archive holding "agent.txt" with the text "agent".
            var zip = Path.Combine(Path.GetTempPath(), "package-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var archive = ZipFile.Create(zip))
            {
                archive.BeginUpdate();
                archive.Add(new FrameworkTests.StringDataSource("agent"), "agent.txt");
                archive.CommitUpdate();
            }
            var destination = zip + ".extracted";
            var security = new SecurityService();
            var validating = new ExternalResourceManager(new Artifact(LogFactory.GetLogger(typeof(EC2UpdateTests))),
                security, new ConfigManager { EnableCertificateValidation = true });

            // With Valid still false, the certificate check refuses the package and nothing is
            // extracted.
            var refused = validating.DownloadPackageAndValidCertificate(new Uri(zip).AbsoluteUri, destination, null);
            Assert.Equal(UpdateErrorCode.ErrorInvalidCertificate, refused.ErrorCodes.Single());
            Assert.False(File.Exists(Path.Combine(destination, "agent.txt")));

            // The same archive and destination pass once the check succeeds, and the entry is
            // extracted with its text.
            security.Valid = true;
            Assert.True(validating.DownloadPackageAndValidCertificate(new Uri(zip).AbsoluteUri, destination, null).IsSuccessful);
            Assert.Equal("agent", File.ReadAllText(Path.Combine(destination, "agent.txt")));
        }

        [Fact]
        public void LatestVersionComparesVersionsNotText()
        {
            var detail = JsonConvert.DeserializeObject<UpdateDetail>(Package);
            Assert.Equal(new Version(4, 10, 2), detail.LatestVersion.Version);
            // The Latest argument resolves to the highest version, and an explicit "4.9.10" picks
            // that entry's checksum "a".
            Assert.Equal(new Version(4, 10, 2), detail.UpdateTargetVersion(UpdateArgs.Latest));
            Assert.Equal("a", detail.GetDownloadFileHash(detail.UpdateTargetVersion("4.9.10")));
            Assert.Equal("https://h/m/EC2Config/4.10.2/EC2Config.zip",
                detail.GetDownloadFilePath("{ManifestPathRoot}{PackageName}/{PacakgeVersion}/{FileName}",
                    detail.LatestVersion.Version, "https://h/m/manifest.json", "r"));
            // A version absent from the list has no checksum to return and throws.
            Assert.Throws<InvalidDataException>(() => detail.GetDownloadFileHash(new Version(1, 0)));
        }
    }
}
