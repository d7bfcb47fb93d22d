/*
 * For each "Label=Letter" pair in the setting, queries all volumes again and gives the letter to
 * every volume whose label matches, ignoring case. An unset or empty setting does nothing.
 */
using System;
using System.Configuration;
using System.Management;
using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.SetDriveLetter
{
    /// <summary>
    /// Gives volumes the drive letters named in the app setting <c>DriveLetterMappings</c>
    /// ("VolumeLabel=Letter;..."), through WMI's Win32_Volume.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class SetDriveLetterService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2SetDriveLetter"; }
        }

        public override bool ShouldExecuteBeforeReady()
        {
            return false;
        }

        protected override void Run()
        {
            string mappings = ConfigurationManager.AppSettings["DriveLetterMappings"];
            if (string.IsNullOrEmpty(mappings))
            {
                LogIt("No drive letter mappings configured.");
                return;
            }

            foreach (string mapping in mappings.Split(';'))
            {
                string[] parts = mapping.Split('=');
                // Entries without exactly one '=' are skipped, including the empty entry that a
                // trailing ';' leaves.
                if (parts.Length != 2)
                    continue;

                string label = parts[0].Trim();
                // Normalises the letter to upper case with one colon, so "d", "d:" and "D:" all
                // become "D:".
                string letter = parts[1].Trim().TrimEnd(':').ToUpperInvariant() + ":";
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume"))
                {
                    foreach (ManagementObject volume in searcher.Get())
                    {
                        // A volume without a label reads as null here and never matches.
                        if (!label.Equals(volume["Label"] as string, StringComparison.OrdinalIgnoreCase))
                            continue;
                        volume["DriveLetter"] = letter;
                        // Put writes the changed DriveLetter back through WMI; until then the
                        // change exists only in this object.
                        volume.Put();
                        LogIt("Volume '" + label + "' set to " + letter);
                    }
                }
            }
        }
    }
}
