/*
 * Interface for querying and switching the file system TRIM setting on or off.
 */
namespace Ec2Config.LegacyConfiguration.Services.InitializeDrives
{
    public interface IFsUtil
    {
        bool IsTrimEnabled();
        void EnableTrim(bool enable);
    }
}
