/*
 * Uploads log files and directories to S3 and checks write access to a bucket prefix. Each public
 * method runs its work on a task tied to the shared hard-stop token and waits up to fifteen
 * minutes. It returns an error message that stays empty on success, because exceptions from the S3
 * calls are caught and turned into that message. Every call builds a fresh S3 client, whose region
 * lookup may itself make an HTTP request, plus a transfer utility with five concurrent requests
 * and multipart uploads above 16 MB.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Logs;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace Amazon.ZalraLor.Config.Internal.Logs
{
    internal class LogsUpload : ILogsUpload
    {
        private readonly string region;
        /// <summary>
        /// Serves both as the per-request S3 timeout and as the caller's wait limit: 15 minutes
        /// becomes 900,000 ms after Convert.ToInt32.
        /// </summary>
        private readonly TimeSpan uploadTimeOutTimeSpan = TimeSpan.FromMinutes(15);
        private readonly ILogger log = LogFactory.GetLogger(typeof (LogsUpload));
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes. Smaller files go up in one request; larger ones go
        /// up in 8 MB parts, so a 40 MB file is sent as five parts.
        /// </summary>
        private const int MinSizeBytesBeforePartUpload = 16 * 1024 * 1024;
        private const int NumberOfUploadThreads = 5;
        private const int PartSizeForUpload = 8 * 1024 * 1024;
        private readonly S3BucketRegionLoader regionLoader = new S3BucketRegionLoader();

        public LogsUpload(string region)
        {
            this.region = region;
        }

        public string UploadDirectory(string bucket, string key, string directoryPath)
        {
            // Captured by the lambda and written only in the catch block, so it is empty unless
            // the upload threw.
            string uploadMessage = string.Empty;
            var result = Task.Factory.StartNew(() =>
            {
                log.InfoFormat("Uploading logs directory from {0} to s3:/{1}/{2}", directoryPath, bucket, key);
                try
                {
                    using (var client = CreateAmazonS3Client(bucket))
                    using (
                        var fileTransferUtility = new TransferUtility(client, CreateTransferUtilityConfig()))
                    {
                        var uploadDirectoryRequest = new TransferUtilityUploadDirectoryRequest
                        {
                            BucketName = bucket,
                            KeyPrefix = key,
                            Directory = directoryPath,
                            SearchOption = SearchOption.AllDirectories,
                            Timeout = uploadTimeOutTimeSpan,
                            SearchPattern = "*.txt"
                        };
                        fileTransferUtility.UploadDirectory(uploadDirectoryRequest);
                    }
                }
                catch (Exception ex)
                {
                    uploadMessage =
                        string.Format("Failed to upload logs from directory {0} to s3://{1}/{2}. ErrorType:{3}, ErrorMessage:{4}",
                            directoryPath, bucket, key, ex.GetType(), ex.Message);
                    log.Warn(uploadMessage, ex);
                }
            }, FrameworkEvents.HardStopCancellationToken);
            // Throws OperationCanceledException once the hard-stop token is cancelled. If the 15
            // minutes pass first, Wait returns false and the message is returned as it stands,
            // usually empty, while the task may still be running.
            result.Wait(Convert.ToInt32(uploadTimeOutTimeSpan.TotalMilliseconds), FrameworkEvents.HardStopCancellationToken);
            return uploadMessage;
        }

        public string UploadFile(string bucket, string key, string filepath)
        {
            string uploadMessage = string.Empty;
            var result = Task.Factory.StartNew(() =>
            {
                log.InfoFormat("Uploading log file from {0} to s3:/{1}/{2}", filepath, bucket, key);
                try
                {
                    using (var client = CreateAmazonS3Client(bucket))
                    using (var fileTransferUtility = new TransferUtility(client, CreateTransferUtilityConfig()))
                    {
                        var fileTransferUtilityRequest = new TransferUtilityUploadRequest
                        {
                            BucketName = bucket,
                            Key = key,
                            PartSize = PartSizeForUpload,// preferred size: 8 MB
                            FilePath = filepath,
                            AutoCloseStream = true,
                            Timeout = uploadTimeOutTimeSpan
                        };

                        fileTransferUtility.Upload(fileTransferUtilityRequest);
                    }
                }
                catch (Exception ex)
                {
                    uploadMessage =
                        string.Format("Failed to upload logs from file {0} to s3://{1}/{2}. ErrorType:{3}, ErrorMessage:{4}",
                            filepath, bucket, key, ex.GetType(), ex.Message);
                    log.Warn(uploadMessage);
                }
            }, FrameworkEvents.HardStopCancellationToken);
            result.Wait(Convert.ToInt32(uploadTimeOutTimeSpan.TotalMilliseconds), FrameworkEvents.HardStopCancellationToken);
            return uploadMessage;
        }

        public string ValidateAccess(string bucket, string key)
        {
            string uploadErrorMessage = string.Empty;
            var result = Task.Factory.StartNew(() =>
            {
                log.DebugFormat("validating access to s3:/{0}/{1}", bucket, key);
                try
                {
                    using (var client = CreateAmazonS3Client(bucket))
                    using (var fileTransferUtility = new TransferUtility(client, CreateTransferUtilityConfig()))
                    {
                        // The body is the current UTC time in ISO 8601 form. For key "logs", each
                        // probe overwrites "logs/ssmaccesstest.txt" with a new timestamp.
                        using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(DateTime.UtcNow.ToIso8601String())))
                        {
                            fileTransferUtility.Upload(stream, bucket, key + "/ssmaccesstest.txt");
                        }
                    }
                }
                catch (Exception ex)
                {
                    uploadErrorMessage =
                        string.Format("warning: Unable to access s3://{0}/{1}. errorType:{2}, errorMessage:{3}",
                            bucket, key, ex.GetType(), ex.Message);
                    // Logged only at debug level; callers learn of the failure from the returned
                    // string.
                    log.Debug(uploadErrorMessage);
                }
            }, FrameworkEvents.HardStopCancellationToken);
            result.Wait(Convert.ToInt32(uploadTimeOutTimeSpan.TotalMilliseconds), FrameworkEvents.HardStopCancellationToken);
            return uploadErrorMessage;
        }

        internal AmazonS3Client CreateAmazonS3Client(string bucket)
        {
            // MaxErrorRetry = 3 lets the SDK retry a failing request up to three more times.
            var s3Config = new AmazonS3Config {MaxErrorRetry = 3};

            RegionEndpoint region = regionLoader.GetRegion(bucket);
            // When GetRegion returns null, the client keeps the SDK's default region resolution.
            if (region != null)
            {
                log.DebugFormat("Bucket {0} region end point is {1}", bucket, region);
                s3Config.RegionEndpoint = region;
            }
            var client = new AmazonS3Client(s3Config);
            return client;
        }

        private TransferUtilityConfig CreateTransferUtilityConfig()
        {
            return new TransferUtilityConfig
            {
                ConcurrentServiceRequests = NumberOfUploadThreads,
                MinSizeBeforePartUpload = MinSizeBytesBeforePartUpload
            };
        }
    }
}
