/*
 * Builds InitializeDrivesSettings either from a named file or from an XML string.
 */
namespace Ec2Config.LegacyConfiguration.Services.InitializeDrives
{
    public interface ISettingsDeserializer
    {
        InitializeDrivesSettings Deserialize(string filename);
        InitializeDrivesSettings DeserializeXml(string xml);
    }
}
