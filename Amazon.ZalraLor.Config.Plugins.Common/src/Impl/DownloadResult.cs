/*
 * Carries an engine's outcome back to Artifact.Download: the local path of the file and whether
 * this call wrote fresh content. Instances are built through the two factory methods.
 */
namespace Amazon.ZalraLor.Config.Plugins.Common.Impl
{
    public class DownloadResult
    {
        public string FileDest { get; set; }

        public bool IsUpdated { get; set; }

        public static DownloadResult UnChanged(string fileDest)
        {
            return new DownloadResult
            {
                FileDest = fileDest,
                IsUpdated = false
            };
        }

        public static DownloadResult Updated(string fileDest)
        {
            return new DownloadResult
            {
                FileDest = fileDest,
                IsUpdated = true
            };
        }
    }
}
