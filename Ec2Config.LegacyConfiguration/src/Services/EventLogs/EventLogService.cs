/*
 * Mirrors Windows event log entries to the console according to filter rows read from an XML
 * config file. Execute turns each row into a FilterParameter, scans that filter's log backwards
 * for entries newer than its saved time, and writes the scan time back into the row with the same
 * index. It then attaches one EntryWritten handler per distinct log, and the callback checks every
 * filter for that log against each new entry and saves that entry's time. The filter list must
 * stay in config-row order, because the list index is the only link back to a row. Rewrites of the
 * config file are serialized by a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.EventLogs
{
    /// <summary>
    /// Copies matching event log entries to the console: first a backlog since the last saved time,
    /// then live entries through EntryWritten handlers.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class EventLogService : IServices
    {
        /// <summary>
        /// Holds one filter per config row, in row order; both the backlog scan and the live
        /// callback walk it.
        /// </summary>
        private readonly List<FilterParameter> filters = new List<FilterParameter>();
        /// <summary>
        /// Holds one EventLog per distinct category. These are used only to raise live EntryWritten
        /// events; backlog reads go through each filter's own Log.
        /// </summary>
        private readonly List<EventLog> eventLogHolder = new List<EventLog>();
        /// <summary>
        /// Guards the read-modify-write of the config file, which the backlog loop and the event
        /// callbacks can both reach.
        /// </summary>
        private readonly object configFileLock = new object();

        ~EventLogService()
        {
            //Close the log when the process exits
            foreach (FilterParameter filter in filters)
            {
                filter.Log.Close();
            }
        }

        public string GetThreadPolicy()
        {
            return "New";
        }

        public string GetRebootPolicy()
        {
            return "DoNotReboot";
        }

        public string GetDefaultState()
        {
            return "Enabled";
        }

        public bool ShouldExecuteBeforeReady()
        {
            return true;
        }

        /// <summary>
        /// Order matters here: SetFilterParams fills both lists, the backlog is printed and its
        /// times saved, and only then are the live handlers attached.
        /// </summary>
        public void Execute()
        {
            try
            {
                SetFilterParams();

                foreach (FilterParameter filter in filters)
                {
                    int count = 0;

                    // Walks from newest to oldest so the scan can stop at the first entry no newer
                    // than LastMessageTime.
                    for (int idx = filter.Log.Entries.Count - 1; idx >= 0; idx--)
                    {
                        EventLogEntry entry = filter.Log.Entries[idx];
                        // The limit is checked before filtering, so only written entries count.
                        // NumEntries 0 writes nothing; with NumEntries 3 the scan stops after the
                        // third match, however many non-matching entries came between.
                        if (filter.NumEntries >= 0 && count >= filter.NumEntries) break;

                        if (filter.ApplyFilter(entry))
                        {
                            WriteEventLogEntryToConsole(entry);
                            count++;
                        }

                        //Once we find an entry written before LastMessageTime we are done
                        if (entry.TimeWritten.CompareTo(filter.LastMessageTime) <= 0)
                            break;
                    }

                    // Saves the time of the scan, not the time of the newest entry, so the next
                    // run starts after this point.
                    UpdateFilterTime(DateTime.Now, filters.IndexOf(filter));
                }
                // This runs only if the whole backlog pass completed without an exception.
                RegisterEventLogHandlers();
            }
            catch (Exception ex)
            {
                // Any exception ends Execute here, so no live handlers are attached for any
                // filter.
                LogWriter.Instance().WriteToLog("Ec2EventLog: exception caught " + ex);
            }
        }

        /// <summary>
        /// Each row adds to the lists without clearing them first.
        /// </summary>
        private void SetFilterParams()
        {
            List<string> categoryNameList = new List<string>();

            EventLogConfig eventLogConfigDatSet = new EventLogConfig();
            int i = 0;
            LogWriter.Instance().WriteToLog("Setting Event log filter based on EventlogConfig File");
            eventLogConfigDatSet.ReadXml(ConfigConstants.EventLogConfig);
            foreach (EventLogConfig.EventRow eventFilter in eventLogConfigDatSet.Event)
            {
                // Each filter opens its own EventLog for the backlog scan, separate from the
                // shared one added below.
                FilterParameter filter = new FilterParameter(eventFilter);
                LogWriter.Instance().WriteToLog("Adding Filter #" + i + " : " + filter.ToString());
                // Only one EventLog is kept per category, so several filters on the same log still
                // register a single handler.
                if (!categoryNameList.Contains(eventFilter.Category))
                {
                    eventLogHolder.Add(new EventLog(eventFilter.Category));
                    categoryNameList.Add(eventFilter.Category);
                }
                
                // Filters are kept in config-row order, so a filter's index in the list is also
                // its row index in UpdateFilterTime.
                filters.Add(filter);
                i++;
            }
        }

        /// <summary>
        /// Reads the whole file, changes LastMessageTime on a single row and writes everything
        /// back. An index beyond the row count makes the DataTable indexer throw.
        /// </summary>
        private void UpdateFilterTime(DateTime time, int tableIndex)
        {
            lock (configFileLock)
            {
                EventLogConfig eventLogConfigDatSet = new EventLogConfig();
                eventLogConfigDatSet.ReadXml(ConfigConstants.EventLogConfig);
                // Relies on the event rows keeping the same order as when SetFilterParams read them.
                eventLogConfigDatSet.Event[tableIndex].LastMessageTime = time;
                eventLogConfigDatSet.WriteXml(ConfigConstants.EventLogConfig);
            }
        }

        /// <summary>
        /// Runs for each new entry in any registered log, on whichever thread the EventLog raises
        /// the event.
        /// </summary>
        private void EventLogCallback(object source, EntryWrittenEventArgs e)
        {
            // Entries are matched by the log name found from their source, not by which EventLog
            // raised the event.
            string name = EventLog.LogNameFromSourceName(e.Entry.Source, ".");
            foreach (FilterParameter filter in filters)
            {
                // Every matching filter acts separately. An entry that passes two filters on the
                // same log is written twice, and each filter's row gets the entry's time.
                if (filter.Category.Equals(name, StringComparison.OrdinalIgnoreCase) && filter.ApplyFilter(e.Entry))
                {
                    WriteEventLogEntryToConsole(e.Entry);
                    // Only the file is updated here. The filter's in-memory LastMessageTime is
                    // never changed, so later callbacks still compare against the value read at
                    // startup.
                    UpdateFilterTime(e.Entry.TimeWritten, filters.IndexOf(filter));
                }
            }
        }

        /// <summary>
        /// Attaches a single handler per distinct log, so one new entry triggers one callback even
        /// when several filters watch that log.
        /// </summary>
        private void RegisterEventLogHandlers()
        {
            foreach (EventLog log in eventLogHolder)
            {
                log.EntryWritten += EventLogCallback;
                log.EnableRaisingEvents = true;
            }
        }

        private void WriteEventLogEntryToConsole(EventLogEntry entry)
        {
            Ec2ConsoleLog.Instance.WriteToConsole("EventLogEntry: " + entry.EntryType + "  " + entry.TimeGenerated +
                                          "  " + entry.Source + "  " + entry.Message, true);
        }
    }

    /// <summary>
    /// Holds one config row's criteria. Log, ErrorType and Category reject null through their
    /// setters, while AppName may be null.
    /// </summary>
    public class FilterParameter
    {
        private EventLog log;
        private string errorType;
        private string category;

        public string AppName { get; private set; }

        public uint NumEntries { get; private set; }

        public DateTime LastMessageTime { get; private set; }

        public EventLog Log
        {
            get
            {
                return log;
            }
            private set
            {
                if (value == null)
                    throw new ArgumentNullException("Log cannot be null");

                log = value;
            }
        }

        public string ErrorType
        {
            get
            {
                return errorType;
            }
            private set
            {
                if (value == null)
                    throw new ArgumentNullException("ErrorType cannot be null");

                errorType = value;
            }
        }

        public string Category
        {
            get
            {
                return category;
            }
            private set
            {
                if (value == null)
                    throw new ArgumentNullException("Category cannot be null");

                category = value;
            }
        }

        /// <summary>
        /// The row's values are copied once. LastMessageTime and the other fields keep these values
        /// for the object's lifetime.
        /// </summary>
        public FilterParameter(EventLogConfig.EventRow eventFilter)
        {
            if(eventFilter == null)
                throw new ArgumentNullException("eventFilter");

            Log = new EventLog(eventFilter.Category);
            Category = eventFilter.Category;
            ErrorType = eventFilter.ErrorType;
            LastMessageTime = eventFilter.LastMessageTime;
            AppName = eventFilter.AppName;
            NumEntries = eventFilter.NumEntries;
        }

        /// <summary>
        /// An entry must pass three checks in order: type, time, then source. For example, with
        /// ErrorType "Warning" an Error entry fails at the first check, whatever its time or
        /// source.
        /// </summary>
        public bool ApplyFilter(EventLogEntry entry)
        {
            // The match is case-sensitive. A value such as "error", or any unknown text, falls to
            // the default branch and accepts every entry type.
            switch (ErrorType)
            {
                case "Error":
                    if (entry.EntryType != EventLogEntryType.Error)
                        return false;
                    break;
                case "Warning":
                    if (entry.EntryType != EventLogEntryType.Warning)
                        return false;
                    break;
                case "Information":
                    if (entry.EntryType != EventLogEntryType.Information)
                        return false;
                    break;
                case "All":
                default:
                    break;
            }

            // Entries written exactly at LastMessageTime still pass here.
            if (entry.TimeWritten.CompareTo(LastMessageTime) < 0)
                return false;

            // An empty AppName matches every source.
            if (!string.IsNullOrEmpty(AppName) && !entry.Source.Equals(AppName, StringComparison.OrdinalIgnoreCase))
                return false;

            // Logs each accepted entry, from both the backlog scan and the live callback.
            LogWriter.Instance().WriteToLog("Writing entry : " + entry.Source);
            return true;
        }

        /// <summary>
        /// Produces the space-separated line used in the "Adding Filter" log. A null AppName
        /// appends nothing, leaving two spaces next to each other.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            return stringBuilder.Append(Category).Append(" ")
                                .Append(ErrorType).Append(" ")
                                .Append(LastMessageTime).Append(" ")
                                .Append(AppName).Append(" ")
                                .Append(NumEntries).ToString();
        }
    }
}
