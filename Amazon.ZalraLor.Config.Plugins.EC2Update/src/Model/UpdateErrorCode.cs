/*
 * Lists the error codes attached to failed ResultMessages and reported through
 * ReturnResult.ErrorCodes. Each member has an explicit number, so the values stay the same if
 * members are reordered.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public enum UpdateErrorCode
    {
        ErrorInvalidSourceVersion = 0,

        ErrorInvalidTargetVersion = 1,

        // Version can be upgraded only
        ErrorAttempToDowngrade = 2,

        ErrorInitializationFailed = 3,

        ErrorInvalidPackage = 4,

        ErrorPackageNotAccessible = 5,

        ErrorInvalidCertificate = 6,

        ErrorInvalidManifest = 7,

        ErrorInvalidManifestLocation = 8,

        ErrorUninstallFailed = 9,

        ErrorInstallFailed = 10,

        ErrorCannotStartService = 11,

        ErrorCannotStopService = 12,

        ErrorTimeout = 13,

        // Unexpected error
        ErrorUnexpected = 14,
    }
}
