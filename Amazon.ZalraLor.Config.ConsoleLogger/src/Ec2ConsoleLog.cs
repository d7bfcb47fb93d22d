/*
 * Mirrors log lines to a serial port through a lazily built singleton that opens the port only
 * once, at first use. The constructor reads the SerialPortLoggingEnabled app setting, then
 * repeatedly asks a PowerShell script in the Scripts folder for the port name and tries to open it
 * for up to 30 minutes. WriteToConsole writes only after an open has succeeded; when logging is
 * disabled, text goes to the LogWriter file instead. ScriptRunner launches powershell.exe and
 * collects its merged output and exit code, which GetComPort parses into a port name.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Amazon.ZalraLor.Config.ConsoleLogger
{
    /// <summary>
    /// Holds one SerialPort for the life of the process. Only the constructor opens it, so nothing
    /// retries the open after construction, and a port closed by CloseComPort stays closed.
    /// </summary>
    public class Ec2ConsoleLog : IConsoleLog, IDisposable
    {
        /// <summary>
        /// Declared volatile so the double-checked read in Instance sees a fully constructed
        /// object.
        /// </summary>
        private static volatile Ec2ConsoleLog instance;
        private static readonly object StaticLockObject = new object();
        /// <summary>
        /// Serializes writes so that the timestamp, text and line break of one call are not
        /// interleaved with another thread's.
        /// </summary>
        private readonly object writeLock = new object();
        private readonly SerialPort sp;

        /// <summary>
        /// This flag is static but set by the instance constructor. The initializer value true is
        /// replaced by the configured value, which defaults to false when the setting is missing or
        /// is not a boolean.
        /// </summary>
        private static bool serialPortLoggingEnabled = true;
        /// <summary>
        /// Set only after Open succeeds and cleared by a successful CloseComPort; WriteToConsole
        /// checks this flag rather than sp.IsOpen.
        /// </summary>
        private static bool comPortOpened = false;
        public static Ec2ConsoleLog Instance
        {
            get
            {
                // The first caller pays for construction, which can block for up to 30 minutes
                // while the port is retried; other threads wait on the lock meanwhile.
                if (instance == null)
                {
                    lock (StaticLockObject)
                    {
                        if (instance == null)
                        {
                            instance = new Ec2ConsoleLog();                            
                        }
                    }
                }

                return instance;
            }
        }

        private Ec2ConsoleLog()
        {
            serialPortLoggingEnabled = AppConfigFindBoolean("SerialPortLoggingEnabled", false);
            if (!serialPortLoggingEnabled)
            {
                LogWriter.Instance().WriteToLog("Logging to Com port is disabled.");
                return;
            }

            Stopwatch waitTime = new Stopwatch();
            waitTime.Start();

            //Loop until we get the COM port
            while (waitTime.Elapsed.TotalMinutes < 30)
            {
                // Each pass rediscovers the port name, so a later script result naming a different
                // port is used. After 30 minutes without success, the constructor returns with
                // comPortOpened still false, and every later write is dropped.
                string comPortName = GetComPort();

                try
                {
                    // 8 data bits, no parity and one stop bit at 115200 baud.
                    sp = new SerialPort(comPortName, 115200, Parity.None, 8, StopBits.One);

                    LogWriter.Instance().WriteToLog("Opening " + comPortName + " port handle to write to the console");
                    sp.Open();
                    comPortOpened = true;
                    break;
                }
                catch (Exception e)
                {
                    LogWriter.Instance().WriteToLog("Failed to open " + comPortName + " port for logging to console: " + e);

                    LogWriter.Instance().WriteToLog("Please check if the com port is not in use by other software like printers.");

                    // Dispose so that we can cleanly close the port if we have a second attempt to re-open
                    Dispose();

                    // Don't sit in a tight loop
                    Thread.Sleep(1000);
                }
            }
        }

        public void CloseComPort()
        {
            // Returns early when logging is disabled, because in that case sp was never assigned.
            if (!serialPortLoggingEnabled)
            {
                return;
            }

            // sp can be null, or already closed after a failed open in the constructor.
            if (sp != null && sp.IsOpen)
            {
                LogWriter.Instance().WriteToLog("Closing COM port handle");
                try
                {
                    sp.Close();
                    comPortOpened = false;
                }
                catch (Exception ex)
                {
                    // Failures are logged, not rethrown, so Dispose still goes on to release sp.
                    LogWriter.Instance().WriteToLog("Error closing COM port handle: " + ex.Message);
                }
            }
        }

        public void WriteToConsole(string text, bool appendDateTime = true)
        {
            // With serial logging disabled, console text is kept by routing it to the file log
            // with a ConsoleLog prefix.
            if (!serialPortLoggingEnabled)
            {
                LogWriter.Instance().WriteToLog("ConsoleLog: " + text);
            }

            // If logging is enabled but the port never opened, the text is dropped entirely.
            if (!serialPortLoggingEnabled || !comPortOpened)
            {
                return;
            }

            lock (writeLock)
            {
                // The line is year/month/day hour:minute:second with a literal Z, then a colon and
                // the text, ended by CRLF. The quoted separators stop the current culture from
                // replacing the slashes and colons.
                if (appendDateTime)
                {
                    sp.Write(DateTime.UtcNow.ToString(@"yyyy'/'MM'/'dd' 'HH':'mm':'ss'Z'"));
                    sp.Write(": ");
                }
                sp.Write(text);
                sp.Write("\r\n");
            }
            return;
        }

        /// <summary>
        /// Also called from the constructor's retry loop after each failed open, not only from
        /// Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CloseComPort();

            if (disposing)
            {
                if (sp != null)
                    sp.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A missing key gives null, which TryParse rejects, so absent and unparsable values both
        /// yield defaultValue. TryParse accepts True or false in any letter case.
        /// </summary>
        private static bool AppConfigFindBoolean(string appConfigKey, bool defaultValue)
        {
            bool result;
            try
            {
                if (!Boolean.TryParse(ConfigurationManager.AppSettings[appConfigKey], out result))
                    result = defaultValue;
            }
            catch (ConfigurationErrorsException)
            {
                result = defaultValue;
            }

            return result;
        }

        private static string GetComPort()
        {
            // Returned whenever the script throws or prints something that does not start with COM
            // followed by digits.
            string comPort = "COM1";

            try
            {
                //Run script to find com port
                string scriptDirectory;
                string scriptPath;
                ScriptRunner.getDirectoryAndPath("DiscoverConsolePort.ps1", out scriptDirectory, out scriptPath);
                LogWriter.Instance().WriteToLog(String.Format("Starting execution of script '{0}'.", scriptPath));
                // The output holds both stdout and stderr. The exit code is not checked, so only
                // the text decides the port.
                ScriptResult result = ScriptRunner.RunPowerShellScript("DiscoverConsolePort.ps1");

                // Only the start is anchored, so output such as "COM3 extra" passes and only the
                // matched port name is used.
                if (Regex.IsMatch(result.Output.Trim(), @"^COM\d{1,}"))
                {
                    comPort = Regex.Match(result.Output.Trim(), @"^COM\d{1,}").Value;
                }
                else
                {
                    LogWriter.Instance().WriteToLog("Unable to determine COM port. Defaulting to COM1.");
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance().WriteToLog("Failed to determine COM port. Defaulting to COM1. Message:" + e.Message);
            }

            return comPort;
        }
    }

    public class ScriptResult
    {
        public int ExitCode { get; }
        public string Output { get; }
        public ScriptResult(int exitCode, string output)
        {
            ExitCode = exitCode;
            Output = output;
        }
    }

    /// <summary>
    /// Runs scripts from a Scripts folder under the application's base directory in a hidden
    /// powershell.exe process.
    /// </summary>
    public class ScriptRunner
    {
        /// <summary>
        /// exposes static method for testing and mocking
        /// </summary>
        public virtual ScriptResult RunPowerShellInstance(string scriptFile)
        {
            return RunPowerShell(scriptFile);
        }

        /// <summary>
        /// Runs a script from the Scripts directory
        /// </summary>
        /// <returns>Returns the script's exit code and output.</returns>
        public static ScriptResult RunPowerShell(string scriptFile)
        {
            string scriptDirectory;
            string scriptPath;
            // The path is resolved here only so it can be logged; RunPowerShellScript resolves it
            // again itself.
            ScriptRunner.getDirectoryAndPath(scriptFile, out scriptDirectory, out scriptPath);
            LogWriter.Instance().WriteToLog(String.Format("Starting execution of script '{0}'.", scriptPath));
            return RunPowerShellScript(scriptFile);
        }

        /// <summary>
        /// A path helper only: for base directory B and file f it yields B\Scripts and B\Scripts\f,
        /// without checking that either exists.
        /// </summary>
        public static void getDirectoryAndPath(string scriptFile, out string workingDir, out string scriptPath)
        {
            workingDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");
            scriptPath = Path.Combine(workingDir, scriptFile);
        }

        public static ScriptResult RunPowerShellScript(string scriptFile)
        {
            string scriptDirectory;
            string scriptPath;
            ScriptRunner.getDirectoryAndPath(scriptFile, out scriptDirectory, out scriptPath);

            StringBuilder sb = new StringBuilder();
            // -1 is only a placeholder, since WaitForExit returns before ExitCode is read.
            int exitCode = -1;
            using (var process = new Process())
            {
                // Bypass lets the script run regardless of the machine's execution policy, and the
                // quotes keep a path containing spaces as one argument.
                process.StartInfo.Arguments = "-ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
                process.StartInfo.FileName = "powershell.exe";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.WorkingDirectory = scriptDirectory;
                process.StartInfo.UseShellExecute = false;
                // Both handlers append to the same StringBuilder, so lines from the two streams
                // are mixed in arrival order and empty lines are dropped.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        sb.AppendLine(e.Data);
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        sb.AppendLine(e.Data);
                };
                process.Start();
                // The asynchronous reads start before the wait, so a full pipe buffer cannot stall
                // the script.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the redirected streams to reach end
                // of file, so sb is complete when read below.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            return new ScriptResult(exitCode, sb.ToString());
        }
    }
}
