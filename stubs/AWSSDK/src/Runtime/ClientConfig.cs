// Stand-in for the service SDK's Amazon.Runtime.ClientConfig.
using System;

namespace Amazon.Runtime
{
    /// <summary>
    /// Settings of a service client.
    /// </summary>
    public abstract class ClientConfig
    {
        protected ClientConfig()
        {
            MaxErrorRetry = 4;
        }

        public int MaxErrorRetry { get; set; }

        public RegionEndpoint RegionEndpoint { get; set; }

        public string ServiceURL { get; set; }

        public TimeSpan? Timeout { get; set; }
    }
}
