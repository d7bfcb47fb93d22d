/*
 * Holds three global switches that cannot change after construction: the parameterless constructor
 * sets each one to true, and the other constructor copies them from a GlobalSettingsRow.
 */
using Ec2ConfigLibrary.DataSets;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// The global settings of config.xml, with their defaults while no config has been read.
    /// </summary>
    public class GlobalConfigProxyClass
    {
        public GlobalConfigProxyClass()
        {
            WaitForMetaDataAvailable = true;
            ManageAutoShutdown = true;
            SetDnsSuffixList = true;
        }

        public GlobalConfigProxyClass(Ec2ConfigurationSettings.GlobalSettingsRow row)
        {
            WaitForMetaDataAvailable = row.WaitForMetaDataAvailable;
            // The row's value is named ManageShutdown, and it feeds ManageAutoShutdown here.
            ManageAutoShutdown = row.ManageShutdown;
            SetDnsSuffixList = row.SetDnsSuffixList;
        }

        public bool WaitForMetaDataAvailable { get; private set; }

        public bool ManageAutoShutdown { get; private set; }

        public bool SetDnsSuffixList { get; private set; }
    }
}
