using System;
using System.Linq;
using System.Threading;
using System.Security.AccessControl;
using System.Configuration;
using System.Security.Principal;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// A helper class to provides all core CloudWatch events, publish and subscribe those events.  
    /// </summary>
    public class CloudWatchEvents : ICloudWatchEvents
    {
        /// <summary>
        /// The event names carry the Global\ prefix so the same kernel event is seen across
        /// sessions, letting separately started agent versions signal each other.
        /// </summary>
        private static readonly string CloudWatchV2Name = @"Global\Bellatia.Ec2Config.v2.CloudWatchStarted";
        private static readonly string CloudWatchV3Name = @"Global\Bellatia.Ec2Config.v3.CloudWatchStarted";
        private static readonly string PlugInFrameworkLoadedEventName = @"Global\Bellatia.Ec2Config.FirstBootConfigurationPassCompleted";

        private ILogger _logger;

        /// <summary>
        /// Lazy initialize the _CloudWatchV2Started handle.
        /// </summary>

        private EventWaitHandle CloudWatchV2Started
        {
            get
            {
                // Creation is deferred until first use, so no named event exists until a signal or
                // wait actually needs it; the unsynchronized check assumes one caller at a time.
                if (_cloudWatchV2Started == null)
                {
                    _cloudWatchV2Started = OpenOrCreateEventWaitHandle(CloudWatchV2Name);
                }
                return _cloudWatchV2Started;
            }
        }

        /// <summary>
        /// Lazy initialize the _CloudWatchV3Started handle.
        /// </summary>
        private EventWaitHandle CloudWatchV3Started
        {
            get
            {
                if (_cloudWatchV3Started == null)
                {
                    _cloudWatchV3Started = OpenOrCreateEventWaitHandle(CloudWatchV3Name);
                }
                return _cloudWatchV3Started;
            }
        }

        /// <summary>
        /// Lazy initialize the _FirstBootConfigurationPass handle.
        /// </summary>
        private EventWaitHandle FirstBootConfigurationPass
        {
            get
            {
                if (_firstBootConfigurationPass == null)
                {
                    _firstBootConfigurationPass = OpenOrCreateEventWaitHandle(PlugInFrameworkLoadedEventName);
                }
                return _firstBootConfigurationPass;
            }
            set
            {
                _firstBootConfigurationPass = value;
            }
        }

        private EventWaitHandle _cloudWatchV2Started;
        private EventWaitHandle _cloudWatchV3Started;
        private EventWaitHandle _firstBootConfigurationPass;

        private readonly TimeSpan FrameworkWaitTimeout = TimeSpan.FromHours(1.0);
        private readonly TimeSpan SleepInterval = TimeSpan.FromSeconds(30.0);
        private readonly TimeSpan CloudWatchWaitInterval = TimeSpan.FromSeconds(60.0);

        private const int MaxRetryAttempts = 240;

        public CloudWatchEvents(ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            this._logger = logger;
        }

        /// <summary>
        /// Signal that CloudWatch V2 is started successfully
        /// </summary>
        public void SignalCloudWatchV2Event()
        {
            // The handles are manual-reset, so once set the event stays signaled for every waiter
            // until it is reset.
            CloudWatchV2Started.Set();
        }

        /// <summary>
        /// Signal that CloudWatch V3 is started successfully
        /// </summary>
        public void SignalCloudWatchV3Event()
        {
            CloudWatchV3Started.Set();
        }

        /// <summary>
        /// Waits for the CloudWatchV2Started event to be signaled.  
        /// </summary>
        /// <returns></returns>
        public bool CheckCloudWatchV2EventSignaled()
        {
            // Returns false if the event is still unsignaled after 60 seconds.
            return CloudWatchV2Started.WaitOne(CloudWatchWaitInterval);
        }

        /// <summary>
        /// Waits for the CloudWatchV3Started event to be signaled.  
        /// </summary>
        /// <returns></returns>
        public bool CheckCloudWatchV3EventSignaled()
        {
            return CloudWatchV3Started.WaitOne(CloudWatchWaitInterval);
        }

        /// <summary>
        /// Check if FirstBootConfigurationPass is completed, The event is created in EC2Config to signal install/firstboot has completed.
        /// </summary>
        /// <returns>true if event found/returned within timeout.</returns>
        /// <remarks>We're doing a blocking wait because the CloudWatch agent itself is required to setup the PCW counters, we need to do that prior to refreshing plugins.</remarks>
        public bool CheckPlugInFrameworkFinished()
        {
            // Blocks the caller for up to one hour.
            return FirstBootConfigurationPass.WaitOne(FrameworkWaitTimeout);
        }

        /// <summary>
        /// Checks the AppSettings section of the EC2Config.exe configuration file for the SSM-enabling flag.
        /// </summary>
        public bool SsmEnabled
        {
            get
            {
                return AppConfigFindBoolean("DesiredStateConfigurationUpdateEnabled", false);
            }
        }
        /// <summary>
        /// Indicates what action to execute next, V2 or V3.
        /// </summary>
        /// <returns>A SsmSignalActionResult depending on what we find, or Error</returns>
        public SsmSignalActionResult GetNextAction()
        {
            // Wait for either V3 to start, or PlugInFramework to finish - we must wait for one of those to complete loading before we can continue.
            const int CloudWatchV3IsDone = 0;
            const int PlugInFrameworkIsDone = 1;
            EventWaitHandle[] waitHandles =
            {
                CloudWatchV3Started,
                FirstBootConfigurationPass
            };
            // WaitAny returns the index of the first signaled handle, so the order of waitHandles
            // must match the CloudWatchV3IsDone and PlugInFrameworkIsDone constants; on timeout it
            // returns WaitHandle.WaitTimeout, which falls to the default case.
            int result = WaitHandle.WaitAny(waitHandles, FrameworkWaitTimeout);
            switch (result)
            {
                case CloudWatchV3IsDone:
                {
                    _logger.LogDebugging("Should run CloudWatch V3.");
                    return SsmSignalActionResult.RunV3;
                }
                case PlugInFrameworkIsDone:
                {
                    _logger.LogDebugging("Detected PlugInFramework finished loading plugins, check whether CloudWatch V3 started.");
                    // The plug-in framework finishing does not mean V3 failed to start, so V3 gets
                    // up to another CloudWatchWaitInterval (60 seconds) before the fallback to V2.
                    bool cloudWatchV3IsRunning = CheckCloudWatchV3EventSignaled();
                    _logger.LogDebugging("CloudWatch V3 start result is {0}", cloudWatchV3IsRunning);
                    if (cloudWatchV3IsRunning)
                    {
                        return SsmSignalActionResult.RunV3;
                    }
                    else
                    {
                        return SsmSignalActionResult.RunV2;
                    }
                }
                // Reached after FrameworkWaitTimeout (one hour) with neither event signaled.
                default:
                    {
                        return SsmSignalActionResult.Error;
                    }
            }
        }

        /// <summary>
        /// Attempts to read a boolean AppSetting value form the EC2Config.exe configuration file.
        /// </summary>
        /// <param name="appConfigKey">The setting to query.</param>
        /// <param name="defaultValue">A default value to use - indicating success with no errors reading from the config file.</param>
        /// <returns>The value from AppSettings[appConfigKey] or default value on file or setting issue.</returns>
        private static bool AppConfigFindBoolean(string appConfigKey, bool defaultValue)
        {
            // TryParse writes false into value on failure, so the default is restored explicitly;
            // a missing key gives null, which also fails to parse.
            bool value = defaultValue;
            try
            {
                if (!bool.TryParse(ConfigurationManager.AppSettings[appConfigKey], out value))
                {
                    value = defaultValue;
                }
            }
            catch (ConfigurationErrorsException)
            {
                // Nothing is logged here because at the point of this call, the logger isn't setup.
            }

            return value;
        }

        /// <summary>
        /// Opens an existing named EventWaitHandle or creates a new one.
        /// </summary>
        /// <param name="handleName">The name of the event.</param>
        /// <returns>A new EventWaitHandle</returns>
        private EventWaitHandle OpenOrCreateEventWaitHandle(string handleName)
        {
            try
            {
                // Opening first lets this process share an event another process already created,
                // rather than making a separate one.
                return EventWaitHandle.OpenExisting(handleName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // We use false here, because we don't want to own the initial signaling aspect - any user should be able to do that.
                return new EventWaitHandle(false, EventResetMode.ManualReset, handleName);
            }
        }

        /// <summary>
        /// Spins until the first boot configuration pass event can be opened.
        /// </summary>
        /// <returns>returns true if the event was opened within the retry attempts, otherwise returns false.</returns>
        private bool CheckPlugInFrameworkStarted()
        {
            // At 240 attempts with 30 seconds between them, this waits up to about two hours
            // before giving up.
            for (int retryCount = 0; retryCount < MaxRetryAttempts; retryCount++)
            {
                try
                {
                    // Replacing the handle through the setter means later waits use the event
                    // opened with only Modify and Synchronize rights.
                    FirstBootConfigurationPass = EventWaitHandle.OpenExisting(PlugInFrameworkLoadedEventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                    return true;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // Sleep a bit then retry.
                    Thread.Sleep(SleepInterval);
                }
            }
            return false;
        }
    }
}
