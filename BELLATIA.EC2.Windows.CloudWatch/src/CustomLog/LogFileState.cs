/*
 * Persists per-file read state for one log directory as JSON strings in the local machine
 * registry. SetLogFileDirectory fixes a subkey named by a hash of the directory path. Each value
 * under that subkey is named by a file's fingerprint and holds that file's serialized StateInfo.
 * The other methods open the subkey on each call, read or write one value or scan all of them,
 * then close it. Every public method other than SetLogFileDirectory and CleanUpStateData throws
 * InvalidOperationException until SetLogFileDirectory has been called.
 */
using System;
using Amazon.ZalraLor.Config.Internal.Model;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    /* Since our system only have one state element, create a file-based 
    DB is an overkill, We will store the state serialization in windows registry
     */
    public class LogFileState : ILogFileState
    {
        /// <summary>
        /// Parent path under HKEY_LOCAL_MACHINE; each directory's state lives in its own child key.
        /// </summary>
        private const string StateRegistrySubKeyPath = @"Software\Amazon\EC2Config\PlugIns\CloudWatch\LogFileState";

        private string _logDirectory;
        /// <summary>
        /// Set by CreateRegistryKeyForFolder and empty until then; the guard checks in the public
        /// methods rely on this.
        /// </summary>
        private string registryKeyFullPath;
        private ILogger _logger;

        public LogFileState(ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            this._logger = logger;
        }

        public void SetLogFileDirectory(string logDirectory)
        {
            if (string.IsNullOrEmpty(logDirectory))
            {
                throw new ArgumentNullException("logDirectory");
            }

            _logDirectory = logDirectory;
            // The subkey is created at once, so it exists before the first read.
            CreateRegistryKeyForFolder();
        }

        public void StoreState(IStateInfo stateInfo)
        {
            if (string.IsNullOrEmpty(registryKeyFullPath))
            {
                throw new InvalidOperationException("Must call SetLogFileDirectory before StoreState.");
            }

            if (stateInfo == null)
            {
                return;
            }

            // The key is reopened writable on every call and is recreated if it was deleted in the
            // meantime.
            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(registryKeyFullPath, true);
            if (parentKey == null)
            {
                parentKey = CreateRegistryKeyForFolder();
            }

            string fingerPrint = stateInfo.FingerPrint;

            string serializationTest = JsonConvert.SerializeObject(stateInfo);

            // There is one value per fingerprint, so storing again replaces the earlier JSON.
            parentKey.SetValue(fingerPrint, serializationTest);
            parentKey.Close();
        }

        /// <summary>
        /// Returns the FileName of the state with the newest LastReadTime, or an empty string when
        /// no state exists.
        /// </summary>
        public string GetLatestReadFileName()
        {
            string fileName;
            DateTimeOffset timeStamp;

            GetLatestReadTimestampAndFileName(out timeStamp, out fileName);

            return fileName;
        }

        /// <summary>
        /// Returns the newest LastReadTime among stored states, or the current time when there is
        /// none. A caller scanning for newer files then finds only files written after now.
        /// </summary>
        public DateTimeOffset GetLatestReadTimestamp()
        {
            string fileName;
            DateTimeOffset timeStamp;

            GetLatestReadTimestampAndFileName(out timeStamp, out fileName);

            return timeStamp;
        }

        /// <summary>
        /// Returns null when the subkey or the value is missing.
        /// </summary>
        public IStateInfo GetStateInfoByFingerPrint(string fingerPrint)
        {
            if (string.IsNullOrEmpty(registryKeyFullPath))
            {
                throw new InvalidOperationException("Must call SetLogFileDirectory before StoreState.");
            }

            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(registryKeyFullPath, false);

            if (parentKey == null)
            {
                return null;
            }

            var stateJson = parentKey.GetValue(fingerPrint) as string;
            parentKey.Close();

            if (string.IsNullOrEmpty(stateJson))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<StateInfo>(stateJson);
        }

        /// <summary>
        /// Falls back to offset 0, meaning read from the start, whenever the subkey, the value or
        /// the deserialized state is missing.
        /// </summary>
        public long GetPositionByFingerPrint(string fingerPrint)
        {
            if (string.IsNullOrEmpty(registryKeyFullPath))
            {
                throw new InvalidOperationException("Must call SetLogFileDirectory before StoreState.");
            }

            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(registryKeyFullPath, false);

            if (parentKey == null)
            {
                return 0;
            }

            var stateJson = parentKey.GetValue(fingerPrint) as string;
            parentKey.Close();

            if (String.IsNullOrEmpty(stateJson))
            {
                return 0;
            }

            var state = JsonConvert.DeserializeObject<StateInfo>(stateJson);
            if (state != null)
            {
                return state.Offset;
            }

            return 0;
        }

        /// <summary>
        /// Changes only the Offset of an existing state and keeps its other fields; throws when
        /// there is no value for the fingerprint.
        /// </summary>
        public void UpdatePositionByFingerPrint(string fingerPrint, long position)
        {
            if (string.IsNullOrEmpty(registryKeyFullPath))
            {
                throw new InvalidOperationException("Must call SetLogFileDirectory before StoreState.");
            }

            RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(registryKeyFullPath, true);

            if (parentKey == null)
            {
                // The missing subkey is recreated before the exception, so later calls find an
                // empty key.
                parentKey = CreateRegistryKeyForFolder();
                throw new InvalidOperationException("UpdatePositionByFingerPrint does not update successfully since there is no original state data.");
            }

            StateInfo stateInfo = null;
            string json = parentKey.GetValue(fingerPrint) as string;

            if (string.IsNullOrEmpty(json))
            {
                parentKey.Close();
                throw new InvalidOperationException("UpdatePositionByFingerPrint does not update successfully since there is no original state data.");
            }
            else
            {
                stateInfo = JsonConvert.DeserializeObject<StateInfo>(json);
            }

            stateInfo.Offset = position;

            var newJsonString = JsonConvert.SerializeObject(stateInfo);
            parentKey.SetValue(fingerPrint, newJsonString);

            parentKey.Close();
        }

        /// <summary>
        /// Deletes the directory's whole subkey along with every stored state; later reads behave
        /// as if nothing had been stored.
        /// </summary>
        public void CleanUpStateData()
        {
            if (Registry.LocalMachine.OpenSubKey(registryKeyFullPath) != null)
            {
                Registry.LocalMachine.DeleteSubKeyTree(registryKeyFullPath);
            }
        }

        private RegistryKey CreateRegistryKeyForFolder()
        {
            if (string.IsNullOrEmpty(_logDirectory))
            {
                throw new NullReferenceException("_logDirectory is null, which should be set before calling CreateRegistryKeyForFolder method.");
            }

            // The child key is named by a hash of the directory path rather than by the path
            // itself.
            string hashFolderName = FingerPrintGenerator.ComputeHash(_logDirectory, Constants.Instance.HashAlgorithm);

            registryKeyFullPath = string.Format(@"{0}\{1}", StateRegistrySubKeyPath, hashFolderName);

            // CreateSubKey opens the key when it already exists and creates it otherwise; the
            // returned key is writable.
            return Registry.LocalMachine.CreateSubKey(registryKeyFullPath);
        }

        private void GetLatestReadTimestampAndFileName(out DateTimeOffset timestamp, out string fileName)
        {
            if (string.IsNullOrEmpty(registryKeyFullPath))
            {
                throw new InvalidOperationException("Must call SetLogFileDirectory before StoreState.");
            }

            var parentRegkey = Registry.LocalMachine.OpenSubKey(registryKeyFullPath, false);
            // Opened read-only; the subkey may be missing, for example after CleanUpStateData,
            // in which case there are no entries.
            string[] valueNames = parentRegkey != null ? parentRegkey.GetValueNames() : new string[0];

            var stateInfos = new StateInfo[valueNames.Length];

            // Sometimes all log files in the folder are not new thus updated. 
            // In this case, we want to fall back to the default timestamp
            bool hasNewerFile = false;

            // Starting from MinValue lets any stored LastReadTime win the first comparison.
            timestamp = DateTimeOffset.MinValue;
            fileName = string.Empty;

            for (int i = 0; i < valueNames.Length; i++)
            {
                string serializeJson = parentRegkey.GetValue(valueNames[i]) as string;
                if (string.IsNullOrEmpty(serializeJson))
                {
                    continue;
                }

                stateInfos[i] = JsonConvert.DeserializeObject<StateInfo>(serializeJson);
                // Keeps the entry with the strictly latest LastReadTime; when two times are equal,
                // the first one scanned wins.
                if (stateInfos[i].LastReadTime > timestamp)
                {
                    timestamp = stateInfos[i].LastReadTime;
                    fileName = stateInfos[i].FileName;
                    hasNewerFile = true;
                    _logger.LogDebugging("Find file newer than min time {0} {1}", fileName, timestamp);
                }
            }

            if (!hasNewerFile)
            {
                // fileName stays an empty string in this case.
                timestamp = DateTimeOffset.Now;
                _logger.LogDebugging("Use current time since there is no file updates latestReadTime");
            }
            if (parentRegkey != null)
            {
                parentRegkey.Close();
            }
        }

    }
}
