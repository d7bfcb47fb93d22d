/*
 * Allows Remote Desktop by clearing one machine registry value; ConfigPlugin supplies the run,
 * error catching and logging.
 */
using Ec2ConfigLibrary.Model;
using Microsoft.Win32;

namespace Ec2Config.LegacyConfiguration.Services.ConfigureRDP
{
    /// <summary>
    /// Allows Remote Desktop connections.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class ConfigureRDPService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2ConfigureRDP"; }
        }

        protected override void Run()
        {
            // Zero means connections are not denied; the value is written as a DWORD under HKLM
            // and logged.
            SetMachineValue(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 0, RegistryValueKind.DWord);
        }
    }
}
