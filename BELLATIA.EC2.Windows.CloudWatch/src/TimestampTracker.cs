/*
 * Stores the last-read timestamp of each component in the registry, as one QWORD value of UTC
 * ticks per component id under the CloudWatch plug-in key in HKEY_LOCAL_MACHINE. The key is opened
 * or created once, in the constructor, and every read and write goes through it.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    public class TimestampTracker : ITimestampTracker
    {
        private bool _isKeyHierarchyCreated;
        private RegistryKey _key;

        public TimestampTracker()
        {
            // The flag is always false in a new instance, so every construction opens or creates
            // the key.
            if (!_isKeyHierarchyCreated)
            {
                _key = CreateKeyHierarchy();
                _isKeyHierarchyCreated = true;
            }
        }

        public DateTimeOffset GetLastTimestamp(string componentId)
        {
            return GetLastTimestampInRegistry(componentId);
        }

        public void SetLastTimestamp(string componentId, DateTimeOffset lastTimestamp)
        {
            if (componentId == null)
            {
                throw new ArgumentNullException("componentId");
            }

            SetLastTimestampInRegistry(componentId, lastTimestamp);
        }

        public void ClearTrackerRecords()
        {
            if (_key != null)
            {
                string statusKeyHierarchy = string.Format(@"Software\Amazon\EC2Config\PlugIns");
                var key = Registry.LocalMachine.OpenSubKey(statusKeyHierarchy, true);
                // Removes every stored timestamp at once by deleting the whole subtree, then
                // recreates the empty key.
                key.DeleteSubKeyTree("CloudWatch");
                _key = CreateKeyHierarchy();
            }
        }

        #region Nonpublic (private) Methods
        private DateTimeOffset GetLastTimestampInRegistry(string componentId)
        {
            // A missing value defaults to the current time in UTC ticks and is written back, so
            // the first read for a new id also stores it. A value that is not a QWORD reads as
            // null and yields the current time without being stored.
            long? timestamp = _key.GetValue(componentId, DateTimeOffset.Now.UtcTicks) as long?;
            if (timestamp != null)
            {
                var time = new DateTimeOffset((long) timestamp, TimeSpan.FromHours(0));
                SetLastTimestamp(componentId, time);
                return time;
            }

            return DateTimeOffset.Now;
        }

        private void SetLastTimestampInRegistry(string componentId, DateTimeOffset lastTimestamp)
        {
            _key.SetValue(componentId, lastTimestamp.UtcTicks, RegistryValueKind.QWord);
        }

        private RegistryKey CreateKeyHierarchy()
        {
            var key = Registry.LocalMachine.OpenSubKey(@"Software", true);
            return key.CreateSubKey(@"Amazon\EC2Config\PlugIns\CloudWatch");
        }
        #endregion
    }
}
