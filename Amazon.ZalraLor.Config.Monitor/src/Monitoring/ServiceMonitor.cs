using System;
using Amazon.ZalraLor.Config.Monitor.Utils;
using Amazon.ZalraLor.Config.Monitor.Model;
using log4net;

namespace Amazon.ZalraLor.Config.Monitor.Monitoring
{
    /// <summary>
    /// Checks each configured service once per run and starts the stopped ones, within the hourly
    /// attempt limit.
    /// </summary>
    public class ServiceMonitor : IServiceMonitor
    {
        readonly ILog log = LogManager.GetLogger(typeof (ServiceMonitor));

        public ServiceMonitor(IMachine machine, IConfigDao configDao)
        {
            Machine = machine;
            ConfigDao = configDao;
        }

        public IMachine Machine { get; private set; }

        public IConfigDao ConfigDao { get; private set; }

        /// <summary>
        /// Mutates serviceDto, and the change is persisted when the config is saved. Example with
        /// StartMaxLimit 5: at 10:59 with a window that began at 10:00 (0.98h), counts 0–4 are
        /// allowed and 5 is refused. At 11:00 the window resets and the action is allowed. A
        /// HourIntervalTime missing from the JSON defaults to DateTimeOffset.MinValue, so it always
        /// resets on the first check.
        /// </summary>
        public bool AllowRecoveryAction(ServiceDto serviceDto)
        {
            log.DebugFormat("Evaluate if action is allowed to be performed for service : {0}", serviceDto.ServiceName);

            var allowAction = false;

            // first determine if it has been more than 1 hour. If so reset the start attempt counter to zero
            if (DateTimeOffset.UtcNow.Subtract(serviceDto.HourIntervalTime).TotalHours >= 1 )
            {
                log.DebugFormat("Resetting recovery action settings since 1 hour has elapsed. {0}", serviceDto.ServiceName);
                serviceDto.HourIntervalTime = DateTimeOffset.UtcNow;
                serviceDto.StartAttemptCount = 0;
                allowAction = true;
            }

            if (!allowAction)
            {
                // Strict less-than: a count equal to the limit is refused.
                if (serviceDto.StartAttemptCount < ConfigDao.Config.StartMaxLimit)
                {
                    log.DebugFormat("Allow recovery action for service {0};AttemptCount:{1};MaxLimit:{2}", serviceDto.ServiceName, serviceDto.StartAttemptCount, ConfigDao.Config.StartMaxLimit);
                    allowAction = true;
                }
                else
                {
                    log.DebugFormat("Disallowing action for service {0} since start count: {1} exceeds max attempts limit : {2}", serviceDto.ServiceName, serviceDto.StartAttemptCount, ConfigDao.Config.StartMaxLimit);
                }
            }

            log.DebugFormat("AllowRecoveryAction for service : {0} is {1}", serviceDto.ServiceName, allowAction);

            return allowAction;
        }

        /// <summary>
        /// An Unknown status throws and ends the loop, so services later in the list are not
        /// checked in that run.
        /// </summary>
        public void Monitor()
        {
            log.Debug("Monitoring configured services");
            // 1. Evaluate if the service is running

            // 2. if the service isn't running then try starting the service
            foreach (var serviceDto in ConfigDao.Config.Services)
            {
                log.DebugFormat("Evaluating Service : {0}", serviceDto.ServiceName);
                var serviceStatus = Machine.GetServiceStatus(serviceDto.ServiceName);
                
                log.DebugFormat("Service : {0} status is {1}", serviceDto.ServiceName, serviceStatus);

                switch (serviceStatus)
                {
                    case ServiceStatusType.NotExist:
                        log.InfoFormat("Service {0} is not installed. Ignoring silently.", serviceDto.ServiceName);
                        break;

                    case ServiceStatusType.Stopped:
                        log.ErrorFormat("Service is not running: {0}", serviceDto.ServiceName);

                        // see if we have exceeded the max limit for retry attempts. 
                        // if so then we stop trying to start it
                        // but if we haven't then try starting 
                        if (AllowRecoveryAction(serviceDto))
                        {
                            // LastStartedTime and the registry flag are set before the start
                            // attempt, so both are recorded even if the start fails.
                            log.InfoFormat("Starting Service: {0}", serviceDto.ServiceName);

                            // set the last start time
                            serviceDto.LastStartedTime = DateTimeOffset.UtcNow;
                            serviceDto.StartAttemptCount++;

                            // set monitor state flag to possibly show that ec2confimon has started a service
                            Machine.SetEc2ConfigMonitorState();

                            Machine.TryStartService(serviceDto.ServiceName);
                        }


                        break;

                    case ServiceStatusType.NotStopped:
                        // the service is running - so don't do anything
                        log.InfoFormat("Service is already running: {0}", serviceDto.ServiceName);
                        break;

                    default:
                        throw new InvalidOperationException(string.Format("Service {0} cannot be in Unknown State", serviceDto.ServiceName));
                }

            }
        }

    }
}
