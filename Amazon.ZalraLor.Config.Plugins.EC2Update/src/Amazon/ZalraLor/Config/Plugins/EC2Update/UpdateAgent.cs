using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Plugins.EC2Update
{
    /// <summary>
    /// Reports on the installed Ec2Config service: the service executable in the install folder, the folder this
    /// program runs from.
    /// </summary>
    public class UpdateAgent : IUpdateAgent
    {
        private const string EC2ConfigServiceFileName = "Ec2Config.LegacyConfiguration.exe";
        private readonly ILogger log = LogFactory.GetLogger(typeof(UpdateAgent));
        private readonly string installDirectory;

        public UpdateAgent(string installDirectory)
        {
            Guard.AgainstEmptyOrWhiteSpace(installDirectory, "installDirectory");
            this.installDirectory = installDirectory;
        }

        /// <summary>
        /// Logs the file version of the installed service, or an error when it is not installed.
        /// </summary>
        public void DisplayEC2ConfigVersion()
        {
            var servicePath = Path.Combine(installDirectory, EC2ConfigServiceFileName);
            if (!File.Exists(servicePath))
            {
                log.ErrorFormat("Ec2Config service is not installed at {0}", servicePath);
                return;
            }

            var version = FileVersionInfo.GetVersionInfo(servicePath).FileVersion;
            if (string.IsNullOrEmpty(version))
            {
                version = AssemblyName.GetAssemblyName(servicePath).Version.ToString();
            }
            log.InfoFormat("Ec2Config version: {0}", version);
        }
    }
}
