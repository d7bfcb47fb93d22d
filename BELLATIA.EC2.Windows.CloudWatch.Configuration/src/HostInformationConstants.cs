/*
 * Holds the placeholder tokens that are replaced with host details inside component parameter
 * values.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Configuration
{
    public static class HostInformationConstants
    {
        public const string InstanceId = "{instance_id}";
        public const string HostName = "{hostname}";
        public const string IpAddress = "{ip_address}";
    }
}
