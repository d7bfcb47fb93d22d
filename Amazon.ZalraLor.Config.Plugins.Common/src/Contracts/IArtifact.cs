/*
 * Declares the file operations used to fetch artifacts into a directory, write text, create
 * directories and unpack zip archives; one Download overload also takes a source hash.
 */
namespace Amazon.ZalraLor.Config.Plugins.Common.Contracts
{
    public interface IArtifact
    {
        bool Download(string source, string destDirectory, out string filename);

        bool Download(string source, string destDirectory, string sourceHash, out string filename);

        void WriteText(string path, string contents);

        bool DirectoryExists(string directory);

        void CreateDirectory(string path);

        bool IsZipFile(string zipFileName);

        void ExtractZipFile(string zipFileName, string extractDirectory);

        void DeleteFileIfEmpty(string filePath);
    }
}
