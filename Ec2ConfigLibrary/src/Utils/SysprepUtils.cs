using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Prepares and runs sysprep when the instance is bundled into a new image. The answer file sits
    /// in the BundleConfig's SysprepFolder: sysprep2008.xml (Windows 2008 and later) or sysprep.inf.
    /// </summary>
    public static class SysprepUtils
    {
        private const string UnattendFileName = "sysprep2008.xml";
        private const string IniFileName = "sysprep.inf";

        public static bool IsAutoSysprep(BundleConfig bundleConfig)
        {
            return bundleConfig.GeneralSettings.Count > 0 && bundleConfig.GeneralSettings[0].AutoSysprep;
        }

        /// <summary>
        /// Finds the sysprep folder and answer file named by the bundle settings.
        /// </summary>
        /// <param name="requireAnswerFile">When true, a missing answer file fails the lookup.</param>
        /// <param name="result">Why the lookup failed, or empty.</param>
        /// <param name="sysprepDir">The folder, as configured (relative to the install folder or rooted).</param>
        /// <param name="sysprepFile">The answer file in that folder.</param>
        public static bool TryGetSysprepInfo(BundleConfig bundleConfig, bool requireAnswerFile, out string result,
            out string sysprepDir, out string sysprepFile)
        {
            result = string.Empty;
            sysprepDir = sysprepFile = null;
            if (bundleConfig.GeneralSettings.Count == 0 || string.IsNullOrEmpty(bundleConfig.GeneralSettings[0].SysprepFolder))
            {
                result = "No sysprep folder in the bundle settings.";
                return false;
            }

            sysprepDir = bundleConfig.GeneralSettings[0].SysprepFolder;
            string fullDir = Path.IsPathRooted(sysprepDir) ? sysprepDir : Path.Combine(ConfigConstants.InstallDirectory, sysprepDir);
            sysprepFile = Path.Combine(fullDir, Environment.OSVersion.Version.Major >= 6 ? UnattendFileName : IniFileName);
            if (requireAnswerFile && !File.Exists(sysprepFile))
            {
                result = "Sysprep answer file not found: " + sysprepFile;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets (add) or removes the administrator password in the unattend answer file of the folder.
        /// </summary>
        public static void AddOrRemoveAdministratorNodeToSysprep(string sysprepDir, bool add, string password)
        {
            string path = Path.Combine(sysprepDir, UnattendFileName);
            var document = new XmlDocument();
            document.Load(path);

            foreach (XmlElement accounts in document.GetElementsByTagName("UserAccounts").OfType<XmlElement>().ToList())
            {
                foreach (XmlNode node in accounts.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "AdministratorPassword").ToList())
                    accounts.RemoveChild(node);

                if (add)
                {
                    XmlElement admin = document.CreateElement("AdministratorPassword", accounts.NamespaceURI);
                    admin.AppendChild(document.CreateElement("Value", accounts.NamespaceURI)).InnerText = password;
                    admin.AppendChild(document.CreateElement("PlainText", accounts.NamespaceURI)).InnerText = "true";
                    accounts.AppendChild(admin);
                }
            }
            document.Save(path);
        }

        /// <summary>
        /// Readies the settings for the new image's first boot: it sets a new administrator password
        /// there when the bundle settings ask for it.
        /// </summary>
        public static void SetupBundleOperations(Ec2ConfigurationSettings settings, BundleConfig bundleConfig)
        {
            Ec2ConfigurationSettings.PluginRow setPassword = settings.Plugin.FindByName("Ec2SetPassword");
            if (setPassword != null && bundleConfig.GeneralSettings.Count > 0 && bundleConfig.GeneralSettings[0].SetPasswordAfterSysprep)
            {
                setPassword.State = ConfigConstants.Enabled;
                DataSetXmlFile.WriteToFileSafely(settings, ConfigConstants.ConfigFile);
            }
        }

        /// <summary>
        /// Runs sysprep (generalize, out-of-box experience, shut down) with the bundle's answer file.
        /// </summary>
        /// <param name="waitForExit">Whether to wait for sysprep to end.</param>
        public static void SysprepExecute(BundleConfig bundleConfig, bool waitForExit)
        {
            string result, sysprepDir, sysprepFile;
            if (!TryGetSysprepInfo(bundleConfig, true, out result, out sysprepDir, out sysprepFile))
                throw new InvalidOperationException(result);

            string sysprepExe = Path.Combine(Environment.SystemDirectory, "sysprep", "sysprep.exe");
            string args = "/oobe /generalize /shutdown /unattend:\"" + sysprepFile + "\"";
            LogWriter.Instance().WriteToLog("Running " + sysprepExe + " " + args);
            using (Process process = Process.Start(new ProcessStartInfo(sysprepExe, args) { UseShellExecute = false }))
            {
                if (waitForExit)
                    process.WaitForExit();
            }
        }

        /// <summary>
        /// Reads and writes sysprep.inf (Windows 2003) in a sysprep folder.
        /// </summary>
        public class SysprepIniParser
        {
            private readonly string path;
            private readonly List<KeyValuePair<string, List<string>>> sections = new List<KeyValuePair<string, List<string>>>();

            public SysprepIniParser(string sysprepDir)
            {
                path = Path.Combine(sysprepDir, IniFileName);
                List<string> current = Section(string.Empty);
                foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                        current = Section(trimmed.Substring(1, trimmed.Length - 2));
                    else
                        current.Add(line);
                }
            }

            /// <summary>
            /// Sets key=value in the section, adding the section or key when missing.
            /// </summary>
            public void AddSetting(string section, string key, string value)
            {
                List<string> lines = Section(section);
                int index = IndexOf(lines, key);
                string entry = key + "=" + value;
                if (index >= 0)
                    lines[index] = entry;
                else
                    lines.Add(entry);
            }

            public void DeleteSetting(string section, string key)
            {
                List<string> lines = Section(section);
                int index = IndexOf(lines, key);
                if (index >= 0)
                    lines.RemoveAt(index);
            }

            public void SaveIniFile()
            {
                var output = new List<string>();
                foreach (var section in sections)
                {
                    if (section.Key.Length > 0)
                        output.Add("[" + section.Key + "]");
                    output.AddRange(section.Value);
                }
                File.WriteAllLines(path, output);
            }

            private List<string> Section(string name)
            {
                foreach (var section in sections)
                {
                    if (string.Equals(section.Key, name, StringComparison.OrdinalIgnoreCase))
                        return section.Value;
                }
                var lines = new List<string>();
                sections.Add(new KeyValuePair<string, List<string>>(name, lines));
                return lines;
            }

            private static int IndexOf(List<string> lines, string key)
            {
                return lines.FindIndex(l => l.Contains("=")
                    && string.Equals(l.Substring(0, l.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
