/*
 * Reads Windows event log entries for one configured log and hands them to the engine. Configure
 * must run first: it sets the log name and level filter and passes the batch size limit to the
 * reader helper. Each GetLogData call picks a reading path by OS version. Newer systems use
 * record-ID bookmarks kept by the record ID tracker; older ones use timestamps from the tracker
 * given to the base constructor. Whatever the helper returns goes to context.Engine.DataProcessed
 * under this component's Id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using BELLATIA.EC2.Windows.CloudWatch.Properties;

namespace BELLATIA.EC2.Windows.CloudWatch.EventLog
{
    /// <summary>
    /// Component which reads input from Windows event logs.
    /// 
    /// Implement the IDataFlowComponent interface.
    /// </summary>
    public class EventLogInputComponent : InputComponentBase
    {
        #region Configurables

        /// <summary>
        /// Default of 1,048,576 (1 * 1024 * 1024), used when the configuration gives no
        /// LogBatchSizeLimit.
        /// </summary>
        private int logBatchSizeLimit = 1 * 1024 * 1024;
        #endregion

        /// <summary>
        /// Keys looked up in the component configuration's Parameters dictionary during Configure.
        /// </summary>
        public struct ParameterNames
        {
            public const string LogName = "LogName";
            public const string Levels = "Levels";
            public const string LogBatchSizeLimit = "LogBatchSizeLimit";
        }

        /// <summary>
        /// Does the actual querying; GetLogData only chooses which of its two read methods to call.
        /// </summary>
        private IEventLogReaderHelper _eventLogReaderHelper;
        private IOsInformationProvider _osInformationProvider;
        private IEventRecordIdTracker _eventRecordIdTracker;
     
        /// <summary>
        /// Constructor for EventLogInputComponent
        /// </summary>
        /// <param name="logger">Logger for this component to do logging</param>
        /// <param name="eventLogReaderHelper">Helper for reading event logs</param>
        /// <param name="timestampTracker">Timestamp tracker</param>
        /// <param name="eventRecordIdTracker">EventRecordId tracker</param>
        /// <param name="osInformationProvider">OS information provider</param>
        public EventLogInputComponent(ILogger logger, ITimestampTracker timestampTracker, IEventRecordIdTracker eventRecordIdTracker, IEventLogReaderHelper eventLogReaderHelper, IOsInformationProvider osInformationProvider)
            :base(logger, timestampTracker)
        {
            if (eventLogReaderHelper == null)
            {
                throw new ArgumentNullException("eventLogReaderHelper");
            }
            if (osInformationProvider == null)
            {
                throw new ArgumentNullException("osInformationProvider");
            }

            _eventLogReaderHelper = eventLogReaderHelper;
            _eventRecordIdTracker = eventRecordIdTracker;
            _osInformationProvider = osInformationProvider;
        }

        #region implement IDataFlowComponent methods

        /// <summary>
        /// Get data for logs from event log file.
        /// 
        /// Notify refering to component if there's bookmarked new logs.
        /// </summary>
        /// <param name="context">Running context</param>
        public override void GetLogData(IContext context)
        {
            Logger.LogDebugging("GetLogData");
            IEnumerable<ILogData> logs = null;
            // A major version above 5 selects the EventLogReader path; version 5 and lower use the
            // System.Diagnostics.EventLog path.
            if (_osInformationProvider.CheckOSVersionGreaterThan2003())
            {
                Logger.LogDebugging("ReadLogsInNewerOS");
                logs = _eventLogReaderHelper.ReadLogsInNewerOS(LogName, LogLevels, this.Id, _eventRecordIdTracker);
            }
            else
            {
                Logger.LogDebugging("ReadLogsInWindowsServer2003");
                logs = _eventLogReaderHelper.ReadLogsInWindowsServer2003(LogName, LogLevels, this.Id, _timestampTracker);
            }

            // The helper's result is forwarded even when it is empty, tagged with this component's
            // Id.
            context.Engine.DataProcessed(context, this.Id, logs.Cast<IData>()); 
        }
        #endregion

        #region Configuration

        /// <summary>
        /// Configure component using IComponentConfiguration
        /// </summary>
        /// <param name="componentConfig">IComponentConfiguration instance</param>
        /// <returns>Configuration result</returns>
        public override bool Configure(IComponentConfiguration componentConfig)
        {
            // If the base configuration fails, Configure stops here and LogName and LogLevels stay
            // unset.
            bool ret = base.Configure(componentConfig);
            if (!ret)
            {
                return ret;
            }

            // LogName is mandatory; without it the component logs an error naming its Id and
            // Configure returns false.
            if (this.Configuration.Parameters.ContainsKey(ParameterNames.LogName))
            {
                LogName = this.Configuration.Parameters[ParameterNames.LogName];
            }
            else
            {
                Logger.LogError("The name of the event log to monitor is not defined for the component with id '{0}'", this.Id);
                return false;
            }

            if (this.Configuration.Parameters.ContainsKey(ParameterNames.Levels))
            {
                SetLogLevels(this.Configuration.Parameters[ParameterNames.Levels]);
            }
            else
            {
                // A missing Levels parameter is handled the same way as an empty one and becomes
                // "All".
                SetLogLevels(null);
            }

            if (this.Configuration.Parameters.ContainsKey(ParameterNames.LogBatchSizeLimit))
            {
                // Convert.ToInt32 throws on a non-numeric value; it does not fall back to the
                // default.
                logBatchSizeLimit = Convert.ToInt32(this.Configuration.Parameters[ParameterNames.LogBatchSizeLimit]);
            }
            // This runs whether or not the parameter was present, so the helper gets either the
            // configured value or the 1 MiB default.
            _eventLogReaderHelper.logBatchSizeLimit = logBatchSizeLimit;
            return true;
        }
        #endregion

        /// <summary>
        /// Set log levels of component
        /// </summary>
        /// <param name="levels">Log levels.</param>
        private void SetLogLevels(string levels)
        {
            if (string.IsNullOrEmpty(levels))
            {
                LogLevels = "All";
            }
            else
            {
                LogLevels = levels;
            }
        }

        /// <summary>
        /// Set only by Configure from the LogName parameter and passed unchanged to whichever read
        /// method the helper runs.
        /// </summary>
        protected string LogName { get; private set; }
        /// <summary>
        /// Log level setting
        /// </summary>
        protected string LogLevels { get; private set; }
    }
}
