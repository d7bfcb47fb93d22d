using System;
using System.Collections;
using System.Data;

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
        public class WallpaperInformationDataTable : DataTable, IEnumerable {
            public WallpaperInformationDataTable() : base("WallpaperInformation") {
                Columns.Add("name", typeof(string));
                Columns.Add("source", typeof(string));
                Columns.Add("identifier", typeof(string));
            }

            public int Count {
                get { return Rows.Count; }
            }

            public WallpaperInformationRow this[int index] {
                get { return (WallpaperInformationRow)Rows[index]; }
            }

            public IEnumerator GetEnumerator() {
                return Rows.GetEnumerator();
            }

            protected override Type GetRowType() {
                return typeof(WallpaperInformationRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new WallpaperInformationRow(builder);
            }
        }

        public class WallpaperInformationRow : DataRow {
            internal WallpaperInformationRow(DataRowBuilder builder) : base(builder) {
            }

            public string name {
                get { return (string)this["name"]; }
            }

            public string source {
                get { return (string)this["source"]; }
            }

            public string identifier {
                get { return (string)this["identifier"]; }
            }
        }

        /// <summary>
        /// Switches for the memory, processing power and I/O lines of known instance types.
        /// </summary>
        public class GlobalSettingsDataTable : DataTable {
            public GlobalSettingsDataTable() : base("GlobalSettings") {
                Columns.Add("AddMemory", typeof(bool));
                Columns.Add("AddECU", typeof(bool));
                Columns.Add("AddIO", typeof(bool));
            }

            public GlobalSettingsRow this[int index] {
                get { return (GlobalSettingsRow)Rows[index]; }
            }

            protected override Type GetRowType() {
                return typeof(GlobalSettingsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) {
                return new GlobalSettingsRow(builder);
            }
        }

        public class GlobalSettingsRow : DataRow {
            internal GlobalSettingsRow(DataRowBuilder builder) : base(builder) {
            }

            public bool AddMemory {
                get { return (bool)this["AddMemory"]; }
            }

            public bool AddECU {
                get { return (bool)this["AddECU"]; }
            }

            public bool AddIO {
                get { return (bool)this["AddIO"]; }
            }
        }
    }
}
