using System;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch.EventLog
{
    public class OsInformationProvider : IOsInformationProvider
    {
        /// <summary>
        /// Check if OS version is greator than version 2003
        /// </summary>
        /// <returns>True if OS version greater than 2003</returns>
        public bool CheckOSVersionGreaterThan2003()
        {
            // Major version 5 covers Windows 2000, XP and Server 2003; version 6 and later are
            // Vista, Server 2008 and newer.
            return Environment.OSVersion.Version.Major > 5;
        }
    }
}
