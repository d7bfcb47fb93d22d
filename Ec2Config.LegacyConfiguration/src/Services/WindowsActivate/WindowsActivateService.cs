using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Microsoft.Win32;

namespace Ec2Config.LegacyConfiguration.Services.WindowsActivate
{
    /// <summary>
    /// Activates Windows against the KMS server: the app setting <c>KmsServerName</c>, when set, becomes
    /// the machine's KMS server, then "slmgr.vbs /ato" activates. Runs after the machine is ready; a BYOL
    /// instance is not activated.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class WindowsActivateService : ConfigPlugin
    {
        private const string SoftwareProtectionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform";

        protected override string PluginName
        {
            get { return "Ec2WindowsActivate"; }
        }

        public override ThreadPolicy GetThreadPolicy()
        {
            return ThreadPolicy.New;
        }

        public override bool ShouldExecuteBeforeReady()
        {
            return false;
        }

        /// <summary>
        /// True for a KMS server name this service used to configure and no longer does (app setting
        /// <c>OldKmsDnsRecords</c>, comma-separated).
        /// </summary>
        public static bool IsOldKmsDnsRecord(string kmsServerName)
        {
            string oldRecords = ConfigurationManager.AppSettings["OldKmsDnsRecords"] ?? string.Empty;
            return oldRecords.Split(',').Select(r => r.Trim())
                .Any(r => r.Length > 0 && r.Equals(kmsServerName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        protected override void Run()
        {
            if (Util.SystemDetails.WindowsLicenseType == LicenseType.Byol)
            {
                LogIt("Windows activation is not needed for BYOL users");
                return;
            }

            string kmsServer = ConfigurationManager.AppSettings["KmsServerName"];
            if (!string.IsNullOrEmpty(kmsServer))
                SetMachineValue(SoftwareProtectionKey, "KeyManagementServiceName", kmsServer, RegistryValueKind.String);

            LogToConsole("Message: Activating Windows");
            int exitCode = RunSystemTool("cscript.exe", "//nologo \"" + Path.Combine(Environment.SystemDirectory, "slmgr.vbs") + "\" /ato");
            LogToConsole(exitCode == 0 ? "Message: Windows activation succeeded" : "Message: Windows activation failed, exit code " + exitCode);
        }
    }
}
