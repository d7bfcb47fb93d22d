using System;
using System.IO;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Microsoft.Win32;

namespace Ec2Config.LegacyConfiguration.Services
{
    /// <summary>
    /// A plug-in that does one configuration step: by default synchronously, before the machine
    /// reports ready. A failure is logged and ends only this plug-in.
    /// </summary>
    public abstract class ConfigPlugin : IServices2
    {
        /// <summary>
        /// The plug-in's name in config.xml, used in its log lines.
        /// </summary>
        protected abstract string PluginName { get; }

        public virtual ThreadPolicy GetThreadPolicy()
        {
            return ThreadPolicy.Synchronous;
        }

        public RebootPolicy GetRebootPolicy()
        {
            return RebootPolicy.DoNotReboot;
        }

        public virtual DefaultStatePolicy GetDefaultState()
        {
            return DefaultStatePolicy.Enabled;
        }

        public virtual bool ShouldExecuteBeforeReady()
        {
            return true;
        }

        public void Execute()
        {
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                LogIt("Error: " + ex.Message);
            }
        }

        protected abstract void Run();

        protected void LogIt(string message)
        {
            LogWriter.Instance().WriteToLog(PluginName + ": " + message);
        }

        protected void LogToConsole(string message)
        {
            LogIt(message);
            Ec2ConsoleLog.Instance.WriteToConsole(message, true);
        }

        /// <summary>
        /// Runs a tool from the system folder and logs its exit code and errors.
        /// </summary>
        protected int RunSystemTool(string exe, string args)
        {
            string errors;
            int exitCode = Util.RunExternalCommands.RunExternalCmd(Path.Combine(Environment.SystemDirectory, exe), args, out errors);
            LogIt(exe + " " + args + " returned " + exitCode + (string.IsNullOrEmpty(errors) ? string.Empty : ". Errors: " + errors));
            return exitCode;
        }

        protected void SetMachineValue(string subKey, string name, object value, RegistryValueKind kind)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + subKey, name, value, kind);
            LogIt("Set HKLM\\" + subKey + "!" + name + " = " + value);
        }
    }
}
