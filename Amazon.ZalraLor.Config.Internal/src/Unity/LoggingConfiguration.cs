using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;
using log4net.Config;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
    /// <summary>
    /// Logging configuration - all loggers should be created after this
    /// </summary>
    public static class LoggingConfiguration
    {
        private const string EnvironmentVariable = "LOG_DIR";
        private const string Log4NetConfig = "log4net.config";
        private const string LogsDirectory = "Logs";
        private const string AmazonEc2ConfigDirectory = @"Amazon\Ec2Config";

        [SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "Appropriate use here")]
        public static void ConfigureLogging()
        {
            ConfigureLogging(Log4NetConfig);
        }

        [SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "Appropriate use here")]
        public static void ConfigureLogging(string log4NetConfig)
        {
            // Set before Configure, so it is in place from the first logged event.
            GlobalContext.Properties["NDC"] = "Framework";

            // CodeBase is a file URI. Unescaping turns "%20" back into spaces. GetEntryAssembly is
            // null when called from unmanaged code, so the executing assembly is used instead.
            string assemblyDirectory = Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).CodeBase).Path));
            // Runs before the config file is read, so LOG_DIR is already set and the folder
            // already exists when log4net configures.
            string logDirectory = GetLogDirectory();

            XmlDocument log4NetConfigXml = new XmlDocument();

            // Resolved next to the assembly, not the current directory. A rooted log4NetConfig
            // replaces that directory, and a missing file throws.
            log4NetConfigXml.LoadXml(File.ReadAllText(Path.Combine(assemblyDirectory, log4NetConfig)));
            XmlConfigurator.Configure(log4NetConfigXml.DocumentElement);
            LogManager.GetLogger(typeof(LoggingConfiguration)).Debug("loggging configured at : " + logDirectory);
        }

        /// <summary>
        /// Probes the appropriate directory, validate if exists else defaults to depending on configuration %PROGRAMDATA%\Amazon\Ec2Config\Logs.
        /// </summary>
        /// <returns>directory path</returns>
        private static string GetLogDirectory()
        {
            try
            {
                // Get the default location user path
                string programDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AmazonEc2ConfigDirectory);

                // First check if the user environment variable was set, which should override for debugging
                string logDirPath = Environment.GetEnvironmentVariable(EnvironmentVariable);

                // Set env variable only when LOG_DIR doesnt exist and is empty or no variable exists
                if (string.IsNullOrEmpty(logDirPath) || string.Equals(EnvironmentVariable, Environment.GetEnvironmentVariable(EnvironmentVariable)))
                {
                    logDirPath = Path.Combine(programDataPath, LogsDirectory);
                    // Changes the variable only for this process.
                    Environment.SetEnvironmentVariable(EnvironmentVariable, logDirPath);
                }

                if (!Directory.Exists(logDirPath))
                {
                    Directory.CreateDirectory(logDirPath);
                }

                return logDirPath;
            }
            catch (Exception)
            {
                // eat all exceptions, this return is going to be used for logging paths on init
                return string.Empty;
            }
        }
    }
}
