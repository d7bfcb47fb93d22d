using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// BundleConfig.xml: how the service answers a bundle (image) request.
    /// </summary>
    public class BundleConfig : DataSet
    {
        public BundleConfig() : base("BundleConfig")
        {
            GeneralSettings = new GeneralSettingsDataTable();
            Tables.Add(GeneralSettings);
        }

        public GeneralSettingsDataTable GeneralSettings { get; private set; }

        public class GeneralSettingsDataTable : TypedTable<GeneralSettingsRow>
        {
            public GeneralSettingsDataTable() : base("GeneralSettings", b => new GeneralSettingsRow(b))
            {
                AddColumn<bool>("AutoResponse", false);
                AddColumn<bool>("AutoSysprep", false);
                AddColumn<bool>("SetPasswordAfterSysprep", true);
                AddColumn<string>("SysprepFolder", "sysprep");
            }
        }

        public class GeneralSettingsRow : TypedRow
        {
            internal GeneralSettingsRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Whether the service acts on metadata instance actions at all.
            /// </summary>
            public bool AutoResponse
            {
                get { return Field<bool>("AutoResponse"); }
            }

            /// <summary>
            /// Whether a "bundle-pending" action runs sysprep instead of a plain shutdown.
            /// </summary>
            public bool AutoSysprep
            {
                get { return Field<bool>("AutoSysprep"); }
            }

            /// <summary>
            /// Whether the new image sets a new administrator password on its first boot.
            /// </summary>
            public bool SetPasswordAfterSysprep
            {
                get { return Field<bool>("SetPasswordAfterSysprep"); }
            }

            /// <summary>
            /// Folder of the sysprep answer file, relative to the install folder or rooted.
            /// </summary>
            public string SysprepFolder
            {
                get { return Field<string>("SysprepFolder"); }
            }
        }
    }
}
