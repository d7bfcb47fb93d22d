/*
 * Turns XML configuration text into an ICloudWatchConfiguration by passing it to the Xml
 * configuration reader. When no engine section comes back, it writes an error through the injected
 * logger, which is why a logger is required at construction.
 */
using System;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Configuration.Xml;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration
{
    public class HostConfiguration : IHostConfiguration
    {
        public HostConfiguration(ILogger logger)
        {
            if (logger == null)
            {
                throw new System.ArgumentNullException("logger");
            }

            Logger = logger;
        }

        protected ILogger Logger { get; private set; }

        /// <summary>
        /// Null or empty text is rejected up front, and a null hostInformation makes the reader's
        /// constructor throw. A result is returned only when the engine section was read; otherwise
        /// this logs and returns null.
        /// </summary>
        public ICloudWatchConfiguration ParseHostConfiguration(string configuration, IHostInformation hostInformation)
        {
            if (string.IsNullOrEmpty(configuration))
            {
                throw new ArgumentNullException("configuration");
            }

            CloudWatchConfiguration hostConfiguration = new CloudWatchConfiguration(configuration, hostInformation);
            if (hostConfiguration.EngineConfiguration != null)
            {
                return hostConfiguration;
            }

            Logger.LogError("The configuration settings could not be parsed.");
            return null;
        }
    }
}
