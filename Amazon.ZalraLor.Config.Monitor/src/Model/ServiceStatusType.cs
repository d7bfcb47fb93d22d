/*
 * Service states the monitor acts on; NotExist also covers services whose lookup failed.
 */
namespace Amazon.ZalraLor.Config.Monitor.Model
{
    public enum ServiceStatusType
    {
        Unknown = 0,
        NotExist,
        Stopped,
        NotStopped
    }
}
