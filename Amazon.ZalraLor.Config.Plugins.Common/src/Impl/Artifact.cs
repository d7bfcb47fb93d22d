/*
 * Fetches a remote artifact into a local directory, and offers small file helpers used around it.
 * Download sorts the URI into a UNC share, S3 or plain HTTP(S), then takes a cached engine for
 * that kind. It wraps the call in up to three attempts and falls back from S3 to HTTP(S) on an S3
 * service error. Once the file is in place, an optional SHA-256 check runs. A mismatch deletes the
 * file and surfaces as an ArgumentException. The return value reports whether the engine wrote
 * fresh content or left an unchanged file.
 */
namespace Amazon.ZalraLor.Config.Plugins.Common.Impl {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography;
    using System.Threading;

    using Amazon.ZalraLor.Config.Contracts;
    using Amazon.ZalraLor.Config.Impl;
    using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
    using Amazon.S3;
    using ICSharpCode.SharpZipLib.Zip;

    public class Artifact : IArtifact {
        private enum DownloadType {
            HttpHttps = 0,
            S3 = 1,
            FileShare = 2
        }

        /// <summary>
        /// Total number of attempts for a failing download. Only a WebException leads to another
        /// attempt.
        /// </summary>
        private const int MaxRetries = 3;

        /// <summary>
        /// Pause in milliseconds between attempts, handed to Thread.Sleep.
        /// </summary>
        private const int RetryDelay = 5000;

        private readonly ILogger log;

        /// <summary>
        /// Holds one engine per download type, created on first use and reused by later downloads
        /// through this instance.
        /// </summary>
        private readonly IDictionary<DownloadType, IDownloadEngine> downloadEngines =
            new Dictionary<DownloadType, IDownloadEngine>();

        public Artifact(ILogger log) {
            Guard.AgainstNull(log, "Log cannot be null");
            this.log = log;
        }

        public bool Download(string source, string destDirectory, out string filename) {
            // A null hash makes VerifySha256Hash return at once, so no hash check is done.
            return this.Download(source, destDirectory, null, out filename);
        }

        public bool Download(string source, string destDirectory, string sourceHash, out string filename) {
            
            this.log.Info(string.Format("Downloading from {0} to {1}", source, destDirectory));
            Guard.AgainstEmptyOrWhiteSpace(source);
            Guard.AgainstEmptyOrWhiteSpace(destDirectory);

            Uri sourceUri;

            try {
                // A malformed source is logged and the Uri constructor's exception is rethrown, so
                // callers see the parse error rather than a false result.
                sourceUri = new Uri(source);
            }
            catch (Exception e) {
                this.log.ErrorFormat("Invalid Uri {0}, Error Message {1} ", source, e.ToString());
                filename = string.Empty;
                throw;
            }


            // A local, non-UNC file is used where it is. Nothing is copied to destDirectory,
            // filename is set to the local path, and true is returned.
            if (sourceUri.IsFile && !sourceUri.IsUnc) {
                this.log.Debug("source is a local file, skipping download.");
                filename = sourceUri.LocalPath;
                return true;
            }

            // Runs only for remote sources. CreateDirectory does nothing if the directory already
            // exists.
            Directory.CreateDirectory(destDirectory);
            var isUpdated = false;
            filename = string.Empty;

            var downloadType = this.ResolveDownloadType(sourceUri);
            this.log.InfoFormat("Download Type: {0}", downloadType);
            var copyStart = DateTime.UtcNow;

            // Each pass ends in one of three ways: it succeeds and reaches the break, it retries
            // after a WebException, or it leaves through a rethrown exception. A WebException on
            // the third attempt is replaced by a new WebException that carries the source and the
            // last message.
            for (var attempt = 1; attempt <= MaxRetries; attempt++) {
                try {
                    try {
                        var result = this.ResolveDownloadEngine(downloadType)
                            .DownloadFile(sourceUri, destDirectory, this.log);
                        this.log.InfoFormat("Download completed: {0}", result.FileDest);
                        isUpdated = result.IsUpdated;
                        filename = result.FileDest;
                    }
                    catch (Exception e) {
                        // To account for incorrect buckets being provided
                        // try HttpHttps if S3 download fails because incorrect bucket name or bucket doesnt exists.
                        if (e is AmazonS3Exception || e is Amazon.Runtime.AmazonServiceException) {
                            this.log.InfoFormat(
                                "Tried to download as S3 but got exception message {0}, will try through http(s)",
                                e.Message);
                            // downloadType is overwritten here, so any later attempt goes straight
                            // to the HTTP(S) engine. Exceptions other than the two S3 types are
                            // rethrown and end the loop without a retry.
                            downloadType = DownloadType.HttpHttps;
                            var result = this.ResolveDownloadEngine(downloadType)
                                .DownloadFile(sourceUri, destDirectory, this.log);
                            isUpdated = result.IsUpdated;
                            filename = result.FileDest;
                        }
                        else
                            throw;
                    }

                    // Runs after whichever engine produced the file. A null or empty hash skips
                    // the check.
                    this.VerifySha256Hash(sourceUri.ToString(), filename, sourceHash);
                    this.log.DebugFormat("Downloaded file hash matched with expected hash.");
                }
                catch (WebException e) {
                    if (attempt >= MaxRetries) {
                        this.log.ErrorFormat("Reached maximum number of retries to download msi src {0}. ", source);
                        throw new WebException(
                            string.Format(
                                "Download failed for file {0} with exception message {1}",
                                source,
                                e.Message));
                    }

                    this.log.InfoFormat("Download failed with exception: {0}. Will retry", e.Message);
                    Thread.Sleep(RetryDelay);
                    continue;
                }
                catch (ArgumentException) {
                    // A hash mismatch from VerifySha256Hash lands here. The downloaded file is
                    // deleted before rethrowing, so the rejected file does not stay in
                    // destDirectory.
                    File.Delete(filename);
                    throw;
                }

                // Reached only after a download and hash check that both succeeded.
                break;
            }

            var elapsed = DateTime.UtcNow.Subtract(copyStart);

            // isUpdated comes from the engine's DownloadResult. When an engine reports the file as
            // unchanged, this is false even though filename points at a usable file.
            if (isUpdated)
                this.log.Info(
                    string.Format(
                        "Sucessfully downloaded file from {0} to {1} in {2} seconds",
                        source,
                        filename,
                        elapsed.TotalSeconds));
            else
                this.log.Info(string.Format("Skipped downloading unchanged file from {0} to {1}", source, filename));
            return isUpdated;
        }

        /// <summary>
        /// The type is chosen from the URI's shape alone. A UNC path maps to FileShare. Any host
        /// containing "s3" in any case maps to S3, for example bucket.s3.amazonaws.com. Everything
        /// else maps to HttpHttps.
        /// </summary>
        private DownloadType ResolveDownloadType(Uri sourceUri) {
            if (sourceUri.IsUnc)
                return DownloadType.FileShare;

            if (sourceUri.Host.IndexOf("s3", 0, StringComparison.CurrentCultureIgnoreCase) >= 0)
                return DownloadType.S3;

            return DownloadType.HttpHttps;
        }

        /// <summary>
        /// Adds the engine for a type the first time it is requested, then returns the cached
        /// instance on later calls.
        /// </summary>
        private IDownloadEngine ResolveDownloadEngine(DownloadType downloadType) {
            if (!this.downloadEngines.ContainsKey(downloadType))
                switch (downloadType) {
                    case DownloadType.HttpHttps:
                        this.downloadEngines.Add(downloadType, new HttpHttpsDownload());
                        break;
                    case DownloadType.S3:
                        this.downloadEngines.Add(downloadType, new S3Download());
                        break;
                    case DownloadType.FileShare:
                        this.downloadEngines.Add(downloadType, new UncDownload());
                        break;
                }

            return this.downloadEngines[downloadType];
        }

        public void WriteText(string path, string contents) {
            // Both checks run before anything is written. File.WriteAllText replaces an existing
            // file.
            Guard.AgainstEmpty(path, "path cannot be null or whitespace");
            Guard.AgainstEmpty(contents, "contents cannot be null or whitespace");
            File.WriteAllText(path, contents);
        }

        public bool DirectoryExists(string directory) {
            return Directory.Exists(directory);
        }

        public void CreateDirectory(string path) {
            Directory.CreateDirectory(path);
        }

        public bool IsZipFile(string zipFileName) {
            using (var zipFile = new ZipFile(zipFileName)) {
                // FindFirstError stops testing at the first bad entry; the ZipFile is disposed
                // afterwards.
                return zipFile.TestArchive(true, TestStrategy.FindFirstError, null);
            }
        }

        public void ExtractZipFile(string zipFileName, string extractDirectory) {
            var zipFile = new FastZip();
            zipFile.ExtractZip(zipFileName, extractDirectory, string.Empty);
        }

        /// <summary>
        /// Only a zero-length file is deleted. Its read-only flag is cleared first so Delete does
        /// not fail on it. Any error is logged at debug level and swallowed, so this method does
        /// not throw.
        /// </summary>
        public void DeleteFileIfEmpty(string filePath) {
            try {
                if (File.Exists(filePath)) {
                    FileInfo fileInfo = new FileInfo(filePath);
                    if (fileInfo.Length == 0) {
                        if (fileInfo.IsReadOnly) {
                            fileInfo.IsReadOnly = false;
                        }
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception ex) {
                this.log.Debug(string.Format("failed to delete file {0}", filePath), ex);
            }
        }

        private void VerifySha256Hash(string sourceUrl, string filename, string hashInHexFormat)
        {
            if (string.IsNullOrEmpty(hashInHexFormat))
            {
                return;
            }

            this.log.DebugFormat("verifying file hashes");
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (var sha = SHA256.Create())
                {
                    // BitConverter produces pairs like "AB-CD". Dashes are stripped from both
                    // sides and the comparison ignores case, so a supplied "ab-cd-..." matches a
                    // computed "ABCD...".
                    var fileHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(hashInHexFormat.Replace("-", ""), fileHash, StringComparison.OrdinalIgnoreCase))
                    {
                        this.log.ErrorFormat("Comparision of hashes failed for sourceUrl: {0}, Actual:{1}, Provided:{2}",
                            filename,
                            fileHash,
                            hashInHexFormat);
                        throw new ArgumentException(
                            string.Format("sourceUrl:{0} downloaded does not match SHA256 hash", sourceUrl));
                    }
                }
            }
        }
    }
}
