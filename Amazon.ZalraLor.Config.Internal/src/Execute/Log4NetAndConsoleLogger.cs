/*
 * Writes each console-bound log line both to log4net and to a console log, prefixed with the
 * EC2Config tag. Every Ec2Console overload formats its text and hands it to the two-argument
 * overload. That overload writes through LogToLog4Net first and then to the console. A console
 * write failure is logged to log4net as an error and not rethrown.
 */
using Amazon.ZalraLor.Config.ConsoleLogger;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using log4net;
using System;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    internal class Log4NetAndConsoleLogger : Log4NetLogger
    {
        private readonly IConsoleLog consoleLog;
        const string Ssm = "EC2Config";
        public Log4NetAndConsoleLogger(ILog log, IConsoleLog consoleLog)
            : base(log)
        {
            this.consoleLog = consoleLog;
        }
        /// <summary>
        /// Uses the shared Ec2ConsoleLog instance and the base class's parameterless constructor.
        /// </summary>
        public Log4NetAndConsoleLogger()
        {
            consoleLog = Ec2ConsoleLog.Instance;
        }

        public override void Ec2Console(LoggingLevel level, string message)
        {
            // The console line is level, tag and message, e.g. "INFO EC2Config Started". The
            // log4net line leaves out the level because LogToLog4Net picks the logging method by
            // level.
            string logLine = string.Format("{0} {1} {2}", level, Ssm,message);
            LogToLog4Net(level, message);
            try
            {
                consoleLog.WriteToConsole(logLine, true);
            }
            catch (Exception e)
            {
                LogToLog4Net(LoggingLevel.ERROR, e.Message);
            }
        }

        public override void Ec2Console(LoggingLevel level, string message, Exception ex)
        {
            // Keeps only the exception's message, not its stack trace. A null ex makes this throw.
            var m1 = string.Format("{0} Exception: {1}", message, ex.Message);
            Ec2Console(level, m1);
        }

        public override void Ec2Console(Contracts.LoggingLevel level, IFormatProvider provider, string format, params object[] args)
        {
            var s = string.Format(provider, format, args);
            Ec2Console(level, s);
        }

        public override void Ec2Console(LoggingLevel level, string format, params object[] args)
        {
            var s = string.Format(format, args);
            Ec2Console(level, s);
        }

        private void LogToLog4Net(LoggingLevel level, string logLine)
        {
            string formattedMessage = string.Format("{0} {1}", Ssm, logLine);
            switch (level)
            {
                case LoggingLevel.FATAL:
                    this.Fatal(formattedMessage);
                    break;
                case LoggingLevel.ERROR:
                    this.Error(formattedMessage);
                    break;
                case LoggingLevel.WARN:
                    this.Warn(formattedMessage);
                    break;
                case LoggingLevel.INFO:
                    this.Info(formattedMessage);
                    break;
                case LoggingLevel.DEBUG:
                    this.Debug(formattedMessage);
                    break;
                default:
                    // Any other level throws here, before anything is written to the console.
                    throw new ArgumentException("level");
            }
        }
    }
}
