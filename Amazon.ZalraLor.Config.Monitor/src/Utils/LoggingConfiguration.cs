/*
 * Chooses a log directory, exposes it as the LOG_DIR environment variable, then loads log4net
 * settings from an XML file beside the running executable.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;
using log4net.Config;

namespace Amazon.ZalraLor.Config.Monitor.Utils
{
    public static class LoggingConfiguration
    {
        const string EnvironmentVariable = "LOG_DIR";
        const string LogsDirectory = @"Logs";
        const string AmazonEc2ConfigDirectory = @"Amazon\Ec2Config";

        public static void ConfigureLogging(string log4NetConfig)
        {
            var logDir = BuildDirectory();

            // Set before XmlConfigurator runs so the log4net XML can refer to this directory
            // through the variable; it affects this process only.
            Environment.SetEnvironmentVariable(EnvironmentVariable, logDir);

            // Configure log4net logging
            var uri = new UriBuilder((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).CodeBase);
            // CodeBase is a file URI; unescaping turns, for example, %20 back into a space before
            // the folder is taken. The entry assembly is null when hosted from unmanaged code,
            // hence the fallback.
            var path = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));

            var xmlDoc = new XmlDocument();
            // A missing or malformed file throws here, and the exception leaves ConfigureLogging.
            xmlDoc.LoadXml(File.ReadAllText(Path.Combine(path, log4NetConfig)));

            XmlConfigurator.Configure(xmlDoc.DocumentElement);

            LogManager.GetLogger(typeof (LoggingConfiguration)).Info("loggging configured at : " + logDir);
        }

        static string BuildDirectory()
        {
            var programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Gives CommonApplicationData\Amazon\Ec2Config\Logs.
            var logDir = Path.Combine(Path.Combine(programDataPath, AmazonEc2ConfigDirectory), LogsDirectory);

            try
            {
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                return logDir;
            }
            catch (Exception)
            {
                // If the folder cannot be created, logs go straight under CommonApplicationData
                // instead.
                return programDataPath;
            }
        }
    }
}
