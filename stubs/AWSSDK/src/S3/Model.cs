// Stand-in for the service SDK's object store model (Amazon.S3.Model, Amazon.S3.Util).
using System;
using System.IO;
using Amazon.Runtime;

namespace Amazon.S3.Model
{
    public class GetObjectRequest : AmazonWebServiceRequest
    {
        public string BucketName { get; set; }

        public string Key { get; set; }

        public string EtagToNotMatch { get; set; }
    }

    public class GetObjectResponse : AmazonWebServiceResponse, IDisposable
    {
        private readonly string path;

        internal GetObjectResponse(string path, string etag)
        {
            this.path = path;
            ETag = etag;
        }

        public string ETag { get; private set; }

        public void WriteResponseStreamToFile(string filePath)
        {
            var folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.Copy(path, filePath, true);
        }

        /// <summary>
        /// Disposing does nothing here. The SDK's GetObjectResponse holds an open response stream
        /// and disposes it, while this one copies the stored file instead.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Amazon.S3.Util
{
    /// <summary>
    /// The bucket and key of an object store address: <c>https://bucket.s3.amazonaws.com/key</c>,
    /// <c>https://s3[-.]region.amazonaws.com/bucket/key</c> or <c>s3://bucket/key</c>.
    /// </summary>
    public class AmazonS3Uri
    {
        public AmazonS3Uri(Uri uri)
        {
            var host = uri.Host.ToLowerInvariant();
            var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
            if (uri.Scheme == "s3")
            {
                Bucket = uri.Host;
                Key = path;
            }
            else if (host.StartsWith("s3.") || host.StartsWith("s3-") || host == "s3.amazonaws.com")
            {
                var slash = path.IndexOf('/');
                Bucket = slash < 0 ? path : path.Substring(0, slash);
                Key = slash < 0 ? string.Empty : path.Substring(slash + 1);
            }
            else if (host.Contains(".s3.") || host.Contains(".s3-"))
            {
                Bucket = uri.Host.Substring(0, host.IndexOf(".s3", StringComparison.Ordinal));
                Key = path;
            }
            else
            {
                throw new ArgumentException("Invalid S3 URI - hostname does not appear to be a valid S3 endpoint", "uri");
            }
            if (!host.EndsWith(".amazonaws.com") && uri.Scheme != "s3")
                throw new ArgumentException("Invalid S3 URI - hostname does not appear to be a valid S3 endpoint", "uri");
        }

        public string Bucket { get; private set; }

        public string Key { get; private set; }
    }
}
