/*
 * Reads IIS log files in a directory and turns each record newer than a component's stored
 * timestamp into IisLogData. The first Read call scans the directory for files written after that
 * timestamp, then starts the file change tracker; later calls read only the files the tracker
 * reported since the previous call. Within a file, a #Fields directive decides whether records
 * start with a date and time, and after each file the newest kept timestamp is saved back to the
 * timestamp tracker.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.IisLog
{
    using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class IisLogReaderHelper : IIisLogReaderHelper
    {
        private ILogger _logger;
        /// <summary>
        /// Set by the latest #Fields directive and kept across files and calls, so records before
        /// any #Fields line in a file follow the directive seen last.
        /// </summary>
        private bool _hasTimeStamp = false;
        private IFileChangeTracker _fileChangeTracker;
        /// <summary>
        /// Cleared only after the scan and StartTracking both succeed; if the scan throws, for
        /// example on a missing directory, the next Read repeats the first-time path.
        /// </summary>
        private bool _isFirstTimeReadLogs = true;

        /// <summary>
        /// Constructor initializing the references of utility services.
        /// </summary>
        /// <param name="logger">The logger reference.</param>
        /// <param name="fileChangeTracker">The tracker which records new or changed files in the log directory.</param>
        public IisLogReaderHelper(ILogger logger, IFileChangeTracker fileChangeTracker)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (fileChangeTracker == null)
            {
                throw new ArgumentNullException("fileChangeTracker");
            }

            _logger = logger;
            _fileChangeTracker = fileChangeTracker;
        }

        /// <summary>
        /// Returns the kept records of all qualifying files, oldest file first, or null when the
        /// directory is missing, access is denied or a path is too long. A per-file error of a
        /// listed kind is logged and only that file is skipped.
        /// </summary>
        public IEnumerable<ILogData> Read(string logDirectoryPath, string componentId, ITimestampTracker timestampTracker)
        {
            _logger.LogDebugging("IIS Debugging: IIS Log Directory {0}", logDirectoryPath);
            List<ILogData> logData = new List<ILogData>();
            try
            {
                IEnumerable<FileInfo> qualifiedIisLogFiles;
                if (_isFirstTimeReadLogs)
                {
                    _logger.LogDebugging("First Time Called");
                    qualifiedIisLogFiles = FilterExistingLogFiles(logDirectoryPath, componentId, timestampTracker);

                    // Must be set before StartTracking, which builds its watcher from this path.
                    _fileChangeTracker.DirectoryPathToMonitor = logDirectoryPath;
                    _fileChangeTracker.StartTracking();

                    _isFirstTimeReadLogs = false;
                }
                else
                {
                    // ToArray drains the cache once and fixes the list, which is enumerated three
                    // times below; oldest first keeps the saved timestamp advancing file by file.
                    qualifiedIisLogFiles = _fileChangeTracker.GetNewOrChangedFiles().Select(fileName => new FileInfo(fileName)).OrderBy(f => f.LastWriteTime).ToArray();
                }

                _logger.LogDebugging("QualifiedFiles count: {0}", qualifiedIisLogFiles.Count());
                foreach (FileInfo file in qualifiedIisLogFiles)
                {
                    _logger.LogDebugging("Qualified Files: {0}", file.FullName);
                }

                foreach (FileInfo file in qualifiedIisLogFiles)
                {
                    try
                    {
                        // Each call rereads the stored timestamp, so a later file in this loop
                        // skips records not newer than those taken from earlier files.
                        IEnumerable<ILogData> filteredLogData = ReadLogsFromFile(logDirectoryPath, file.FullName, componentId, timestampTracker);
                        logData.AddRange(filteredLogData);
                    }
                    catch (ArgumentNullException e)
                    {
                        _logger.LogError("IIS log Folder path is null: {0}", e.Message);
                    }
                    catch (ArgumentException e)
                    {
                        // Also reached by ArgumentOutOfRangeException from GetTimestamp; none of
                        // that file's records are kept and its timestamp is not saved.
                        _logger.LogError("Path {0} is a zero-length string, contains only white space,or contains one or more invalid characters as defined by System.IO.Path.InvalidPathChars. {1}", file.FullName, e.Message);
                    }
                    catch (FileNotFoundException e)
                    {
                        _logger.LogError("IIs log file {0} could not be found: {1}", file.FullName, e.Message);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        _logger.LogError("The caller does not have the required permission: {0}", e.Message);
                    }
                    catch (PathTooLongException e)
                    {
                        _logger.LogError("The file name {0} exceed the system-defined maximum length.For example, on Windows-based platforms, paths must be less than 248 characters and file names must be less than 260 characters: {1}", file.FullName, e.Message);
                    }
                    catch (FormatException e)
                    {
                        // Raised by Convert.ToInt32 when a date or time field is not numeric.
                        _logger.LogError("IIS log file {0} holds a malformed record: {1}", file.FullName, e.Message);
                    }
                    catch (Exception e)
                    {
                        // Rethrown to the outer handlers, so a DirectoryNotFoundException from one
                        // file makes the whole call return null, without the records gathered from
                        // earlier files.
                        _logger.LogError("Exception occurred: {0}", e.Message);
                        throw;
                    }
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.LogError("IIs log directory could not be found. {0}", ex.Message);
                return null;
            }
            catch (OutOfMemoryException e)
            {
                _logger.LogError("Not enough memory. {0}", e.Message);
                throw e;
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError("The caller does not have the required permission. {0}", ex.Message);
                return null;
            }
            catch (PathTooLongException ex)
            {
                _logger.LogError("The specified path, file name, or both exceed the system-defined maximum length.For example, on Windows-based platforms, paths must be less than 248 characters and file names must be less than 260 characters. {0}", ex.Message);
                return null;
            }
            catch (Exception e)
            {
                _logger.LogError("Unknown Exception: {0}", e.Message);
                throw;
            }

            return logData;
        }

        private IEnumerable<FileInfo> FilterExistingLogFiles(string logDirectoryPath, string componentId, ITimestampTracker timestampTracker)
        {
            IList<FileInfo> qualifiedIisLogFiles = new List<FileInfo>();

            // A missing directory throws DirectoryNotFoundException here, which Read turns into a
            // null result.
            List<FileInfo> files = new DirectoryInfo(logDirectoryPath).GetFiles().OrderBy(f => f.LastWriteTime).ToList();

            DateTimeOffset timestampForLastLogInNewIisLogFiles = timestampTracker.GetLastTimestamp(componentId);
            foreach (FileInfo file in files)
            {
                // The zero offset lets the UTC write time compare directly with the stored
                // timestamp; a file last written at exactly that instant is skipped.
                if (new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.FromHours(0)) > timestampForLastLogInNewIisLogFiles)
                {
                    qualifiedIisLogFiles.Add(file);
                }
            }

            return qualifiedIisLogFiles;
        }

        private IEnumerable<ILogData> ReadLogsFromFile(string logDirectoryPath, string fileName, string componentId, ITimestampTracker timestampTracker)
        {
            _logger.LogDebugging("Currently reading file {0}", fileName);

            DateTimeOffset timestampForLastLog = timestampTracker.GetLastTimestamp(componentId);
            DateTimeOffset timestampForCurrentLog = DateTimeOffset.MinValue;
           
            List<ILogData> filteredLogData = new List<ILogData>();

            string line = null;
            // FileShare.ReadWrite allows opening a file that another process still has open for
            // writing.
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Configure for the static field verification

                        if (line.StartsWith("#"))
                        {
                            if (line.StartsWith("#Fields:"))
                            {
                                VerifyFieldsHasTimestamp(line);
                            }
                        }
                        else
                        {
                            // date time s-ip cs-method cs-uri-stem cs-uri-query s-port cs-username c-ip
                            // cs(User-Agent) cs(Referer) sc-status sc-substatus sc-win32-status time-taken

                            if (this._hasTimeStamp)
                            {
                                DateTimeOffset tempTimestamp = GetTimestamp(line);
                                // Strictly newer only: with 10:00:00 stored, a 10:00:00 record is
                                // dropped and a 10:00:05 record is kept.
                                if (tempTimestamp > timestampForLastLog)
                                {
                                    // Cuts the 19 characters of the date and time plus the
                                    // separator after them; a 20-character record gives an empty
                                    // message and a 19-character one throws here.
                                    string message = line.Substring(20);
                                    _logger.LogDebugging("Raw message: {0} : {1}", tempTimestamp, message);

                                    ILogData newLogData = new IisLogData(tempTimestamp, message);
                                    filteredLogData.Add(newLogData);
                                    // Keeps the maximum, not the last, so an out-of-order record
                                    // cannot lower the saved value.
                                    if (tempTimestamp > timestampForCurrentLog)
                                    {
                                        timestampForCurrentLog = tempTimestamp;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // MinValue means nothing was kept, so the stored timestamp is left alone; saving waits
            // until the whole file is read.
            if (timestampForCurrentLog != DateTimeOffset.MinValue && timestampForCurrentLog > timestampForLastLog)
            {
                timestampTracker.SetLastTimestamp(componentId, timestampForCurrentLog);
            }

            return filteredLogData;
        }

       

        private void VerifyFieldsHasTimestamp(string line)
        {
            // Only a directive listing date then time first counts, the layout that GetTimestamp
            // and the Substring(20) cut depend on.
            if (line.StartsWith("#Fields: date time"))
            {
                _hasTimeStamp = true;
            }
            else
            {
                _hasTimeStamp = false;
            }
        }

        private DateTimeOffset GetTimestamp(string line)
        {
            // Shorter lines cannot hold the date and time; the exception is handled per file by
            // the ArgumentException handler in Read.
            if (line.Length < 19)
            {
                throw new ArgumentOutOfRangeException("Invalid log record");
            }

            int year = Convert.ToInt32(line.Substring(0, 4));
            int month = Convert.ToInt32(line.Substring(5, 2));
            int day = Convert.ToInt32(line.Substring(8, 2));
            int hour = Convert.ToInt32(line.Substring(11, 2));
            int minute = Convert.ToInt32(line.Substring(14, 2));
            int second = Convert.ToInt32(line.Substring(17, 2));

            // Fields are taken as UTC; an impossible value such as month 13 makes this constructor
            // throw ArgumentOutOfRangeException.
            return new DateTimeOffset(year, month, day, hour, minute, second, 0, TimeSpan.Zero);
        }


    }
}
