/*
 * Adapts a log4net ILog to the Logger contract: each override forwards its message, exception or
 * format arguments to the matching call on one wrapped ILog. The ILog is either passed to the
 * constructor or looked up by the type that constructed the wrapper, found by walking the call
 * stack. Overloads without a format provider use the current culture, and the Ec2Console overloads
 * all write at Debug.
 */
using System;
using System.Linq;
using Amazon.ZalraLor.Config.Contracts;
using log4net;

namespace Amazon.ZalraLor.Config.Impl
{
    public class Log4NetLogger : Logger
    {
        /// <summary>
        /// Assigned only during construction; every logging method uses it without a further null
        /// check.
        /// </summary>
        private ILog log;

        public Log4NetLogger(ILog log)
        {
            // A null log throws ArgumentNullException named "log" before the field is set.
            Guard.AgainstNull(log, "log");
            this.log = log;
        }

        /// <summary>
        /// Names the log4net logger after the constructing type, so new Log4NetLogger() inside
        /// class Foo logs under Foo's logger.
        /// </summary>
        public Log4NetLogger()
        {
            SetLoggerInstance();
        }

        private void SetLoggerInstance()
        {
            Type declaringType = null;
            // Frame 0 is SetLoggerInstance and frame 1 this constructor, both declared on
            // Log4NetLogger, so filtering them leaves the constructing code's frame first; a
            // subclass constructor frame is not filtered, so a subclass names the logger after
            // itself.
            var frames = new System.Diagnostics.StackTrace().GetFrames();
            var dtypes = 
                frames.Select(frame => 
                    new {frame, type = frame.GetMethod().DeclaringType}).Where(d =>
                        d.type != typeof(Log4NetLogger)).Select(d => d.type);

            // First() throws InvalidOperationException if every frame is declared on
            // Log4NetLogger.
            declaringType = dtypes.First();
            log = LogManager.GetLogger(declaringType);
        }

        public override void Debug(string message)
        {
            log.Debug(message);
        }

        public override void Debug(string message, Exception ex)
        {
            log.Debug(message, ex);
        }

        public override void DebugFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.DebugFormat(provider, format, args);
        }

        public override void DebugFormat(string format, params object[] args)
        {
            // Formats with the current culture, the same choice every provider-less *Format
            // overload in this class makes.
            log.DebugFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>
        /// level is not consulted: this and the other three Ec2Console overloads write through
        /// log.Debug, so their output appears only when Debug is enabled for this logger.
        /// </summary>
        public override void Ec2Console(LoggingLevel level, string message)
        {
            log.Debug(message);
        }

        public override void Ec2Console(LoggingLevel level, string message, Exception ex)
        {
            log.Debug(message, ex);
        }

        public override void Ec2Console(LoggingLevel level, IFormatProvider provider, string format, params object[] args)
        {
            log.DebugFormat(provider, format, args);
        }

        public override void Ec2Console(LoggingLevel level, string format, params object[] args)
        {
            log.DebugFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }

        public override void Info(string message)
        {
            log.Info(message);
        }

        public override void Info(string message, Exception ex)
        {
            log.Info(message, ex);
        }

        public override void InfoFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.InfoFormat(provider, format, args);
        }

        public override void InfoFormat(string format, params object[] args)
        {
            log.InfoFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }

        public override void Warn(string message)
        {
            log.Warn(message);
        }

        public override void Warn(string message, Exception ex)
        {
            log.Warn(message, ex);
        }

        public override void WarnFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.WarnFormat(provider, format, args);
        }

        public override void WarnFormat(string format, params object[] args)
        {
            log.WarnFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }

        public override void Error(string message)
        {
            log.Error(message);
        }

        public override void Error(string message, Exception ex)
        {
            log.Error(message, ex);
        }

        public override void ErrorFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.ErrorFormat(provider, format, args);
        }

        public override void ErrorFormat(string format, params object[] args)
        {
            log.ErrorFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }

        public override void Fatal(string message)
        {
            log.Fatal(message);
        }

        public override void Fatal(string message, Exception ex)
        {
            log.Fatal(message, ex);
        }

        public override void FatalFormat(IFormatProvider provider, string format, params object[] args)
        {
            log.FatalFormat(provider, format, args);
        }

        public override void FatalFormat(string format, params object[] args)
        {
            log.FatalFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }
    }
}
