using System.Globalization;
using System.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Properties;
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    /// <summary>
    /// Splitter for splitting timestamp part from a line of log.
    /// </summary>
    public class TimestampSplitter : ITimestampSplitter
    {
        /// <summary>
        /// A line of logs contains two parts: Timestamp and actual message.
        /// 
        /// They are separated by a space. Actual message part should not be empty, otherwise we don't know if the timestamp 
        /// is the actual timestamp(timestamp and no actual message), or it contains some messages.
        /// 
        /// If actual message part is empty string, it will return the whole string as timestamp part.
        /// </summary>
        /// <param name="logLine">Line of log</param>
        /// <param name="timeFormat">Log timestamp format</param>
        /// <param name="timeZoneKind">Timezone kind in log timestamp</param>
        /// <param name="cultureInfo">Culture info for log timestamp</param>
        /// <param name="timestampParser">Timestamp parser to use</param>
        /// <param name="timestamp">Timestamp part</param>
        /// <param name="message">Message part</param>
        public void GetTimestampAndMessageFromLine(string logLine, string timeFormat, TimeZoneKind timeZoneKind, CultureInfo cultureInfo, ITimestampParser timestampParser, out DateTimeOffset timestamp, out string message)
        {
            // A format with k spaces ends at the (k+1)th space in the line. For format "HH:mm:ss"
            // and line "12:00:01 Start", the index is 8, the timestamp part is "12:00:01 "
            // including the trailing space, and the message is "Start".
            int index = GetSplitIndexOfTimestampAndMessage(logLine, timeFormat);
            string strTimestamp = logLine.Substring(0, Math.Min(index + 1, logLine.Length));
            if (logLine.Length > (index + 1))
            {
                // Index 0 comes from a line whose first character is the split space. The whole
                // line is then used as the message, and the timestamp part is its first character.
                if (index == 0)
                {
                    message = logLine;
                }
                else
                {
                    message = logLine.Substring(index + 1);
                }
            }
            else
            {
                message = string.Empty;
            }

            timestamp = timestampParser.Parse(strTimestamp, timeFormat, timeZoneKind, cultureInfo);
        }

        private int GetSplitIndexOfTimestampAndMessage(string logLine, string timeFormat)
        {
            int numberOfSpacesInFormat = CountSpace(timeFormat);
            return GetIndexOfNthSpace(logLine, numberOfSpacesInFormat + 1);
        }            

        private int CountSpace(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int ret = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text.ElementAt(i) == ' ')
                {
                    ret ++;
                }
            }
            return ret;
        }

        private int GetIndexOfNthSpace(string text, int nth)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            // Unreachable from the split method, which always asks for at least the first space.
            if (nth == 0)
            {
                return 0;
            }

            int spaceCount = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text.ElementAt(i) == ' ')
                {
                    spaceCount ++;
                    if (spaceCount == nth)
                    {
                        return i;
                    }
                }
            }

            // Too few spaces: the last index is returned, so the caller takes the whole line as
            // the timestamp.
            return text.Length - 1;
        }
    }
}
