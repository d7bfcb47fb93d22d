/*
 * Contract for loading, holding and saving the monitor's config at a given path.
 */
namespace Amazon.ZalraLor.Config.Monitor.Model
{
    public interface IConfigDao
    {
        ConfigDto Config { get; }

        void LoadConfig(string configFilePathName);

        void SaveConfig(string configFilePathName);
    }
}
