using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.RunAs
{
    /// <summary>
    /// Runs a command line as another user through Ec2Runas.exe in the install folder. Ec2Runas starts
    /// the command in a new console and does not pass on its output or exit code.
    /// </summary>
    public class RunAsService
    {
        private const string RunAsExe = "Ec2Runas.exe";

        /// <summary>
        /// Exit code of Ec2Runas.exe, or -1 when it could not run.
        /// </summary>
        public int ProcessExitCode { get; private set; }

        /// <returns>True when Ec2Runas.exe ran and exited with 0.</returns>
        public bool RunCommandAsUser(string user, SecureString password, string commandLine, string pluginName)
        {
            string runAsPath = Path.Combine(ConfigConstants.InstallDirectory, RunAsExe);
            IntPtr passwordPointer = IntPtr.Zero;
            try
            {
                passwordPointer = Marshal.SecureStringToGlobalAllocUnicode(password);
                string arguments = Quote(user) + " " + Quote(Marshal.PtrToStringUni(passwordPointer)) + " " + Quote(commandLine);
                using (Process process = Process.Start(new ProcessStartInfo(runAsPath, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    process.WaitForExit();
                    ProcessExitCode = process.ExitCode;
                }
                LogWriter.Instance().WriteToLog(pluginName + ": " + RunAsExe + " ran as " + user + ", exit code " + ProcessExitCode);
                return ProcessExitCode == 0;
            }
            catch (Exception ex)
            {
                ProcessExitCode = -1;
                LogWriter.Instance().WriteToLog(pluginName + ": Error: Unable to run " + runAsPath + " as " + user + ": " + ex.Message);
                return false;
            }
            finally
            {
                if (passwordPointer != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(passwordPointer);
            }
        }

        /// <summary>
        /// One command-line argument: quoted, with inner quotes escaped.
        /// </summary>
        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }
}
