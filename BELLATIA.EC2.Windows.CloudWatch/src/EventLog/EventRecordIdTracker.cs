/*
 * Stores, for each component, the highest event record ID already read, as a QWORD value named by
 * the component Id under a key in HKEY_LOCAL_MACHINE. The writable key handle is opened lazily.
 * The constructor creates the key only when it is missing, and the getter or setter opens it when
 * the handle is still null. A stored 0 means there is no bookmark, and the event reader then reads
 * only the last minute of events.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Properties;
using Microsoft.Win32;

namespace BELLATIA.EC2.Windows.CloudWatch.EventLog
{
    /// <summary>
    /// EventRecordId tracker 
    /// 
    /// Registry path: HKEY_LOCAL_MACHINE\Software\Amazon\EC2Config\PlugIns\CloudWatch\EventLogRecordId. 
    /// 
    /// 
    /// </summary>
    public class EventRecordIdTracker : IEventRecordIdTracker
    {
        private const string EventRecordIdRegistryPath = @"Software\Amazon\EC2Config\PlugIns\CloudWatch\EventLogRecordId";
        private RegistryKey _eventRecordIdKey;
        private ILogger _logger;

        /// <summary>
        /// Create an EventRecordIdTracker
        /// </summary>
        /// <param name="logger">Logger for tracker to do logging</param>
        public EventRecordIdTracker(ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            _logger = logger;
            // This read-only probe only checks that the key exists; it is disposed at once and is
            // not kept as the handle.
            using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(EventRecordIdRegistryPath))
            {
                if (subkey == null)
                {
                    CreateRegistryKey();
                }
            }
        }

        /// <summary>
        /// Store the event record ID as the last event record ID of a specific component
        /// </summary>
        /// <param name="componentId"></param>
        /// <param name="eventRecordId"></param>
        public void SetLastEventRecordId(string componentId, long? eventRecordId)
        {
            if (componentId == null)
            {
                throw new ArgumentNullException("componentId");
            }
            if (_eventRecordIdKey == null)
            {
                CreateRegistryKey();
            }

            // A null ID is stored as 0, the same value GetLastEventRecordId returns when there is
            // no bookmark.
            if (eventRecordId == null)
            {
                _eventRecordIdKey.SetValue(componentId, 0L, RegistryValueKind.QWord);
            }
            else
            {
                _eventRecordIdKey.SetValue(componentId, eventRecordId, RegistryValueKind.QWord);
            }
        }

        /// <summary>
        /// Get the last event record ID of a specific component
        /// </summary>
        /// <param name="componentId"></param>
        /// <returns>The bookmarked event record ID if there has one, or 0</returns>
        public long GetLastEventRecordId(string componentId)
        {
            if (_eventRecordIdKey == null)
            {
                CreateRegistryKey();
            }

            long ret = 0;
            try
            {
                // The 0L default covers a missing value; a stored value that is not a 64-bit
                // integer, such as a DWORD, fails the as-cast and also yields 0.
                long? eventRecordId = _eventRecordIdKey.GetValue(componentId, 0L) as long?;
                if (eventRecordId != null)
                {
                    ret = (long)eventRecordId;
                }
            }
            catch (Exception ex)
            {
                // On a read failure the value is deleted and rewritten as 0, so the next read
                // starts from the one-minute window instead of failing the same way.
                _logger.LogWarning("Exception occurred when retrieve EventRecordId from registry, reset EventRecordId to 0. {0}" , ex.Message);
                _eventRecordIdKey.DeleteValue(componentId);
                SetLastEventRecordId(componentId, 0);
            }
            return ret;
        }
        
        private void CreateRegistryKey()
        {
            _logger.LogInformation("Registry key to store EventRecordId does not exist. The key will be recreated and only event logs generated from 1 minute ago will be uploaded.");
            // CreateSubKey opens the key for writing when it already exists, so this call also
            // serves as the lazy open of an existing key.
            _eventRecordIdKey = Registry.LocalMachine.CreateSubKey(EventRecordIdRegistryPath);
        }
    }
}
