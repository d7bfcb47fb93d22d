/*
 * Contract for splitting one log line into a timestamp and a message. The caller passes in the
 * format, time zone kind, culture and the parser to use.
 */
using System;
using System.Globalization;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface ITimestampSplitter
    {
        void GetTimestampAndMessageFromLine(string logLine, string timeFormat, TimeZoneKind timeZoneKind, CultureInfo cultureInfo, ITimestampParser timestampParser, out DateTimeOffset timestamp, out string message);
    }
}
