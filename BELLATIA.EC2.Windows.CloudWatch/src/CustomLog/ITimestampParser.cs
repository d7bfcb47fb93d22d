/*
 * Contract for turning a time string into a DateTimeOffset, using a format, a local-or-UTC kind
 * and a culture.
 */
using System;
using System.Globalization;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface ITimestampParser
    {
        DateTimeOffset Parse(string timeString, string timeFormat, TimeZoneKind localOrUTCTime, CultureInfo culture);
    }
}
