/*
 * Pairs the engine configuration with information about the host.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration
{
    public interface ICloudWatchConfiguration
    {
        IEngineConfiguration EngineConfiguration { get; }

        IHostInformation HostInformation { get; }
    }
}
