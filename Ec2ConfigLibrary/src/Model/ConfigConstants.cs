using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// Folders, file names and fixed values the service and its plug-ins share. All paths hang off
    /// <see cref="InstallDirectory"/>, which the service sets at start.
    /// </summary>
    public static class ConfigConstants
    {
        public const string Enabled = "Enabled";
        public const string Disabled = "Disabled";

        /// <summary>
        /// Raised with true once the instance has finished its boot configuration ("Windows is ready").
        /// A plain delegate field so that code outside this class can invoke it.
        /// </summary>
        public static Action<bool> ConfigurationComplete;

        private static string installDirectory;

        /// <summary>
        /// The service's install folder; defaults to <see cref="ServicePath"/>.
        /// </summary>
        public static string InstallDirectory
        {
            get { return installDirectory ?? (installDirectory = ServicePath()); }
            set { installDirectory = value; }
        }

        public static string WindowsReadyMessage
        {
            get { return "Windows is Ready to use"; }
        }

        public static string ConfigFileDirectory
        {
            get { return Path.Combine(InstallDirectory, "Settings"); }
        }

        public static string ConfigFile
        {
            get { return Path.Combine(ConfigFileDirectory, "config.xml"); }
        }

        public static string BundleConfigFile
        {
            get { return Path.Combine(ConfigFileDirectory, "BundleConfig.xml"); }
        }

        public static string EventLogConfig
        {
            get { return Path.Combine(ConfigFileDirectory, "EventLogConfig.xml"); }
        }

        /// <summary>
        /// Folder of the scripts the plug-ins write and run; created when missing.
        /// </summary>
        public static string ScriptsDirectory
        {
            get { return Directory.CreateDirectory(Path.Combine(InstallDirectory, "Scripts")).FullName; }
        }

        /// <summary>
        /// Config name of the retired CloudWatch plug-in, whose row is skipped.
        /// </summary>
        public static string GetCloudWatchPluginName
        {
            get { return "BELLATIA.EC2.Windows.CloudWatch.PlugIn"; }
        }

        /// <summary>
        /// Time a stoppable plug-in gets to end when the service stops, in milliseconds.
        /// </summary>
        public static uint PluginStopTimeLimit
        {
            get { return 5000; }
        }

        /// <summary>
        /// Interval between polls of the metadata service for instance actions, in milliseconds
        /// (app setting <c>EventPollingInterval</c>).
        /// </summary>
        public static int EventPollingInterval
        {
            get
            {
                int value;
                return int.TryParse(ConfigurationManager.AppSettings["EventPollingInterval"], out value) ? value : 60000;
            }
        }

        /// <summary>
        /// The folder the service's assembly was started from.
        /// </summary>
        public static string ServicePath()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(ConfigConstants).Assembly;
            return Path.GetDirectoryName(assembly.Location);
        }

        /// <summary>
        /// Name of the local Administrators group (well-known SID S-1-5-32-544).
        /// </summary>
        public static string LocalAdminGroup()
        {
            return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
        }

        /// <summary>
        /// Name of the built-in administrator account (app setting <c>LocalAdminAccount</c>).
        /// </summary>
        public static string LocalAdminAccount()
        {
            return ConfigurationManager.AppSettings["LocalAdminAccount"] ?? "Administrator";
        }
    }
}
