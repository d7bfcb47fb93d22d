using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Machine-wide helpers: instance details, external commands and shutdown.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Starts a restart or shutdown of the machine through the system's shutdown tool.
        /// </summary>
        public static void ShutdownInstance(ShutdownAction action)
        {
            if (action == ShutdownAction.None)
                return;

            string arguments = action == ShutdownAction.Reboot ? "/r /t 0" : "/s /t 0";
            try
            {
                string output;
                LogWriter.Instance().WriteToLog("Initiating " + action + ": shutdown.exe " + arguments);
                RunExternalCommands.RunExternalCmd(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), arguments, out output);
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Error: Failed to initiate " + action + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Details of this instance, read from the instance metadata service. The lookups never throw:
        /// what the service does not give reads as null.
        /// </summary>
        public static class SystemDetails
        {
            private static DriveMappings driveMappings;

            public static string AmiId
            {
                get { return Cached("meta-data/ami-id"); }
            }

            public static string InstanceId
            {
                get { return Cached("meta-data/instance-id"); }
            }

            public static string InstanceType
            {
                get { return Cached("meta-data/instance-type"); }
            }

            /// <summary>
            /// Region from the instance identity document.
            /// </summary>
            public static string InstanceRegion
            {
                get { return IdentityDocumentField("region"); }
            }

            /// <summary>
            /// The instance's user data, or null when it has none.
            /// </summary>
            public static string UserData
            {
                get { return Cached("user-data"); }
            }

            /// <summary>
            /// Included when the identity document lists billing products (licence in the price),
            /// Byol when it lists none, Unknown when the document cannot be read.
            /// </summary>
            public static LicenseType WindowsLicenseType
            {
                get
                {
                    string document = Cached("dynamic/instance-identity/document");
                    if (document == null)
                        return LicenseType.Unknown;
                    return Regex.IsMatch(document, "\"billingProducts\"\\s*:\\s*\\[\\s*\"")
                        ? LicenseType.Included
                        : LicenseType.Byol;
                }
            }

            /// <summary>
            /// The instance's block-device mapping, matched to disk numbers as they are found.
            /// </summary>
            public static DriveMappings DriveMappings
            {
                get { return driveMappings ?? (driveMappings = DriveMappings.FromMetadata()); }
            }

            internal static string Cached(string relativeUrl)
            {
                try
                {
                    return new InstanceMetaDataHndlr().GetCachedMetaData(relativeUrl);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance().WriteToLog("Unable to read meta-data " + relativeUrl + ": " + ex.Message);
                    return null;
                }
            }

            private static string IdentityDocumentField(string field)
            {
                string document = Cached("dynamic/instance-identity/document");
                if (document == null)
                    return null;
                Match match = Regex.Match(document, "\"" + field + "\"\\s*:\\s*\"([^\"]*)\"");
                return match.Success ? match.Groups[1].Value : null;
            }
        }

        /// <summary>
        /// Runs command-line tools and returns their exit codes.
        /// </summary>
        public static class RunExternalCommands
        {
            /// <summary>
            /// Runs <paramref name="exe"/>, writes the lines to its standard input and waits for it.
            /// </summary>
            public static int RunExternalCmdWithStandardInput(string exe, List<string> standardInputLines, out string stdError)
            {
                using (Process process = Start(exe, string.Empty, true))
                {
                    return Finish(process, standardInputLines, -1, out stdError);
                }
            }

            /// <summary>
            /// As <see cref="RunExternalCmdWithStandardInput"/>, waiting at most <paramref name="timeoutSeconds"/>.
            /// Throws a TimeoutException when the process does not end in time (it is killed), and a
            /// TimeoutException whose inner exception is a TimeoutException when it cannot start.
            /// </summary>
            public static int RunExternalCmdWithStandardInputWithTimeOutSeconds(string exe, List<string> standardInputLines,
                out string stdError, int timeoutSeconds)
            {
                Process process;
                try
                {
                    process = Start(exe, string.Empty, true);
                }
                catch (Exception ex)
                {
                    throw new TimeoutException("Failed to start " + exe + ": " + ex.Message,
                        new TimeoutException(ex.Message, ex));
                }

                using (process)
                {
                    return Finish(process, standardInputLines, timeoutSeconds * 1000, out stdError);
                }
            }

            /// <summary>
            /// Runs <paramref name="exe"/> with <paramref name="args"/> and waits for it.
            /// </summary>
            /// <param name="output">What the tool wrote to its error stream.</param>
            public static int RunExternalCmd(string exe, string args, out string output)
            {
                using (Process process = Start(exe, args, false))
                {
                    return Finish(process, null, -1, out output);
                }
            }

            private static Process Start(string exe, string args, bool redirectInput)
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = exe,
                        Arguments = args,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = redirectInput,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    }
                };
                process.Start();
                return process;
            }

            private static int Finish(Process process, List<string> standardInputLines, int timeoutMs, out string stdError)
            {
                var stdOut = process.StandardOutput.ReadToEndAsync();
                var stdErr = process.StandardError.ReadToEndAsync();
                if (standardInputLines != null)
                {
                    foreach (string line in standardInputLines)
                        process.StandardInput.WriteLine(line);
                    process.StandardInput.Close();
                }

                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException(process.StartInfo.FileName + " did not finish within " + timeoutMs / 1000 + " seconds.");
                }

                process.WaitForExit();
                LogWriter.Instance().WriteToLog(process.StartInfo.FileName + " output: " + stdOut.Result);
                stdError = stdErr.Result;
                return process.ExitCode;
            }
        }
    }
}
