using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ILogger = Amazon.ZalraLor.Config.Contracts.ILogger;

namespace Amazon.ZalraLor.Config.Plugins.Common.Impl
{
    /// <summary>
    /// Runs one external program at a time and keeps its captured output, timings and outcome flags
    /// on the instance, so an instance is not meant to be shared between concurrent runs.
    /// </summary>
    public class ProcessRunner : IProcessRunner
    {
        #region Private Variables
        /// <summary>
        /// Used as both working and logs directory by the single-argument constructor.
        /// </summary>
        private static readonly string DefaultWorkingDirectory =
           Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
               @"Amazon\Ec2Config\Logs");

        private const string Error = "Error:";
        /// <summary>
        /// Exit code 3010 is the only value that sets IsRebootRequested; any other code leaves it
        /// false.
        /// </summary>
        const int ErrorCode = 3010;

        // http://msdn.microsoft.com/en-us/library/z0a83w96(v=vs.110).aspx
        // To avoid potential deadlocks, use asynchronous operations on the StandardError 
        // and StandardOutput streams when both redirecting and reading all text from the stream. 
        // For example, a deadlock condition results if the parent process calls 
        // p.StandardOutput.ReadToEnd followed by p.WaitForExit. 
        // In this example, the parent process waits indefinitely for the child process 
        // to close StandardOutput. 
        private const string OperationCancelledExceptionMessage = "OperationCanceled";
        /// <summary>
        /// Limit on characters kept in StandardOutput and StandardError; the full streams go to the
        /// capture files instead.
        /// </summary>
        private const int MaxCharactersAllowed = 2000;

        private const string StandardErrorFileName = "stderr.txt";
        private const string StandardOutFileName = "stdout.txt";

        private readonly ILogger log;
        private readonly IStopPolicy stopPolicy;

        private string logsDirectory;
        /// <summary>
        /// Once a stream is marked full it stays full for the life of the instance, so later runs
        /// on the same instance append nothing more to it.
        /// </summary>
        private bool standardOutputFull;
        private bool standardErrorFull;

        private TimeSpan maxProcessWaitTimeSpan = TimeSpan.FromHours(8);
        private string standardError = string.Empty;
        private string standardOutput = string.Empty;

        #endregion

        #region Constructors

        /// <summary>
        /// It is recommended that you don't provide a working directory.
        /// Check is an executable is in the path before you pass a working directory
        /// </summary>
        /// <param name="log">The logging instance</param>
        /// <param name="workingDirectory">The working directory for this instance of ProcessRunner</param>
        public ProcessRunner(ILogger log, string workingDirectory)
            : this(log, workingDirectory, workingDirectory)
        {
        }

        /// <summary>
        /// This constructor should only be used for the purpose of PowerShell.exe.
        /// You should always provide the full path to the executable and logsDirectory
        /// parameters.
        /// </summary>
        /// <param name="log">The logging instance</param>
        public ProcessRunner(ILogger log)
            : this(log, DefaultWorkingDirectory, DefaultWorkingDirectory)
        {
        }

        /// <summary>
        /// Without a stop policy the wait can only end by exit or timeout, never by cancellation.
        /// </summary>
        public ProcessRunner(ILogger log, string workingDirectory, string logsDirectory)
        {
            Guard.AgainstNull(log, "log cannot be null");

            this.log = log;
            WorkingDirectory = workingDirectory;
            // Setting LogsDirectory creates the folder and sets both capture file paths, so it
            // must run before any RunProcess call.
            LogsDirectory = logsDirectory;
            IsCancelled = false;
            IsTimedOut = false;
            IsRebootRequested = false;
        }

        /// <param name="stopPolicy">Stops the process</param>
        public ProcessRunner(ILogger log, string workingDirectory, string logsDirectory, IStopPolicy stopPolicy)
        {
            Guard.AgainstNull(log, "log cannot be null");

            this.log = log;
            this.stopPolicy = stopPolicy;
            WorkingDirectory = workingDirectory;
            LogsDirectory = logsDirectory;
            IsCancelled = false;
            IsTimedOut = false;
            IsRebootRequested = false;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the end date time.
        /// </summary>
        public DateTime EndDateTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the logs directory.
        /// </summary>
        /// <value>
        /// The logs directory.
        /// </value>
        public string LogsDirectory
        {
            get { return logsDirectory; }
            set
            {
                logsDirectory = value;

                // Null or empty falls back to the user temp folder instead of failing.
                if (string.IsNullOrEmpty(logsDirectory))
                {
                    logsDirectory = Path.GetTempPath();
                }

                Directory.CreateDirectory(logsDirectory);

                StandardErrorFile = Path.Combine(logsDirectory, StandardErrorFileName);
                StandardOutputFile = Path.Combine(logsDirectory, StandardOutFileName);
            }
        }
        /// <summary>
        /// MaxProcessWaitTimeSpan
        /// </summary>
        public TimeSpan MaxProcessWaitTimeSpan
        {
            get { return maxProcessWaitTimeSpan; }
            set { maxProcessWaitTimeSpan = value; }
        }

        /// <summary>
        /// StandardError
        /// </summary>
        public string StandardError
        {
            get { return standardError; }
            private set { standardError = value; }
        }

        /// <summary>
        /// Gets or sets the standard error file.
        /// </summary>
        /// <value>
        /// The standard error file.
        /// </value>
        public string StandardErrorFile
        {
            get;
            private set;
        }

        /// <summary>
        /// StandardOutput
        /// </summary>
        public string StandardOutput
        {
            get { return standardOutput; }
            private set { standardOutput = value; }
        }

        /// <summary>
        /// Gets or sets the standard output file.
        /// </summary>
        /// <value>
        /// The standard output file.
        /// </value>
        public string StandardOutputFile
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the start date time.
        /// </summary>
        /// <value>
        /// The start date time.
        /// </value>
        public DateTime StartDateTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the working directory.
        /// </summary>
        /// <value>
        /// The working directory.
        /// </value>
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is cancelled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is cancelled; otherwise, <c>false</c>.
        /// </value>
        public bool IsCancelled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is timed out.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is timed out; otherwise, <c>false</c>.
        /// </value>
        public bool IsTimedOut { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the process requested a reboot.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the process exited with the reboot requested code; otherwise, <c>false</c>.
        /// </value>
        public bool IsRebootRequested { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// <para>RunProcess</para>
        /// <para>Starts and monitors a process</para>
        /// <para>If the <paramref name="processWaitTimeSpan"/> is reached and the process is not complete, the process will
        /// be terminated</para>
        /// </summary>
        /// <param name="executable"></param>
        /// <param name="arguments"></param>
        /// <param name="processWaitTimeSpan">The amount of time we should wait for the process to complete
        ///     before killing it</param>
        public int RunProcess(string executable, string arguments, TimeSpan processWaitTimeSpan)
        {
            Guard.AgainstEmptyOrWhiteSpace(executable, "Command cannot be empty");
            int exitCode = 0;
            log.InfoFormat("Request to launch process: {0} {1}", executable, arguments);


            // The working directory is created on demand because Process.Start fails for a missing
            // working directory.
            if (!Directory.Exists(WorkingDirectory))
            {
                Directory.CreateDirectory(WorkingDirectory);
            }

            var processStartInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialog = false,
                WorkingDirectory = WorkingDirectory
            };

            using (var process = new Process())
            {
                // The capture object is created before Start so its handlers are attached before
                // any output can arrive.
                using (var processOutputCapture = new CaptureProcessOutput(process, StandardOutputFile, StandardErrorFile))
                {
                    process.StartInfo = processStartInfo;

                    StartDateTime = DateTime.UtcNow;

                    process.Start();
                    // Asynchronous reads on both streams keep the child from blocking on a full
                    // pipe buffer while this thread waits.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    log.InfoFormat("Executing process with ID={0}", process.Id);
                    log.InfoFormat("Waiting for process with ID={0} to finish in {1} timespan", process.Id,
                        processWaitTimeSpan);
                    try
                    {
                        if (stopPolicy == null)
                        {
                            // The outer Wait uses the same limit as the inner WaitForExit, so a
                            // hung process ends the wait after processWaitTimeSpan.
                            // Convert.ToInt32 throws OverflowException for spans over about 24.8
                            // days, and that exception is caught below.
                            Task.Factory.StartNew(() =>
                            {
                                return process.WaitForExit(
                                            Convert.ToInt32(processWaitTimeSpan.TotalMilliseconds));
                            }).Wait(Convert.ToInt32(processWaitTimeSpan.TotalMilliseconds));
                        }
                        else
                        {
                            // plugin stopped using stop policy...
                            Task.Factory.StartNew(() =>
                            {
                                return process.WaitForExit(
                                        Convert.ToInt32(processWaitTimeSpan.TotalMilliseconds));
                            }, stopPolicy.Token).Wait(
                                Convert.ToInt32(processWaitTimeSpan.TotalMilliseconds), stopPolicy.Token);
                        }
                    }
                    catch (Exception e)
                    {
                        string errorMessage = string.Format("{0} Failed to execute task. ExceptionType={1}, ExceptionMessage={2}{3}",
                            Error, e.GetType(), e.Message, Environment.NewLine);
                        log.DebugFormat(errorMessage);

                        // Cancellation is recognised by the exception type or its message text;
                        // the detailed message is replaced by a shorter one.
                        if (e.GetBaseException() is OperationCanceledException ||
                            e.Message.Contains(OperationCancelledExceptionMessage))
                        {
                            IsCancelled = true;
                            errorMessage = string.Format("{0} Failed to execute task.{1}",
                                Error, Environment.NewLine);
                        }

                        standardOutput += errorMessage;
                    }

                    EndDateTime = DateTime.UtcNow;

                    // A timed WaitForExit returns before the asynchronous readers have seen the end of
                    // the streams; the untimed one waits for them, so no output of an ended process is lost.
                    if (process.HasExited)
                    {
                        process.WaitForExit();
                    }

                    if (!standardOutputFull)
                    {
                        // Output is appended only while the total stays under 2000 characters. For
                        // example, with 1500 characters already kept, 600 new ones mark the stream
                        // full and add only the truncation marker.
                        if (StandardOutput.Length + processOutputCapture.GetOutputData().Length < MaxCharactersAllowed)
                        {
                            StandardOutput += processOutputCapture.GetOutputData();
                        }
                        else
                        {
                            standardOutputFull = true;
                            StandardOutput += "------------------Output truncated-------------------";
                        }
                    }
                    if (!standardErrorFull)
                    {
                        if (StandardError.Length + processOutputCapture.GetErrorData().Length < MaxCharactersAllowed)
                        {
                            StandardError += processOutputCapture.GetErrorData();
                        }
                        else
                        {
                            standardErrorFull = true;
                            StandardError += "------------------Error truncated-------------------";
                        }
                    }
                }
                TimeSpan totalProcessRunTime = EndDateTime - StartDateTime;
                log.DebugFormat("StartDateTime={0}, EndDateTime={1}, TimeSpan={2}",
                    StartDateTime.ToIso8601String(),
                    EndDateTime.ToIso8601String(),
                    totalProcessRunTime);

                // A process still running here either hit the time limit or was cancelled.
                // IsCancelled decides which flag and message apply.
                if (!process.HasExited)
                {
                    string appendErrorLogMessage = string.Empty;

                    if (IsCancelled)
                    {
                        appendErrorLogMessage = string.Format(
                            "User Cancelled: Process with ID {0} was cancelled by the user. Stopping the process.{1}",
                                process.Id, Environment.NewLine);
                    }
                    else
                    {
                        appendErrorLogMessage =
                            string.Format(
                                "{0} Process with ID {1} did not complete within the timeout specified. Stopping the process.{2}",
                                Error, process.Id, Environment.NewLine);
                        IsTimedOut = true;
                    }
                    log.Error(appendErrorLogMessage);
                    process.Kill();
                    standardOutput += appendErrorLogMessage;
                }

                // Allow process and its draining threads to exit
                process.WaitForExit(Convert.ToInt32(TimeSpan.FromSeconds(5).TotalMilliseconds));

                try
                {
                    // ExitCode throws if the process has not exited yet; in that case 0 is
                    // returned and IsRebootRequested stays false.
                    exitCode = process.ExitCode;
                    IsRebootRequested = (exitCode == ErrorCode);
                }
                catch (Exception e)
                {
                    log.DebugFormat("Process failed to exit. ErrorType:{0} ErrorMessage: {1}", e.GetType(),
                        e.Message);
                }
                log.DebugFormat("Process StandardOutput length: {0}\nStandardOuput:\r\n{1}",
                    StandardOutput.Length, StandardOutput);
                log.DebugFormat("Process StandardError length: {0}\nStandardError:\r\n{1}",
                    StandardError.Length, StandardError);
                log.DebugFormat("Process IsTimedOut: {0}", IsTimedOut);
                log.DebugFormat("Process IsCancelled: {0}", IsCancelled);
                log.DebugFormat("Process IsRebootRequested: {0}", IsRebootRequested);
                log.InfoFormat("Process Complete. Exit Code: {0}", exitCode);
                log.InfoFormat("Process TimeSpan Duration: {0}", totalProcessRunTime);            
            }

            return exitCode;
        }

        /// <summary>
        /// Run the process using a max wait time of 8 hours
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">Arguments to pass to the executable to run</param>
        public int RunProcess(string executable, string arguments)
        {
            return RunProcess(executable, arguments, MaxProcessWaitTimeSpan);
        }

        /// <summary>
        /// Run the process and verify the exit code is zero
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">arguments to pass to the executable to run</param>
        /// <param name="processWaitTimeSpan">The amount of time to wait for the process to exit</param>
        public void RunProcessAndVerify(string executable, string arguments, TimeSpan processWaitTimeSpan)
        {
            RunProcessAndVerify(executable, arguments, processWaitTimeSpan, new List<int> { 0 });
        }

        /// <summary>
        /// Run the process and verify the exit code is valid
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">arguments to pass to the executable to run</param>
        /// <param name="processWaitTimeSpan">The amount of time to wait for the process to exit</param>
        /// <param name="validExitCodes">An enumeration of valid exit codes expected from this process</param>
        public void RunProcessAndVerify(string executable, string arguments, TimeSpan processWaitTimeSpan,
            IEnumerable<int> validExitCodes)
        {
            var exitCode = RunProcess(executable, arguments, processWaitTimeSpan);
            // A null validExitCodes throws here, after the process has already run.
            if (validExitCodes.Contains(exitCode))
            {
                log.InfoFormat("{0} ran successfully", executable);
                return;
            }

            log.ErrorFormat("{0} return code ({1}) indicates failure", executable, exitCode);
            throw new ProcessRunVerificationFailedException(
                string.Format("{0} return code ({1}) indicates failure", executable, exitCode));
        }

        /// <summary>
        /// Run the process using a max wait time of 8 hours and verify the exit code is zero
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">Arguments to pass to the executable to run</param>
        public void RunProcessAndVerify(string executable, string arguments)
        {
            RunProcessAndVerify(executable, arguments, MaxProcessWaitTimeSpan, new List<int> { 0 });
        }

        /// <summary>
        /// Run the process using a max wait time of 8 hours
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">Arguments to pass to the executable to run</param>
        /// <param name="validExitCodes">An enumeration of valid exit codes expected from this process</param>
        public void RunProcessAndVerify(string executable, string arguments, IEnumerable<int> validExitCodes)
        {
            RunProcessAndVerify(executable, arguments, MaxProcessWaitTimeSpan, validExitCodes);
        }

        #endregion Methods
    }
}
