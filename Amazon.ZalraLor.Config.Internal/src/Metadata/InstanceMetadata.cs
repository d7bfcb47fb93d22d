/*
 * Resolves instance identity values: the host machine id from the registry, and the region and
 * instance id from app config overrides, falling back to the instance metadata HTTP service.
 * InstanceId and InstanceRegion call GetMetadataWithRetry, which loops over GetMetadata.
 * GetMetadata builds the absolute URI from the fixed prefix, attaches a session token from a
 * provider shared by every instance, and returns the response body. A resolved region or id is
 * kept in a field, so later reads skip both config and network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;
using Ec2ConfigLibrary.Model;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Metadata
{
    internal class InstanceMetadata : IInstanceMetadata
    {
        internal readonly Uri InstanceMetadataUriPrefix = InstanceMetadataTokenProvider.MetadataBaseAddress;
        private readonly ILogger log = LogFactory.GetLogger(typeof(InstanceMetadata));
        /// <summary>
        /// Static, so every InstanceMetadata object asks the same provider for session tokens.
        /// </summary>
        private static InstanceMetadataTokenProvider tokenProvider = new InstanceMetadataTokenProvider();
        private const string OverrideInstanceIdAppkey = "OverrideInstanceId";
        /// <summary>
        /// Caches the instance id. It stays empty until a non-empty value is found, so a failed
        /// lookup is retried on the next read.
        /// </summary>
        private volatile string instanceId;
        private string instanceRegion;

        public string HostMachineId
        {
            get
            {
                // When the key is missing, OpenSubKey returns null and the machine name is used
                // instead.
                using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // The machine name is the default only when ProductId is absent. The `as
                    // string` cast gives null if the value exists but is not a string.
                    return registryKey != null
                               ? registryKey.GetValue("ProductId", Environment.MachineName) as string
                               : Environment.MachineName;
                }
            }
        }

        public string InstanceRegion
        {
            get
            {
                // Only a non-empty cached region short-circuits, so an empty override leads to the
                // metadata lookup.
                if (string.IsNullOrEmpty(this.instanceRegion))
                {
                    try
                    {
                        // A missing key or a null value makes this throw. The catch logs at debug
                        // level and leaves the field empty, so the metadata fallback runs.
                        instanceRegion = Constants.AppConfigData["OverrideInstanceRegion"].Trim();
                    }
                    catch (Exception)
                    {
                        log.Debug("failed to read override instance region from appconfig");
                    }

                    if (string.IsNullOrEmpty(instanceRegion))
                    {
                        // Three attempts with a five second pause between them. A total failure
                        // surfaces as HttpException from GetMetadataWithRetry.
                        string document = GetMetadataWithRetry("dynamic/instance-identity/document", 3,
                            TimeSpan.FromSeconds(5.0));
                        Dictionary<string, object> properties = JsonConvert.DeserializeObject<Dictionary<string, object>>(document);
                        // The identity document must be a JSON object with a "region" key.
                        // Otherwise ConfigurationErrorsException is thrown and nothing is cached.
                        if (properties.ContainsKey("region"))
                        {
                            this.instanceRegion = properties["region"].ToString();
                        }
                        else
                        {
                            throw new System.Configuration.ConfigurationErrorsException(
                                "Couldn't fetch instance region either from metadata or from appconfig");
                        }
                    }
                }

                return this.instanceRegion;
            }
        }

        public string InstanceId
        {
            get
            {
                if (string.IsNullOrEmpty(instanceId))
                {
                    try
                    {
                        // Same override-then-metadata pattern as InstanceRegion. Any failure
                        // reading the app config key is swallowed.
                        instanceId = Constants.AppConfigData[OverrideInstanceIdAppkey].Trim();
                    }
                    catch (Exception)
                    {
                        log.Debug("failed to read override instance-id from appconfig");
                    }

                    if (String.IsNullOrEmpty(instanceId))
                    {
                        // The raw response body becomes the instance id without trimming, unlike
                        // the override value.
                        instanceId = GetMetadataWithRetry("meta-data/instance-id", 3, TimeSpan.FromSeconds(5.0));
                    }
                }
                return instanceId;
            }
        }

        public string GetMetadataWithRetry(string relativeMetadataUrl, int retries, TimeSpan timeout)
        {
            Guard.AgainstEmptyOrWhiteSpace(relativeMetadataUrl, "relativeMetadataUrl");
            // The Guard calls bound the retry count by 10 and the pause between 500 milliseconds
            // and 30 seconds before any request is made.
            Guard.LessOrEqual(10, retries, "retries");
            Guard.LessOrEqual(30.0, timeout.TotalSeconds, "timeout");
            Guard.GreaterOrEqual(500.0, timeout.TotalMilliseconds, "timeout");

            string content = null;
            bool isSuccessful = false;
            // Keeps the most recent failure, so the final exception carries the cause of the last
            // attempt.
            HttpException lastException = null;

            // HttpException and WebException trigger a retry. Other exceptions propagate at once.
            for (int index = 0; index < retries; index++)
            {
                try
                {
                    content = GetMetadata(relativeMetadataUrl);
                    isSuccessful = true;
                }
                catch (HttpException exception)
                {
                    isSuccessful = false;
                    lastException = exception;
                }
                catch (WebException exception)
                {
                    isSuccessful = false;
                    // WebException is wrapped, so both retryable failure kinds end up as a single
                    // HttpException inner exception.
                    lastException = new HttpException(exception.Message, exception);
                }
                if (isSuccessful)
                {
                    break;
                }
                // The timeout argument is the pause between attempts. Each request's own timeout
                // is fixed at 5000 ms inside GetMetadata.
                Thread.Sleep(timeout);
            }

            // With retries of zero the loop never runs, so this throws with a null inner
            // exception.
            if (!isSuccessful)
            {
                log.Error("Exceeded retry interval without succesfully retrieving requested meta-data.", lastException);
                throw new HttpException("Exceeded retry interval without succesfully retrieving requested meta-data.", lastException);
            }

            return content;
        }

        public string GetMetadata(string relativeMetadataUrl)
        {
            Guard.AgainstEmptyOrWhiteSpace(relativeMetadataUrl, "relativeMetadataUrl");
            // Standard Uri resolution applies. If the prefix lacks a trailing slash, its last path
            // segment is replaced by the relative path rather than extended.
            var absoluteMetadataUri = new Uri(InstanceMetadataUriPrefix, relativeMetadataUrl);

            var httpWebRequest = WebRequest.Create(absoluteMetadataUri) as HttpWebRequest;

            if (httpWebRequest != null)
            {
                // A null proxy sends the request straight to the metadata address instead of
                // through any configured proxy.
                httpWebRequest.Proxy = null;
                httpWebRequest.Timeout = 5000;

                var sessionToken = tokenProvider.GetSessionToken();
                // The token header is added only when the provider returns one; otherwise the
                // request goes out without it.
                if (sessionToken != null)
                    httpWebRequest.Headers.Add("X-bellatia-ec2-metadata-token", sessionToken);

                try
                {
                    using (var httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                    {
                        Guard.AgainstNull(httpWebResponse);

                        // GetResponse already throws WebException for error statuses, so this
                        // check catches any other non-200 success status, such as 204.
                        if (httpWebRequest.HaveResponse &&
                            httpWebResponse.StatusCode == HttpStatusCode.OK)
                        {
                            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                            {
                                return streamReader.ReadToEnd();
                            }
                        }
                        var exceptionMessage = string.Format("HttpException: status: {0}, description: {1}, fullMetadataUri : {2}",
                                                            httpWebResponse.StatusCode, httpWebResponse.StatusDescription,
                                                            absoluteMetadataUri);
                        log.Error(exceptionMessage);
                        throw new HttpException(exceptionMessage);
                    }
                }
                catch (WebException webException)
                {
                    var webExceptionMessage = string.Format("WebException: fullMetadataUri: {0}", absoluteMetadataUri);
                    log.Error(webExceptionMessage, webException);
                    // WebException, which includes error status codes thrown by GetResponse, is
                    // logged and rethrown. GetMetadataWithRetry retries it.
                    throw;
                }
            }
            // Reached only when WebRequest.Create does not produce an HttpWebRequest. Callers then
            // get null content, which GetMetadataWithRetry counts as success.
            return null;
        }
    }
}
