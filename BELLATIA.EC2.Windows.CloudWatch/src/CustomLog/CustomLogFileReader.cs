/*
 * Reads one batch of log lines from a file, starting at a saved byte offset, and turns them into
 * log entries. Read pulls lines through a byte-counting line reader and truncates oversized lines.
 * It stops at a line count or a total size limit, and it moves the caller's offset only past lines
 * it accepted. Each accepted line goes to CreateILogDataFromLogLine, which starts a new entry when
 * the line has a timestamp and otherwise appends the line to the previous entry.
 */
using BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public class CustomLogFileReader : ICustomLogFileReader
    {
        private ILogger _logger;
        private ITimestampParser _timestampParser;
        private ITimestampSplitter _timestampSplitter;
        private ILogSizeCalculator logSizeCalculator;
        
        public CustomLogFileReader(ILogger logger, ITimestampParser timestampParser, 
            ITimestampSplitter timestampSplitter, ILogSizeCalculator logSizeCalculator)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            if (timestampParser == null)
            {
                throw new ArgumentNullException("timestampParser");
            }            

            if (timestampSplitter == null)
            {
                throw new ArgumentNullException("timestampSplitter");
            }

            if (logSizeCalculator == null)
            {
                throw new ArgumentNullException("logSizeCalculator");
            }

            _logger = logger;
            _timestampParser = timestampParser;
            _timestampSplitter = timestampSplitter;
            this.logSizeCalculator = logSizeCalculator;
        }

        public List<ILogData> Read(string fileName, Encoding encoding, string timeFormat,
            TimeZoneKind timeZoneKind, CultureInfo cultureInfo,
            ref long currentPosition, out bool hasReachedEOF,
            int logBatchCountLimit, int logBatchSizeLimit, int logEventSizeLimit)
        {
            // Reserved bytes that are subtracted, together with the suffix length, when a line is
            // cut to fit logEventSizeLimit.
            const int MessageSizeOverhead = 26;
            List<ILogData> logs = new List<ILogData>();

            int totalSizeInBytes = 0;
            
            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.Position = currentPosition;
                // The reader starts counting from currentPosition, so after each line it returns,
                // its Position is an absolute byte offset in the file.
                using (IPositionableFileLineReader reader = new PositionableFileLineReader(fileStream, encoding, currentPosition))
                {
                    string line = null; ;
                    int logBatchCount = 0;
                    // The count is checked before ReadLine, so no line is read once the count
                    // limit is reached, and the unread line is left for the next call.
                    while (logBatchCount < logBatchCountLimit &&
                        (line = reader.ReadLine()) != null)
                    {
                        int logSize = logSizeCalculator.CalculateLogSize(line);
                        // A line whose size equals the limit is cut too, and its size is
                        // recomputed so the batch total counts the shortened line.
                        if (logSize >= logEventSizeLimit)
                        {
                            _logger.LogDebugging("Reaching the single event size limit {0}, truncating this line", logEventSizeLimit);
                            string truncatedPostfix = "[truncated]";
                            // With the default 256K limit this keeps 262144 - 26 - 11 = 262107
                            // characters. The cut is capped at the line's character count, since a
                            // multi-byte line can exceed the size limit with fewer characters.
                            line = line.Substring(0, Math.Min(line.Length, logEventSizeLimit - MessageSizeOverhead - truncatedPostfix.Length)) + truncatedPostfix;
                            logSize = logSizeCalculator.CalculateLogSize(line);
                        }

                        int addUpSize = totalSizeInBytes + logSize;
                        // The total must stay strictly below the limit. With the 1 MB default, a
                        // running total of 1,048,000 plus a 600-byte line gives 1,048,600, which
                        // stops the batch; the rejected line is not added and currentPosition
                        // stays before it.
                        if (addUpSize < logBatchSizeLimit)
                        {
                            // The offset advances only here, to the byte just past this line's
                            // terminator, so the caller's state is moved only past accepted lines.
                            currentPosition = reader.Position;
                            totalSizeInBytes = addUpSize;
                            CreateILogDataFromLogLine(logs, line, timeFormat, timeZoneKind, cultureInfo);
                            logBatchCount++;
                        }
                        else
                        {
                            _logger.LogDebugging("Reaching the size limit {0}, stop reading new logs in this round", logBatchSizeLimit);
                            break;
                        }
                    }

                    // One extra ReadLine probes whether more text follows. The probed line is
                    // discarded and currentPosition does not move; hasReachedEOF is true only when
                    // this probe finds nothing.
                    if (reader.ReadLine() != null)
                    {
                        hasReachedEOF = false;
                    }
                    else
                    {
                        hasReachedEOF = true;
                    }
                }
            }

            _logger.LogDebugging("Total logs read in CustomLogFileReader is {0}", logs.Count);
            return logs;
        }

        /// <summary>
        /// Empty lines add no entry, although Read has already counted them in the batch and moved
        /// past them.
        /// </summary>
        private void CreateILogDataFromLogLine(List<ILogData> logs, string logLine, string timeFormat,
            TimeZoneKind timeZoneKind, CultureInfo cultureInfo)
        {
            if (string.IsNullOrEmpty(logLine))
            {
                return;
            }

            string timestampString;
            DateTimeOffset timestamp;
            // A returned timestamp of DateTimeOffset.MinValue means no timestamp was found in the
            // line. The second out value becomes the new entry's second constructor argument.
            _timestampSplitter.GetTimestampAndMessageFromLine(logLine, timeFormat, timeZoneKind, cultureInfo, _timestampParser, out timestamp, out timestampString);

            if (timestamp != DateTimeOffset.MinValue)
            {
                ILogData newLog = new CustomLogData(timestamp, timestampString);
                logs.Add(newLog);
            }
            else if (timestamp == DateTimeOffset.MinValue && logs.Count != 0)
            {
                //If the parser cannot find valid timestamp in this line, which means this line should be a part of the last messages
                ILogData lastLog = logs.Last();
                // Lines are joined with no separator because ReadLine strips the terminator, so
                // "a" followed by "b" yields "ab". Joining only reaches entries from the same Read
                // call, since logs is a new list each call.
                string lastMessage = string.Format("{0}{1}", lastLog.Message, logLine);
                lastLog.Message = lastMessage;
            }
            else
            {
                // With no timestamp and no earlier entry in this batch, the whole line becomes an
                // entry stamped with the current time.
                ILogData newLog = new CustomLogData(DateTimeOffset.Now, logLine);
                logs.Add(newLog);
            }
        }
    }
}
