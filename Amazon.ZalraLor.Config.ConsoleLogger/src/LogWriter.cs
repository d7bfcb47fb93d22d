using System;
using System.IO;
using System.Reflection;

namespace Amazon.ZalraLor.Config.ConsoleLogger
{
    public sealed class LogWriter : ILogWriter
    {
        /// <summary>
        /// Set by the constructor; it is null until Instance() has been called once.
        /// </summary>
        public static string LogFilePath;

        private const string LogDirectory = "Logs";
        private const string LogFileName = "Ec2ConfigLog.txt";
        private static readonly object StaticLockObject = new object();
        private static volatile LogWriter instance;
        private const string Iso8601Format = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffZ";
        private readonly object writeLock = new object();


        private LogWriter()
        {
            // we know that executing assembly will be static on disk
            // and that entry assembly can be a file in some temp dir 
            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // Logs are written to a Logs folder beside the chosen assembly.
            var location = Path.GetDirectoryName(entryAssembly.Location);
            var logDir = Path.Combine(location, LogDirectory);
            if (!Directory.Exists(logDir))
                Directory.CreateDirectory(logDir);
            LogFilePath = Path.Combine(logDir, LogFileName);
        }

        public bool OutputToConsoleWindow { get; set; }

        public static LogWriter Instance()
        {
            if (instance == null)
            {
                lock (StaticLockObject)
                {
                    if (instance == null)
                    {
                        instance = new LogWriter();
                    }
                }
            }
            return instance;
        }

        public void WriteToDebugLog(string text)
        {
            // lock this entire scope to make sure write is thread safe
            lock (writeLock)
            {
                try
                {
                    // Example line: "2020-01-02T03:04:05.678Z: [DEBUG] text".
                    var contents = DateTime.UtcNow.ToString(Iso8601Format) + (": [DEBUG] " + text + "\r\n");  // raw call to system time to always be UTC as per policy
                    // AppendAllText opens and closes the file on every call, so a rotated or
                    // deleted file is recreated on the next write.
                    File.AppendAllText(LogFilePath, contents);
                }
                catch (Exception e)
                {
                    // case where log file creater/appender is in the middle of the log rotation delete 
                    // or other unhandled IO error occurs, return so that app does not crash, but 
                    // output error to the console.
                    if (OutputToConsoleWindow)
                        Console.WriteLine(e.Message);
                }
            }
        }

        public void WriteToLog(string text)
        {
            // lock this entire scope to make sure write is thread safe
            lock (writeLock)
            {
                // The console echo comes before the file write and does not depend on it
                // succeeding.
                if (OutputToConsoleWindow)
                    Console.WriteLine(text);
                try
                {
                    var contents = DateTime.UtcNow.ToString(Iso8601Format) + (": " + text + "\r\n");  // raw call to system time to always be UTC as per policy
                    File.AppendAllText(LogFilePath, contents);
                }
                catch (Exception e)
                {
                    // case where log file creater/appender is in the middle of the log rotation delete 
                    // or other unhandled IO error occurs, return so that app does not crash, but 
                    // output error to the console.
                    if (OutputToConsoleWindow)
                        Console.WriteLine(e.Message);
                }
            }
        }
    }
}
