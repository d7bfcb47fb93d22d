using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace Amazon.ZalraLor.Config.Plugins.Common.Impl
{
    using System.Linq;

    using Amazon.ZalraLor.Config.Internal.Model;
    using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
    using Amazon.Runtime;
    using Amazon.S3;
    using Amazon.S3.Model;
    using Amazon.S3.Util;

    using ILogger = Amazon.ZalraLor.Config.Contracts.ILogger;

    /// <summary>
    /// Download Helper for S3
    /// </summary>
    public class S3Download : IDownloadEngine
    {
        /// <summary>
        /// Downloads a file from the <paramref name="source"/> path and puts the file into the
        /// <paramref name="destFolder"/>
        /// </summary>
        /// <param name="source">Path to file. only supports https scheme</param>
        /// <param name="destFolder">Folder to write the file to</param>
        /// <param name="log">logger for this call</param>
        /// <returns>Result indicates whether the remote file was updated</returns>
        /// <exception cref="AmazonS3Exception">Access Denied error if IAM Role missing GetObject permissions</exception>
        public DownloadResult DownloadFile(Uri source, string destFolder, ILogger log)
        {
            // AmazonS3Uri parses the bucket and key out of the URI and throws if the URI is not an
            // S3 address.
            var s3Source = new AmazonS3Uri(source);
            var configObj = new AmazonS3Config();
            // The file name combines the URI hash with the key's file name, so repeated downloads
            // of one source reuse the same path. Different sources can collide if their hashes
            // match.
            var destinationFilePath = Path.Combine(
                destFolder,
                "Download" + source.GetHashCode().ToString(CultureInfo.InvariantCulture) +
                Path.GetFileName(s3Source.Key));
            var etagFilePath = destinationFilePath + ".etag";
           
            var region = Constants.Instance.InstanceRegion();

            // Regions in the special list get their own regional endpoint; all others use the
            // global S3 endpoint.
            if (Constants.Instance.SpecialRegions.Contains(region))
            {
                configObj.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
            }
            else
            {
                configObj.ServiceURL = "https://s3.amazonaws.com";
            }

            using (var s3Client = new AmazonS3Client(configObj))
            {
                var request = new GetObjectRequest();

                // If the etag file exists and the destination file, 
                // the requested Etag must not match the remote file etag
                if (File.Exists(etagFilePath) && File.Exists(destinationFilePath))
                {
                    var etag = File.ReadAllText(etagFilePath);
                    request.EtagToNotMatch = etag;
                }

                request.BucketName = s3Source.Bucket;
                request.Key = s3Source.Key;

                try
                {
                    using (var response = s3Client.GetObject(request))
                    {
                        // The ETag is written only after the body is complete, so a failed body write
                        // leaves no ETag for a partial file. The error path deletes both files only for S3
                        // exceptions.
                        File.Delete(etagFilePath);
                        response.WriteResponseStreamToFile(destinationFilePath);

                        // It is normal to have no etag returned, better to create no etag file
                        // than have it empty or null
                        if (!string.IsNullOrEmpty(response.ETag))
                        {
                            File.WriteAllText(etagFilePath, response.ETag); // never null or empty string
                        }
                    }

                }
                catch (AmazonS3Exception e)
                {
                    //Handle condition where etag has not changed and reused file.
                    if (e.StatusCode == HttpStatusCode.NotModified)
                    {
                        // A 304 reply means the local copy still matches, and it is returned
                        // unchanged.
                        return DownloadResult.UnChanged(destinationFilePath);
                    }
                    File.Delete(destinationFilePath);
                    File.Delete(etagFilePath);

                    throw;
                }

                log.DebugFormat("Download as S3 file : {0} to {1}",
                    source,
                    destinationFilePath);                

                return DownloadResult.Updated(destinationFilePath);
            }
        }
    }
}
