using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Amazon.ZalraLor.Config.ConsoleLogger;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Windows firewall rules the service keeps.
    /// </summary>
    public class FirewallManager
    {
        private const string KmsBlockRuleName = "Ec2Config KMS block";
        private const int KmsPort = 1688;
        private static readonly FirewallManager instance = new FirewallManager();

        /// <summary>
        /// The first Windows version (2012) with the firewall commands used here.
        /// </summary>
        public static Version MinSupportedOsVersion
        {
            get { return new Version(6, 2); }
        }

        public static FirewallManager GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Blocks outbound traffic on the KMS port to the provider's KMS servers (app setting
        /// <c>KmsServerAddresses</c>, comma-separated IPv4 addresses). Replaces the rule if it exists.
        /// </summary>
        public void ConfigureAmazonKmsBlockRules()
        {
            string servers = ConfigurationManager.AppSettings["KmsServerAddresses"] ?? "169.254.169.250,169.254.169.251";
            string remoteIps = string.Join(",", servers.Split(',').Select(s => IPAddress.Parse(s.Trim())));
            string netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            string output;

            Util.RunExternalCommands.RunExternalCmd(netsh,
                string.Format("advfirewall firewall delete rule name=\"{0}\"", KmsBlockRuleName), out output);
            int exitCode = Util.RunExternalCommands.RunExternalCmd(netsh,
                string.Format("advfirewall firewall add rule name=\"{0}\" dir=out action=block protocol=TCP remoteport={1} remoteip={2}",
                    KmsBlockRuleName, KmsPort, remoteIps), out output);
            LogWriter.Instance().WriteToLog("KMS firewall block rule added, exit code " + exitCode + " " + output);
        }
    }
}
