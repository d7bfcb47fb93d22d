using System;
using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// EventLogConfig.xml: which event-log entries go to the console, one Event row per filter.
    /// </summary>
    public class EventLogConfig : DataSet
    {
        public EventLogConfig() : base("EventLogConfig")
        {
            Event = new EventDataTable();
            Tables.Add(Event);
        }

        public EventDataTable Event { get; private set; }

        public class EventDataTable : TypedTable<EventRow>
        {
            public EventDataTable() : base("Event", b => new EventRow(b))
            {
                AddColumn<string>("Category", "System");
                AddColumn<string>("ErrorType", "Error");
                AddColumn<uint>("NumEntries", 3u);
                AddColumn<DateTime>("LastMessageTime", DateTime.MinValue);
                AddColumn<string>("AppName", string.Empty);
            }
        }

        public class EventRow : TypedRow
        {
            internal EventRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// Name of the event log, e.g. "System".
            /// </summary>
            public string Category
            {
                get { return Field<string>("Category"); }
            }

            /// <summary>
            /// "Error", "Warning", "Information" or "All".
            /// </summary>
            public string ErrorType
            {
                get { return Field<string>("ErrorType"); }
            }

            public uint NumEntries
            {
                get { return Field<uint>("NumEntries"); }
            }

            /// <summary>
            /// Time of the last scan; older entries are not written again.
            /// </summary>
            public DateTime LastMessageTime
            {
                get { return Field<DateTime>("LastMessageTime"); }
                set { this["LastMessageTime"] = value; }
            }

            /// <summary>
            /// Source to match; empty matches every source.
            /// </summary>
            public string AppName
            {
                get { return Field<string>("AppName"); }
            }
        }
    }
}
