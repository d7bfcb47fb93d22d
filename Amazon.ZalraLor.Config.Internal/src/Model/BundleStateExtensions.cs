using System.IO;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    public static class BundleStateExtensions
    {
        /// <summary>
        /// The folder a bundle is installed in, as <c>Bundle.InstallDirectory</c> gives it.
        /// </summary>
        public static string GetInstallDir(this BundleStateDto bundleStateDto)
        {
            return Path.Combine(Constants.Instance.BundlesDirectory, bundleStateDto.Key);
        }

        /// <summary>
        /// The state of a configured bundle before the repository is consulted: not present.
        /// </summary>
        public static BundleStateDto ToBundleStateDto(this BundleConfigDto bundleConfigDto)
        {
            return new BundleStateDto
            {
                Name = bundleConfigDto.Name,
                Version = bundleConfigDto.Version,
                State = BundleStateEnum.NotPresent
            };
        }
    }
}
