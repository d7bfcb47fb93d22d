/*
 * Maps service controller states to the monitor's status values, and loads and saves the monitor's
 * JSON config. ConfigDao keeps one config in a static field that every instance shares. LoadConfig
 * fills it from a file, or with a built-in default when the file is absent or holds no readable
 * config. SaveConfig writes whatever is held back to disk. Both take the same static lock, so a
 * load and a save never interleave.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using log4net;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Monitor.Model
{
    public static class Extensions
    {
        /// <summary>
        /// Stopped maps to Stopped, and every other defined state, pending or paused included, maps
        /// to NotStopped; an undefined value gives Unknown. NotExist never comes from here.
        /// </summary>
        public static ServiceStatusType ToServiceStatusType(this ServiceControllerStatus serviceControllerStatus)
        {
            switch (serviceControllerStatus)
            {
                case ServiceControllerStatus.Stopped:
                    return ServiceStatusType.Stopped;
                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.StopPending:
                case ServiceControllerStatus.Running:
                case ServiceControllerStatus.ContinuePending:
                case ServiceControllerStatus.PausePending:
                case ServiceControllerStatus.Paused:
                    return ServiceStatusType.NotStopped;
                default:
                    return ServiceStatusType.Unknown;
            }
        }
    }

    public class ConfigDao : IConfigDao
    {
        static readonly ILog Log = LogManager.GetLogger(typeof (ConfigDao));

        /// <summary>
        /// Used to lock static methods and variables
        /// </summary>
        static readonly object StaticLockObject = new object();

        /// <summary>
        /// Static, so every ConfigDao instance sees the last loaded config; volatile because Config
        /// reads it without taking the lock.
        /// </summary>
        static volatile ConfigDto configDto;

        public ConfigDto Config
        {
            get
            {
                return configDto;
            }
        }

        /// <summary>
        /// A missing file, or one that holds no readable config, gives a default config in memory
        /// only. Nothing is written until SaveConfig runs.
        /// </summary>
        public void LoadConfig(string configFilePathName)
        {
            lock (StaticLockObject)
            {
                Log.InfoFormat("Loading config from file: {0}", configFilePathName);

                if (!File.Exists(configFilePathName))
                {
                    Log.Debug("Config file doesn't exist. Creating a default one");
                    GetDefaultConfig(configFilePathName);
                    return;
                }

                // Only JSON errors are caught; IO errors from reading the file reach the caller.
                try
                {
                    configDto = JsonConvert.DeserializeObject<ConfigDto>(File.ReadAllText(configFilePathName));
                }
                catch (JsonException ex)
                {
                    Log.Error("Config file can't be read", ex);
                    configDto = null;
                }

                // Also hit when the file holds just the JSON literal null, which deserializes to
                // null.
                if (configDto == null)
                {
                    Log.Debug("Config file holds no config. Creating a default one");
                    GetDefaultConfig(configFilePathName);
                }
            }
        }

        public void SaveConfig(string configFilePathName)
        {
            lock (StaticLockObject)
            {
                Log.InfoFormat("Saving config to file: {0}", configFilePathName);

                EnsureDirectoryExists(Path.GetDirectoryName(configFilePathName));
                // Overwrites the whole file with the indented JSON of the shared config.
                File.WriteAllText(configFilePathName, JsonConvert.SerializeObject(Config, Formatting.Indented));
            }
        }

        /// <summary>
        /// The timestamps keep their default, the earliest DateTimeOffset, so the first
        /// AllowRecoveryAction check sees more than an hour elapsed and resets the count.
        /// </summary>
        public void GetDefaultConfig(string configFilePathName)
        {
            var serviceDto = new ServiceDto
            {
                ServiceName = "Ec2Config",
                StartAttemptCount = 0,
            };

            var configDto = new ConfigDto
            {
                Services = new List<ServiceDto> {serviceDto},
                StartMaxLimit = 5
            };

            // Qualified by class because the local variable of the same name hides the static
            // field.
            ConfigDao.configDto = configDto;
        }

        static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
