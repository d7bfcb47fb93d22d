/*
 * Finds adapters by text in their description, not by type, and runs one netsh call per adapter.
 * The store=persistent option keeps the MTU across reboots.
 */
using System;
using System.Configuration;
using System.Net.NetworkInformation;
using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.SetENAConfig
{
    /// <summary>
    /// Sets the MTU of each Elastic Network Adapter (app setting <c>EnaMtu</c>, default 9001 for jumbo
    /// frames) through netsh.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class SetENAConfigService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2SetENAConfig"; }
        }

        protected override void Run()
        {
            // The setting is passed on as text without checks; only an absent setting falls back
            // to 9001.
            string mtu = ConfigurationManager.AppSettings["EnaMtu"] ?? "9001";
            bool found = false;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.Description.IndexOf("Elastic Network Adapter", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                found = true;
                // The adapter name is quoted because names such as "Ethernet 2" contain spaces.
                RunSystemTool("netsh.exe", "interface ipv4 set subinterface \"" + adapter.Name + "\" mtu=" + mtu + " store=persistent");
            }
            if (!found)
                LogIt("No Elastic Network Adapter found.");
        }
    }
}
