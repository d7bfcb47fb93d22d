/*
 * Parses JSON configuration text into a CloudWatchConfiguration, then rewrites each component
 * parameter value so host placeholders become this host's name, instance id and IP address.
 * Unparsable JSON and a missing engine section are logged and raised as
 * CloudwatchConfigurationException. A private fallback parses a bundled default resource at most
 * once per instance, tracked by UsingDefaultConfiguration.
 */
using System;
using System.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Configuration.Xml;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using Newtonsoft.Json;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Json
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
        /// Set once the bundled default has been tried and never reset, which limits an instance to
        /// a single fallback.
        /// </summary>
        protected bool UsingDefaultConfiguration { get; private set; }

        public ICloudWatchConfiguration ParseHostConfiguration(string configurationJson, IHostInformation hostInformation)
        {
            if (string.IsNullOrEmpty(configurationJson))
            {
                Logger.LogError("Configuration data is null, could not start CloudWatch Integration.");
                throw new ArgumentNullException("configurationJson", "Configuration data is null, could not start CloudWatch Integration.");
            }
            try
            {
                var hostConfiguration = JsonConvert.DeserializeObject<CloudWatchConfiguration>(configurationJson);
                // JSON without the engine section still deserializes, leaving EngineConfiguration
                // null. That case is logged and thrown instead of returned.
                if (hostConfiguration.EngineConfiguration != null)
                {
                    ProcessSubstitutionVariables(hostConfiguration, hostInformation);
                    return hostConfiguration;
                }
                else
                {
                    string exceptionMessage = "Could not find configuration settings in the json, please check it.";
                    Logger.LogError(exceptionMessage);
                    throw new CloudwatchConfigurationException(exceptionMessage);
                }

            }
            catch (JsonException ex)
            {
                // The log line carries the parser's message, and the thrown exception keeps the
                // original as its inner exception.
                Logger.LogError("Could not parse the provided JSON, please check the configuration file and make sure it is valid. - {0}", ex.Message);
                throw new CloudwatchConfigurationException("Could not parse the provided JSON, please check the configuration file and make sure it is valid.", ex);
            }
        }

        /// <summary>
        /// Registers the three host placeholders, then rewrites every parameter value of every
        /// component in place. hostInformation and each of its three values must be non-null, since
        /// AddSubstitutionVariableMapping rejects null. Example: with host name web01,
        /// {hostname}-app becomes web01-app.
        /// </summary>
        private void ProcessSubstitutionVariables(ICloudWatchConfiguration configuration, IHostInformation hostInformation)
        {
            var substitutionProcessor = new SubstitutionProcessor();
            substitutionProcessor.AddSubstitutionVariableMapping(
                    HostInformationConstants.HostName,
                    hostInformation.HostName);
            substitutionProcessor.AddSubstitutionVariableMapping(
                    HostInformationConstants.InstanceId,
                    hostInformation.InstanceId);
            substitutionProcessor.AddSubstitutionVariableMapping(
                    HostInformationConstants.IpAddress,
                    hostInformation.IpAddress);

            foreach (var component in configuration.EngineConfiguration.Components)
            {
                // Keys are copied first because the loop writes back into the same dictionary it
                // walks.
                foreach (var parameterKey in component.Parameters.Keys.ToArray())
                {
                    var originalValue = component.Parameters[parameterKey];
                    var newValue = substitutionProcessor.ProcessSubstitutions(originalValue);
                    component.Parameters[parameterKey] = newValue;
                }
            }
        }

        /// <summary>
        /// The first call sets the flag and parses the bundled resource through the normal path,
        /// substitution included. Later calls log an error and return null.
        /// </summary>
        private ICloudWatchConfiguration CheckDefaultConfiguration(IHostInformation hostInformation)
        {
            if (!UsingDefaultConfiguration)
            {
                Logger.LogWarning("Attempting to use the default configuration");
                UsingDefaultConfiguration = true;
                return ParseHostConfiguration(Properties.Resources.BELLATIA_EC2_Windows_CloudWatch_PlugIn, hostInformation);
            }

            Logger.LogError("Unable to use the default configuration, no data will be uploaded to CloudWatch");
            return null;
        }
    }
}
