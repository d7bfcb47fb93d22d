/*
 * Copies a file from a UNC path into a local folder and, on success, reports it as updated, since
 * no change check is made.
 */
using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;

using ILogger = Amazon.ZalraLor.Config.Contracts.ILogger;

namespace Amazon.ZalraLor.Config.Plugins.Common.Impl
{
    public class UncDownload
        : IDownloadEngine
    {
        public DownloadResult DownloadFile(Uri source,
            string destFolder,
            ILogger log)
        {
            // The name is "Download" plus the Uri's hash code with no extension, so equal Uris map
            // to one file that a repeat copy overwrites.
            var destinationFilePath = Path.Combine(
                destFolder,
                "Download" + source.GetHashCode().ToString(CultureInfo.InvariantCulture));
            try
            {
                log.InfoFormat("Current user is: {0}", WindowsIdentity.GetCurrent().Name);
                File.Copy(source.LocalPath, destinationFilePath, true);
            }
            catch (Exception)
            {
                log.ErrorFormat("Cannot copy file for the UNC location {0}", source.LocalPath);
                // The original copy error is rethrown after logging.
                throw;
            }
                        
            log.InfoFormat(
                "Downloaded as UNC file : {0} to {1}",
                source,
                destinationFilePath);
            return DownloadResult.Updated(destinationFilePath);
        }
    }
}
