/*
 * Holds one shared instance that exposes the monitor's base directory and state file path, both
 * built from the machine-wide application data folder when that instance is constructed.
 */
using System;
using System.IO;

namespace Amazon.ZalraLor.Config.Monitor.Model
{
    internal class Constants
    {
        private Constants()
        {
            Init();
        }

        public static Constants Instance
        {
            get
            {
                return ConstantsInternal.NestedInstance;
            }
        }

        public string MonitorBaseDirectory { get; private set; }

        public string MonitorConfigFilePath { get; private set; }

        public void Init()
        {
            var dataPath =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
            
            MonitorBaseDirectory = Path.Combine(dataPath,
                    @"Amazon\EC2Config\Monitor");

            // This relies on MonitorBaseDirectory being assigned just above.
            MonitorConfigFilePath = Path.Combine(MonitorBaseDirectory, "MonitorState.json");

        }

        /// <summary>
        /// The runtime's thread-safe type initialization creates the single instance here.
        /// </summary>
        private class ConstantsInternal
        {
            internal static readonly Constants NestedInstance = new Constants();
        }
    }
}
