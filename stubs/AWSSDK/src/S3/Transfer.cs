// Stand-in for the service SDK's transfer utility (Amazon.S3.Transfer): uploads to the local folder store, where
// an object is the file <store>/s3/<bucket>/<key> (see AmazonS3Client.ObjectPath).
using System;
using System.IO;

namespace Amazon.S3.Transfer
{
    public class TransferUtilityConfig
    {
        public TransferUtilityConfig()
        {
            ConcurrentServiceRequests = 10;
            MinSizeBeforePartUpload = 16 * 1024 * 1024;
        }

        public int ConcurrentServiceRequests { get; set; }

        public long MinSizeBeforePartUpload { get; set; }
    }

    public class TransferUtilityUploadDirectoryRequest
    {
        public TransferUtilityUploadDirectoryRequest()
        {
            SearchPattern = "*";
        }

        public string BucketName { get; set; }

        public string KeyPrefix { get; set; }

        public string Directory { get; set; }

        public SearchOption SearchOption { get; set; }

        public string SearchPattern { get; set; }

        public TimeSpan Timeout { get; set; }
    }

    public class TransferUtilityUploadRequest
    {
        public string BucketName { get; set; }

        public string Key { get; set; }

        public long PartSize { get; set; }

        public string FilePath { get; set; }

        public bool AutoCloseStream { get; set; }

        public TimeSpan Timeout { get; set; }
    }

    /// <summary>
    /// Uploads files, folders and streams as objects.
    /// </summary>
    public class TransferUtility : IDisposable
    {
        /// <summary>
        /// The client is ignored here, unlike the SDK's TransferUtility, which sends its uploads
        /// through it; every upload here is a local file copy.
        /// </summary>
        public TransferUtility(AmazonS3Client client, TransferUtilityConfig config)
        {
            Config = config;
        }

        public TransferUtilityConfig Config { get; private set; }

        /// <summary>
        /// Uploads every file of the folder that matches the pattern to <c>KeyPrefix/relative/path</c>.
        /// </summary>
        public void UploadDirectory(TransferUtilityUploadDirectoryRequest request)
        {
            if (!System.IO.Directory.Exists(request.Directory))
                throw new DirectoryNotFoundException("The directory " + request.Directory + " does not exist!");
            var root = Path.GetFullPath(request.Directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var file in System.IO.Directory.GetFiles(root, request.SearchPattern ?? "*", request.SearchOption))
            {
                var relative = Path.GetFullPath(file).Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                var prefix = (request.KeyPrefix ?? string.Empty).Trim('/');
                Copy(file, request.BucketName, prefix.Length == 0 ? relative : prefix + "/" + relative);
            }
        }

        /// <summary>
        /// PartSize and Timeout are ignored and the file is copied whole, whereas the SDK splits
        /// large files into multipart uploads.
        /// </summary>
        public void Upload(TransferUtilityUploadRequest request)
        {
            if (!File.Exists(request.FilePath))
                throw new FileNotFoundException("The file " + request.FilePath + " does not exist!", request.FilePath);
            Copy(request.FilePath, request.BucketName, request.Key);
        }

        public void Upload(Stream stream, string bucketName, string key)
        {
            using (var target = File.Create(AmazonS3Client.ObjectPath(bucketName, key)))
                stream.CopyTo(target);
        }

        private static void Copy(string file, string bucketName, string key)
        {
            File.Copy(file, AmazonS3Client.ObjectPath(bucketName, key), true);
        }

        public void Dispose()
        {
        }
    }
}
