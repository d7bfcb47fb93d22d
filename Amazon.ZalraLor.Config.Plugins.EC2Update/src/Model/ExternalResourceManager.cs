/*
 * Fetches an update manifest and update packages through an injected downloader, then checks and
 * unpacks them. Both public paths first go through DownloadSource, which stores the file in a
 * shared local downloads folder and returns its path in a result object. The manifest path
 * deserializes that file with Json.NET and checks the required fields. The package path adds an
 * optional certificate check and then zip extraction. Each step merges its outcome into one
 * result, and a later step runs only while that result still reports success.
 */
using System;
using System.IO;
using System.Linq;
using Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces;
using Amazon.ZalraLor.Config.Plugins.EC2Update.Common;
using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public class ExternalResourceManager : IExternalResourceManager
    {
        /// <summary>
        /// This is a relative folder. DownloadSource appends it to the machine-wide common
        /// application data folder, so every download lands in the same place.
        /// </summary>
        private const string UpdateDownloadsDirectory = @"Amazon\Ec2Config\Downloads\Updates";
        private readonly ILogger log = LogFactory.GetLogger(typeof(ExternalResourceManager));
        /// <summary>
        /// The downloader does both the fetch and the zip extraction.
        /// </summary>
        private IArtifact resourceDownloader;
        private ISecurityService securityService;
        /// <summary>
        /// The config manager supplies the two package names the manifest must contain and the flag
        /// that turns certificate checks on.
        /// </summary>
        private IConfigManager configManager;

        public ExternalResourceManager(IArtifact resourceDownloader, ISecurityService securityService, IConfigManager configManager)
        {
            this.resourceDownloader = resourceDownloader;
            this.securityService = securityService;
            this.configManager = configManager;
        }

        /// <summary>
        /// Download the manifest file and also validate if it's valid.
        /// </summary>
        public ReturnResult<UpdateManifest> DownloadAndValidateManifest(string source)
        {
            var result = new ReturnResult<UpdateManifest>();

            // No hash is passed for the manifest, so DownloadSource forwards null as the expected
            // hash.
            var getManifestResult = DownloadSource(source);
            result.CombineWith(getManifestResult);
            if (result.IsSuccessful)
            {
                // On success, the result's Data holds the local path of the downloaded manifest.
                using (var manifestContent = File.OpenText(getManifestResult.Data))
                {
                    var jsonSerializer = new JsonSerializer();
                    try
                    {
                        // Deserialization errors and validation errors are both caught below and
                        // reported as an invalid manifest.
                        var manifest = (UpdateManifest)jsonSerializer.Deserialize(manifestContent, typeof(UpdateManifest));
                        result.CombineWith(ValidateManifestFile(manifest));
                        if (result.IsSuccessful)
                        {
                            // The manifest is exposed only when validation added no failure.
                            result.Data = manifest;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, ex, "Failed to parse Manifest file");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Validate the properties the Manifest file.
        /// </summary>
        public ReturnResult ValidateManifestFile(UpdateManifest updateInfo)
        {
            log.Info("Validating Manifest file");

            // Checks after the null guard do not return early. Several failures can build up in
            // one result, so the caller sees every problem at once.
            var result = new ReturnResult();
            if (updateInfo == null)
            {
                result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, "Update manifest cannot be null");
                return result;
            }

            if (String.IsNullOrEmpty(updateInfo.UriFormat))
            {
                result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, "Folder format cannot be null in the Manifest file");
            }

            // The package is matched by exact name against the configured EC2Config package name.
            // If names repeat, the first match is used.
            var updateDetail = updateInfo.Packages.FirstOrDefault(u => u.UpdateName == configManager.EC2ConfigPackage);
            if (updateDetail == null)
            {
                result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, "Cannot find the EC2Config Package information in the Manifest file");
            }
            else
            {
                // A null version list and an empty one are both rejected.
                if (updateDetail.AvailableVersions == null || updateDetail.AvailableVersions.Count == 0)
                {
                    result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, "At least one available version is required for the Agent update");
                }
                if (String.IsNullOrEmpty(updateDetail.FileName))
                {
                    result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, "File name cannot be empty in the Manifest file");
                }
                if (String.IsNullOrEmpty(updateDetail.UpdateName))
                {
                    result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, "Package name cannot be empty in the Manifest file");
                }
            }

            // Always check the updater is present
            var updaterDetail = updateInfo.Packages.FirstOrDefault(u => u.UpdateName == configManager.EC2ConfigUpdaterPackage);
            if (updaterDetail == null)
            {
                result.FailFormat(UpdateErrorCode.ErrorInvalidManifest, "Cannot find the updater information in the Manifest file");
            }

            return result;
        }

        /// <summary>
        /// Download package from the source, validate its digital signature when certificate validation is
        /// enabled, and extract it to the destination
        /// </summary>
        public ReturnResult DownloadPackageAndValidCertificate(string source, string destination, string sourceHash)
        {
            // Here the caller's hash is passed to the downloader along with the source.
            var downloadResult = DownloadSource(source, sourceHash);
            // The signature is checked only on a file that downloaded successfully, and only when
            // the configuration enables it.
            if (downloadResult.IsSuccessful && configManager.EnableCertificateValidation)
            {
                downloadResult.CombineWith(securityService.ValidateCertificate(downloadResult.Data));
            }

            // This check also stops extraction when certificate validation failed.
            if (downloadResult.IsSuccessful)
            {
                downloadResult.CombineWith(UnzipPackage(downloadResult.Data, destination));
            }

            // The download result has collected the certificate and unzip outcomes, so it reports
            // the whole operation.
            return downloadResult;
        }

        /// <summary>
        /// Unzip the package to the target path
        /// </summary>
        private ReturnResult UnzipPackage(string fileName, string destination)
        {
            log.InfoFormat("Unzip package file {0} to {1}", fileName, destination);
            var result = new ReturnResult();
            try
            {
                // Any exception from extraction becomes an ErrorInvalidPackage failure instead of
                // reaching the caller.
                resourceDownloader.ExtractZipFile(fileName, destination);

            }
            catch (Exception ex)
            {
                result.FailFormat(UpdateErrorCode.ErrorInvalidPackage, ex, "Failed to extract zip file to {0}", destination);
            }

            return result;
        }

        /// <summary>
        /// Download the source file from the give location to a local path
        /// </summary>
        private ReturnResult<string> DownloadSource(string source, string sourceHash = null)
        {
            string fileName;
            // Path.Combine joins the common application data path with the relative downloads
            // folder.
            var localDownloadsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), UpdateDownloadsDirectory);

            var result = new ReturnResult<string>();
            try
            {
                resourceDownloader.Download(source, localDownloadsDirectory, sourceHash, out fileName);
                // A download that returns no file name counts as failure even without an
                // exception.
                if (string.IsNullOrEmpty(fileName))
                {
                    result.FailFormat(UpdateErrorCode.ErrorPackageNotAccessible, "Failed to download {0}", source);
                }
                else
                {
                    result.InfoFormat("Successfully downloaded {0}", source);
                    result.Data = fileName;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported with the same error code as an empty file name, so
                // callers handle both cases the same way.
                result.FailFormat(UpdateErrorCode.ErrorPackageNotAccessible, ex, "Failed to download {0}", source);
            }

            return result;
        }
    }
}
