/*
 * Keeps a queue of full paths of files in one folder that have been written to, for a consumer
 * that reads them in order. StartWatching seeds the queue with files written after a given time,
 * then attaches a FileSystemWatcher whose Created and Changed events add more paths. A path
 * already queued is not added again. The consumer peeks the head and removes it only when done.
 * Every peek, remove or start also starts a new low-priority background thread running the
 * last-modified-time refresher on the folder, but only if the previous thread has finished.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public class LatestModifiedFileWatcher : ILatestModifiedFileWatcher
    {
        private string _folderPath;
        /// <summary>
        /// Empty means no filter; SetFilterToMonitor keeps this value when given a null or empty
        /// argument.
        /// </summary>
        private string _filter = string.Empty;
        /// <summary>
        /// Holds each path at most once and is shared by the event handlers and the consumer; adds
        /// and removals take _queueLock.
        /// </summary>
        private Queue<string> _latestModifiedFiles;
        private object _queueLock;
        private ILastModifiedTimeRefresher _lastModifiedTimeRefresher;

        /// <summary>
        /// Holds the last refresher thread, so a new one is started only when it is null or has
        /// ended.
        /// </summary>
        private Thread refreshTaskThread;
        private ILogger _logger;

        public LatestModifiedFileWatcher(ILogger logger, ILastModifiedTimeRefresher lastModifiedTimeRefresher)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (lastModifiedTimeRefresher == null)
            {
                throw new ArgumentNullException("lastModifiedTimeRefresher");
            }

            this._logger = logger;
            this._lastModifiedTimeRefresher = lastModifiedTimeRefresher;
            this._latestModifiedFiles = new Queue<string>();
            this._queueLock = new object();
        }
        public void SetFolderPathToMonitor(string folderPath)
        {
            if (folderPath == null)
            {
                throw new ArgumentNullException("folderPath");
            }

            this._folderPath = folderPath;            
        }

        public void SetFilterToMonitor(string filter)
        {
            if (!string.IsNullOrEmpty(filter))
            {
                this._filter = filter;
            }       
        }

        /// <summary>
        /// Returns null for an empty queue; otherwise the head stays queued until
        /// RemoveAlreadyReadFileFromQueue is called.
        /// </summary>
        public string PeekFileFromLatestModifiedFileQueue()
        {
            StartRefreshLastModifiedTimeInFolder();

            if (_latestModifiedFiles.Count == 0)
            {
                return null;
            }

            return _latestModifiedFiles.Peek();
        }

        public void RemoveAlreadyReadFileFromQueue(string fileName)
        {
            StartRefreshLastModifiedTimeInFolder();

            lock (_queueLock)
            {
                // Only the head may be removed, matching the consumer's peek-then-remove order.
                // Any other name throws ArgumentException, and an empty queue makes Peek throw
                // InvalidOperationException.
                if (_latestModifiedFiles.Peek() == fileName)
                {
                    _latestModifiedFiles.Dequeue();
                    _logger.LogDebugging("Removing file {0} from queue.", fileName);
                }
                else
                {
                    throw new ArgumentException(string.Format(
                        "fileName {0} is not the correct file when comparing with file watcher", fileName));
                }
            }
        }

        /// <summary>
        /// Returns false when the folder is missing or when scanning or setup throws, so the caller
        /// can try again later. Each successful call sets up a new FileSystemWatcher.
        /// </summary>
        public bool StartWatching(DateTimeOffset previousTimestamp)
        {
            try
            {
                if (!Directory.Exists(_folderPath))
                {
                    _logger.LogDebugging("Directory {0} not exist, skip watching", _folderPath);
                    return false;
                }

                StartRefreshLastModifiedTimeInFolder();
                // Scanning before the watcher is enabled seeds the queue with files that changed
                // while nothing was watching.
                ScanAndUpdate(previousTimestamp);
                _logger.LogDebugging("SetupFileTrack");
                FileSystemWatcher watcher = SetupFileTrack();
                watcher.EnableRaisingEvents = true;

                return true;

            }
            catch (Exception e)
            {
                _logger.LogError(Resources.ScanFolderFailedMessage, e.Message);
                return false;
            }
        }

        private FileSystemWatcher SetupFileTrack()
        {
            // Create a new FileSystemWatcher and set its properties.
            FileSystemWatcher watcher = new FileSystemWatcher(_folderPath);
            // Because LastAccess is in the filter, changes to a file's access time can also raise
            // Changed.
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess;

            watcher.Created += new FileSystemEventHandler(OnChanged);
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            watcher.Filter = _filter;
            return watcher;
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            _logger.LogDebugging("Onchanged {0} with {1}", e.ChangeType, e.FullPath);
            if (string.IsNullOrEmpty(e.Name))
            {
                // When the file is deleted, it is okay to trigger here.
                _logger.LogDebugging("The changed file name is null.");
                return;
            }
            EnqueueQualifiedFileName(e.FullPath);
        }

        private void EnqueueQualifiedFileName(string fileName)
        {
            _logger.LogDebugging("Enqueue qualified file name: {0}", fileName);
            lock (_queueLock)
            {
                // Contains checks the whole queue, so repeated events for a file that is still
                // pending leave a single entry.
                if (!_latestModifiedFiles.Contains(fileName))
                {
                    _latestModifiedFiles.Enqueue(fileName);
                }
            }
        }

        private void ScanAndUpdate(DateTimeOffset timestamp)
        {
            _logger.LogDebugging("ScanAndUpdate");
            if (string.IsNullOrEmpty(_folderPath))
            {
                // Thrown when the folder path was never set; StartWatching catches it and returns
                // false.
                throw new NullReferenceException("_folderPath is null");
            }

            try
            {
                FileInfo[] filesInDirectory;
                if (string.IsNullOrEmpty(_filter))
                {
                    DirectoryInfo directory = new DirectoryInfo(_folderPath);
                    filesInDirectory = directory.GetFiles();
                }
                else
                {
                    DirectoryInfo directory = new DirectoryInfo(_folderPath);
                    filesInDirectory = directory.GetFiles(_filter);
                }

                foreach (var currentFile in filesInDirectory)
                {
                    // The comparison is strict, so a file last written exactly at the timestamp is
                    // not queued.
                    if (currentFile.LastWriteTimeUtc > timestamp.UtcDateTime)
                    {
                        _logger.LogDebugging("File found from ScanAndUpdate {0}", currentFile.FullName);
                        EnqueueQualifiedFileName(currentFile.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                // Scan errors are only logged, so StartWatching still goes on to set up the
                // watcher and return true.
                _logger.LogWarning(Resources.ScanAndUpdateFailedMessage, _folderPath, e.Message);
            }
        }

        private void StartRefreshLastModifiedTimeInFolder()
        {
            // The refresher runs on its own thread because it works on the whole folder; at most
            // one such thread runs at a time.
            if (refreshTaskThread == null || !refreshTaskThread.IsAlive)
            {
                refreshTaskThread = new Thread(new ThreadStart(()=> 
                {
                    _lastModifiedTimeRefresher.RefreshLastModifiedTimeInFolder(_folderPath, _filter);
                }))
                {
                    Priority = ThreadPriority.Lowest,
                    IsBackground = true
                };

                refreshTaskThread.Start();
            }
        }
    }
}
