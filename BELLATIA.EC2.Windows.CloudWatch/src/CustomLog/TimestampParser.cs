/*
 * Parses a timestamp string against one exact format and culture, and returns
 * DateTimeOffset.MinValue instead of throwing when the text does not match.
 */
using System;
using System.Globalization;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public class TimestampParser : ITimestampParser
    {
        public DateTimeOffset Parse(string timeString, string timeFormat, TimeZoneKind timezoneKind, CultureInfo culture)
        {
            DateTimeOffset result;
            // With neither LOCAL nor UTC, a string without an offset is read as local time, which
            // is DateTimeOffset parsing's default.
            var styles = DateTimeStyles.AllowWhiteSpaces;

            // Styles are not mutually inclusive, otherwise we can simple do | styles |= TimeZoneKind.XXX
            if (timezoneKind == TimeZoneKind.LOCAL)
                styles |= DateTimeStyles.AssumeLocal;
            else if (timezoneKind == TimeZoneKind.UTC)
                styles |= DateTimeStyles.AssumeUniversal;

            bool success = DateTimeOffset.TryParseExact(timeString, timeFormat, culture, styles, out result);
            if (success)
                return result;
            else
                return DateTimeOffset.MinValue;
        }
    }
}
