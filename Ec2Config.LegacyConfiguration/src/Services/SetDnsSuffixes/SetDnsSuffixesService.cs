/*
 * Reads the comma-separated SearchList value under the Tcpip parameters key and appends each
 * adapter DNS suffix not already listed. It writes the list back only when something was added, so
 * an unchanged list leaves the registry as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Microsoft.Win32;

namespace Ec2Config.LegacyConfiguration.Services.SetDnsSuffixes
{
    /// <summary>
    /// Adds the DNS suffixes the network adapters got (from DHCP) to the machine's DNS suffix search
    /// list, keeping the entries already there.
    /// </summary>
    public class SetDnsSuffixesService
    {
        private const string TcpipParametersKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";

        /// <summary>
        /// Updates the search list. A failure is logged, never thrown.
        /// </summary>
        public void Execute()
        {
            try
            {
                // A missing key or value, or a value that is not a plain string, reads as an empty
                // list. Entries are trimmed, so " a.com" and "a.com" count as the same suffix.
                var searchList = new List<string>(((Registry.GetValue(TcpipParametersKey, "SearchList", null) as string) ?? string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                int before = searchList.Count;

                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string suffix = adapter.GetIPProperties().DnsSuffix;
                    // The check ignores case, so an adapter suffix "EC2.Internal" is not added
                    // when "ec2.internal" is listed. Existing entries keep their order and new
                    // ones go at the end.
                    if (!string.IsNullOrEmpty(suffix) && !searchList.Contains(suffix, StringComparer.OrdinalIgnoreCase))
                        searchList.Add(suffix);
                }

                // Comparing counts is enough because entries are only ever added, never removed.
                if (searchList.Count > before)
                {
                    Registry.SetValue(TcpipParametersKey, "SearchList", string.Join(",", searchList), RegistryValueKind.String);
                    LogWriter.Instance().WriteToLog("DNS suffix search list set to: " + string.Join(",", searchList));
                }
                else
                {
                    LogWriter.Instance().WriteToLog("DNS suffix search list is up to date.");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance().WriteToLog("Error: Failed to set the DNS suffix search list: " + ex.Message);
            }
        }
    }
}
