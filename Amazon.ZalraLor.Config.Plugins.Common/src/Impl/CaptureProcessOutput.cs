namespace Amazon.ZalraLor.Config.Plugins.Common.Impl
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    using Amazon.ZalraLor.Config.Impl;

    /// <summary>
    /// Collects stdout and stderr lines from a process, keeping at most about 1800 characters of
    /// each in memory while optionally appending every line to a file.
    /// </summary>
    public class CaptureProcessOutput : IDisposable
    {
        /// <summary>
        /// In-memory cap per stream; the truncation marker's length is reserved inside it so the
        /// marker still fits.
        /// </summary>
        private const int MaxCharactersAllowed = 1800;

        /// <summary>
        /// data handler for StandardOut
        /// </summary>
        private readonly DataReceivedEventHandler dataHandler = null;

        /// <summary>
        /// error data handler
        /// </summary>
        private readonly DataReceivedEventHandler errorHandler = null;

        /// <summary>
        /// Error data for the process
        /// </summary>
        private readonly StringBuilder errorData = new StringBuilder();

        /// <summary>
        /// Output data for the process
        /// </summary>
        private readonly StringBuilder outputData = new StringBuilder();

        /// <summary>
        /// Should the Cmdlet persist the log from the process
        /// </summary>
        private readonly bool persistLog;

        private readonly Process process;

        /// <summary>
        /// Stand error stream for the process
        /// </summary>
        private readonly StreamWriter standardErrorStream;

        /// <summary>
        /// Standard Out stream for the process
        /// </summary>
        private readonly StreamWriter standardOutStream;

        /// <summary>
        /// is there enough error data to display
        /// </summary>
        private bool errorDataFull = false;

        /// <summary>
        /// Is there enough data to display
        /// </summary>
        private bool outputDataFull = false;

        /// <summary>
        /// Create an object for Process Output capture without logging
        /// </summary>
        /// <param name="process">the process to accumulate data from</param>
        public CaptureProcessOutput(Process process)
        {
            // Unlike the file-persisting constructor, this one does not guard against a null
            // process; a null process throws at the subscription below.
            this.process = process;

            this.dataHandler = new DataReceivedEventHandler(this.OutputDataHandler);
            this.errorHandler = new DataReceivedEventHandler(this.ErrorDataHandler);

            process.OutputDataReceived += this.dataHandler;
            process.ErrorDataReceived += this.errorHandler;

            this.persistLog = false;
        }

        /// <summary>
        /// Create an object for ProcessOutput capture with persisting to a file
        /// </summary>        
        /// <param name="process">the process to accumulate data from </param>
        /// <param name="standardOutFile">file to persist standard out to</param>
        /// <param name="standardErrorFile">file to persist error data to</param>
        public CaptureProcessOutput(Process process, string standardOutFile, string standardErrorFile)
        {
            Guard.AgainstNull(process, "process", "process cannot be null");
            Guard.AgainstEmptyOrWhiteSpace(standardOutFile, "standardOutFile");
            Guard.AgainstEmptyOrWhiteSpace(standardErrorFile, "standardErrorFile");

            this.process = process;

            this.dataHandler = new DataReceivedEventHandler(this.OutputDataHandler);
            this.errorHandler = new DataReceivedEventHandler(this.ErrorDataHandler);

            process.OutputDataReceived += this.dataHandler;
            process.ErrorDataReceived += this.errorHandler;

            // Both paths need a directory part; a bare file name makes GetDirectoryName return an
            // empty string, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(standardOutFile));
            Directory.CreateDirectory(Path.GetDirectoryName(standardErrorFile));

            // Files are opened in append mode, so repeated runs accumulate output.
            this.standardErrorStream = new StreamWriter(standardErrorFile, true, Encoding.UTF8);
            this.standardOutStream = new StreamWriter(standardOutFile, true, Encoding.UTF8);

            this.persistLog = true;
        }

        /// <summary>
        /// Dispose of the objects created
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Get the error data
        /// </summary>
        /// <returns>Error data accumulated</returns>
        public string GetErrorData()
        {
            return this.errorData.ToString();
        }

        /// <summary>
        /// Get the output data
        /// </summary>
        /// <returns>Ouput data accumulated</returns>
        public string GetOutputData()
        {
            return this.outputData.ToString();
        }

        /// <summary>
        /// Dispose of the objects created
        /// </summary>
        /// <param name="disposing">Is dispose called in the context of Garbage collection or not</param>
        protected virtual void Dispose(bool disposing)
        {
            // Handlers are detached before the writers are closed so no late event writes to a
            // disposed stream.
            if (this.process != null)
            {
                this.process.OutputDataReceived -= this.dataHandler;
                this.process.ErrorDataReceived -= this.errorHandler;
            }

            if (this.persistLog)
            {
                if (this.standardErrorStream != null)
                {
                    this.standardErrorStream.Dispose();
                }

                if (this.standardOutStream != null)
                {
                    this.standardOutStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Handle Error Data from the process
        /// </summary>
        /// <param name="sendingProcess">process sending the data</param>
        /// <param name="errLine">data received</param>
        private void ErrorDataHandler(object sendingProcess, DataReceivedEventArgs errLine)
        {
            if (!String.IsNullOrEmpty(errLine.Data))
            {
                if (!this.errorDataFull)
                {
                    // Example: with 1750 characters already held, a 20-character line exceeds 1800
                    // minus the marker length, so the marker is appended and later lines are kept
                    // only in the file.
                    if (this.errorData.Length + errLine.Data.Length
                        < (MaxCharactersAllowed - ("------------------Error truncated-------------------".Length)))
                    {
                        this.errorData.AppendLine(errLine.Data);
                    }
                    else
                    {
                        this.errorDataFull = true;
                        this.errorData.AppendLine("------------------Error truncated-------------------");
                    }
                }

                // Persisting is independent of the in-memory cap; the file receives every
                // non-empty line.
                if (this.persistLog)
                {
                    this.standardErrorStream.WriteLine(errLine.Data);
                }
            }
        }

        /// <summary>
        /// Handle Output Data from the process
        /// </summary>
        /// <param name="sendingProcess">process sending the data</param>
        /// <param name="outLine">data received</param>
        private void OutputDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                if (!this.outputDataFull)
                {
                    if (this.outputData.Length + outLine.Data.Length
                        < (MaxCharactersAllowed - ("------------------Output truncated-------------------".Length)))
                    {
                        this.outputData.AppendLine(outLine.Data);
                    }
                    else
                    {
                        this.outputDataFull = true;
                        this.outputData.AppendLine("------------------Output truncated-------------------");
                    }
                }

                if (this.persistLog)
                {
                    this.standardOutStream.WriteLine(outLine.Data);
                }
            }
        }
    }
}
