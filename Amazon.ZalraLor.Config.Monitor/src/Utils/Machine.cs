/*
 * Reads, starts and stops Windows services through ServiceController and sets a flag in the
 * registry. Each service operation first looks the service up by name. A lookup that throws counts
 * as not found, so status reports NotExist and the start and stop methods return false. Starts and
 * stops wait up to 40 seconds for the target state.
 */
using System;
using System.ServiceProcess;
using Amazon.ZalraLor.Config.Monitor.Model;
using log4net;
using Microsoft.Win32;

namespace Amazon.ZalraLor.Config.Monitor.Utils
{
    public class Machine : IMachine
    {
        private readonly ILog log = LogManager.GetLogger(typeof (Machine));
        const int DefaultWaitTime = 40;

        public ServiceStatusType GetServiceStatus(string serviceName)
        {
            log.DebugFormat("Getting service status of service: {0}", serviceName);

            ServiceController serviceController;
            if (TryGetServiceByName(serviceName, out serviceController))
            {
                serviceController.Refresh();

                log.InfoFormat("Current status of service {0} is {1}", serviceName, serviceController.Status);
                // Pending and paused states report NotStopped, so ServiceMonitor does not try to
                // start them.
                return serviceController.Status.ToServiceStatusType();
            }

            return ServiceStatusType.NotExist;
        }

        public bool TryStartService(string serviceName)
        {
            log.InfoFormat("Starting service: {0}", serviceName);

            ServiceController serviceController;
            if (TryGetServiceByName(serviceName, out serviceController))
            {
                try
                {
                    serviceController.Start();
                    // A start that does not reach Running within the wait throws a timeout
                    // exception, caught below; Start on an already running service also throws,
                    // and both cases return false.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(DefaultWaitTime));
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Failed to start service {0}", serviceName), ex);
                    return false;
                }

                return true;
            }
            
            // Reached when the lookup failed; that failure was already logged.
            return false;
        }

        public bool IsServiceRunning( string serviceName)
        {
                ServiceController serviceController;

                // Short-circuiting keeps the null controller from a failed lookup from being read;
                // pending states count as not running.
                return (TryGetServiceByName(serviceName, out serviceController) && (serviceController.Status == ServiceControllerStatus.Running));
        }

        public bool TryStopService(string serviceName)
        {
            log.DebugFormat("Stopping service: {0}", serviceName);

            ServiceController serviceController;
            if (TryGetServiceByName(serviceName, out serviceController))
            {
                // Already stopped counts as success without sending a stop request.
                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    return true;
                }

                log.Info(string.Format("Attempting to stop {0}", serviceName));
                // Unlike the start path, errors from Stop or a wait timeout are not caught and
                // reach the caller.
                serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(DefaultWaitTime));

                return true;
            }

            return false;
        }

        bool TryGetServiceByName(string serviceName, out ServiceController serviceController)
        {
            bool serviceFound = false;
            try
            {
                // Constructing the controller does not check the name; Refresh throws for a
                // service that is not installed, which is what marks it not found.
                serviceController = new ServiceController(serviceName);
                serviceController.Refresh();
                serviceFound = true;
            }
            catch (Exception ex)
            {
                serviceController = null;
                log.Error(string.Format("Failed to find service by name {0}", serviceName), ex);
            }

            return serviceFound;
        }

        public void SetEc2ConfigMonitorState()
        {
            log.Info("Setting MonitorState");
            // Writes DWORD 1 under HKLM, and SetValue creates the key if it is missing. Failures
            // such as lacking write rights are logged and swallowed, so ServiceMonitor still goes
            // on to start the service.
            try
            {
                // Set Monitor State
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\EC2Config", "Ec2ConfigMonitorState", (Int32) 1,
                    RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                log.Error("Warning: Unable to set Ec2ConfigMonitorState.", ex);
            }
        }
    }
}
