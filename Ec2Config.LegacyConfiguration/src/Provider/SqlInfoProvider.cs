using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using Ec2ConfigLibrary.Model;
using Microsoft.Win32;

namespace Ec2Config.LegacyConfiguration.Provider
{
    /// <summary>
    /// SQL Server editions billed with the instance and the SQL Server installations on it.
    /// </summary>
    public class SqlInfoProvider
    {
        private const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        /// <summary>
        /// The SQL Server editions billed with the instance: the billing product codes in the instance identity
        /// document that the app setting <c>SqlServerBillingCodes</c> ("code=Edition;...") names.
        /// </summary>
        public List<string> GetBilledEditions()
        {
            var editions = new List<string>();
            Dictionary<string, string> names = (ConfigurationManager.AppSettings["SqlServerBillingCodes"] ?? string.Empty).Split(';')
                .Select(m => m.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            string document = new InstanceMetaDataHndlr().GetMetaData("dynamic/instance-identity/document", true);
            Match products = Regex.Match(document ?? string.Empty, "\"billingProducts\"\\s*:\\s*\\[([^\\]]*)\\]");
            foreach (Match code in Regex.Matches(products.Groups[1].Value, "\"([^\"]+)\""))
            {
                if (names.ContainsKey(code.Groups[1].Value))
                    editions.Add(names[code.Groups[1].Value]);
            }
            return editions;
        }

        /// <summary>
        /// Version and edition of each installed SQL Server instance, from the registry.
        /// </summary>
        public IEnumerable<SqlInstallation> GetInstallationVersions()
        {
            var installations = new List<SqlInstallation>();
            using (RegistryKey names = Registry.LocalMachine.OpenSubKey(SqlServerKey + @"\Instance Names\SQL"))
            {
                if (names == null)
                    return installations;

                foreach (string name in names.GetValueNames())
                {
                    using (RegistryKey setup = Registry.LocalMachine.OpenSubKey(SqlServerKey + @"\" + names.GetValue(name) + @"\Setup"))
                    {
                        if (setup != null)
                            installations.Add(new SqlInstallation((string) setup.GetValue("Version", "Unknown"), (string) setup.GetValue("Edition", "Unknown")));
                    }
                }
            }
            return installations;
        }

        public class SqlInstallation
        {
            public SqlInstallation(string version, string edition)
            {
                Version = version;
                Edition = edition;
            }

            public string Version { get; private set; }

            public string Edition { get; private set; }
        }
    }
}
