using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// Reads entries from the instance metadata service at <see cref="InstanceMetadataTokenProvider.MetadataBaseAddress"/>,
    /// sending a session token when the service gives one. Entries fetched once are kept for the
    /// life of the process (see <see cref="CacheMetadata"/>).
    /// </summary>
    public class InstanceMetaDataHndlr
    {
        private const int RequestTimeoutMs = 5000;

        /// <summary>
        /// Entries read once at start, which do not change while the instance runs.
        /// </summary>
        private static readonly string[] CachedEntries =
        {
            "meta-data/ami-id", "meta-data/instance-id", "meta-data/instance-type",
            "meta-data/placement/availability-zone", "meta-data/block-device-mapping/",
            "dynamic/instance-identity/document", "user-data"
        };

        private static readonly InstanceMetadataTokenProvider tokenProvider = new InstanceMetadataTokenProvider();
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        /// <summary>
        /// Gets one metadata entry.
        /// </summary>
        /// <param name="relativeUrl">Path below the base address, e.g. "meta-data/instance-id".</param>
        /// <param name="returnNullOnError">True: a missing entry or a failed call gives null. False: the error is thrown.</param>
        /// <returns>The entry's text.</returns>
        public string GetMetaData(string relativeUrl, bool returnNullOnError)
        {
            try
            {
                var request = (HttpWebRequest) WebRequest.Create(new Uri(InstanceMetadataTokenProvider.MetadataBaseAddress, relativeUrl));
                request.Proxy = null;
                request.Timeout = RequestTimeoutMs;
                var sessionToken = tokenProvider.GetSessionToken();
                if (sessionToken != null)
                    request.Headers.Add("X-bellatia-ec2-metadata-token", sessionToken);

                using (var response = (HttpWebResponse) request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception) when (returnNullOnError)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the entries that stay fixed for the instance's life, so later lookups need no call.
        /// </summary>
        public void CacheMetadata()
        {
            foreach (string entry in CachedEntries)
            {
                string value = GetMetaData(entry, true);
                if (value != null)
                    lock (cache) cache[entry] = value;
            }
        }

        /// <summary>
        /// Gets an entry from the cache, reading and caching it when it is not there yet.
        /// </summary>
        /// <returns>The entry, or null when the service does not give it.</returns>
        internal string GetCachedMetaData(string relativeUrl)
        {
            lock (cache)
            {
                string value;
                if (cache.TryGetValue(relativeUrl, out value))
                    return value;
            }
            string fetched = GetMetaData(relativeUrl, true);
            if (fetched != null)
                lock (cache) cache[relativeUrl] = fetched;
            return fetched;
        }
    }
}
