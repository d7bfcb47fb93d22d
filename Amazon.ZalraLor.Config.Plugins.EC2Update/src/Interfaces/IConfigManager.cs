/*
 * Describes the settings that the update components read: where the manifest lives, how many
 * install records to keep, and the local directories, file paths and package names they work with.
 * It also holds whether certificates are validated and which region the instance is in. Only the
 * manifest location, history count and region can be set.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces
{
    public interface IConfigManager
    {
        string ManifestLocation { get; set; }

        int MaxNumberOfInstallHistory { get; set; }

        string EC2ConfigUpdaterDirectory { get; }

        string EC2ConfigUpdaterFilePath { get; }

        string UpdateContextFilePath { get; }

        string UpdatesDownloadDirectory { get; }

        string EC2ConfigPackage { get; }

        string EC2ConfigUpdaterPackage { get; }

        bool EnableCertificateValidation { get; }

        string InstanceRegion { get; set; }
    }
}
