/*
 * Queries and sets the NTFS TRIM setting by running fsutil.exe from the system folder and reading
 * its standard output. Both public methods go through RunFsUtil, which throws
 * InvalidOperationException on a nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Ec2Config.LegacyConfiguration.Services.InitializeDrives
{
    /// <summary>
    /// TRIM (delete notification) through "fsutil behavior ... DisableDeleteNotify".
    /// </summary>
    public class FsUtil : IFsUtil
    {
        public bool IsTrimEnabled()
        {
            // Prints e.g. "NTFS DisableDeleteNotify = 0  (Disabled)": 0 means TRIM is on.
            string output = RunFsUtil("behavior query DisableDeleteNotify");
            int equals = output.IndexOf('=');
            if (equals < 0)
                throw new InvalidOperationException("Unexpected fsutil output: " + output);
            // Everything after '=' is kept, so " 0  (Disabled)" becomes "0  (Disabled)" and gives
            // true, while a "1" gives false.
            return output.Substring(equals + 1).TrimStart().StartsWith("0");
        }

        public void EnableTrim(bool enable)
        {
            // The flag is inverted, so enabling TRIM writes 0.
            RunFsUtil("behavior set DisableDeleteNotify " + (enable ? "0" : "1"));
        }

        private static string RunFsUtil(string args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "fsutil.exe"), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit so that a full pipe cannot stall
                // the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("fsutil " + args + " failed with exit code " + process.ExitCode + ": " + output);
                return output;
            }
        }
    }
}
