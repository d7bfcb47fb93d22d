/*
 * Supplies instance details for a run outside the agent: the instance id and region are plain
 * settable properties filled by the caller, while the machine id is read from the Windows registry
 * product id and falls back to the machine name when that key or value is missing.
 */
using System;
using System.Security;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Microsoft.Win32;

namespace Amazon.ZalraLor.Config.Internal.Metadata
{
    internal class LocalInstanceMetadata : IInstanceMetadata
    {
        public string HostMachineId
        {
            get
            {
                // OpenSubKey returns null when the key does not exist, which is why the null
                // branch below is needed; the using block disposes the key handle after reading.
                using (RegistryKey rkWin = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string machineId;
                    if (rkWin != null)
                    {
                        // The machine name is passed as the default, so it is returned when the
                        // ProductId value is absent; the as-cast gives null if the stored value is
                        // not a string.
                        machineId = rkWin.GetValue("ProductId", Environment.MachineName) as string;
                    }
                    else
                    {
                        machineId = Environment.MachineName;
                    }

                    return machineId;
                }
            }
        }

        public string InstanceRegion { get; set; }

        public string InstanceId { get; set; }

        public string GetMetadataWithRetry(string relativeMetadataUrl, int retries, TimeSpan timeout)
        {
            throw new NotImplementedException();
        }

        public string GetMetadata(string relativeMetadataUrl)
        {
            throw new NotImplementedException();
        }

        private readonly ILogger log = LogFactory.GetLogger(typeof(LocalInstanceMetadata));
    }
}
