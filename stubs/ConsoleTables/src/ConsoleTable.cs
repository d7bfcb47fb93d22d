// Stand-in for the ConsoleTables package's ConsoleTable: a text table in the package's default format.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ConsoleTables
{
    public class ConsoleTable
    {
        private readonly List<string> columns;
        private readonly List<object[]> rows = new List<object[]>();

        public ConsoleTable(params string[] columns)
        {
            this.columns = new List<string>(columns ?? new string[0]);
        }

        public ConsoleTable AddRow(params object[] values)
        {
            if (values == null)
                throw new ArgumentNullException("values");
            if (values.Length != columns.Count)
                throw new Exception(string.Format("The number columns in the row ({0}) does not match the values ({1})", columns.Count, values.Length));
            rows.Add(values);
            return this;
        }

        public override string ToString()
        {
            var widths = columns.Select((c, i) => rows.Select(r => Text(r[i]).Length).Concat(new[] { c.Length }).Max()).ToList();
            Func<IEnumerable<string>, string> line = cells => "| " + string.Join(" | ", cells.Select((c, i) => c.PadRight(widths[i]))) + " |";
            var divider = " " + new string('-', line(columns).Length - 1);

            var builder = new StringBuilder();
            builder.AppendLine(divider);
            builder.AppendLine(" " + line(columns));
            foreach (var row in rows)
            {
                builder.AppendLine(divider);
                builder.AppendLine(" " + line(row.Select(Text)));
            }
            builder.AppendLine(divider);
            builder.AppendLine();
            builder.AppendLine(" Count: " + rows.Count);
            return builder.ToString();
        }

        private static string Text(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }
    }
}
