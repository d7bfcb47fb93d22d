/*
 * Collects log entries from files in a configured directory and hands them to the engine.
 * Configure reads the directory, timestamp, encoding and limit parameters, points the saved-state
 * store and the file watcher at that directory, and starts watching. GetLogData then takes files
 * one at a time from the head of the watcher's queue and finds each file's saved offset through a
 * content fingerprint. It reads a batch from that offset, stores the new offset, and drops the
 * file from the queue once it has been read to the end. Each call ends by passing whatever was
 * gathered, possibly nothing, to context.Engine.DataProcessed.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using BELLATIA.EC2.Windows.CloudWatch.Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public class CustomLogInputComponent : InputComponentBase
    {
        /// <summary>
        /// Default number of lines passed to the fingerprint generator when LineCount is not
        /// configured.
        /// </summary>
        private const int DefaultLineCountForFingerPrint = 3;
        /// <summary>
        /// Caps both the entries one GetLogData call aims to gather and the lines read from a
        /// single file in one read.
        /// </summary>
        private const int LogBatchCountLimit = 10000;

        private ITimestampParser _timestampParser;
        private ICustomLogFileReader _customLogFileReader;
        private ILatestModifiedFileWatcher _latestModifiedFileWatcher;
        private Encoding _encoding;
        /// <summary>
        /// Total byte budget for one file read; Configure may replace it from LogBatchSizeLimit.
        /// </summary>
        private int logBatchSizeLimit = 1024 * 1024; // 1M
        private ILogFileState _logFileState;
        private string _logDirectoryPath;
        private string _filter;
        private string _timestampFormat;
        private IFingerPrintGenerator _fingerPrintGenerator;
        /// <summary>
        /// Tracks whether StartWatching has succeeded, so GetLogData can retry starting it when
        /// Configure's attempt failed, for example because the directory did not exist yet.
        /// </summary>
        private bool _folderWatcherStarted;
        private int _lineCount;
        private TimeZoneKind _timeZoneKind;
        private CultureInfo _cultureInfo;
        /// <summary>
        /// Per-line size limit passed to the file reader; Configure has no parameter for it.
        /// </summary>
        private int logEventSizeLimit = 1024 * 256; //256K

        /// <summary>
        /// Keys looked up in the component configuration's parameter dictionary.
        /// </summary>
        public struct ParameterNames
        {
            public const string LogDirectoryPath = "LogDirectoryPath";
            public const string Filter = "Filter";
            public const string TimestampFormat = "TimestampFormat";
            public const string Encoding = "Encoding";
            public const string LineCount = "LineCount";
            public const string TimeZoneKind = "TimeZoneKind";
            public const string CultureName = "CultureName";
            public const string LogBatchSizeLimit = "LogBatchSizeLimit";
        }

        public CustomLogInputComponent(ILogger logger, ITimestampParser timestampParser,
            ICustomLogFileReader customLogFileReader, ITimestampTracker timestampTracker,
            ILatestModifiedFileWatcher latestModifiedFileWatcher, ILogFileState logFileState,
            IFingerPrintGenerator fingerPrintGenerator)
            : base(logger, timestampTracker)
        {
            if (timestampParser == null)
            {
                throw new ArgumentNullException("timestampParser");
            }

            if (customLogFileReader == null)
            {
                throw new ArgumentNullException("customLogFileReader");
            }

            if (latestModifiedFileWatcher == null)
            {
                throw new ArgumentNullException("latestModifiedFileWatcher");
            }

            if (logFileState == null)
            {
                throw new ArgumentNullException("logFileState");
            }

            if (fingerPrintGenerator == null)
            {
                throw new ArgumentNullException("fingerPrintGenerator");
            }

            this._timestampParser = timestampParser;
            this._customLogFileReader = customLogFileReader;
            this._latestModifiedFileWatcher = latestModifiedFileWatcher;
            this._logFileState = logFileState;
            this._fingerPrintGenerator = fingerPrintGenerator;
        }

        public override void GetLogData(IContext context)
        {
            var processedLogs = new List<ILogData>();

            if (!_folderWatcherStarted)
            {
                // The watcher is started with the latest read time from saved state, so its first
                // scan queues only files written after that time. On failure this call reports an
                // empty result and the next call tries again.
                _folderWatcherStarted = _latestModifiedFileWatcher.StartWatching(_logFileState.GetLatestReadTimestamp());
                if (!_folderWatcherStarted)
                {
                    context.Engine.DataProcessed(context, Id, processedLogs.Cast<IData>());
                    return;
                }
            }

            Logger.LogDebugging("Starting GetLogData for custom logs.");

            int logCount = 0;

            while (logCount < LogBatchCountLimit)
            {
                // Peeking leaves the file at the head of the queue; it is removed only after it
                // has been read to the end or found unreadable.
                string fileName = _latestModifiedFileWatcher.PeekFileFromLatestModifiedFileQueue();
                Logger.LogDebugging("File peeked is {0}", fileName);
                if (fileName == null)
                {
                    context.Engine.DataProcessed(context, Id, processedLogs.Cast<IData>());
                    return;
                }

                long position = 0;
                string fingerPrint = string.Empty;

                try
                {
                    // The saved offset is keyed by a fingerprint generated from the file, the
                    // configured line count and the encoding, rather than by the file's name.
                    fingerPrint = _fingerPrintGenerator.GenerateFingerPrint(fileName, _lineCount, _encoding);
                }
                catch (Exception e)
                {
                    //In some randome cases, the file exists in file monitor just gone. In this case, let's remove it.
                    _latestModifiedFileWatcher.RemoveAlreadyReadFileFromQueue(fileName);
                    Logger.LogWarning(Resources.RemovingMissingFileFromQueueMessage, e.Message);
                    // The failing file has just been removed, so the loop moves on to the new head
                    // without counting anything.
                    continue;
                }

                // A fingerprint with no saved state yields offset 0, so the file is read from its
                // start.
                position = _logFileState.GetPositionByFingerPrint(fingerPrint);
                Logger.LogDebugging("Current position of {0} is {1}", fileName, position);

                bool hasReachedEOF;

                // position is passed by ref and comes back advanced past the last accepted line.
                var logs = _customLogFileReader.Read(fileName,
                    _encoding, _timestampFormat, _timeZoneKind, _cultureInfo, ref position, out hasReachedEOF,
                    LogBatchCountLimit, logBatchSizeLimit, logEventSizeLimit);

                Logger.LogDebugging("Logs read from file count is {0}", logs.Count);

                processedLogs.AddRange(logs);

                //Always store state to indicate that it is visited before
                IStateInfo stateInfo = new StateInfo(fingerPrint, fileName, position, DateTimeOffset.Now);
                // The LastReadTime set to now here is what GetLatestReadTimestamp returns later
                // when the watcher is started again.
                _logFileState.StoreState(stateInfo);

                // If the file has more data, it stays at the head, so the next loop pass peeks the
                // same file and reads it again from its new offset.
                if (hasReachedEOF)
                {                    
                    Logger.LogDebugging("EOF, Remove file from queue is {0}", fileName);
                    _latestModifiedFileWatcher.RemoveAlreadyReadFileFromQueue(fileName);
                }

                // logCount adds the running total of processedLogs, not just this file's entries.
                // A first file giving 4,000 entries sets it to 4,000; a second giving 3,000 brings
                // processedLogs to 7,000 and logCount to 11,000, which ends the loop.
                logCount += processedLogs.Count;

            }

            Logger.LogDebugging("Log processed count is {0}", processedLogs.Count);
            // Reached only when logCount reaches LogBatchCountLimit; the empty-queue path returns
            // earlier.
            context.Engine.DataProcessed(context, Id, processedLogs.Cast<IData>());
        }

        /// <summary>
        /// Returns false when the base configuration fails or when any of LogDirectoryPath,
        /// TimestampFormat or Encoding is missing. The other parameters fall back to defaults.
        /// </summary>
        public override bool Configure(IComponentConfiguration configuration)
        {
            var configSuccess = base.Configure(configuration);

            if (!configSuccess)
            {
                return false;
            }

            if (Configuration.Parameters != null &&
                Configuration.Parameters.ContainsKey(ParameterNames.LogDirectoryPath) &&
                 Configuration.Parameters.ContainsKey(ParameterNames.TimestampFormat) &&
                 Configuration.Parameters.ContainsKey(ParameterNames.Encoding))
            {
                _logDirectoryPath = configuration.Parameters[ParameterNames.LogDirectoryPath];

                if (Configuration.Parameters.ContainsKey(ParameterNames.Filter))
                {
                    _filter = configuration.Parameters[ParameterNames.Filter];
                }

                if (Configuration.Parameters.ContainsKey(ParameterNames.TimeZoneKind))
                {
                    // Upper-casing lets the configured name match enum members such as LOCAL
                    // regardless of case; Enum.Parse throws on a name that matches none.
                    _timeZoneKind = (TimeZoneKind)Enum.Parse(typeof(TimeZoneKind), configuration.Parameters[ParameterNames.TimeZoneKind].ToUpperInvariant());
                }
                else
                {
                    _timeZoneKind = TimeZoneKind.LOCAL;
                }

                if (Configuration.Parameters.ContainsKey(ParameterNames.CultureName))
                {
                    // CreateSpecificCulture turns a neutral culture name into a specific culture;
                    // without the parameter the thread's current culture is used.
                    _cultureInfo = CultureInfo.CreateSpecificCulture(configuration.Parameters[ParameterNames.CultureName]);
                }
                else
                {
                    _cultureInfo = CultureInfo.CurrentCulture;
                }

                _timestampFormat = configuration.Parameters[ParameterNames.TimestampFormat];
                // Encoding.GetEncoding looks the encoding up by name and throws for an unknown
                // name.
                _encoding = Encoding.GetEncoding(configuration.Parameters[ParameterNames.Encoding]);

                if (Configuration.Parameters.ContainsKey(ParameterNames.LineCount))
                {
                    _lineCount = Convert.ToInt32(configuration.Parameters[ParameterNames.LineCount]);
                }
                else
                {
                    _lineCount = DefaultLineCountForFingerPrint;
                }

                if (Configuration.Parameters.ContainsKey(ParameterNames.LogBatchSizeLimit))
                {
                    logBatchSizeLimit = Convert.ToInt32(configuration.Parameters[ParameterNames.LogBatchSizeLimit]);
                }                

                // The state store must receive the directory before any other state call, because
                // it derives its registry key from it.
                _logFileState.SetLogFileDirectory(_logDirectoryPath);

                _latestModifiedFileWatcher.SetFolderPathToMonitor(_logDirectoryPath);
                _latestModifiedFileWatcher.SetFilterToMonitor(_filter);

                // A false result here does not fail configuration; GetLogData retries starting the
                // watcher.
                _folderWatcherStarted = _latestModifiedFileWatcher.StartWatching(_logFileState.GetLatestReadTimestamp());

                return true;
            }

            // Builds one error message that names every missing required parameter.
            StringBuilder sb = new StringBuilder("Configuration Failed: ");
            if (!configuration.Parameters.ContainsKey(ParameterNames.LogDirectoryPath))
            {
                sb.Append("Configuration does not contain LogDirectoryPath parameter. ");
            }

            if (!configuration.Parameters.ContainsKey(ParameterNames.TimestampFormat))
            {
                sb.Append("Configuration does not contain TimestampFormat parameter. ");
            }

            if (!configuration.Parameters.ContainsKey(ParameterNames.Encoding))
            {
                sb.Append("Configuration does not contain Encoding parameter. ");
            }

            Logger.LogError(sb.ToString());

            return false;
        }
    }
}
