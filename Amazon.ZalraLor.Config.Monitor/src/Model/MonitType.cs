/*
 * Kinds of monitored item; Unknown is zero, the enum default.
 */
namespace Amazon.ZalraLor.Config.Monitor.Model
{
    public enum MonitType : int
    {
        Unknown = 0,
        Service = 1
    }
}
