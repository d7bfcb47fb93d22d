/*
 * Implements a service plugin that forces Windows time to resync by running w32tm with resync and
 * rediscover options, then logs the start, the exit code or any exception.
 */
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;
using System;

using System.Diagnostics;

namespace Ec2Config.LegacyConfiguration.Services.SyncTime
{
	[Ec2ConfigPluginLoad(Public = true)]
	public class SyncTimeService : IServices
    {
        public string GetThreadPolicy()
        {
            return "New";
        }

        public string GetRebootPolicy()
        {
            return "DoNotReboot";
        }

        public string GetDefaultState()
        {
            return "Enabled";
        }

        public bool ShouldExecuteBeforeReady()
        {
            return true;
        }

        public void Execute()
        {
            try
            {
                LogWriter.Instance().WriteToLog("Start Time sync");
                Process p = new Process();
                p.StartInfo.FileName = "w32tm";
                p.StartInfo.Arguments = "/resync /rediscover";
                p.Start();
                // Blocks until w32tm exits, because reading ExitCode on the next line before exit
                // would throw InvalidOperationException.
                p.WaitForExit();
                LogWriter.Instance().WriteToLog("Done syncing time. Exit code: " + p.ExitCode);
            }
            catch(Exception ex)
            {
                // Failures such as w32tm not starting are only logged, so Execute never throws to
                // its caller.
                LogWriter.Instance().WriteToLog("Ec2SyncTime: exception caught " + ex);
            }
        }
    }
}
