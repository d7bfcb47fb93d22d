/*
 * Holds config.xml as two typed tables: Plugin, keyed by Name and read and written through
 * PluginRow, and GlobalSettings, whose switches are read-only. A column's default is what a row
 * reads when its XML element is missing, through TypedRow.Field. So an absent State reads as
 * ConfigConstants.Enabled, and an absent global switch reads as true.
 */
using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// config.xml: one Plugin row (Name, State) per plug-in and one GlobalSettings row.
    /// </summary>
    public class Ec2ConfigurationSettings : DataSet
    {
        public Ec2ConfigurationSettings() : base("Ec2ConfigurationSettings")
        {
            Plugin = new PluginDataTable();
            GlobalSettings = new GlobalSettingsDataTable();
            Tables.Add(Plugin);
            Tables.Add(GlobalSettings);
        }

        public PluginDataTable Plugin { get; private set; }

        public GlobalSettingsDataTable GlobalSettings { get; private set; }

        public class PluginDataTable : TypedTable<PluginRow>
        {
            public PluginDataTable() : base("Plugin", b => new PluginRow(b))
            {
                // Making Name the primary key lets FindByName look rows up by name, and adding a
                // second row with the same name throws. It also forbids a null name, so despite
                // the null default, every row needs one.
                PrimaryKey = new[] { AddColumn<string>("Name", null) };
                AddColumn<string>("State", Model.ConfigConstants.Enabled);
            }

            /// <returns>The row with that name, or null.</returns>
            public PluginRow FindByName(string name)
            {
                // Rows.Find matches on the primary key using the table's CaseSensitive setting.
                // The cast holds because every row comes from the PluginRow factory.
                return (PluginRow) Rows.Find(name);
            }
        }

        public class PluginRow : TypedRow
        {
            internal PluginRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Name
            {
                get { return Field<string>("Name"); }
                // The setters write straight into the row, so a change reaches config.xml only
                // when the data set is written out again.
                set { this["Name"] = value; }
            }

            public string State
            {
                get { return Field<string>("State"); }
                set { this["State"] = value; }
            }
        }

        public class GlobalSettingsDataTable : TypedTable<GlobalSettingsRow>
        {
            public GlobalSettingsDataTable() : base("GlobalSettings", b => new GlobalSettingsRow(b))
            {
                // Every switch defaults to true, so any element missing from config.xml reads as
                // true.
                AddColumn<bool>("ManageShutdown", true);
                AddColumn<bool>("SetDnsSuffixList", true);
                AddColumn<bool>("WaitForMetaDataAvailable", true);
                AddColumn<bool>("ShouldAddRoutes", true);
                AddColumn<bool>("RemoveCredentialsfromSysprepOnStartup", true);
            }
        }

        public class GlobalSettingsRow : TypedRow
        {
            internal GlobalSettingsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public bool ManageShutdown
            {
                get { return Field<bool>("ManageShutdown"); }
            }

            public bool SetDnsSuffixList
            {
                get { return Field<bool>("SetDnsSuffixList"); }
            }

            public bool WaitForMetaDataAvailable
            {
                get { return Field<bool>("WaitForMetaDataAvailable"); }
            }

            public bool ShouldAddRoutes
            {
                get { return Field<bool>("ShouldAddRoutes"); }
            }

            public bool RemoveCredentialsfromSysprepOnStartup
            {
                get { return Field<bool>("RemoveCredentialsfromSysprepOnStartup"); }
            }
        }
    }
}
