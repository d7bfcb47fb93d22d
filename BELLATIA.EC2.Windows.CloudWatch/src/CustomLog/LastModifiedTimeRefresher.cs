/*
 * Polls a folder forever: every five minutes it lists the folder's files (all of them, or those
 * matching a filter) and reads each file's access-control information. The first exception from
 * listing or reading ends the polling and is logged as a warning.
 */
using System;
using System.Threading;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Properties;
using System.IO;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    /// <summary>
    /// The class implements <see cref="ILastModifiedTimeRefresher"/>.
    /// </summary>
    public class LastModifiedTimeRefresher : ILastModifiedTimeRefresher
    {
        private ILogger _logger;
        private const int RefreshIntervalInMinutes = 5;

        /// <summary>
        /// Create a LastModifiedTimeRefresher instance.
        /// </summary>
        /// <param name="logger">Logger for refresher to do logging</param>
        public LastModifiedTimeRefresher(ILogger logger)
        {
            // A logger is required because it is the only way a polling failure is reported.
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            _logger = logger;
        }

        /// <summary>
        /// This method implements ILastModifiedTimeRefresher.RefreshLastModifiedTimeInFolder() method.
        /// </summary>
        /// <param name="folderPath">Folder to refresh</param>
        /// <param name="filter">File name filter</param>
        public void RefreshLastModifiedTimeInFolder(string folderPath, string filter)
        {
            try
            {
                // The only way out of this loop is an exception, so the call blocks its thread for
                // as long as the folder stays readable.
                while (true)
                {
                    DirectoryInfo directory = new DirectoryInfo(folderPath);
                    FileInfo[] files;

                    // A null or empty filter lists every file; otherwise GetFiles applies it as a
                    // search pattern such as "*.log".
                    if (string.IsNullOrEmpty(filter))
                    {
                        files = directory.GetFiles();
                    }
                    else
                    {
                        files = directory.GetFiles(filter);
                    }

                    foreach (FileInfo file in files)
                    {
                        file.GetAccessControl();
                    }

                    Thread.Sleep(TimeSpan.FromMinutes(RefreshIntervalInMinutes));
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(Resources.RefreshMonitoringFolderFailedMessage, e.Message);
            }
        }
    }
}
