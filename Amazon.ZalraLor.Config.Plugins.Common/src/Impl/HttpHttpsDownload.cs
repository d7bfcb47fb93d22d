/*
 * Downloads an HTTP(S) resource into a fixed file per URI and keeps the server's ETag beside it. A
 * later call can then send a conditional request and report the file as unchanged on a 304. Other
 * failures remove both files.
 */
namespace Amazon.ZalraLor.Config.Plugins.Common.Impl
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;

    using Amazon.ZalraLor.Config.Contracts;
    using Amazon.ZalraLor.Config.Plugins.Common.Contracts;

    public class HttpHttpsDownload : IDownloadEngine
    {
        private const int BufferSize = 1024;

        public DownloadResult DownloadFile(Uri source, string destFolder, ILogger log)
        {
            // The name comes from the Uri's hash code, so the same Uri value maps to the same
            // Download file and .etag file. The conditional request depends on that pairing.
            var dest = Path.Combine(destFolder, "Download" + source.GetHashCode().ToString(CultureInfo.InvariantCulture));
            var eTagFile = dest + ".etag";

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(source);

            // conditional get only if file exists and we have a eTag
            if (File.Exists(eTagFile) && File.Exists(dest))
            {
                // Both files must exist. An ETag without its file would bring a 304 with nothing
                // on disk to return.
                var eTag = File.ReadAllText(eTagFile);
                httpWebRequest.Headers.Add("If-None-Match", eTag);
            }

            try
            {
                var response = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var responseStream = response.GetResponseStream())
                {
                    // The ETag is saved before the body is copied. If the copy then fails with an
                    // IOException, the handler below deletes both files, so a saved tag never
                    // pairs with a partial file.
                    var eTag = response.GetResponseHeader("ETag");
                    if (!String.IsNullOrEmpty(eTag))
                    {
                        File.WriteAllText(eTagFile, eTag);
                    }

                    using (var fileStream = File.Create(dest))
                    {
                        // Read will return the number of bytes read
                        // responseStream.Read will block until it reads at least one byte.
                        var buffer = new byte[BufferSize];
                        var current = responseStream.Read(buffer, 0, BufferSize);
                        while (current > 0)
                        {
                            fileStream.Write(buffer, 0, current);
                            current = responseStream.Read(buffer, 0, BufferSize);
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    var httpException = (HttpWebResponse)ex.Response;
                    // HttpWebRequest reports 304 Not Modified as a WebException with the response
                    // attached. This is the unchanged path, and the existing file is returned
                    // as-is.
                    if (httpException.StatusCode == HttpStatusCode.NotModified)
                    {
                        return DownloadResult.UnChanged(dest);
                    }
                }

                // Removing the ETag as well makes the next call unconditional.
                File.Delete(dest);
                File.Delete(eTagFile);
                throw;
            }
            catch (IOException)
            {
                File.Delete(dest);
                File.Delete(eTagFile);
                throw;
            }

            log.DebugFormat("Downloaded as http(s) file : {0} to {1}", source, dest);
            return DownloadResult.Updated(dest);
        }
    }
}
