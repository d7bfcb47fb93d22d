/*
 * Contract for the size of one log message, as an int.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs
{
    public interface ILogSizeCalculator
    {
        int CalculateLogSize(string logMessage);
    }
}
