/*
 * Resolves the metadata host to an IPv4 address, picks the first IPv4 gateway on an interface that
 * is up, and passes both to route.exe, logging its exit code without acting on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.Model;

namespace Ec2ConfigLibrary.Utils
{
    public static class RouteCreator
    {
        /// <summary>
        /// Adds a persistent host route to the metadata service through the default gateway, so the
        /// service stays reachable whatever the network setup.
        /// </summary>
        public static void AddRoute()
        {
            IPAddress[] metadataAddresses = Dns.GetHostAddresses(InstanceMetadataTokenProvider.MetadataBaseAddress.Host);
            // First throws when the host has no IPv4 address; the default base address is already
            // an IP literal, so it resolves to 169.254.169.254.
            IPAddress metadataAddress = metadataAddresses.First(a => a.AddressFamily == AddressFamily.InterNetwork);
            GatewayIPAddressInformation gateway = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            if (gateway == null)
            {
                LogWriter.Instance().WriteToLog("No default gateway found; route to meta-data not added.");
                return;
            }

            string output;
            string args = string.Format("-p add {0} mask 255.255.255.255 {1}", metadataAddress, gateway.Address);
            int exitCode = Util.RunExternalCommands.RunExternalCmd(Path.Combine(Environment.SystemDirectory, "route.exe"), args, out output);
            LogWriter.Instance().WriteToLog("route " + args + " returned " + exitCode + " " + output);
        }
    }
}
