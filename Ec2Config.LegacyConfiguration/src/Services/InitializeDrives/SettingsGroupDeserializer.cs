/*
 * Turns an InitializeDrivesSettings XML document, from a file or from a string, into settings.
 * Exactly one SettingsGroup element must sit directly under the root, and its text must name a
 * known group: "DisableInitializeDrives" disables initialization and "FormatWithTRIM" asks for
 * TRIM during formatting. Any other input throws ArgumentException or an XML parse exception, and
 * the caller is left to handle it.
 */
using System;
using System.Xml;

namespace Ec2Config.LegacyConfiguration.Services.InitializeDrives
{
    public class SettingsGroupDeserializer : ISettingsDeserializer
    {
        public const string DisableInitializeDrivesGroupName = "DisableInitializeDrives";
        public const string FormatWithTrimGroupName = "FormatWithTRIM";
        public const string InitializeDrivesSettingsTagName = "InitializeDrivesSettings";
        public const string SettingsGroupTagName = "SettingsGroup";
        /// <summary>
        /// An absolute path, so SettingsGroup must be a direct child of a root element named
        /// InitializeDrivesSettings; a SettingsGroup nested any deeper is not found.
        /// </summary>
        static readonly string SettingsGroupTagXPath = "/" + InitializeDrivesSettingsTagName + "/" + SettingsGroupTagName;

        public InitializeDrivesSettings Deserialize(string filename)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(filename);
            return RetrieveSettings(xmlDoc);
        }

        public InitializeDrivesSettings DeserializeXml(string xml)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            return RetrieveSettings(xmlDoc);
        }

        private InitializeDrivesSettings RetrieveSettings(XmlDocument xmlDoc)
        {
            // Example:
            // <InitializeDrivesSettings><SettingsGroup>FormatWithTRIM</SettingsGroup></InitializeDrivesSettings>
            // matches one node, and the result is not disabled with TRIM true.
            var settingsGroupNodes = xmlDoc.SelectNodes(SettingsGroupTagXPath);
            VerifySettingsGroupNodes(settingsGroupNodes);

            // InnerText is used unchanged, so surrounding whitespace or a different letter case
            // fails to match a group name and throws.
            return GetSettings(settingsGroupNodes[0].InnerText);
        }

        private static void VerifySettingsGroupNodes(XmlNodeList settingsGroupNodes)
        {
            // Zero matches means the expected element is missing, which is reported as an
            // ArgumentException rather than falling back to defaults.
            if (settingsGroupNodes == null || settingsGroupNodes.Count < 1)
            {
                throw new ArgumentException("Couldn't find " + SettingsGroupTagXPath + " tag in settings.");
            }

            // Duplicate SettingsGroup elements are rejected instead of picking one.
            if (settingsGroupNodes.Count > 1)
            {
                throw new ArgumentException("More than one " + SettingsGroupTagXPath + " tag found in settings.");
            }
        }

        public static InitializeDrivesSettings GetSettings(string groupName)
        {
            // The match is exact and case-sensitive against the two group-name constants; any
            // other value throws.
            switch (groupName)
            {
                case SettingsGroupDeserializer.DisableInitializeDrivesGroupName:
                    {
                        return GetDisableInitializeDrivesGroupSettings();
                    }
                case SettingsGroupDeserializer.FormatWithTrimGroupName:
                    {
                        return GetFormatWithTrimGroupSettings();
                    }
                default:
                    {
                        throw new ArgumentException("Settings group specified is invalid. Value: " + groupName);
                    }
            }
        }

        /// <summary>
        /// Get initialize disk plugin settings with initialization disabled
        /// </summary>
        /// <returns></returns>
        public static InitializeDrivesSettings GetDisableInitializeDrivesGroupSettings()
        {
            // Initialization is disabled; the TRIM request stays null because Execute returns
            // before using it.
            return new InitializeDrivesSettings(true, null);
        }

        /// <summary>
        /// Get initialize disk plugin with formatting using TRIM
        /// </summary>
        /// <returns></returns>
        public static InitializeDrivesSettings GetFormatWithTrimGroupSettings()
        {
            // Initialization stays enabled, and Execute turns TRIM on before formatting if it is
            // not already on.
            return new InitializeDrivesSettings(false, true);
        }

    }
}
