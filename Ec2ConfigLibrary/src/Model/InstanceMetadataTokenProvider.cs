using System;
using System.Configuration;
using System.IO;
using System.Net;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// Gets session tokens from the instance metadata service. The service's base address comes from the
    /// app setting <c>MetadataBaseAddress</c>.
    /// </summary>
    public class InstanceMetadataTokenProvider
    {
        private const string DefaultMetadataBaseAddress = "http://169.254.169.254/latest/";
        private const int TokenTtlSeconds = 21600;

        private readonly object lockObject = new object();
        private string token;
        private DateTime tokenExpiry = DateTime.MinValue;

        /// <summary>
        /// Gets the base address of the instance metadata service.
        /// </summary>
        public static Uri MetadataBaseAddress
        {
            get { return new Uri(ConfigurationManager.AppSettings["MetadataBaseAddress"] ?? DefaultMetadataBaseAddress); }
        }

        /// <summary>
        /// Gets a session token for metadata requests, reusing it until it is about to expire.
        /// </summary>
        /// <returns>The token, or null when the service gives none.</returns>
        public string GetSessionToken()
        {
            lock (lockObject)
            {
                if (token != null && DateTime.UtcNow < tokenExpiry)
                    return token;

                try
                {
                    var request = (HttpWebRequest) WebRequest.Create(new Uri(MetadataBaseAddress, "api/token"));
                    request.Method = "PUT";
                    request.Proxy = null;
                    request.Timeout = 5000;
                    request.Headers.Add("X-bellatia-ec2-metadata-token-ttl-seconds", TokenTtlSeconds.ToString());
                    request.ContentLength = 0;
                    using (var response = (HttpWebResponse) request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        token = reader.ReadToEnd();
                        tokenExpiry = DateTime.UtcNow.AddSeconds(TokenTtlSeconds - 60);
                    }
                }
                catch (WebException)
                {
                    token = null;
                }
                return token;
            }
        }
    }
}
