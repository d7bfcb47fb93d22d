namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces
{
    /// <summary>
    /// Download returns both a success flag and the local file name, so a caller can check either.
    /// </summary>
    public interface IResourceDownloader
    {
        /// <summary>
        /// Download the file from the given source to the destination path
        /// </summary>
        bool Download(string source, string destinationDirectory, string sourceHash, out string fileName);

        /// <summary>
        /// Extract files from a zip package
        /// </summary>
        void ExtractZipFile(string zipFileName, string extractDirectory);
    }
}
