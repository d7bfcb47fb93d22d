using System.Data;
using Ec2ConfigLibrary.DataSets;

namespace Ec2WallpaperInfo {
    /// <summary>
    /// Typed DataSet of settings\WallpaperSettings.xml: the WallpaperInformation rows (label, source and
    /// identifier of each line drawn on the wallpaper) and the GlobalSettings row (which hardware lines to add).
    /// </summary>
    public class WallpaperSettings : DataSet {
        private readonly WallpaperInformationDataTable m_WallpaperInformation = new WallpaperInformationDataTable();
        private readonly GlobalSettingsDataTable m_GlobalSettings = new GlobalSettingsDataTable();

        public WallpaperSettings() {
            DataSetName = "WallpaperSettings";
            Tables.Add(m_WallpaperInformation);
            Tables.Add(m_GlobalSettings);
        }

        public WallpaperInformationDataTable WallpaperInformation {
            get { return m_WallpaperInformation; }
        }

        public GlobalSettingsDataTable GlobalSettings {
            get { return m_GlobalSettings; }
        }

        /// <summary>
        /// One line of the wallpaper per row; source is "metadata", "environmentvariable" or "built-in".
        /// </summary>
        public class WallpaperInformationDataTable : TypedTable<WallpaperInformationRow> {
            public WallpaperInformationDataTable() : base("WallpaperInformation", b => new WallpaperInformationRow(b)) {
                AddColumn<string>("name", null);
                AddColumn<string>("source", null);
                AddColumn<string>("identifier", null);
            }
        }

        public class WallpaperInformationRow : TypedRow {
            internal WallpaperInformationRow(DataRowBuilder builder) : base(builder) {
            }

            public string name {
                get { return Field<string>("name"); }
            }

            public string source {
                get { return Field<string>("source"); }
            }

            public string identifier {
                get { return Field<string>("identifier"); }
            }
        }

        /// <summary>
        /// Switches for the memory, processing power and I/O lines of known instance types.
        /// </summary>
        public class GlobalSettingsDataTable : TypedTable<GlobalSettingsRow> {
            public GlobalSettingsDataTable() : base("GlobalSettings", b => new GlobalSettingsRow(b)) {
                AddColumn<bool>("AddMemory", null);
                AddColumn<bool>("AddECU", null);
                AddColumn<bool>("AddIO", null);
            }
        }

        public class GlobalSettingsRow : TypedRow {
            internal GlobalSettingsRow(DataRowBuilder builder) : base(builder) {
            }

            public bool AddMemory {
                get { return Field<bool>("AddMemory"); }
            }

            public bool AddECU {
                get { return Field<bool>("AddECU"); }
            }

            public bool AddIO {
                get { return Field<bool>("AddIO"); }
            }
        }
    }
}
