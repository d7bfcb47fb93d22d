using System;
using System.Linq;
using System.Net;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Microsoft.Win32;

namespace Ec2Config.LegacyConfiguration.Services.SetComputerName
{
    /// <summary>
    /// Names the computer after its private IPv4 address ("IP-" and the address in hex, e.g.
    /// IP-0A000001 for 10.0.0.1). The name takes effect at the next boot, so a change asks for a reboot.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class SetComputerNameService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2SetComputerName"; }
        }

        protected override void Run()
        {
            string localIp = new InstanceMetaDataHndlr().GetMetaData("meta-data/local-ipv4", false).Trim();
            string name = "IP-" + string.Concat(IPAddress.Parse(localIp).GetAddressBytes().Select(b => b.ToString("X2")));
            if (name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                LogIt("Computer name is already " + name);
                return;
            }

            LogToConsole("Message: Setting computer name to " + name);
            SetMachineValue(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName", "ComputerName", name, RegistryValueKind.String);
            RebootRequester.Instance.RequestReboot(PluginName);
        }
    }
}
