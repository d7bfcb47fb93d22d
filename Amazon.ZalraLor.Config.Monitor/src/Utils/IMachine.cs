/*
 * Service and registry operations on the local machine, behind an interface that MonitorAgent
 * accepts in place of the default Machine.
 */
using Amazon.ZalraLor.Config.Monitor.Model;

namespace Amazon.ZalraLor.Config.Monitor.Utils
{
    public interface IMachine
    {
        ServiceStatusType GetServiceStatus(string serviceName);

        bool TryStartService(string serviceName);

        void SetEc2ConfigMonitorState();

        bool TryStopService(string serviceName);

        bool IsServiceRunning(string serviceName);
    }
}
