/*
 * Contract for fetching a Uri into a local folder, implemented by S3Download and UncDownload.
 */
using System;

using ILogger = Amazon.ZalraLor.Config.Contracts.ILogger;

namespace Amazon.ZalraLor.Config.Plugins.Common.Contracts
{
    using Amazon.ZalraLor.Config.Plugins.Common.Impl;

    public interface IDownloadEngine
    {
        DownloadResult DownloadFile(Uri source, string destFolder, ILogger log);
    }
}
