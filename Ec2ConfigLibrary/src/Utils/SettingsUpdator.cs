using System;
using System.Data;
using System.IO;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Brings the settings files written by older versions up to date.
    /// </summary>
    public class SettingsUpdator
    {
        /// <summary>
        /// Reads config.xml, BundleConfig.xml and EventLogConfig.xml into their data sets and writes them
        /// back, so settings an older file lacks are written with their defaults; config.xml gets a
        /// GlobalSettings entry when it has none. A missing file is left missing.
        /// </summary>
        public void UpdateConfigFiles()
        {
            var settings = new Ec2ConfigurationSettings();
            if (Update(settings, ConfigConstants.ConfigFile) && settings.GlobalSettings.Count == 0)
            {
                settings.GlobalSettings.Rows.Add(settings.GlobalSettings.NewTypedRow());
                DataSetXmlFile.WriteToFileSafely(settings, ConfigConstants.ConfigFile);
            }
            Update(new BundleConfig(), ConfigConstants.BundleConfigFile);
            Update(new EventLogConfig(), ConfigConstants.EventLogConfig);
        }

        private static bool Update(DataSet dataSet, string path)
        {
            if (!File.Exists(path))
            {
                LogWriter.Instance().WriteToLog("Settings file not found: " + path);
                return false;
            }
            dataSet.ReadXml(path);
            foreach (DataTable table in dataSet.Tables)
            {
                foreach (DataRow row in table.Rows)
                {
                    foreach (DataColumn column in table.Columns)
                    {
                        if (row[column] is DBNull && !(column.DefaultValue is DBNull))
                            row[column] = column.DefaultValue;
                    }
                }
            }
            DataSetXmlFile.WriteToFileSafely(dataSet, path);
            return true;
        }
    }
}
