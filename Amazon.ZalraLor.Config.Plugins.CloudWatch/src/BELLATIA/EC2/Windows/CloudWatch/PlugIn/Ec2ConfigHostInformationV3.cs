/*
 * Adapts the config framework to the CloudWatch engine's interfaces. Ec2ConfigHostInformationV3
 * reports host name, instance id and IPv4 address, computing the id and address on first read and
 * caching them. Each falls back along address, then instance id, then host name when a value is
 * unavailable. Ec2ConfigLogger formats messages with the current culture and forwards them to the
 * framework logger at the matching level.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using ILogger = BELLATIA.EC2.Windows.CloudWatch.Interfaces.ILogger;

namespace BELLATIA.EC2.Windows.CloudWatch.PlugIn
{
    public class Ec2ConfigHostInformationV3 : IHostInformation
    {
        private string _instanceId;
        private string _ipAdddress;
        private ILogger _logger;
        private IInstanceMetadata _instanceMetadata;

        public Ec2ConfigHostInformationV3(ILogger logger, IInstanceMetadata instanceMetadata)
        {
            Guard.AgainstNull(logger, "logger");
            Guard.AgainstNull(instanceMetadata, "instanceMetadata");
            _logger = logger;
            _instanceMetadata = instanceMetadata;
        }

        public string HostName
        {
            // Read from the COMPUTERNAME environment variable on every access, and null if that
            // variable is unset.
            get { return Environment.GetEnvironmentVariable("COMPUTERNAME"); }
        }

        public string InstanceId
        {
            get
            {
                // A null check marks the cache, so a null result is computed again on the next
                // read.
                if (_instanceId == null)
                {
                    _instanceId = GetInstanceId();
                }
                return _instanceId;
            }
        }

        public string IpAddress
        {
            get
            {
                if (_ipAdddress == null)
                {
                    _ipAdddress = GetIpAddress();
                }
                return _ipAdddress;
            }
        }

        private string GetInstanceId()
        {
            try
            {
                var instanceId = _instanceMetadata.InstanceId;
                // Null or empty ids fall back to the host name, for example when the metadata was
                // built without an instance id.
                if (String.IsNullOrEmpty(instanceId))
                {
                    _logger.LogInformation("Unable to retrieve the instance id, using HostName instead");
                    instanceId = HostName;
                }
                return instanceId;
            }
            catch (Exception e)
            {
                // Exceptions from the metadata object are logged as a warning and replaced by the
                // host name rather than passed on.
                _logger.LogWarning("Unable to retrieve the instance id, using HostName instead: {0}", e.Message);
                return HostName;
            }
        }

        private string GetIpAddress()
        {
            // DNS exceptions are not caught here and reach whoever reads IpAddress.
            var host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (var ipaddr in host.AddressList)
            {
                // Compares the enum name, so only IPv4 addresses match; the first one in the list
                // wins and IPv6 entries are skipped.
                if (ipaddr.AddressFamily.ToString() == "InterNetwork")
                {
                    return ipaddr.ToString();
                }
            }
            _logger.LogInformation("Unable to retrieve the IP address, using Instance ID instead");
            // Goes through the InstanceId property, so this can end up as the host name when no
            // instance id is available.
            return InstanceId;
        }
    }

    /// <summary>
    /// Wraps the framework logger so CloudWatch components can log with format strings and
    /// parameters.
    /// </summary>
    public class Ec2ConfigLogger : ILogger
    {
        private Amazon.ZalraLor.Config.Contracts.ILogger _logger;

        /// <summary>
        /// Initialize logger object
        /// </summary>
        public Ec2ConfigLogger(Amazon.ZalraLor.Config.Contracts.ILogger logger)
        {
            Guard.AgainstNull(logger, "logger");
            this._logger = logger;
        }

        public void LogError(string message, params object[] parameters)
        {
            WriteToMainLog(LoggingLevel.Error, message, parameters);
        }

        public void LogWarning(string message, params object[] parameters)
        {
            WriteToMainLog(LoggingLevel.Warn, message, parameters);
        }

        public void LogInformation(string message, params object[] parameters)
        {
            WriteToMainLog(LoggingLevel.Information , message, parameters);
        }

        public void LogDebugging(string message, params object[] parameters)
        {
            WriteToMainLog(LoggingLevel.Debug, message, parameters);
        }

        /// <summary>
        /// Convert level from CloudWatch to Ec2config and log message.
        /// </summary>
        private void WriteToMainLog(LoggingLevel level, String message, params Object[] parameters)
        {
            // Message text is a composite format string, so literal braces must be written as {{
            // and }} or String.Format throws.
            string formattedMessage = String.Format(CultureInfo.CurrentCulture, message, parameters);

            // Any level without a case below writes nothing.
            switch (level)
            {
                case LoggingLevel.Debug:
                    _logger.Debug(formattedMessage);
                    break;
                case LoggingLevel.Information:
                    _logger.Info(formattedMessage);
                    break;
                case LoggingLevel.Warn:
                    _logger.Warn(formattedMessage);
                    break;
                case LoggingLevel.Error:
                    _logger.Error(formattedMessage);
                    break;
                case LoggingLevel.Fatal:
                    _logger.Fatal(formattedMessage);
                    break;
            }
        }
    }
}
