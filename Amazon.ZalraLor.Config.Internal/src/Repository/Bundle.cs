/*
 * Wraps a bundle state DTO and derives the bundle's working paths from its name and version. For
 * example, name Foo and version 1.2 give the key Foo\1.2, the install path
 * BundlesDirectory\Foo\1.2, and the StageFile DownloadsDirectory\Foo\1.2\Plugin.zip. StageFile
 * sits under the download directory, not under StageDirectory.
 */
using System;
using System.IO;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    internal class Bundle : IBundle
    {
        /// <summary>
        /// Instantiates the installed bundle
        /// </summary>
        /// <param name="bundleStateDto"></param>
        public Bundle(BundleStateDto bundleStateDto)
        {
            // Used for bundles that are already installed, so SourceUrl and Extension stay null.
            BundleStateDto = bundleStateDto;
        }

        /// <summary>
        /// Instantiates the bundle from the desired bundle
        /// </summary>
        /// <param name="bundleConfigDto"></param>
        public Bundle(BundleConfigDto bundleConfigDto)
        {
            BundleStateDto = bundleConfigDto.ToBundleStateDto();
            SourceUrl = bundleConfigDto.Source;
            Extension = bundleConfigDto.Extension;
        }
        public string Action { get; set; }
        public BundleStateDto BundleStateDto { get; set; }
        public string BundleType { get; set; }
        public string ConfigurationFile { get; set; }
        public string DownloadDirectory { get { return Path.Combine(Constants.Instance.BundesDownloadsDirectory, Key); } }
        public string Extension { get; set; }
        public Guid Id { get; set; }
        public string InstallDirectory { get { return Path.Combine(Constants.Instance.BundlesDirectory, Key); } }
        public string Key { get { return Path.Combine(BundleStateDto.Name, BundleStateDto.Version.ToString()); } }
        public string Name { get { return BundleStateDto.Name; } }
        public string SourceUrl { get; set; }
        public string StageDirectory { get { return Path.Combine(Constants.Instance.BundlesStagingDirectory, Key); } }
        public string StageFile { get { return Path.Combine(DownloadDirectory, "Plugin.zip"); } } // We should be dealing with zip only
        /// <summary>
        /// Writes through to the wrapped DTO, so anyone holding that DTO sees the new state.
        /// </summary>
        public BundleStateEnum State { get { return BundleStateDto.State; } set { BundleStateDto.State = value; } }
        public Version Version { get { return BundleStateDto.Version; } }

        public override string ToString()
        {
            return string.Format("plugin :: name: {0}, version:{1}, currentState:{2}", Name, Version, State);
        }
    }
}
