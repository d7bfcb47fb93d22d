/*
 * Gives each plugin its own size-rolling text file under Logs by attaching a RollingFileAppender
 * to the log4net logger of the plugin's name, then returns an ILogger from LogFactory over that
 * same named logger.
 */
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Amazon.ZalraLor.Config.Impl
{
    public class PluginLogFactory
    {
        const string PluginLogPathFormat = @"Logs/{0}.txt";
        const int MaxSizeRollBackups = 10;
        const string MaxLogFileSize = "10MB";
        const string LogPatterLayout = "%utcdate{ISO8601} [%thread] %-5level %logger - %message%newline";

        public ILogger GetPluginLogger(string pluginClassName)
        {
            AddFileAppender(LogManager.GetLogger(pluginClassName), string.Format(PluginLogPathFormat, pluginClassName));
            return LogFactory.GetLogger(pluginClassName);
        }

        public ILogger GetPluginLogger(System.Type pluginClassType)
        {
            // The file uses the type's FullName, which is also the name log4net gives a logger
            // looked up by Type, so both calls reach one logger.
            AddFileAppender(LogManager.GetLogger(pluginClassType), string.Format(PluginLogPathFormat, pluginClassType.FullName));
            return LogFactory.GetLogger(pluginClassType);
        }

        private void AddFileAppender(ILog log, string logFileName)
        {
            // Naming the appender after the file path lets repeated calls for one plugin find the
            // existing appender instead of adding a second writer to the same file.
            string appenderName = logFileName;
            log4net.Repository.Hierarchy.Logger theLogger = (log4net.Repository.Hierarchy.Logger)log.Logger;
            if (theLogger.GetAppender(appenderName) == null)
            {
                theLogger.AddAppender(CreateRollingFileAppender(logFileName));
            }
        }

        private RollingFileAppender CreateRollingFileAppender(string logFileName)
        {
            RollingFileAppender rfa = new RollingFileAppender();
            rfa.Name = logFileName;
            rfa.AppendToFile = true;
            rfa.File = logFileName;
            // Rolls once the file passes 10MB, keeping at most 10 older files, with .txt kept at
            // the end of backup names.
            rfa.RollingStyle = RollingFileAppender.RollingMode.Size;
            rfa.PreserveLogFileNameExtension = true;
            rfa.StaticLogFileName = true;
            rfa.MaxSizeRollBackups = MaxSizeRollBackups;
            rfa.MaximumFileSize = MaxLogFileSize;

            rfa.Layout = new PatternLayout(LogPatterLayout);
            rfa.ActivateOptions();
            return rfa;
        }
    }
}
