using System;
using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Plugins.Common.Contracts
{
    /// <summary>
    /// Interface for launching a process
    /// </summary>
    public interface IProcessRunner
    {
        #region Methods

        /// <summary>
        /// Run the process using a max wait time of 8 hours
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">Arguments to pass to the executable to run</param>
        /// <returns>Returns the exit code of the process</returns>
        int RunProcess(string executable, string arguments);

        /// <summary>
        /// <para>RunProcess</para>
        /// <para>Starts and monitors a process</para>
        /// <para>If the <paramref name="processWaitTimeSpan"/> is reached and the process is not complete, the process will
        /// be terminated</para>
        /// </summary>
        /// <param name="executable">The executable to launch</param>
        /// <param name="arguments">The arguments to pass to the <paramref name="executable"/></param>
        /// <param name="processWaitTimeSpan">The amount of time to wait for the process to exit</param>
        /// <returns>Returns the exit code of the process</returns>
        int RunProcess(string executable, string arguments, TimeSpan processWaitTimeSpan);

        /// <summary>
        /// Gets the StandardError
        /// </summary>
        /// <value>
        /// The standard error of the <c>Process</c> that was ran
        /// </value>
        string StandardError { get; }

        /// <summary>
        /// Gets the StandardErrorFile
        /// </summary>
        /// <value>
        /// The path to the StandardErrorFile file created by the <c>Process</c> that was ran
        /// </value>
        string StandardErrorFile { get; }

        /// <summary>
        /// Gets the StandardOutput
        /// </summary>
        /// <value>
        /// The standard output of the <c>Process</c> that was ran
        /// </value>
        string StandardOutput { get; }

        /// <summary>
        /// Gets the StandardOutputFile
        /// </summary>
        /// <value>
        /// The path to the StandardOutputFile file created by the <c>Process</c> that was ran
        /// </value>
        string StandardOutputFile { get; }

        /// <summary>
        /// Gets the start time of process run.
        /// </summary>
        /// <value>
        /// The start date time.
        /// </value>
        DateTime StartDateTime { get; }

        /// <summary>
        /// Gets the end time of process run.
        /// </summary>
        /// <value>
        /// The end date time.
        /// </value>
        DateTime EndDateTime { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is cancelled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is cancelled; otherwise, <c>false</c>.
        /// </value>
        bool IsCancelled { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is timed out.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is timed out; otherwise, <c>false</c>.
        /// </value>
        bool IsTimedOut { get; }

        /// <summary>
        /// Gets or sets the max process wait time span before it is terminated.
        /// </summary>
        TimeSpan MaxProcessWaitTimeSpan { get; set; }

        /// <summary>
        /// Gets or sets the working directory.
        /// </summary>
        string WorkingDirectory { get; set; }

        /// <summary>
        /// Gets or sets the logs directory.
        /// </summary>
        string LogsDirectory { get; set; }

        /// <summary>
        /// Run the process using a max wait time of 8 hours and verify the exit code is zero
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">Arguments to pass to the executable to run</param>
        void RunProcessAndVerify(string executable, string arguments);

        /// <summary>
        /// Run the process and verify the exit code is zero
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">arguments to pass to the executable to run</param>
        /// <param name="processWaitTimeSpan">The amount of time to wait for the process to exit</param>
        void RunProcessAndVerify(string executable, string arguments, TimeSpan processWaitTimeSpan);

        /// <summary>
        /// Run the process and verify the exit code is valid
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">arguments to pass to the executable to run</param>
        /// <param name="processWaitTimeSpan">The amount of time to wait for the process to exit</param>
        /// <param name="validExitCodes">An enumeration of valid exit codes expected from this process</param>
        void RunProcessAndVerify(string executable, string arguments, TimeSpan processWaitTimeSpan,
            IEnumerable<int> validExitCodes);

        /// <summary>
        /// Run the process using a max wait time of 8 hours and verify the exit code is valid
        /// </summary>
        /// <param name="executable">The executable to run</param>
        /// <param name="arguments">Arguments to pass to the executable to run</param>
        /// <param name="validExitCodes">An enumeration of valid exit codes expected from this process</param>
        void RunProcessAndVerify(string executable, string arguments, IEnumerable<int> validExitCodes);

        #endregion Methods
    }
}
