/*
 * Says whether a parsed time is local or UTC.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public enum TimeZoneKind
    {
        LOCAL,
        UTC
    }
}
