/*
 * Fetches the update manifest and package files from outside the machine and checks them. Each
 * call returns a ReturnResult, and the manifest call carries the parsed UpdateManifest as its
 * Data.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces
{
    using Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model;

    public interface IExternalResourceManager
    {
        ReturnResult<UpdateManifest> DownloadAndValidateManifest(string source);

        ReturnResult DownloadPackageAndValidCertificate(string source, string destination, string sourceHash);

        ReturnResult ValidateManifestFile(UpdateManifest updateInfo);
    }
}
