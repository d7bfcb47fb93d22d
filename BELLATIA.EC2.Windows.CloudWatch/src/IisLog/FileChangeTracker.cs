/*
 * Collects the full paths of files created or written in one directory, so a poller can fetch only
 * those changed since its last call. StartTracking builds a FileSystemWatcher on
 * DirectoryPathToMonitor whose Created and Changed events add paths to a shared name cache, and
 * GetNewOrChangedFiles drains that cache; the path must be set before StartTracking.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.IisLog
{
    using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// File Change Tracker that keeps track of modified/created file names  
    /// </summary>
    public class FileChangeTracker : IFileChangeTracker
    {
        private ModifiedFileNameCache _fileNameCache;

        public FileChangeTracker()
        {
            _fileNameCache = new ModifiedFileNameCache();
        }

        public void StartTracking()
        {
            TrackFileChange();
        }

        public IEnumerable<string> GetNewOrChangedFiles()
        {
            return _fileNameCache.ReturnAndClearCache();
        }

        private void TrackFileChange()
        {
            FileSystemWatcher watcher = new FileSystemWatcher(DirectoryPathToMonitor);

            // LastWrite makes appends raise Changed; repeated events for one file leave a single
            // entry, since the cache stores names in a set.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.Created += new FileSystemEventHandler(OnChanged);

            watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            _fileNameCache.AddFileName(e.FullPath);
        }

        public string DirectoryPathToMonitor { get; set; }
    }
}
