/*
 * One monitoring pass, and the check that decides whether a restart may be tried.
 */
using Amazon.ZalraLor.Config.Monitor.Model;

namespace Amazon.ZalraLor.Config.Monitor.Monitoring
{
    public interface IServiceMonitor
    {
        void Monitor();

        bool AllowRecoveryAction( ServiceDto serviceDto );
    }
}
