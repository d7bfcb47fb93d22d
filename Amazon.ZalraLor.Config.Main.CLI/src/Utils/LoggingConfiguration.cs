/*
 * Resolves a log directory under the common application data folder and publishes it in the
 * LOG_DIR environment variable. It then loads the log4net XML configuration file that sits next to
 * the running assembly and applies it. The variable is set before Configure so that any ${LOG_DIR}
 * reference in the config can resolve. A missing or malformed config file throws, which Program
 * turns into exit code 1.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Amazon.ZalraLor.Config.Main.CLI.Utils
{
    public static class LoggingConfiguration
    {
        private const string EnvironmentVariable = "LOG_DIR";
        private const string Log4NetConfig = "ec2config-cli.log4net.config";
        private const string LogsDirectory = @"Logs";
        private const string AmazonEc2ConfigDirectory = @"Amazon\Ec2Config";

        public static void ConfigureLogging()
        {

            var directory = BuildDirectory();
            Environment.SetEnvironmentVariable(EnvironmentVariable, directory);

            // GetEntryAssembly can return null when the code is hosted by another process, so the
            // executing assembly is used instead.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var codeBase = new UriBuilder(assembly.CodeBase);
            // CodeBase is a file URI, so escapes such as %20 are decoded before the directory is
            // taken.
            var codeBasePath = Path.GetDirectoryName(Uri.UnescapeDataString(codeBase.Path));

            var document = new XmlDocument();
            document.LoadXml(File.ReadAllText(Path.Combine(codeBasePath, Log4NetConfig)));

            XmlConfigurator.Configure(document.DocumentElement);
            var log = LogManager.GetLogger(typeof(LoggingConfiguration));
            log.DebugFormat("Logging configured at : " + directory);
        }

        private static string BuildDirectory()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var directory = Path.Combine(Path.Combine(root, AmazonEc2ConfigDirectory), LogsDirectory);
            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                return directory;
            }
            catch (Exception)
            {
                // If the Logs folder cannot be checked or created, logging falls back to the
                // common application data root itself.
                return root;
            }
        }
    }
}
