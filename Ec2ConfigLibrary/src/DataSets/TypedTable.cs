using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// A data table whose rows are of one typed row class.
    /// </summary>
    public abstract class TypedTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
    {
        private readonly Func<DataRowBuilder, TRow> rowFactory;

        protected TypedTable(string tableName, Func<DataRowBuilder, TRow> rowFactory) : base(tableName)
        {
            this.rowFactory = rowFactory;
        }

        public int Count
        {
            get { return Rows.Count; }
        }

        public TRow this[int index]
        {
            get { return (TRow) Rows[index]; }
        }

        /// <summary>
        /// Adds a column whose missing values read as <paramref name="defaultValue"/>.
        /// </summary>
        protected DataColumn AddColumn<T>(string name, object defaultValue)
        {
            var column = Columns.Add(name, typeof(T));
            column.DefaultValue = defaultValue;
            return column;
        }

        public TRow NewTypedRow()
        {
            return (TRow) NewRow();
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return rowFactory(builder);
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            foreach (DataRow row in Rows)
                yield return (TRow) row;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A row whose missing values (an element absent from the XML file) read as the column's default.
    /// </summary>
    public abstract class TypedRow : DataRow
    {
        protected TypedRow(DataRowBuilder builder) : base(builder)
        {
        }

        protected T Field<T>(string column)
        {
            object value = this[column];
            if (value is DBNull)
                value = Table.Columns[column].DefaultValue;
            return value is DBNull ? default(T) : (T) value;
        }
    }
}
