/*
 * Read-only facts about the host: its name, instance id and IP address.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration
{
    public interface IHostInformation
    {
        string HostName { get; }

        string InstanceId { get; }

        string IpAddress { get; }
    }
}
