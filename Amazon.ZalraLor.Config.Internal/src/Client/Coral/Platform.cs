using System;
using System.Net;
using Amazon.ZalraLor.Config.Contracts;

namespace Amazon.ZalraLor.Config.Internal.Client.Coral
{
    internal static class Platform
    {
        /// <summary>
        /// The host's fully qualified domain name; the machine name when it cannot be resolved.
        /// </summary>
        public static string GetFullyQualifiedDomainName(ILogger log)
        {
            try
            {
                var hostName = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                if (!string.IsNullOrEmpty(hostName))
                    return hostName;
            }
            catch (Exception ex)
            {
                log.Warn("Failed to resolve the fully qualified domain name, using the machine name.", ex);
            }
            return Environment.MachineName;
        }
    }
}
