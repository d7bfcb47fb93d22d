/*
 * Checks the digital signature of a file and reports the outcome as a ReturnResult.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces
{
    using Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model;

    public interface ISecurityService
    {
        /// <summary>
        /// Validate digital signature
        /// </summary>
        ReturnResult ValidateCertificate(string source);
    }
}
