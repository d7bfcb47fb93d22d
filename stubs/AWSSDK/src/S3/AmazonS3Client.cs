// Stand-in for the service SDK's object store client (Amazon.S3): an object is the file
// <store>/s3/<bucket>/<key> of the local folder store.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Amazon.Runtime;
using Amazon.S3.Model;

namespace Amazon.S3
{
    public class AmazonS3Config : ClientConfig
    {
    }

    /// <summary>
    /// An error of the object store.
    /// </summary>
    public class AmazonS3Exception : AmazonServiceException
    {
        public AmazonS3Exception(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, ErrorType.Sender, errorCode, Guid.NewGuid().ToString(), statusCode)
        {
        }
    }

    public class AmazonS3Client : IDisposable
    {
        public AmazonS3Client(AmazonS3Config config)
        {
            Config = config;
        }

        public AmazonS3Config Config { get; private set; }

        /// <summary>
        /// Gets the file that holds an object.
        /// </summary>
        internal static string ObjectPath(string bucketName, string key)
        {
            var parts = new[] { "s3", bucketName }.Concat(key.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            return LocalStore.PathOf(parts);
        }

        /// <summary>
        /// Gets the ETag of a file: its quoted MD5 in hex.
        /// </summary>
        internal static string ETagOf(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return "\"" + BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() + "\"";
            }
        }

        public GetObjectResponse GetObject(GetObjectRequest request)
        {
            var path = ObjectPath(request.BucketName, request.Key);
            if (!File.Exists(path))
                throw new AmazonS3Exception("The specified key does not exist.", "NoSuchKey", HttpStatusCode.NotFound);

            var etag = ETagOf(path);
            if (!string.IsNullOrEmpty(request.EtagToNotMatch) && request.EtagToNotMatch == etag)
                throw new AmazonS3Exception("Not Modified", "NotModified", HttpStatusCode.NotModified);

            return new GetObjectResponse(path, etag);
        }

        public void Dispose()
        {
        }
    }
}
