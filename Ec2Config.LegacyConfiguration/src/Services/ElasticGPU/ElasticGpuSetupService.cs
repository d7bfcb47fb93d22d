/*
 * Runs a PowerShell setup script for ElasticGPU support, but only when the OS version is at least
 * 6.2 and the instance metadata lists elastic GPU associations. Execute checks the version first
 * and then queries metadata through GetMetadata, which turns any lookup error into null, so a
 * failed lookup is treated like an absent GPU. The script runs hidden, its output and error lines
 * are forwarded to the log through Log, and the wait is bounded by TIMEOUT.
 */
using System;
using System.Diagnostics;
using System.IO;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;

namespace Ec2Config.LegacyConfiguration.Services.ElasticGPU
{
    /// <summary>
    /// Invokes the Windows ElasticGPU manager setup script.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class ElasticGpuSetupService : IServices2
    {
        /// <summary>
        /// File name of the configuration script. This is located in the scripts directory.
        /// </summary>
        const string SCRIPT_NAME = "Install-EgpuManagerEc2Config.ps1";

        /// <summary>
        /// The maximum amount of time to wait for the script.
        /// </summary>
        const int TIMEOUT = 60000; // ms

        const int defaultGetRetries = 10;
        const int defaultGetRetryMinutes = 1;

        /// <summary>
        /// Host policy hooks: run on a new thread, never request a reboot, start enabled, and
        /// report false for running before ready.
        /// </summary>
        public ThreadPolicy GetThreadPolicy()
        {
            return ThreadPolicy.New;
        }

        public RebootPolicy GetRebootPolicy()
        {
            return RebootPolicy.DoNotReboot;
        }

        public DefaultStatePolicy GetDefaultState()
        {
            return DefaultStatePolicy.Enabled;
        }

        public bool ShouldExecuteBeforeReady()
        {
            return false;
        }

        public void Execute()
        {
            const int minMajVer = 6, minMinVer = 2;
            var ver = Environment.OSVersion.Version;

            // Compares the major version first and then the minor: 6.1 is rejected because the
            // major matches and 1 < 2, while 6.2 and 10.0 pass.
            if (ver.Major < minMajVer || ver.Major == minMajVer && ver.Minor < minMinVer)
            {
                Log("ElasticGPUs are not supported in this version of Windows ({0}.{1} - {2})",
                    ver.Major, ver.Minor, Environment.OSVersion.VersionString);
                return;
            }

            // Only the presence of the value matters here; its content is not parsed.
            if (GetMetadata("meta-data/elastic-gpus/associations") == null)
            {
                Log("ElasticGPUs not available on this instance");
                return;
            }

            var scriptPath = Path.Combine(ConfigConstants.ScriptsDirectory, SCRIPT_NAME);
            Log("Starting execution of script '{0}' (timeout={1})", scriptPath, TIMEOUT);

            try
            {
                using (var process = new Process())
                {
                    // The script path is wrapped in double quotes so that a directory containing
                    // spaces stays one argument; Bypass sets the execution policy for this session
                    // only.
                    process.StartInfo.Arguments = "-ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
                    process.StartInfo.FileName = "powershell.exe";
                    //Hide PowerShell Console Window
                    process.StartInfo.CreateNoWindow = true;
                    // Redirection requires UseShellExecute to be false, which is set below, and it
                    // is what makes the asynchronous read events fire.
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.WorkingDirectory = ConfigConstants.ScriptsDirectory;
                    process.StartInfo.UseShellExecute = false;
                        
                    // Each line arrives on a pool thread; at end of stream Data is null, which
                    // logs an empty stdout> or stderr> line.
                    process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { Log("stdout> {0}", e.Data); };
                    process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { Log("stderr> {0}", e.Data); };

                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    
                    // On timeout the method returns without waiting further; disposing the Process
                    // object does not stop the script.
                    if (!process.WaitForExit(TIMEOUT))
                    {
                        Log("Execution of the script unexpectedly timed out.");
                        return;
                    }

                    // This has to be done again to make sure both stderr and stdout have been flushed.
                    process.WaitForExit();
                }
            }
            catch (Exception x)
            {
                Log("Exception caught launching the script: {0}", x.Message);
            }
        }

        /// <summary>
        /// Prefixes every entry with the plugin name; message is a composite format string, so any
        /// literal braces in it must be doubled.
        /// </summary>
        static void Log(string message, params object[] args)
        {
            var formatted = string.Format(message, args);
            LogWriter.Instance().WriteToLog("Ec2ElasticGpuSetup: " + formatted);
        }

        string GetMetadata(string relativeUrl)
        {
            try
            {
                return new InstanceMetaDataHndlr().GetMetaData(relativeUrl, true);
            }
            catch (Exception x)
            {
                Log("Access to ElasticGPU metadata failed with error: {0}", x.Message);
                return null;
            }
        }
    }
}
