using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Logger implementation for the plugin to use.
    /// </summary>
    public abstract class Logger : MarshalByRefObject, ILogger
    {
        /// <summary>
        /// Logs to the Ec2Console.log file.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="message">The message.</param>
        public abstract void Ec2Console(LoggingLevel level, string message);

        /// <summary>
        /// Logs to the Ec2Console.log file.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void Ec2Console(LoggingLevel level, string format, params object[] args);

        /// <summary>
        /// Logs to the Ec2Console.log file.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="provider">The provider to use for message formatting.</param>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void Ec2Console(LoggingLevel level, System.IFormatProvider provider, string format, params object[] args);

        /// <summary>
        /// Logs to the Ec2Console.log file.
        /// </summary>
        /// <param name="level">The log level.</param>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public abstract void Ec2Console(LoggingLevel level, string message, Exception ex);

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="message">The message.</param>
        public abstract void Debug(string message);

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void DebugFormat(string format, params object[] args);

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="provider">The provider to use for message formatting.</param>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void DebugFormat(System.IFormatProvider provider, string format, params object[] args);

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public abstract void Debug(string message, Exception ex);

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="message">The message.</param>
        public abstract void Error(string message);

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void ErrorFormat(string format, params object[] args);

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="provider">The provider to use for message formatting.</param>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void ErrorFormat(System.IFormatProvider provider, string format, params object[] args);

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public abstract void Error(string message, Exception ex);

        /// <summary>
        /// Logs a fatal log message.
        /// </summary>
        /// <param name="message">The message.</param>
        public abstract void Fatal(string message);

        /// <summary>
        /// Logs a fatal message.
        /// </summary>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void FatalFormat(string format, params object[] args);

        /// <summary>
        /// Logs a fatal error message.
        /// </summary>
        /// <param name="provider">The provider to use for message formatting.</param>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void FatalFormat(System.IFormatProvider provider, string format, params object[] args);

        /// <summary>
        /// Logs a fatal error message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public abstract void Fatal(string message, Exception ex);

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="message">The message.</param>
        public abstract void Info(string message);

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void InfoFormat(string format, params object[] args);

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="provider">The provider to use for message formatting.</param>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void InfoFormat(System.IFormatProvider provider, string format, params object[] args);

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public abstract void Info(string message, Exception ex);

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="message">The message.</param>
        public abstract void Warn(string message);

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void WarnFormat(string format, params object[] args);

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="provider">The provider to use for message formatting.</param>
        /// <param name="format">The format to use for message output.</param>
        /// <param name="args">The arguments for format string injection.</param>
        public abstract void WarnFormat(System.IFormatProvider provider, string format, params object[] args);

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="ex">The exception.</param>
        public abstract void Warn(string message, Exception ex);
    }
}
