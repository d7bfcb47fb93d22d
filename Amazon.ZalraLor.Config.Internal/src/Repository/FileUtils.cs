/*
 * File and folder helpers for plugin bundles. They move and copy files with overwrite, lock a
 * folder's ACL down to Administrators and LocalSystem, list plugin binaries, read text with
 * retries, and prune empty files and folders. All members are static and share only the logger and
 * the constants below.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    /// <summary>
    /// Static file helpers for plugin bundles. Most return false or log on failure instead of
    /// throwing; Delete, EnsureDirectoryExists, GetFiles, ReadAllText and SecureFolder let exceptions through.
    /// </summary>
    public class FileUtils
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof (FileUtils));
        /// <summary>
        /// ReadAllText retries at most this many times, so it makes up to four reads with about 1.5
        /// seconds of sleep in total.
        /// </summary>
        private const int MaxRetryAttempt = 3;

        /// <summary>
        /// Well-known SIDs are translated to account names at run time, so the rules still work
        /// where the group names are localized.
        /// </summary>
        private const string SidForUsers = "S-1-5-32-545";
        private const string SidForAdministrators = "S-1-5-32-544";
        private const string SidForLocalSystem = "S-1-5-18";

        /// <summary>
        /// Moves content from source to destination and will over-write the existing
        /// content of the destination.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>

        public static bool MoveAndOverWrite(string source, string destination)
        {
            // The guards sit outside the try block, so empty paths throw instead of returning
            // false.
            Guard.AgainstEmptyOrWhiteSpace(source, "source");
            Guard.AgainstEmptyOrWhiteSpace(destination, "destination");

            try
            {
                if(File.Exists(source))
                {
                    // Clearing attributes such as ReadOnly keeps the copy, delete or move from
                    // being refused.
                    File.SetAttributes(source, FileAttributes.Normal);

                    // File.Move on the .NET Framework cannot replace an existing file, so an
                    // existing destination is overwritten by copy and then the source is deleted.
                    if (File.Exists(destination))
                    {
                        File.SetAttributes(destination, FileAttributes.Normal);
                        File.Copy(source, destination, true);
                        File.Delete(source);
                        return true;                     
                    }
                    else
                    {
                        File.Move(source, destination);
                        return true;
                    }
                }
                else
                {
                    // A missing source leaves the destination untouched.
                    Log.Warn("Specifed file does not exist " + source);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to move file. ", ex);
                return false;
            }
        }

        /// <summary>
        /// Copies the Source to destination and over-write the destnation
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        public static bool Copy(string source, string destination)
        {
            Guard.AgainstEmptyOrWhiteSpace(source, "source");
            Guard.AgainstEmptyOrWhiteSpace(destination, "destination");
            try
            {
                if (File.Exists(source))
                {
                    // Unlike MoveAndOverWrite, attributes are not reset here, so a read-only
                    // destination makes the copy throw and the method return false.
                    File.Copy(source, destination, true);
                    return true;
                }
                else
                {
                    Log.Warn("Specifed file does not exist " + source);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to copy file.", ex);
                return false;
            }
        }

        /// <summary>
        /// Ensures the required path is available to put files.
        /// If not will create the path to it.
        /// </summary>
        /// <param name="directory"></param>
        public static void EnsureDirectoryExists(string directory)
        {
            Guard.AgainstEmptyOrWhiteSpace(directory, "directory");

            if (!Directory.Exists(directory))
            {
                // Also creates any missing parent folders.
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Secures the specified folder by ensuring the administrators and LocalSystem sids are set up. Resets any additional sids or removes inherited ACLs w/o additional aces.
        /// </summary>
        /// <param name="path">Folder to be secured</param>
        public static void SecureFolder(string path)
        {
            // Any failure after this point is logged and rethrown, so callers know the folder was
            // not secured.
            Guard.AgainstEmptyOrWhiteSpace(path);
            // The folder is created first, so a path that does not exist yet can still be secured.
            EnsureDirectoryExists(path);
            Log.DebugFormat("Logging ACLs before securing the path: {0}", path);

            // LogAclRules(string) swallows its own errors, so logging can never stop the securing
            // step.
            LogAclRules(path);
            Log.DebugFormat("Securing the path:{0}", path);
            try
            {
                var info = new DirectoryInfo(path);
                var dirSecurity = info.GetAccessControl();

                // Used only for the log count; the rules that are actually removed are read again
                // after inheritance is cut.
                var rulesToBeclear = dirSecurity.GetAccessRules(true, true, typeof(NTAccount));
                Log.DebugFormat("Count of rules before removing inheritance : {0}", rulesToBeclear.Count);

                //No inheritance from parent 
                dirSecurity.SetAccessRuleProtection(true, false);
                // Protection was turned on without keeping inherited entries, so those entries are
                // dropped and only explicit rules remain in this count.
                Log.DebugFormat("Count of rules after removing inheritance : {0}", dirSecurity.GetAccessRules(true, true, typeof(NTAccount)).Count);
                Log.Debug("Acl rules after removing inheritance");
                LogAclRules(dirSecurity.GetAccessRules(true, true, typeof(NTAccount)));

                //Cleanup everything to ensure the acls set on the path are cleared and only administrators and system have access on it
                var rules = dirSecurity.GetAccessRules(true, true, typeof(NTAccount));
                // Removes every remaining explicit rule from the in-memory descriptor; nothing
                // reaches the disk until SetAccessControl.
                if (rules.Count > 0)
                {
                    foreach (FileSystemAccessRule rule in rules)
                    {
                        dirSecurity.RemoveAccessRule(rule);
                    }
                }
                Log.DebugFormat("Count of rules after removing inheritance & cleaning up older acls : {0}", dirSecurity.GetAccessRules(true, true, typeof(NTAccount)).Count);
                Log.DebugFormat("Acl rules after removing inheritance & cleaning up older acls.");
                LogAclRules(dirSecurity.GetAccessRules(true, true, typeof(NTAccount)));

                // Translated to NTAccount to match the identity type used when the rules are read.
                var administratorsIdentity = new SecurityIdentifier(SidForAdministrators).Translate(typeof(NTAccount));
                var systemAccessIdentitiy = new SecurityIdentifier(SidForLocalSystem).Translate(typeof(NTAccount));

                // The first pair has no inheritance flags, so it applies only to the folder
                // itself.
                var administratorsRule = new FileSystemAccessRule(administratorsIdentity, FileSystemRights.FullControl,
                    AccessControlType.Allow);
                var systemAccessRule = new FileSystemAccessRule(systemAccessIdentitiy, FileSystemRights.FullControl,
                    AccessControlType.Allow);
                dirSecurity.AddAccessRule(administratorsRule);
                dirSecurity.AddAccessRule(systemAccessRule);

                // InheritOnly with container and object inheritance covers subfolders and files
                // but not the folder itself; with the first pair, both accounts get full control
                // of the whole tree.
                administratorsRule = new FileSystemAccessRule(administratorsIdentity, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly,
                    AccessControlType.Allow);
                systemAccessRule = new FileSystemAccessRule(systemAccessIdentitiy, FileSystemRights.FullControl,
                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly,
                    AccessControlType.Allow);

                dirSecurity.AddAccessRule(administratorsRule);
                dirSecurity.AddAccessRule(systemAccessRule);

                // The only write to disk, so an exception earlier leaves the folder's ACL
                // unchanged.
                info.SetAccessControl(dirSecurity);

            }
            catch (Exception e)
            {
                // Only the message is logged here; the rethrow keeps the full exception for the
                // caller.
                Log.ErrorFormat("Encountered an unexpected error while securing the path. Details:Message{0}", e.Message);
                throw;
            }
            // Reached only on success, since the catch block rethrows.
            Log.DebugFormat("Logging Acls after securing path: {0}", path);
            LogAclRules(path);
        }

        /// <summary>
        /// Numbers rules from 1 and prints any rule that is not Allow as deny.
        /// </summary>
        private static void LogAclRules(AuthorizationRuleCollection rules)
        {
            var ruleNumber = 1;
            foreach (FileSystemAccessRule rule in rules)
            {
                Log.DebugFormat("{0} - Rule {1} {2} access to {3}", ruleNumber++,
                        (rule.AccessControlType == AccessControlType.Allow) ? "grants" : "deny",
                        rule.FileSystemRights,
                        rule.IdentityReference.ToString());

            }
        }
        /// <summary>
        /// Failures are logged without the exception and swallowed, because this output is
        /// diagnostic only.
        /// </summary>
        private static void LogAclRules(string path)
        {
            Guard.AgainstEmptyOrWhiteSpace(path);
            try
            {
                var info = new DirectoryInfo(path);
                var dirSecurity = info.GetAccessControl();
                Log.DebugFormat("ACL of path - {0}", path);
                LogAclRules(dirSecurity.GetAccessRules(true, true, typeof(NTAccount)));
            }
            catch (Exception)
            {
                Log.ErrorFormat("Encountered error while logging acls for path:{0}", path);
            }

        }

        public static void Delete(string filePath)
        {
            Guard.AgainstEmptyOrWhiteSpace(filePath, "filePath");
            Delete(new FileInfo(filePath));
        }

        /// <summary>
        /// A missing file is a silent no-op; attributes are reset first so read-only files can be
        /// deleted.
        /// </summary>
        public static void Delete(FileInfo fileInfo)
        {
            Guard.AgainstNull(fileInfo, "fileInfo");
            if (fileInfo.Exists)
            {
                fileInfo.Attributes = FileAttributes.Normal;
                fileInfo.Delete();
            }
        }

        /// <summary>
        /// Gets all the plugin files
        /// </summary>
        /// <param name="pluginDir"></param>
        /// <returns></returns>
        public static string[] GetFiles(string pluginDir)
        {
            // Top level only. Subfolders of the plugin directory are not searched. Programs count too: the
            // CloudWatch plug-in is one.
            return Directory.GetFiles(pluginDir, "*.dll").Concat(Directory.GetFiles(pluginDir, "*.exe")).ToArray();
        }

        /// <summary>
        /// Searches subfolders recursively and returns the oldest files first by creation time;
        /// extension is a search pattern such as *.json.
        /// </summary>
        public static FileInfo[] GetFiles(DirectoryInfo directoryInfo, string extension)
        {
            return directoryInfo.GetFiles(extension, SearchOption.AllDirectories).OrderBy(f => f.CreationTime).ToArray();
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are retried, with 500 ms between tries;
        /// any other exception, or a failure after three retries, is rethrown at once.
        /// </summary>
        public static string ReadAllText(string filePath)
        {
            string text;
            var attemptCount = 0;
            while (true)
            {
                try
                {
                    text = File.ReadAllText(filePath);
                }
                catch (Exception ex)
                {
                    Log.Debug("Failed to read contents of file.  ", ex);

                    // Retry internal win api errors. 
                    if (attemptCount >= MaxRetryAttempt || (!(ex is IOException) && !(ex is UnauthorizedAccessException)))
                        throw;
                    attemptCount++;
                    Thread.Sleep(TimeSpan.FromMilliseconds(500));
                    continue;
                }
                // Reached only after a successful read.
                break;
            }

            return text;
        }

        /// <summary>
        /// A path that exists as neither a file nor a folder does nothing; errors are logged at
        /// debug level and swallowed, so the cleanup may stop partway.
        /// </summary>
        public static void RemoveEmptyFilesOrFolders(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    RemoveEmptyFile(path);
                }
                else if (Directory.Exists(path))
                {
                    RemoveEmptyFolders(path);
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"failed to RemoveEmptyFilesOrFolders {path}", ex);
            }
        }

        /// <summary>
        /// Depth-first: files and subfolders are cleaned before the folder is checked, so
        /// a\b\empty.txt removes empty.txt, then b, then a in one pass, including the starting
        /// folder itself.
        /// </summary>
        private static void RemoveEmptyFolders(string targetDirectory)
        {
            if (!Directory.Exists(targetDirectory))
                return;

            var files = Directory.GetFiles(targetDirectory);
            foreach (var file in files)
            {
                RemoveEmptyFile(file);
            }

            var directories = Directory.GetDirectories(targetDirectory);
            foreach(var directory in directories)
            {
                RemoveEmptyFolders(directory);
            }

            // Delete empty folders
            if (Directory.GetFiles(targetDirectory).Length == 0 && Directory.GetDirectories(targetDirectory).Length == 0)
            {
                // The non-recursive delete runs only after both listings came back empty.
                Directory.Delete(targetDirectory, false);
            }
        }

        /// <summary>
        /// Deletes a file that has length zero or holds only whitespace; the read-only flag is
        /// cleared before the check, so it stays cleared on files that are kept.
        /// </summary>
        private static void RemoveEmptyFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var info = new FileInfo(path);
                    if (info.IsReadOnly)
                    {
                        info.IsReadOnly = false; // resetting as we will delete or re-write anyway.
                    }

                    if (info.Length == 0)
                    {
                        info.Delete();
                    }
                    else if (string.IsNullOrEmpty(File.ReadAllText(path).Trim()))
                    {
                        // Whitespace-only content such as a few spaces and a line break trims to
                        // empty; the whole file is read to decide this.
                        info.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                // Per-file errors are swallowed, so one locked file does not stop the folder walk.
                Log.Debug($"failed to delete file {path}", ex);
            }
        }
    }
}
