/*
 * Deletes, backs up, restores and cleans up files or directories given by path, with backup and
 * restore reporting success.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces
{
    public interface IFileSystemService
    {
        void Delete(string target);

        bool Backup(string source, string target);

        bool Backup(string source);

        bool Restore(string source);

        void CleanUp(string target);
    }
}
