/*
 * Builds ILogger wrappers over log4net loggers found by name, by type, from an existing ILog, or
 * by the calling type taken from the stack.
 */
using System;
using System.Linq;
using Amazon.ZalraLor.Config.Contracts;

namespace Amazon.ZalraLor.Config.Impl
{
    public class LogFactory
    {
        public static ILogger GetLogger(string className)
        {
            // Whitespace-only or empty names throw ArgumentException.
            Guard.AgainstEmptyOrWhiteSpace(className, "className");
            return new Log4NetLogger(log4net.LogManager.GetLogger(className));
        }

        public static ILogger GetLogger(Type classType)
        {
            Guard.AgainstNull(classType, "classType");
            return new Log4NetLogger(log4net.LogManager.GetLogger(classType));
        }

        public static ILogger GetLogger()
        {
            return GetLoggerInstance();
        }

        private static ILogger GetLoggerInstance()
        {
            Type declaringType = null;
            // Skips frames declared on LogFactory (this method and the parameterless GetLogger),
            // so the caller's frame comes first; First() throws if none remains.
            var frames = new System.Diagnostics.StackTrace().GetFrames();
            var dtypes =
                frames.Select(frame =>
                    new {frame, type = frame.GetMethod().DeclaringType}).Where(d =>
                        d.type != typeof (LogFactory)).Select(d => d.type);

            declaringType = dtypes.First();
            return new Log4NetLogger(log4net.LogManager.GetLogger(declaringType));
        }

        public static ILogger GetLogger(log4net.ILog log)
        {
            // A null log is rejected by the Log4NetLogger constructor.
            return new Log4NetLogger(log);
        }
    }
}
