/*
 * Contract for parsing a configuration string, together with host information, into a CloudWatch
 * configuration.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration
{
    public interface IHostConfiguration
    {
        ICloudWatchConfiguration ParseHostConfiguration(string configuration, IHostInformation hostInformation);
    }
}
