using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// The instance's block-device mapping (mapping name such as "root", "ebs1" or "ephemeral0" to
    /// device name) and the disk numbers the devices were found at.
    /// </summary>
    public class DriveMappings
    {
        private readonly Dictionary<string, string> mappingByDevice = new Dictionary<string, string>();
        private readonly Dictionary<short, string> deviceByDiskIndex = new Dictionary<short, string>();

        /// <summary>
        /// Reads the mapping from "meta-data/block-device-mapping/"; empty when it cannot be read.
        /// </summary>
        internal static DriveMappings FromMetadata()
        {
            var mappings = new DriveMappings();
            string names = Util.SystemDetails.Cached("meta-data/block-device-mapping/");
            if (names == null)
                return mappings;

            foreach (string name in names.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()))
            {
                string device = Util.SystemDetails.Cached("meta-data/block-device-mapping/" + name);
                if (!string.IsNullOrEmpty(device))
                    mappings.mappingByDevice[Normalize(device)] = name;
            }
            return mappings;
        }

        /// <summary>
        /// Records that <paramref name="deviceName"/> (e.g. "/dev/sda1", "xvdb") is disk number <paramref name="diskIndex"/>.
        /// </summary>
        public void ModifyDiskIndex(string deviceName, short diskIndex)
        {
            deviceByDiskIndex[diskIndex] = Normalize(deviceName);
        }

        /// <summary>
        /// True when the disk is an instance-store ("ephemeralN") device.
        /// </summary>
        public bool IsEphemeralDisk(short diskIndex)
        {
            string device, mapping;
            return deviceByDiskIndex.TryGetValue(diskIndex, out device)
                   && mappingByDevice.TryGetValue(device, out mapping)
                   && mapping.StartsWith("ephemeral", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first drive letter from D (from A when <paramref name="includeFloppyLetters"/>) that no
        /// drive uses.
        /// </summary>
        /// <returns>The letter alone, e.g. "E"; null when all are taken.</returns>
        public string GetNextAvailableDriveLetter(bool includeFloppyLetters)
        {
            var used = new HashSet<char>(DriveInfo.GetDrives()
                .Select(d => char.ToUpperInvariant(d.Name[0])));
            for (char letter = includeFloppyLetters ? 'A' : 'D'; letter <= 'Z'; letter++)
            {
                if (letter != 'C' && !used.Contains(letter))
                    return letter.ToString();
            }
            return null;
        }

        /// <summary>
        /// "/dev/sdb", "sdb" and "xvdb" all name the same device.
        /// </summary>
        private static string Normalize(string deviceName)
        {
            string name = deviceName.Trim().ToLowerInvariant();
            if (name.StartsWith("/dev/"))
                name = name.Substring(5);
            if (name.StartsWith("xvd"))
                name = "sd" + name.Substring(3);
            return name;
        }
    }
}
