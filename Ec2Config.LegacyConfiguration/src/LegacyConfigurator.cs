/*
 * Runs the one-time boot configuration of a Windows instance, then stays resident to carry out
 * queued actions. Go drives a fixed sequence: it prepares a private temp folder, starts driver
 * discovery on a second thread, updates and loads the XML settings, and logs system details. It
 * then runs the before-ready plugins, announces readiness, runs the after-ready plugins and
 * finally enters WaitForActionLoop. Plugins run either inline or on named threads recorded in
 * pluginThreadList, which the wait and stop methods later join. Reboot, shutdown, sysprep and poll
 * actions reach the loop through threadSafeActionQueue, fed by an IPC remoting singleton and by
 * metadata polling, and InitiateStop ends everything through serviceState and stopServiceEvent.
 */
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2Config.LegacyConfiguration.Provider;
using Ec2Config.LegacyConfiguration.Services;
using Ec2Config.LegacyConfiguration.Services.ConfigureRDP;
using Ec2Config.LegacyConfiguration.Services.DynamicBootVolumeSize;
using Ec2Config.LegacyConfiguration.Services.ElasticGPU;
using Ec2Config.LegacyConfiguration.Services.EventLogs;
using Ec2Config.LegacyConfiguration.Services.FeatureLogging;
using Ec2Config.LegacyConfiguration.Services.HandleUserData;
using Ec2Config.LegacyConfiguration.Services.InitializeDrives;
using Ec2Config.LegacyConfiguration.Services.OutputRDPCert;
using Ec2Config.LegacyConfiguration.Services.SetComputerName;
using Ec2Config.LegacyConfiguration.Services.SetDnsSuffixes;
using Ec2Config.LegacyConfiguration.Services.SetDriveLetter;
using Ec2Config.LegacyConfiguration.Services.SetENAConfig;
using Ec2Config.LegacyConfiguration.Services.SetHibernateOnSleep;
using Ec2Config.LegacyConfiguration.Services.SetMonitorAlwaysOn;
using Ec2Config.LegacyConfiguration.Services.SetPassword;
using Ec2Config.LegacyConfiguration.Services.SyncTime;
using Ec2Config.LegacyConfiguration.Services.WindowsActivate;
using Ec2ConfigLibrary;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Ipc;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using static Ec2ConfigLibrary.Utils.Util;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ec2Config.LegacyConfiguration
{
    /// <summary>
    /// Derives from MarshalByRefObject, so .NET Remoting refers to an instance through a proxy
    /// rather than copying it; this matters because the IPC singleton's OnActionRequest handler
    /// points back at this object.
    /// </summary>
    public class LegacyConfigurator : MarshalByRefObject
    {
        /// <summary>
        /// Member order matters: Go, RunPlugins and WaitForMetaDataAvailable compare states with
        /// &gt;= and &lt;, so StopSignaled and Stopped both count as stopping, and every state
        /// declared before StopSignaled counts as still running.
        /// </summary>
        protected enum InternalServiceState
        {
            Uninitialized,
            Initializing,
            ExecutingPlugins,
            WaitingForActions,
            StopSignaled,
            Stopped,
        };

        /// <summary>
        /// Wraps the native availability check exported by libec2launch.dll, loaded from a fixed
        /// install path; if the file is absent the call throws DllNotFoundException, which
        /// WaitForMetaDataAvailable catches like any other error and retries.
        /// </summary>
        public static class Imds
        {
            const string dllPath = "C:\\Program Files\\Amazon\\Ec2ConfigService\\Library\\libec2launch.dll";

            /// <summary>
            /// Returns an error text as a BSTR and reports availability through result; the caller
            /// treats any non-empty returned string as a failure, whatever result says.
            /// </summary>
            [DllImport(dllPath, EntryPoint = "IsImdsAvailable", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            [return: MarshalAs(UnmanagedType.BStr)]
            public static extern string IsImdsAvailable([MarshalAs(UnmanagedType.Bool)] out bool result);

        }
        /// <summary>
        /// Enum names captured once, so TryGetShutdownAction can accept exact names only and reject
        /// the numeric or comma-joined strings that Enum.Parse would also take.
        /// </summary>
        private static readonly string[] ShutdownActions = Enum.GetNames(typeof(ShutdownAction));

        /// <summary>
        /// File names looked up in InstallDirectory by PerformFileBasedExecutionControl: the wait
        /// file pauses start-up while it exists, and the exit file ends Go before the settings are
        /// read.
        /// </summary>
        private const string ServiceBlockWaitFile = "blockwaitec2config";
        private const string ServiceExitFile = "blockstopec2config";

        /// <summary>
        /// Maps config plugin names to the types run after readiness. Filled by
        /// CreateAfterReadyPluginsList, it excludes these names from the before-ready pass and, by
        /// thread name, picks which threads WaitForAfterReadyPluginsToComplete joins.
        /// </summary>
        protected readonly Dictionary<string, Type> afterReadyPluginsList = new Dictionary<string, Type>();
        /// <summary>
        /// Holds every plugin thread started by HandlePlugin, paired with its plugin object.
        /// Entries are only ever appended, so finished threads stay listed; the wait methods and
        /// StopThreadsAndWait walk this list.
        /// </summary>
        protected readonly List<Ec2ConfigLibrary.Model.ThreadObject> pluginThreadList = new List<ThreadObject>();


        /// <summary>
        /// Loaded lazily by OpenSettingsTable. Most steps after ReadConfig index GlobalSettings[0]
        /// and Plugin directly, so none of them may run before ReadConfig.
        /// </summary>
        Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings ec2ConfigurationSettings;
        /// <summary>
        /// Manual reset: once InitiateStop sets it, every later wait on it returns at once. That
        /// ends both WaitForMetaDataAvailable and WaitForActionLoop.
        /// </summary>
        readonly ManualResetEvent stopServiceEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts as a default proxy and is replaced from GlobalSettings[0] only when the settings
        /// file has a global row. The wait-for-metadata, DNS suffix and auto-shutdown switches are
        /// read from here.
        /// </summary>
        Ec2ConfigLibrary.Model.GlobalConfigProxyClass globalConfigSetting = new GlobalConfigProxyClass();
        List<string> deprecatedPluginList = new List<string>();
        /// <summary>
        /// Volatile, so a state written by InitiateStop on one thread is seen by loops reading it
        /// on another.
        /// </summary>
        volatile InternalServiceState serviceState;

        IpcServerChannel ipcServerChannel;
        BinaryServerFormatterSinkProvider ipcSinkProvider;
        Ec2ConfigIpc remoteSingleton;

        /// <summary>
        /// Auto reset: one wait consumes the signal. Several QueueAction calls before the next wait
        /// therefore wake the loop once, and DequeueAll then drains all of them together.
        /// </summary>
        readonly AutoResetEvent actionQueuedEventHandle = new AutoResetEvent(false);
        readonly AutoResetEvent remotingRequestEventHandle = new AutoResetEvent(false);
        /// <summary>
        /// Filled by QueueAction from the IPC callback, metadata polling and Go's reboot request;
        /// only TakeActionOnQueue empties it.
        /// </summary>
        readonly ThreadSafeQueue<IpcActionPairs> threadSafeActionQueue = new ThreadSafeQueue<IpcActionPairs>();

        /// <summary>
        /// Constructs the service
        /// </summary>
        public LegacyConfigurator()
        {
            // InstallDirectory must be set before anything builds paths from it, including the
            // Temp folder, the control files and the settings file.
            Ec2ConfigLibrary.Model.ConfigConstants.InstallDirectory = Ec2ConfigLibrary.Model.ConfigConstants.ServicePath();

            // With this subscription, invoking ConfigurationComplete(true) in Go reaches
            // InstanceReadyCallback and announces readiness.
            Ec2ConfigLibrary.Model.ConfigConstants.ConfigurationComplete += InstanceReadyCallback;
        }

        List<string> DeprecatedPluginList
        {
            // Recreates the list if the field has been set to null, so callers never receive null.
            get { return deprecatedPluginList ?? (deprecatedPluginList = new List<string>()); }
        }

        InternalServiceState ServiceState
        {
            get
            {
                return serviceState;
            }
            set
            {
                serviceState = value;
            }
        }

        /// <summary>
        /// Executes configuration
        /// </summary>
        public void Go()
        {
            try
            {
                ServiceState = InternalServiceState.Initializing;

                // Create a temporary directory in the Ec2Config installation directory in order
                // to isolate files created by Ec2Config from malicious software that may be active on the host.
                string tempFolderLocation = Path.Combine(Ec2ConfigLibrary.Model.ConfigConstants.InstallDirectory, "Temp");
                // A failure to create the folder is only logged; TEMP and TMP below still point at
                // the path even if it does not exist.
                if (!Directory.Exists(tempFolderLocation))
                {
                    try
                    {
                        Directory.CreateDirectory(tempFolderLocation);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandlerHelper.CheckExceptionAndLog(ex, "Caught Exception when creating Temp folder: ");
                    }
                }

                // Set environment variables TEMP/TMP to the temporary directory in the installation directory.
                Environment.SetEnvironmentVariable("TEMP", tempFolderLocation);
                // These are process-level variables, so they affect this process's later temp-path
                // lookups and any child processes it starts afterwards.
                Environment.SetEnvironmentVariable("TMP", tempFolderLocation);


                // by filtering out to only .NetDlls, we can remove our requirement to list the .dlls anywhere.
                IEnumerable<string> thisAssemblyDlls = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(n => n.EndsWith(".dll"));

                // Only logs the names of the .dll manifest resources embedded in this assembly;
                // nothing here loads them.
                LogIt("Finding resources");
                foreach (string nn in thisAssemblyDlls)
                {
                    LogIt(nn);
                }
                LogIt("Done Finding resources");
                // Driver discovery only writes log and console lines. It therefore runs alongside
                // the steps below and is joined just before the plugin phase.
                Thread getdriversthread = new Thread(this.GetDrivers);
                getdriversthread.Start();

                // Must come before ReadConfig so the settings file is read in its updated form.
                // UpdateConfigFiles rethrows, which ends Go through the outer catch.
                UpdateConfigFiles();

                GetAndResetEc2ConfigMonitorState();

                // Blocks with no time limit until Windows reports its image state as complete, on
                // version 6.0 and later.
                WaitForSysprepCompletion();

                // The registry write that follows stores ConfigServiceInstance.Instance.Id;
                // InitiateStop clears the same value.
                PublishWmiInstance();

                WriteWmiInstanceIdToRegistry();

                // A false return, caused by the exit control file, ends Go here, before the
                // settings are read and before the IPC server exists.
                if (PerformFileBasedExecutionControl() == false)
                    return;

                // The Gather steps only log. Each catches its own errors, except
                // GatherInstanceInfo, which rethrows and so ends Go.
                GatherSysprepDuration();

                GatherAmiInfo();

                GatherInstanceInfo();

                GatherBugCheckDetails();

                CheckKey_RealTimeIsUniversal();

                // After this call ec2ConfigurationSettings is non-null, and ReadConfig rethrows,
                // so a bad settings file ends Go. AddRoute, the DNS and KMS steps and
                // EnableWindowsActivateForOldKmsConfig read the settings, so they must stay after
                // this call.
                ReadConfig();

                AddRoute();

                GatherMsSqlInfo();

                AddByolKmsFirewallBlock();
                SetDnsSuffixList();
                EnableWindowsActivateForOldKmsConfig();

                // Join has no timeout, so a slow WMI query in GetDrivers holds up the plugin
                // phase.
                getdriversthread.Join();

                // A stop signalled during the initial steps skips the plugin phase entirely.
                if (ServiceState >= InternalServiceState.StopSignaled)
                    return;

                ServiceState = InternalServiceState.ExecutingPlugins;


                // Maps each config plugin name allowed in the before-ready pass to its type.
                // RunPlugins indexes this map directly, so an enabled before-ready plugin whose
                // name is missing here throws KeyNotFoundException out of RunPlugins and ends Go.
                Dictionary<string, Type> configEc2 = new Dictionary<string, Type>();
                configEc2.Add("Ec2SetPassword", typeof(SetPasswordService));
                configEc2.Add("Ec2SetComputerName", typeof(SetComputerNameService));
                configEc2.Add("Ec2InitializeDrives", typeof(InitializeDrivesService));
                configEc2.Add("Ec2EventLog", typeof(EventLogService));
                configEc2.Add("Ec2ConfigureRDP", typeof(ConfigureRDPService));
                configEc2.Add("Ec2OutputRDPCert", typeof(OutputRDPCertService));
                configEc2.Add("Ec2SyncTime", typeof(SyncTimeService));
                configEc2.Add("Ec2WindowsActivate", typeof(WindowsActivateService));
                configEc2.Add("Ec2DynamicBootVolumeSize", typeof(DynamicBootVolumeSizeService));
                configEc2.Add("Ec2HandleUserData", typeof(HandleUserDataService));
                configEc2.Add("Ec2ElasticGpuSetup", typeof(ElasticGpuSetupService));
                configEc2.Add("Ec2FeatureLogging", typeof(FeatureLoggingService));
                configEc2.Add("Ec2SetENAConfig", typeof(SetENAConfigService));
                configEc2.Add("Ec2SetMonitorAlwaysOn", typeof(SetMonitorAlwaysOnService));

                // False means a stop was signalled between plugins; the remaining ones are skipped
                // and Go returns.
                if (RunPlugins(configEc2) == false)
                    return;

                CheckManageShutdownSettings();

                // The IPC server starts only after the before-ready plugins have been launched.
                // Requests that arrive from now on wait in the queue until WaitForActionLoop
                // drains it.
                SetupIpcServer();

                // Joins the threaded plugins that must finish before readiness; inline plugins
                // have already returned by this point.
                WaitForBeforeReadyThreadsToComplete(configEc2);

                CheckSysprepConfigPurge();

                // A pending reboot request skips both the readiness announcement and the
                // after-ready plugins.
                if (GetReboot() == false)
                {
                    // Invokes the ConfigurationComplete delegate, which reaches
                    // InstanceReadyCallback through the constructor's subscription.
                    ConfigConstants.ConfigurationComplete(true);
                    ExecuteAfterReadyPlugin();
                }

                // Joins only threads named after an after-ready plugin; all other threads are
                // joined later by WaitForAllThreadsToComplete.
                WaitForAfterReadyPluginsToComplete();

                // Checked again because the after-ready plugins have run since the first check and
                // may have added requests to RebootRequester.
                bool rebootRequested = GetReboot();

                if (rebootRequested == false)
                {
                    EventManager.WindowsAfterReadyPluginsDone.Set();
                }

                // Joins every remaining plugin thread without a timeout, so the action loop never
                // starts while a plugin is still running.
                WaitForAllThreadsToComplete();

                // if they requested a reboot, we'll go ahead and shutdown now so it can happen while other requests are waiting
                if (rebootRequested)
                {
                    // we must dispose the logger first since it holds a lock on the console buffer.
                    // This lock is not being released in QueueAction(), and since both threads want a lock
                    // on the console, a deadlock issue will occur.
                    Ec2ConsoleLog.Instance.Dispose();
                    // The queued reboot leaves actionQueuedEventHandle set. The first wait in
                    // WaitForActionLoop therefore returns index 0, and TakeActionOnQueue performs
                    // the reboot straight away.
                    QueueAction(new IpcActionPairs(IpcActionRequest.Reboot));
                }
                // Dispose of console logger
                Ec2ConsoleLog.Instance.Dispose();
                ServiceState = InternalServiceState.WaitingForActions;
                // Returns only when stopServiceEvent is set or the state becomes StopSignaled.
                WaitForActionLoop();
            }
            catch (Exception ex)
            {
                // Any exception that reaches here ends Go without entering the action loop.
                ExceptionHandlerHelper.CheckExceptionAndLog(ex, "Caught Exception: ");
                // Dispose of console logger
                Ec2ConsoleLog.Instance.Dispose();
            }
        }


        /// <summary>
        /// Gathers details about any SQL Server editions which are billed by the system.
        /// If billing could not be determined or there was an error, logs the warning but does not throw.
        /// Results are printed to the console log.
        /// </summary>
        void GatherMsSqlInfo()
        {
            try
            {
                SqlInfoProvider provider = new SqlInfoProvider();
                var billedEditions = provider.GetBilledEditions();

                // With no billed editions the method returns before listing installed versions, so
                // installation lines appear only together with a billing line.
                if (billedEditions.Count == 0)
                {
                    LogIt("No SQL Billing Codes Associated With Instance");
                    return;
                }
                else
                {
                    // Two editions become a single line such as "SqlServerBilling: A, B", built
                    // from each edition's ToString.
                    string editionList = string.Join(", ", billedEditions.Select(b => b.ToString()).ToArray());

                    string msg = "SqlServerBilling: " + editionList;

                    LogIt(msg);
                    WriteToConsole(msg, true);
                }

                foreach (var info in provider.GetInstallationVersions())
                {
                    string msg = "SqlServerInstall: v" + info.Version + ", " + info.Edition;
                    LogIt(msg);
                    WriteToConsole(msg, true);
                }
            }
            catch (Exception ex)
            {
                LogIt("Warning: Failed to gather SQL Server Edition", ex);
            }
        }

        void EnableWindowsActivateForOldKmsConfig()
        {
            LogIt("Check and re-enable Ec2WindowsActivate plugin if last activation was against old kms configuration");
            // LicenseType.Byol instances return early; those are the instances
            // AddByolKmsFirewallBlock targets.
            if (SystemDetails.WindowsLicenseType == LicenseType.Byol)
            {
                LogIt("WindowsActivate plugin doesn't need to be enabled for BYOL users");
                return;
            }

            try
            {
                using (RegistryKey key =
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform"))
                {
                    if (key == null)
                    {
                        LogIt("Failed to look up KMS registry key");
                        return;
                    }
                    object value = key.GetValue("KeyManagementServiceName");

                    // Only a value that is present and that IsOldKmsDnsRecord rejects stops here.
                    // A missing value falls through and re-enables the plugin, as does a value
                    // recognised as old.
                    if (value != null && WindowsActivateService.IsOldKmsDnsRecord(value.ToString()) == false)
                    {
                        LogIt("KMS configuration is up-to-date or customized");
                        return;
                    }

                    // Only the first disabled match is switched on; a plugin whose state is
                    // neither Disabled nor Enabled is left as it is.
                    bool hasEnabledPlugin = false;
                    //find windows activate plugin and enable it
                    foreach (var plugin in ec2ConfigurationSettings.Plugin
                        .Where(plugin => plugin.Name.Equals("Ec2WindowsActivate", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (plugin.State.Equals(ConfigConstants.Disabled, StringComparison.OrdinalIgnoreCase))
                        {
                            LogIt("Re-enabling Ec2WindowsActivate plugin to activate windows with new KMS server");
                            plugin.State = ConfigConstants.Enabled;
                            hasEnabledPlugin = true;

                            break;
                        }
                    }
                
                    // The change lives in the in-memory dataset that ExecuteAfterReadyPlugin reads
                    // later in this boot; CommitSettingsTable also writes it back to the settings
                    // file.
                    if (hasEnabledPlugin)
                    {

                        CommitSettingsTable();
                    }
                }
            }
            catch
            {
                // Any failure, whether reading the registry or writing the settings file, is
                // reported with the same registry message.
                LogIt("Failed to look up KMS registry key");
            }
        }

        /// <summary>
        /// Logs the stored monitor state, then writes 0 back so the next boot starts from a cleared
        /// value. Registry.GetValue returns null when the key itself is missing, and the supplied
        /// default 0 when only the value is missing. A value stored as another type fails the int
        /// cast and is logged as a warning.
        /// </summary>
        void GetAndResetEc2ConfigMonitorState()
        {
            int ec2ConfigMonitorState = 0;
            try
            {
                object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\EC2Config",
                                                 "Ec2ConfigMonitorState",
                                                 0);
                if (value != null)
                    ec2ConfigMonitorState = (int)value;
            }
            catch (Exception ex)
            {
                LogIt("Warning: Unable to query Ec2ConfigMonitorState.", ex);
            }
            LogIt("EC2ConfigMonitorState: " + ec2ConfigMonitorState, true, true);

            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\EC2Config",
                                  "Ec2ConfigMonitorState",
                                  0,
                                  RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                LogIt("Warning: Unable to set Ec2ConfigMonitorState.", ex);
            }
        }

        /// <param name="pluginsTypes"> a map of PluginNames to their corresponding types, used for reflection </param>
        bool RunPlugins(Dictionary<string, Type> pluginsTypes)
        {
            // Runs the before-ready plugins in settings-file row order and returns false if a stop
            // arrives between them.
            LogIt("Loading plugins");

            // Dictionary.Add throws on a repeated key, so this method, and with it RunPlugins,
            // must run only once per instance.
            CreateAfterReadyPluginsList();
            CreateDeprecatedPluginList();
            PrintEc2SetPasswordState();
            PrintPluginDisabledInfo();

            // A plugin is picked when its State is anything other than Disabled (ignoring case)
            // and its name is neither an after-ready nor a deprecated plugin. The query is lazy,
            // so it is evaluated against the current rows while the loop runs.
            IEnumerable<Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow> beforeReadyPluginsToRun =
                ec2ConfigurationSettings.Plugin.Where(
                plugin =>
                    !plugin.State.Equals(ConfigConstants.Disabled, StringComparison.OrdinalIgnoreCase)
                    && !afterReadyPluginsList.ContainsKey(plugin.Name)
                    && !DeprecatedPluginList.Contains(plugin.Name)
                    );

            ServiceState = InternalServiceState.ExecutingPlugins;
            foreach (Ec2ConfigurationSettings.PluginRow servicePlugin in beforeReadyPluginsToRun)
            {
                // Checked before each plugin, so after a stop the current inline plugin finishes
                // but no further plugin starts.
                if (ServiceState >= InternalServiceState.StopSignaled)
                    return false;

                LogIt("=========Loading plugin " + servicePlugin.Name + "==============");

                // Use a map of types to invoke plugins rather than Assembly.
                var pluginType = pluginsTypes[servicePlugin.Name];

                RunPlugin(servicePlugin, pluginType);
            }

            return true;
        }

        /// <summary>
        /// For unit testing - provides an alternative to real EC2Config service for external
        /// control of boot steps.  If a "blockstopec2config" file is found in c:\program files\Ec2ConfigService
        /// the service will stop.  If a "blockwaitec2config" file is found in c:\program files\Ec2ConfigService
        /// the service will pause until the file is removed.
        /// </summary>
        bool PerformFileBasedExecutionControl()
        {
            // Check for file semaphore to stop execution and return

            try
            {
                string serviceExitPath = Path.Combine(Ec2ConfigLibrary.Model.ConfigConstants.InstallDirectory, ServiceExitFile);
                if (File.Exists(serviceExitPath))
                {
                    LogIt(string.Format("Exit control file found at {0}. Stopping Ec2Config execution.", serviceExitPath));
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogIt("Warning: Failed while checking exit files." + ex);
            }

            // Test for file semaphore to pause execution
            try
            {
                string serviceBlockPath = Path.Combine(Ec2ConfigLibrary.Model.ConfigConstants.InstallDirectory, ServiceBlockWaitFile);
                if (File.Exists(serviceBlockPath))
                {
                    try
                    {
                        BlockUntilFileExists(serviceBlockPath);
                    }
                    catch (ThreadAbortException ex)
                    {
                        LogIt("Error: Failed to wait for block files." + ex);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogIt("Warning: Failed while checking wait files." + ex);
            }

            return true;
        }

        /// <summary>
        /// Stops everything and lets the thing end
        /// </summary>
        public void InitiateStop()
        {
            LogIt("Message: EC2Config stopping.", true, true);

            // Dispose of console logger to focus remaining work on making an orderly shutdown.
            Ec2ConsoleLog.Instance.Dispose();

            // The state and the event are set first so that the metadata wait, the plugin loop and
            // the action loop can see the stop before the slower cleanup below begins.
            ServiceState = InternalServiceState.StopSignaled;
            stopServiceEvent.Set();

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\Ec2Config\Parameters", true))
            {
                if (key != null)
                {
                    // Clears the WMI identifier that WriteWmiInstanceIdToRegistry stored at
                    // start-up; a missing key is skipped.
                    key.SetValue("WmiIdentifier", string.Empty, RegistryValueKind.String);
                }
            }

            UnregisterIpcServer();
            // Blocks for at least PluginStopTimeLimit plus 500 ms, and then for as long as any
            // plugin thread keeps running.
            StopThreadsAndWait(); // okay to block, we're stopping
        }

        /// <summary>
        /// Does nothing when status is false. When it is true, it writes the ready message to the
        /// log, the console and the event log, marks the published WMI instance complete and
        /// publishes a ConfigurationComplete event for it.
        /// </summary>
        public void InstanceReadyCallback(bool status)
        {
            if (status)
            {
                LogIt("Sending configuration complete event.");

                LogIt(ConfigConstants.WindowsReadyMessage);
                WriteToConsole("Message: " + ConfigConstants.WindowsReadyMessage, true);
                WriteToEventLog(EventLogEntryType.Information, ConfigConstants.WindowsReadyMessage, Ec2EventLog.WindowsReadyEventId);

                ConfigServiceInstance.Instance.ConfigurationComplete = true;
                Ec2ConfigServiceEvent.Publish(Ec2ConfigServiceEventType.ConfigurationComplete, ConfigServiceInstance.Instance.Id, ConfigConstants.WindowsReadyMessage);
            }

        }

        /// <summary>
        /// Resolves a relative path against InstallDirectory and trims the result. For example
        /// "Sysprep\a.xml" becomes InstallDirectory\Sysprep\a.xml, while a rooted "C:\a.xml" only
        /// loses surrounding whitespace.
        /// </summary>
        static string GetCorrectPath(string path)
        {
            return (!Path.IsPathRooted(path))
                ? Path.Combine(Ec2ConfigLibrary.Model.ConfigConstants.InstallDirectory, path).Trim()
                : path.Trim();
        }

        /// <summary>
        /// The name check runs before Enum.Parse because Enum.Parse also accepts numeric and
        /// comma-joined text. So "2" or "Reboot,Shutdown" fails here, while "REBOOT" passes and
        /// parses with case ignored. On failure value stays 0.
        /// </summary>
        static bool TryGetShutdownAction(string inputString, out ShutdownAction value)
        {
            value = 0;

            // Check if supported shutdown action
            var supportedShutdownAction = Array.Exists(ShutdownActions, item => string.Equals(inputString, item, StringComparison.InvariantCultureIgnoreCase));

            if (supportedShutdownAction)
            {
                value = (ShutdownAction)Enum.Parse(typeof(ShutdownAction), inputString, ignoreCase: true);
            }

            return supportedShutdownAction;
        }

        /// <summary>
        /// Adding firewall policy to block outbound traffic to Amazon KMS, as BYOL machines bring their own license activation
        /// This policy applies to all BYOL machines on InstanceOs >= 2012
        /// </summary>
        private void AddByolKmsFirewallBlock()
        {
            try
            {
                // Both conditions must hold. Errors from the firewall manager are logged and
                // start-up continues.
                if (Environment.OSVersion.Version >= FirewallManager.MinSupportedOsVersion &&
                    SystemDetails.WindowsLicenseType == LicenseType.Byol)
                {
                    FirewallManager.GetInstance().ConfigureAmazonKmsBlockRules();
                }
            }
            catch (Exception ex)
            {
                LogIt("Error: Failed to configure firewall for BYOL instance. " + ex.Message);
            }
        }

        /// <summary>
        /// Two independent steps, each with its own catch. The first adds routes when
        /// ShouldAddRoutes is set. The second, when WaitForMetaDataAvailable is set, blocks until
        /// metadata answers and then logs the AMI, instance and instance-type values to the
        /// console.
        /// </summary>
        void AddRoute()
        {
            try
            {
                if (ec2ConfigurationSettings.GlobalSettings[0].ShouldAddRoutes)
                {
                    RouteCreator.AddRoute();
                }
            }
            catch (Exception ex)
            {
                LogIt("Error: Failed when adding route. " + ex.Message);
            }

            try
            {
                // This wait can last indefinitely; only a stop signal ends it early, and the
                // identifiers are still read afterwards.
                if (globalConfigSetting.WaitForMetaDataAvailable)
                {
                    WaitForMetaDataAvailable();
                    try
                    {
                        string amiId = Ec2ConfigLibrary.Utils.Util.SystemDetails.AmiId;
                        string instanceId = Ec2ConfigLibrary.Utils.Util.SystemDetails.InstanceId;
                        string instanceType = Ec2ConfigLibrary.Utils.Util.SystemDetails.InstanceType;

                        LogIt("AMI-ID: " + amiId, true, true);
                        LogIt("Instance-ID: " + instanceId, true, true);
                        LogIt("Instance Type: " + instanceType, true, true);
                    }
                    catch
                    {
                        LogIt("Unable to retrieve AMIID or InstanceID information");
                    }
                }
            }
            catch (Exception ex)
            {
                LogIt("Error: Failed when adding route. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns only after the file has been deleted, checking every two seconds with no time
        /// limit.
        /// </summary>
        void BlockUntilFileExists(string filePath)
        {
            while (File.Exists(filePath))
            {
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Finds the newest event matched by the first query, then logs every event from the second
        /// query generated after it, using the word that follows a colon in its message as the
        /// code. If the first query finds nothing, mostRecentOccurence keeps DateTime's default
        /// value and nothing is logged.
        /// </summary>
        void GatherBugCheckDetails()
        {
            try
            {
                DateTime mostRecentOccurence = new DateTime();

                ManagementScope managementScope = new ManagementScope();
                ObjectQuery objectQuery = new ObjectQuery();
                ObjectQuery objectQuery2 = new ObjectQuery();
                string patternMatchString = "(?<=:) \\w+";

                managementScope.Path = new ManagementPath("\\\\.\\root\\CIMV2");
                managementScope.Connect();

                // Versions with major 6 or later and minor 0 use the first pair of queries; other
                // major-6-or-later versions use the second pair; older versions use the third
                // pair, with a pattern that expects a line break after the colon.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    if (Environment.OSVersion.Version.Minor < 1)
                    {
                        objectQuery.QueryString = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' and SourceName = 'Microsoft-Windows-Kernel-Processor-Power' and EventType = '3' and EventCode = '4'";
                        objectQuery2.QueryString = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' and SourceName = 'Microsoft-Windows-WER-SystemErrorReporting' AND EventType = '3' and EventCode = '1001'";
                        patternMatchString = "(?<=:) \\w+";
                    }
                    else
                    {
                        objectQuery.QueryString = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' AND SourceName = 'Microsoft-Windows-Kernel-General' and EventType = '3' and EventCode = '12'";
                        //6.1 with no patches shows unchecked bugchecks
                        objectQuery2.QueryString = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' AND SourceName = 'Microsoft-Windows-WER-SystemErrorReporting' and EventType = '1' and EventCode = '1001'";
                        patternMatchString = "(?<=:) \\w+";
                    }
                }
                else
                {
                    objectQuery.QueryString = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' AND SourceName = 'EventLog' and EventType = '3' and EventCode = '6009'";
                    objectQuery2.QueryString = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' AND SourceName = 'Save Dump' and EventType = '3' and EventCode = '1001'";
                    patternMatchString = "(?<=:\\r\\n)\\w+";
                }

                ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(managementScope, objectQuery);
                ManagementObjectCollection collection = objectSearcher.Get();
                Regex rgx = new Regex(patternMatchString);

                foreach (ManagementObject managementObject in collection)
                {
                    // Keeps the latest TimeGenerated. WMI returns it as a DMTF string, which
                    // ManagementDateTimeConverter turns into a local DateTime.
                    if (mostRecentOccurence < ManagementDateTimeConverter.ToDateTime(managementObject["TimeGenerated"].ToString()))
                    {
                        mostRecentOccurence = ManagementDateTimeConverter.ToDateTime(managementObject["TimeGenerated"].ToString());
                    }
                }

                //find the bugcheckcodes
                if (mostRecentOccurence != new DateTime())
                {
                    objectSearcher.Scope = managementScope;
                    objectSearcher.Query = objectQuery2;
                    collection = objectSearcher.Get();
                    foreach (ManagementObject managementObject in collection)
                    {
                        if (ManagementDateTimeConverter.ToDateTime(managementObject["TimeGenerated"].ToString()) > mostRecentOccurence)
                        {
                            string mostRecentCode = managementObject["Message"].ToString();
                            // For a message such as "Code: 0x9f params" the lookbehind match is "
                            // 0x9f", which Trim reduces to "0x9f". A message with no match is
                            // logged as N/A.
                            Match match = rgx.Match(mostRecentCode);
                            if (match.Success)
                            {
                                DateTime userFriendlyTime = ManagementDateTimeConverter.ToDateTime(managementObject["TimeGenerated"].ToString());
                                userFriendlyTime = userFriendlyTime.ToUniversalTime();
                                // The format writes year/month/day, then the time and a literal Z,
                                // which fits the UTC conversion just above.
                                LogIt(userFriendlyTime.ToString("yyyy'/'MM'/'dd' 'HH':'mm':'ss'Z'") + " BCC: " + match.Value.Trim(), true, false);
                            }
                            else
                            {
                                DateTime userFriendlyTime = ManagementDateTimeConverter.ToDateTime(managementObject["TimeGenerated"].ToString());
                                userFriendlyTime = userFriendlyTime.ToUniversalTime();
                                LogIt(userFriendlyTime.ToString("yyyy'/'MM'/'dd' 'HH':'mm':'ss'Z'") + " BCC: N/A", true, false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogIt(" BCC : " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the timestamp on the last line of the sysprep setup log. When it lies between the
        /// second-newest event of the first code and the newest event of the second code, those two
        /// times are logged as sysprep start and end. Runs only on major version 6 or later; a
        /// missing file, an unparsable line, or too few events of either code ends in the catch,
        /// which logs the message.
        /// </summary>
        void GatherSysprepDuration()
        {
            try
            {
                List<DateTime> eventId6005 = new List<DateTime>();
                List<DateTime> eventId6006 = new List<DateTime>();

                ManagementScope managementScope = new ManagementScope();
                ObjectQuery objectQuery = new ObjectQuery();

                managementScope.Path = new ManagementPath("\\\\.\\root\\CIMV2");
                managementScope.Connect();

                LogIt("Checking for Sysprep", false, true);

                if (Environment.OSVersion.Version.Major >= 6)
                {
                    using (StreamReader sr = new StreamReader("C:\\Windows\\System32\\sysprep\\Panther\\IE\\setupact.log"))
                    {
                        // Walks backwards one byte at a time. DiscardBufferedData is needed after
                        // each Seek because StreamReader would otherwise return characters from
                        // its buffer instead of from the new position.
                        sr.BaseStream.Seek(0, SeekOrigin.End);
                        int newlineCount = 0;
                        long location = -1;
                        //go to last 3rd line in log
                        while (newlineCount < 2)
                        {
                            sr.BaseStream.Seek(location, SeekOrigin.End);
                            int readChar = sr.Read();
                            sr.DiscardBufferedData();
                            if (readChar == Convert.ToInt32('\n'))
                                newlineCount++;
                            location--;
                        }
                        // When the loop stops, location points one byte before the
                        // second-from-last newline. With CRLF endings that byte is the '\r', so
                        // for a file ending "...\r\nLAST\r\n" the read returns "\r\nLAST\r\n", and
                        // Trim leaves just LAST.
                        sr.BaseStream.Seek(location, SeekOrigin.End);

                        // Remove(19) keeps the first 19 characters of that line, which
                        // DateTime.Parse must accept; a shorter line makes Remove throw.
                        DateTime lastRunTime = DateTime.Parse(sr.ReadToEnd().Trim().Remove(19));
                        objectQuery.QueryString = "SELECT TimeGenerated, EventCode FROM Win32_NTLogEvent WHERE Logfile = 'System' and SourceName = 'EventLog' and EventType = '3' and (EventCode = '6005' OR EventCode = '6006')";

                        ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, objectQuery);
                        foreach (ManagementObject managementObject in searcher.Get())
                        {
                            if (managementObject["EventCode"].ToString() == "6005")
                            {
                                eventId6005.Add(ManagementDateTimeConverter.ToDateTime(managementObject["TimeGenerated"].ToString()));
                            }
                            else
                            {
                                eventId6006.Add(ManagementDateTimeConverter.ToDateTime(managementObject["TimeGenerated"].ToString()));
                            }
                        }
                        // Each list is sorted and then reversed so index 0 is the newest; index 1
                        // of the first list is its second-newest entry.
                        eventId6005.Sort();
                        eventId6005.Reverse();
                        eventId6006.Sort();
                        eventId6006.Reverse();
                        if (lastRunTime > eventId6005[1] && lastRunTime < eventId6006[0])
                        {
                            LogIt(eventId6005[1].ToString("yyyy'/'MM'/'dd' 'HH':'mm':'ss'Z:'") + " Message: Sysprep Start", true, false);
                            LogIt(eventId6006[0].ToString("yyyy'/'MM'/'dd' 'HH':'mm':'ss'Z:'") + " Message: Sysprep End", true, false);
                            LogIt("Sysprep was run recently");
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                LogIt("Message: Unable to log Sysprep time :" + ex.Message);
            }
        }
        /// <summary>
        /// Only gives advice on the console. A missing value yields the -1 default, while a missing
        /// key yields null, which Convert.ToInt32 turns into 0. On major 6 or later a value of 1
        /// stays silent, while an absent, zero or negative value prompts to enable it; below 6, any
        /// stored value prompts its removal.
        /// </summary>
        void CheckKey_RealTimeIsUniversal()
        {
            try
            {
                int versionOfKey = Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\TimeZoneInformation",
                                @"RealTimeIsUniversal",
                                -1));

                if (Environment.OSVersion.Version.Major < 6 && versionOfKey != -1)
                {
                    LogIt("Message: Please remove RealTimeIsUniversal registry key", true, true);
                }

                if (Environment.OSVersion.Version.Major >= 6 && versionOfKey <= 0)
                {
                    LogIt("Message: Please enable RealTimeIsUniversal registry key", true, true);
                }
            }
            catch (Exception ex)
            {
                LogIt("Exceptions caught while checking registry key for RealTimeIsUniversal. Exception: " + ex);
            }
        }

        void CheckManageShutdownSettings()
        {
            // GlobalSettings[0] requires a global row in the settings file; this method and the
            // next throw without one.
            if (ec2ConfigurationSettings.GlobalSettings[0].ManageShutdown == false)
                LogIt("=====Managed shutdowns are disabled by config=====");
        }

        void CheckSysprepConfigPurge()
        {
            if (ec2ConfigurationSettings.GlobalSettings[0].RemoveCredentialsfromSysprepOnStartup)
            {
                PurgeSysprepConfig();
            }
        }
        /// <summary>
        /// Loads the table first if needed, then writes the whole in-memory dataset to the settings
        /// file, so edits made earlier to other rows are saved as well.
        /// </summary>
        void CommitSettingsTable()
        {
            if (ec2ConfigurationSettings == null)
                OpenSettingsTable();

            if (ec2ConfigurationSettings != null)
            {
                DataSetXmlFile.WriteToFileSafely(ec2ConfigurationSettings, Ec2ConfigLibrary.Model.ConfigConstants.ConfigFile);
            }
            else
            {
                LogIt("Error: Ec2Configuraiton Settings is still null after reading from xml file.");
            }
        }


        /// <summary>
        /// Ec2WindowsActivate, Ec2ElasticGpuSetup, Ec2FeatureLogging and Ec2HandleUserData also
        /// appear in Go's configEc2 map. RunPlugins skips every name listed here, so these plugins
        /// run only in the after-ready pass.
        /// </summary>
        void CreateAfterReadyPluginsList()
        {
            afterReadyPluginsList.Add("Ec2SetDriveLetter", typeof(SetDriveLetterService));
            afterReadyPluginsList.Add("Ec2SetHibernation", typeof(SetHibernateOnSleep));
            afterReadyPluginsList.Add("Ec2WindowsActivate", typeof(WindowsActivateService));
            afterReadyPluginsList.Add("Ec2ElasticGpuSetup", typeof(ElasticGpuSetupService));
            afterReadyPluginsList.Add("Ec2FeatureLogging", typeof(FeatureLoggingService));
            afterReadyPluginsList.Add("Ec2HandleUserData", typeof(HandleUserDataService));
        }

        /// <summary>
        /// Names listed here are skipped by RunPlugins, and because they are not after-ready
        /// plugins either, neither pass runs them.
        /// </summary>
        void CreateDeprecatedPluginList()
        {
            DeprecatedPluginList.Add(ConfigConstants.GetCloudWatchPluginName);
        }

        /// <summary>
        /// Polls every five seconds, with no limit, until ImageState reads IMAGE_STATE_COMPLETE;
        /// versions before 6.0 skip the wait. A missing key returns null and a missing value
        /// returns the default text, and both just keep the loop going.
        /// </summary>
        void WaitForSysprepCompletion()
        {
            if (Environment.OSVersion.Version >= new Version(6, 0))
            {
                LogIt("Checking Configuration State of Windows before continuing");

                string sysprepState = "ImageStateKeyNotFound";

                int minutesConfiguring = 0;
                while (true)
                {
                    try
                    {
                        object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State",
                                                         @"ImageState",
                                                         "ImageStateKeyNameNotFound");
                        if (value != null)
                        {
                            sysprepState = value.ToString();
                            if (sysprepState.Equals("IMAGE_STATE_COMPLETE", StringComparison.OrdinalIgnoreCase))
                            {
                                LogIt("Windows sysprep configuration complete.", true, true);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogIt("Warning: Unable to determine SysprepState.", ex);
                    }

                    // minutesConfiguring counts five-second polls, not minutes. The first poll
                    // logs, and after that every 12th poll does (12 × 5 = 60, and 60 % 60 = 0),
                    // about once a minute.
                    if (minutesConfiguring == 0)
                    {
                        LogIt("Windows is being configured. SysprepState=" + sysprepState, true, true);
                    }
                    else if ((minutesConfiguring * 5 % 60) == 0)
                    {
                        LogIt("Windows is still being configured. SysprepState=" + sysprepState, true, true);
                    }

                    System.Threading.Thread.Sleep(5000);
                    minutesConfiguring++;
                }
            }
        }

        /// <summary>
        /// Runs each after-ready plugin whose row exists and whose State equals Enabled, ignoring
        /// case. Unlike the before-ready filter, a state that is neither Enabled nor Disabled
        /// counts as disabled here.
        /// </summary>
        void ExecuteAfterReadyPlugin()
        {
            foreach (KeyValuePair<string, Type> entry in afterReadyPluginsList)
            {
                Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow servicePlugin = ec2ConfigurationSettings.Plugin.FindByName(entry.Key);
                if (servicePlugin != null && servicePlugin.State.Equals(ConfigConstants.Enabled, StringComparison.OrdinalIgnoreCase))
                {
                    RunPlugin(servicePlugin, entry.Value);
                }
                else
                {
                    LogIt("Plugin " + entry.Key + " is disabled.");
                }
            }
        }

        /// <summary>
        /// Logs each of the two values only when it is present; a missing key produces no output.
        /// </summary>
        void GatherAmiInfo()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Amazon\\MachineImage"))
                {
                    if (key != null)
                    {
                        if (key.GetValue("AMIVersion") != null)
                        {
                            LogIt("AMI Origin Version: " + key.GetValue("AMIVersion"), true, true);
                        }
                        if (key.GetValue("AMIName") != null)
                        {
                            LogIt("AMI Origin Name: " + key.GetValue("AMIName"), true, true);
                        }
                    }
                }
            }
            catch
            {
                LogIt("Errors occur during logging AMI details on console");
            }
        }

        /// <summary>
        /// Errors reading or parsing the deployment manifest, including a missing Version key, are
        /// logged and ignored. Any other exception, for example from LogOsInfo, is logged and
        /// rethrown, which ends Go.
        /// </summary>
        void GatherInstanceInfo()
        {
            try
            {
                LogOsInfo();
                string executingVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                LogIt("EC2 Agent: Ec2Config service v" + executingVersion, true, true);
                string deploymentPath = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Amazon\\BellatiaVssComponents\\deployment-manifest.json");
                if (File.Exists(deploymentPath))
                {
                    try
                    {
                        string jsonString = File.ReadAllText(deploymentPath);
                        JavaScriptSerializer jSer = new JavaScriptSerializer();
                        Dictionary<string, string> versionDict = jSer.Deserialize<Dictionary<string, string>>(jsonString);
                        LogIt("BELLATIA VSS Version: " + versionDict["Version"], true, true);
                    }
                    catch
                    {
                        LogIt("There was an error getting the VSS version info", false, true);
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionHandlerHelper.CheckExceptionAndLog(exception, "There was an exception writing to the console");
                throw;
            }
        }

        /// <summary>
        /// Runs on its own thread during start-up and only logs. It reports the first matching NVMe
        /// driver, the xenvbd device, the enclave and PV packages recorded in the registry, and the
        /// network drivers. If none of these sets foundDrivers, it throws so that its own catch
        /// logs the difficulty.
        /// </summary>
        void GetDrivers()
        {
            try
            {
                ManagementScope manScope = new ManagementScope();
                manScope.Path = new ManagementPath("\\\\.\\root\\CIMV2");
                manScope.Connect();
                bool foundDrivers = false;

                SelectQuery nvmeSelectQuery = new SelectQuery("SELECT * FROM Win32_PnPSignedDriver WHERE DeviceClass = 'SCSIAdapter' and (DeviceName like '%BELLATIA NVMe Elastic Block Storage%' or InfName = 'stornvme.inf')");
                ManagementObjectSearcher searcherNvme = new ManagementObjectSearcher(manScope, nvmeSelectQuery);
                ManagementObjectCollection queryCollectionNvme = searcherNvme.Get();
                // Search for BELLATIA NVMe driver. Supported only on Server 2008 or newer.
                // We use two different ways to enumerate NVMe driver. Amazon's signed driver and the inbox signed driver
                if (queryCollectionNvme.Count != 0)
                {
                    // Only the first result is inspected, even when several controllers match.
                    ManagementObject nvmeManagementObject = queryCollectionNvme.OfType<ManagementObject>().First();
                    var driverVersion = nvmeManagementObject.GetPropertyValue("DriverVersion");
                    if (nvmeManagementObject.GetPropertyValue("DeviceName").ToString().Contains("BELLATIA NVMe Elastic Block Storage"))
                    {
                        LogIt(String.Format("Driver: {0} v{1} ", "BELLATIA NVMe Driver", driverVersion), true, true);
                        foundDrivers = true;
                    }
                    else if (nvmeManagementObject.GetPropertyValue("InfName").ToString() == "stornvme.inf")
                    {
                        LogIt(String.Format("Driver: {0} v{1} ", "Inbox NVMe Driver", driverVersion), true, true);
                        foundDrivers = true;
                    }
                }
                // Determine PVDriver Device ID
                ObjectQuery pvDriverQuery = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE Service = 'xenvbd'");
                ManagementObjectSearcher searcherPvDriver = new ManagementObjectSearcher(manScope, pvDriverQuery);
                queryCollectionNvme = searcherPvDriver.Get();
                ManagementObjectCollection.ManagementObjectEnumerator queryCollectionEnumerator = queryCollectionNvme.GetEnumerator();
                string DeviceID = "";
                while (queryCollectionEnumerator.MoveNext())
                {
                    foundDrivers = true;
                    // Only the last xenvbd device's ID is kept. Backslashes are doubled and quotes
                    // escaped so the ID can sit inside the quoted WQL literal below; for example
                    // A\B'C becomes A\\B\'C.
                    DeviceID = queryCollectionEnumerator.Current.GetPropertyValue("DeviceID").ToString().Replace("\\", "\\\\").Replace("'", "\\'");
                }

                // Nitro Enclave Driver
                var nitroEnclaveDriverVersion = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\BellatiaNitroEnclaves", "Version", null);
                if (nitroEnclaveDriverVersion != null)
                {
                    LogIt(String.Format("Driver: {0} v{1} ", "BELLATIA Nitro Enclaves Package", nitroEnclaveDriverVersion), true, true);
                }
                
                // PV Driver
                var pvDriverVersion = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\PVDriver", "Version", null);
                string networkQuery = "";
                if (pvDriverVersion != null)
                {
                    foundDrivers = true;
                    LogIt(String.Format("Driver: {0} v{1} ", "BELLATIA PV Driver Package", pvDriverVersion), true, true);
                    // With the PV package present, the query lists network drivers and excludes
                    // descriptions starting with BELLATIA PV. Without it, the query also matches
                    // the xenvbd device ID found above, which is an empty string when none was
                    // found.
                    networkQuery = "Select * from Win32_PnPSignedDriver Where DeviceClass = 'Net' and (Manufacturer like 'Intel*' or Manufacturer = 'Citrix Systems, Inc.' or Manufacturer = 'Amazon Inc.' or Manufacturer = 'Amazon Web Services, Inc.') and not Description like 'BELLATIA PV%'";
                }
                else
                {
                    networkQuery = "SELECT Description,DriverVersion FROM Win32_PnPSignedDriver WHERE DeviceID = '" + DeviceID + "' OR (DeviceClass = 'Net' AND (Manufacturer LIKE 'Intel%' OR Manufacturer = 'Citrix Systems, Inc.' OR Manufacturer = 'Amazon Inc.' OR Manufacturer = 'Amazon Web Services, Inc.'))";
                }

                pvDriverQuery = new ObjectQuery(networkQuery);
                ManagementObjectSearcher pvDriverSearcher = new ManagementObjectSearcher(manScope, pvDriverQuery);
                queryCollectionNvme = pvDriverSearcher.Get();
                queryCollectionEnumerator = queryCollectionNvme.GetEnumerator();

                while (queryCollectionEnumerator.MoveNext())
                {
                    foundDrivers = true;
                    LogIt("Driver: " + Convert.ToString(queryCollectionEnumerator.Current.GetPropertyValue("Description")) + " v" + Convert.ToString(queryCollectionEnumerator.Current.GetPropertyValue("DriverVersion")), true, true);
                }

                // The enclave package on its own does not count as a found driver.
                if (!foundDrivers)
                    throw new Exception("Difficulty detecting PV driver details for Console Output");
            }
            catch (Exception ex)
            {
                LogIt("Difficulty detecting driver details for Console Output", true, true);
                string serr = "There was an exception writing driver information to console: " + ex;
                LogIt(serr, false, true);
            }

        }

        /// <summary>
        /// Logs each requester name, and keeps looping after the first so that every requester is
        /// logged; the result is true if any request exists.
        /// </summary>
        bool GetReboot()
        {
            bool reboot = false;
            foreach (RebootRequester.RebootRequest req in RebootRequester.Instance.GetRequests())
            {
                reboot = true;
                LogIt("Reboot Requested: " + req.RequesterName);
            }

            return reboot;
        }

        /// <summary>
        /// Handles plugins that express their policies as strings. A default state of Disabled
        /// writes Disabled into the row and saves the settings file, yet the plugin still executes
        /// on this run. The "New" thread policy starts a named thread and records it in
        /// pluginThreadList; any other policy runs the plugin inline, blocking the caller. A
        /// "Reboot" policy only produces a warning.
        /// </summary>
        void HandlePlugin(Ec2ConfigLibrary.Model.IServices pInstance, Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow servicePlugin)
        {
            if (pInstance.GetDefaultState().Equals(ConfigConstants.Disabled, StringComparison.OrdinalIgnoreCase))
            {
                LogIt(servicePlugin.Name + ": Plugin default state is Disabled so disable the plugin");
                servicePlugin.State = ConfigConstants.Disabled;
                CommitSettingsTable();
            }

            if (pInstance.GetThreadPolicy().Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                LogIt(servicePlugin.Name + ": Executing in a new thread");
                // The thread name is the config plugin name, which
                // WaitForAfterReadyPluginsToComplete matches against afterReadyPluginsList.
                Thread newThread = new Thread(pInstance.Execute) { Name = servicePlugin.Name };
                pluginThreadList.Add(new Ec2ConfigLibrary.Model.ThreadObject(newThread, pInstance));
                newThread.Start();
            }
            else
            {
                LogIt(servicePlugin.Name + ": Executing in the same thread");
                pInstance.Execute();
            }

            if (pInstance.GetRebootPolicy().Equals("Reboot", StringComparison.OrdinalIgnoreCase))
            {
                LogIt("Warning: " + servicePlugin.Name +
                    " reboot policy is set to 'Reboot', which is deprecated. To schedule a reboot, please use the reboot scheduler singleton.  An automatic reboot will not be performed."
                    );
            }
        }

        /// <summary>
        /// Same flow as the string overload, but the policies are enum values.
        /// </summary>
        void HandlePlugin(Ec2ConfigLibrary.Model.IServices2 pInstance, Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow servicePlugin)
        {
            if (pInstance.GetDefaultState() == Ec2ConfigLibrary.Model.DefaultStatePolicy.Disabled)
            {
                LogIt(servicePlugin.Name + ": Plugin default state is Disabled so disable the plugin");
                servicePlugin.State = ConfigConstants.Disabled;
                CommitSettingsTable();
            }

            if (pInstance.GetThreadPolicy() == Ec2ConfigLibrary.Model.ThreadPolicy.New)
            {
                LogIt(servicePlugin.Name + ": Executing in a new thread");
                Thread newThread = new Thread(pInstance.Execute) { Name = servicePlugin.Name };
                pluginThreadList.Add(new Ec2ConfigLibrary.Model.ThreadObject(newThread, pInstance));
                newThread.Start();
            }
            else
            {
                LogIt(servicePlugin.Name + ": Executing in the same thread");
                pInstance.Execute();
            }

            if (pInstance.GetRebootPolicy() == Ec2ConfigLibrary.Model.RebootPolicy.Reboot)
            {
                LogIt("Warning: " + servicePlugin.Name +
                    " reboot policy is set to 'Reboot', which is deprecated. To schedule a reboot, please use the reboot scheduler singleton.  An automatic reboot will not be performed."
                    );
            }
        }

        /// <summary>
        /// Creates the plugin through PluginLoader and dispatches on its interface; an object
        /// implementing both interfaces is handled as IServices because that test comes first.
        /// Exceptions from inline execution are caught and logged here, but exceptions thrown on a
        /// plugin's own thread fall outside this try.
        /// </summary>
        void RunPlugin(Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow servicePlugin, Type pluginType)
        {
            try
            {
                // The caller provides a map of the types for each supported plugin.

                object pluginInstance;
                if (!PluginLoader.TryCreatePluginInstance(pluginType, out pluginInstance))
                {
                    LogIt("Plugin '" + servicePlugin.Name + "' does not expose proper information and cannot be loaded.");
                    return;
                }

                if (pluginInstance is Ec2ConfigLibrary.Model.IServices)
                {
                    HandlePlugin((Ec2ConfigLibrary.Model.IServices)pluginInstance, servicePlugin);
                }
                else if (pluginInstance is Ec2ConfigLibrary.Model.IServices2)
                {
                    HandlePlugin((Ec2ConfigLibrary.Model.IServices2)pluginInstance, servicePlugin);
                }
                else
                {
                    LogIt("Plugin '" + servicePlugin.Name + "' was loaded, but not of required type.  Type is: " + pluginInstance.GetType().FullName);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Failed to load Ec2Config Plugin '{0}'.  Plugin may not have executed.  Error was: \r\n{1}", servicePlugin.Name, ex);
                LogIt(msg);
            }
        }

        void LogIt(string message)
        {
            LogWriter.Instance().WriteToLog(message);
        }

        /// <summary>
        /// The file log always receives the message. logToConsole also copies it to the console,
        /// with a timestamp when printTimeStamp is true.
        /// </summary>
        void LogIt(string message, bool logToConsole, bool printTimeStamp)
        {
            LogWriter.Instance().WriteToLog(message);

            if (logToConsole)
            {
                WriteToConsole(message, printTimeStamp);
            }
        }

        void LogIt(string message, Exception ex)
        {
            LogWriter.Instance().WriteToLog(message + " | " + ex);
        }

        /// <summary>
        /// Missing registry values appear as NotFound. The OS line joins CurrentVersion and
        /// CurrentBuildNumber, so 6.3 and 1234 give "Microsoft Windows NT 6.3.1234".
        /// </summary>
        void LogOsInfo()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key != null)
                {
                    string currentVersion = key.GetValue("CurrentVersion", "NotFound").ToString();
                    string currentBuildNumber = key.GetValue("CurrentBuildNumber", "NotFound").ToString();

                    LogIt(string.Format(@"OS: Microsoft Windows NT {0}.{1}", currentVersion, currentBuildNumber), true, true);
                    LogIt("OsVersion: " + currentVersion, true, true);
                    LogIt("OsProductName: " + key.GetValue("ProductName", "NotFound"), true, true);
                    LogIt("OsBuildLabEx: " + key.GetValue("BuildLabEx", "NotFound"), true, true);
                    LogIt("OsCurrentBuild: " + key.GetValue("CurrentBuild", "NotFound"), true, true);
                    LogIt("OsReleaseId: " + key.GetValue("ReleaseId", "NotFound"), true, true);
                }
                else
                {
                    LogIt("Unable to obtain OS build information", true, true);
                }
            }

            LogIt("Language: " + CultureInfo.CurrentCulture.IetfLanguageTag, true, true);
            LogIt("TimeZone: " + TimeZone.CurrentTimeZone.StandardName, true, true);
            // GetUtcOffset(DateTime.Now) includes any daylight-saving shift in effect now, whereas
            // StandardName does not.
            LogIt("Offset: UTC " + TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now), true, true);
        }

        /// <summary>
        /// Reads the settings file only when no dataset is loaded yet. Later calls reuse the same
        /// in-memory rows and therefore see edits that have not been saved.
        /// </summary>
        void OpenSettingsTable()
        {
            if (ec2ConfigurationSettings == null)
            {
                ec2ConfigurationSettings = new Ec2ConfigurationSettings();

                ec2ConfigurationSettings.ReadXml(Ec2ConfigLibrary.Model.ConfigConstants.ConfigFile);

                if (ec2ConfigurationSettings.GlobalSettings.Count > 0)
                {
                    globalConfigSetting = new GlobalConfigProxyClass(ec2ConfigurationSettings.GlobalSettings[0]);
                }
            }
        }

        /// <summary>
        /// Reads instance-action from metadata and turns a shutdown or reboot request into a queued
        /// action. It queues a sysprep action instead when the reason marks a pending bundle and
        /// the bundle config enables automatic sysprep. Empty data, "none", an unreadable
        /// BundleConfig file or AutoResponse set to false each end the method without queuing
        /// anything.
        /// </summary>
        void PollMetaDataAndSubmitAction()
        {
            ShutdownFlags shutdownFlags = 0;
            string recvData = string.Empty;

            try
            {
                recvData = (new InstanceMetaDataHndlr()).GetMetaData(@"meta-data/instance-action", false).Trim();
            }
            catch (Exception ex)
            {
                // A failed read re-adds routes when ShouldAddRoutes is set and leaves recvData
                // empty, so the method returns just below.
                if (ec2ConfigurationSettings.GlobalSettings[0].ShouldAddRoutes)
                {
                    RouteCreator.AddRoute();
                }
                LogIt("Exception caught trying to poll meta-data: " + ex);
            }

            if (string.IsNullOrEmpty(recvData))
                return;
            if (recvData.Equals("none", StringComparison.CurrentCultureIgnoreCase))
                return;

            LogIt("Meta-data action detected: " + recvData);

            var ds = new BundleConfig();
            try
            {
                ds.ReadXml(Ec2ConfigLibrary.Model.ConfigConstants.BundleConfigFile);
            }
            catch (Exception ex)
            {
                LogIt("Exception encountered reading BundleConfig XML file: " + ex);
                ds = null;
            }

            if (ds == null)
                return;

            if (ds.GeneralSettings.Count > 0 && ds.GeneralSettings[0].AutoResponse == false)
            {
                LogIt(
                    "Ec2Config is currently set to not respond to meta-data actions. This message does not indicate an error condition.");
                return;
            }

            string sVal = recvData, sReason = string.Empty;
            string outputReason;
            // Splits at the first comma: "reboot,bundle-pending" gives sVal "reboot" and sReason
            // "bundle-pending". Without a comma the whole text is the action and the reason is
            // empty.
            int reasonIndex = recvData.IndexOf(',');

            if (reasonIndex != -1)
            {
                sVal = recvData.Substring(0, reasonIndex);
                sReason = recvData.Substring(reasonIndex + 1);
                outputReason = sVal + " requested.  Reason: " + sReason;
            }
            else
            {
                outputReason = sVal + " requested.";
            }

            ShutdownAction sShutdownAction;
            if (TryGetShutdownAction(sVal, out sShutdownAction) && sShutdownAction != ShutdownAction.None)
            {
                LogIt("Meta-data Action: '" + sVal + "'.  Reason: " + sReason);
                LogIt("Message: " + outputReason, true, true);

                // Lowercasing makes the reason match case-insensitive; the flag is set only for a
                // recognised action other than None.
                if (sReason.ToLower().Contains("bundle-pending"))
                {
                    shutdownFlags |= ShutdownFlags.PreBundle;
                }
            }

            // It could legitimately be undetermined if we were looking for specific reason.
            if ((shutdownFlags & ShutdownFlags.PreBundle) == ShutdownFlags.PreBundle
                && SysprepUtils.IsAutoSysprep(ds))
            {
                // When the flag is set and automatic sysprep is configured, sysprep replaces the
                // requested shutdown or reboot.
                LogIt("Request for Sysprep submitted into queue.");
                QueueAction(new IpcActionPairs(IpcActionRequest.Sysprep));
                return;
            }

            // An unrecognised action leaves sShutdownAction at 0; only Shutdown and Reboot queue
            // anything.
            switch (sShutdownAction)
            {
                case ShutdownAction.Shutdown:
                    QueueAction(new IpcActionPairs(IpcActionRequest.Shutdown));
                    break;
                case ShutdownAction.Reboot:
                    QueueAction(new IpcActionPairs(IpcActionRequest.Reboot));
                    break;
            }
        }

        /// <summary>
        /// Writes the password plugin's configured state to the console, or nothing when its row is
        /// absent.
        /// </summary>
        void PrintEc2SetPasswordState()
        {
            Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow servicePlugin =
                ec2ConfigurationSettings.Plugin.FindByName("Ec2SetPassword");

            if (servicePlugin != null)
            {
                WriteToConsole("Ec2SetPassword: " + servicePlugin.State, true);
            }
        }

        void PrintPluginDisabledInfo()
        {
            IEnumerable<Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow> pluginsToDisable =
                ec2ConfigurationSettings.Plugin.Where(
                    plugin => plugin.State.Equals(ConfigConstants.Disabled, StringComparison.OrdinalIgnoreCase));

            foreach (Ec2ConfigurationSettings.PluginRow servicePlugin in pluginsToDisable)
            {
                LogIt("Plugin " + servicePlugin.Name + " is disabled.");
            }
        }

        /// <summary>
        /// A failure only logs a warning; start-up continues.
        /// </summary>
        void PublishWmiInstance()
        {
            try
            {
                ConfigServiceInstance.Publish();
            }
            catch (Exception ex)
            {
                LogIt("Warning: Unable to Publish to WMI.", ex);
            }
        }

        /// <summary>
        /// Removes the administrator password from the sysprep answer file that BundleConfig names.
        /// On major 6 or later the XML node is removed and any error is ignored. Older versions
        /// edit the INI file, setting AdminPassword to "*" and deleting EncryptedAdminPassword, and
        /// errors there, like ReadXml errors, propagate to Go's catch.
        /// </summary>
        void PurgeSysprepConfig()
        {
            var ds = new BundleConfig();

            ds.ReadXml(Ec2ConfigLibrary.Model.ConfigConstants.BundleConfigFile);

            string sysprepDir, sysprepFile, result;

            if (SysprepUtils.TryGetSysprepInfo(ds, false, out result, out sysprepDir, out sysprepFile))
            {
                sysprepDir = GetCorrectPath(sysprepDir);

                LogIt("Removing Administrator password from Sysprep Answer File (if exists)");

                if (Environment.OSVersion.Version.Major >= 6)
                {
                    try
                    {
                        SysprepUtils.AddOrRemoveAdministratorNodeToSysprep(sysprepDir, false, string.Empty);
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    SysprepUtils.SysprepIniParser parser = new SysprepUtils.SysprepIniParser(sysprepDir);
                    parser.AddSetting("GuiUnattended", "AdminPassword", "*");
                    parser.DeleteSetting("GuiUnattended", "EncryptedAdminPassword");
                    parser.SaveIniFile();
                }
            }
        }

        void ReadConfig()
        {
            try
            {
                LogIt("Reading " + Ec2ConfigLibrary.Model.ConfigConstants.ConfigFile);
                OpenSettingsTable();
            }
            catch (Exception ex)
            {
                ExceptionHandlerHelper.CheckExceptionAndLog(ex, "There was an exception loading the configuration file.  This instance cannot be configured: ");
                throw;
            }
        }

        /// <summary>
        /// Callers pass only threads whose worker implements IStoppablePlugin. The plugin is told
        /// how long it has before RequestStop is sent.
        /// </summary>
        void SetAndRequestStopForPlugin(Ec2ConfigLibrary.Model.ThreadObject tObj)
        {
            var stoppablePlugin = (tObj.WorkerObject as Ec2ConfigLibrary.Model.IStoppablePlugin);
            stoppablePlugin.SetExpectedWaitTimeMs(Ec2ConfigLibrary.Model.ConfigConstants.PluginStopTimeLimit);
            stoppablePlugin.RequestStop();
        }

        /// <summary>
        /// Runs the DNS suffix service inline, outside the plugin list, when the global setting
        /// asks for it.
        /// </summary>
        void SetDnsSuffixList()
        {
            if (globalConfigSetting.SetDnsSuffixList)
            {
                SetDnsSuffixesService dns = new SetDnsSuffixesService();
                dns.Execute();
            }
        }

        /// <summary>
        /// Asks every live stoppable plugin to stop, each request on its own helper thread so a
        /// slow RequestStop cannot delay the others. After the fixed sleep, helpers that have not
        /// returned are aborted. The plugin threads themselves are never aborted; they are then
        /// joined without a timeout.
        /// </summary>
        void StopThreadsAndWait()
        {
            // The stop code has gotten complex that we have to issue plugin stop
            // commands in parallel. 

            List<Thread> stopRequestThreads = new List<Thread>();

            foreach (Ec2ConfigLibrary.Model.ThreadObject tObj in pluginThreadList)
            {
                string name = string.IsNullOrEmpty(tObj.RunnerThread.Name) ? tObj.WorkerObject.GetType().FullName : tObj.RunnerThread.Name;
                if (tObj.RunnerThread.IsAlive && (tObj.WorkerObject is Ec2ConfigLibrary.Model.IStoppablePlugin))
                {
                    LogIt("Requesting stop of plugin: " + name);
                    // In C# 5 and later each foreach iteration has its own tObj, so each helper
                    // thread stops its own plugin.
                    Thread worker = new Thread(() => SetAndRequestStopForPlugin(tObj));
                    worker.Start();
                    stopRequestThreads.Add(worker);
                }
            }


            // Now that we told the plugins to stop, let's give them PluginStopTimeLimit ms +
            // 500ms to complete and then move on with the stop.  We won't wait for this thread
            // to exit.  That causes problems with early/mid pipeline modules like Ec2SetPassword
            // as it can be stuck waiting on service control or IO.  In this case, where we
            // abort it without consequences, this is the correct behavior and we don't want to
            // become deadlocked during stop on those behaviors.

            Thread.Sleep((int)Ec2ConfigLibrary.Model.ConfigConstants.PluginStopTimeLimit + 500);

            // Now, we'll go ahead and abort the plugin threads if they are still alive.

            foreach (Thread stopRequestThread in stopRequestThreads)
            {
                if (stopRequestThread.IsAlive)
                {
                    // Yes, brute force teardown.
                    stopRequestThread.Abort();
                }
            }

            // Now, lets wait for all the threads to complete

            foreach (Ec2ConfigLibrary.Model.ThreadObject tObj in pluginThreadList)
            {
                string name = string.IsNullOrEmpty(tObj.RunnerThread.Name) ? tObj.WorkerObject.GetType().FullName : tObj.RunnerThread.Name;

                if (tObj.RunnerThread.IsAlive)
                {
                    LogIt("Waiting on plugin to complete: " + name);
                    tObj.RunnerThread.Join();
                }
            }
            LogIt("Done stopping running threads.");
        }

        /// <summary>
        /// Drains every queued action and completes each one's result as success or failure, so an
        /// IPC caller waiting on it gets an answer. Sysprep reloads BundleConfig and runs it;
        /// reboot and shutdown call ShutdownInstance before reporting success; Poll runs only when
        /// ManageAutoShutdown is on.
        /// </summary>
        void TakeActionOnQueue()
        {
            foreach (IpcActionPairs action in threadSafeActionQueue.DequeueAll())
            {
                string msg;
                switch (action.Request)
                {
                    case IpcActionRequest.Sysprep:
                        LogIt("Processing Sysprep action...");
                        try
                        {
                            BundleConfig bundleConfigDs = new BundleConfig();

                            bundleConfigDs.ReadXml(Ec2ConfigLibrary.Model.ConfigConstants.BundleConfigFile);

                            // Bundle operations are prepared from the current settings before
                            // sysprep executes.
                            SysprepUtils.SetupBundleOperations(ec2ConfigurationSettings, bundleConfigDs);

                            SysprepUtils.SysprepExecute(bundleConfigDs, false);

                            LogIt("Marking action completed successfully.");
                            action.Result.SetComplete(IpcActionResultCode.Success, "Sysprep has finished executing successfully.");
                        }
                        catch (Exception ex)
                        {
                            LogIt(ex.ToString());
                            action.Result.SetComplete(IpcActionResultCode.Failure, "Exception running Sysprep process: " + ex.Message);
                        }
                        break;
                    case IpcActionRequest.Reboot:
                        WriteToConsole("Message: Ec2Config Service is rebooting the instance. Please be patient.", true);
                        Util.ShutdownInstance(ShutdownAction.Reboot);
                        action.Result.SetComplete(IpcActionResultCode.Success, "Reboot initiated.");
                        break;
                    case IpcActionRequest.Shutdown:
                        WriteToConsole("Message: Ec2Config Service is shutting down the instance.", true);
                        Util.ShutdownInstance(ShutdownAction.Shutdown);
                        action.Result.SetComplete(IpcActionResultCode.Success, "Shutdown Initiated.");
                        break;
                    case IpcActionRequest.Poll:
                        if (globalConfigSetting.ManageAutoShutdown)
                        {
                            PollMetaDataAndSubmitAction();
                            action.Result.SetComplete(IpcActionResultCode.Success, "Polling complete.");
                        }
                        else
                        {
                            action.Result.SetComplete(IpcActionResultCode.Failure, "Polling is currently disabled in configuration.");
                        }
                        break;
                    default:
                        msg = "No action handler for action: " + action.Request.ToString();
                        LogIt(msg);
                        action.Result.SetComplete(IpcActionResultCode.Failure, msg);
                        break;
                }
            }
        }

        /// <summary>
        /// A failure is logged to the console and rethrown, which ends Go before ReadConfig.
        /// </summary>
        private void UpdateConfigFiles()
        {
            try
            {
                LogIt("Updating config files...");

                // Files need to be updated before continuing with rest of function
                SettingsUpdator settingsUpdator = new SettingsUpdator();
                settingsUpdator.UpdateConfigFiles();

                LogIt("Update config files completed.");
            }
            catch (Exception ex)
            {
                LogIt("Error: Failed to update config files." + ex, true, true);
                throw;
            }
        }

        /// <summary>
        /// Waits up to EventPollingInterval for either a queued action or a stop. Index 0 drains
        /// the queue; a timeout polls metadata when ManageAutoShutdown is set; index 1 ends the
        /// loop after this pass. The state check also ends the loop if StopSignaled was set without
        /// the event.
        /// </summary>
        void WaitForActionLoop()
        {
            WaitHandle[] waitHandles = { ActionQueuedEventHandle, stopServiceEvent };
            int waitIndex = WaitHandle.WaitTimeout;
            DateTime extendSubscription = DateTime.Now;
            Ec2ConfigLibrary.DataSets.Ec2ConfigurationSettings.PluginRow windowsActivateDetails =
                ec2ConfigurationSettings.Plugin.FindByName("Ec2WindowsActivate");

            while (waitIndex != 1 && ServiceState != InternalServiceState.StopSignaled)
            {
                waitIndex = WaitHandle.WaitAny(waitHandles, ConfigConstants.EventPollingInterval);
                if (waitIndex == 0)
                {
                    TakeActionOnQueue();
                }
                else if (globalConfigSetting.ManageAutoShutdown)
                {
                    PollMetaDataAndSubmitAction();
                }

                // Extend Kms subscription every month
                if (DateTime.Now > extendSubscription.AddDays(30))
                {
                    extendSubscription = extendSubscription.AddDays(30);
                    try
                    {
                        // When the settings have no Ec2WindowsActivate row, windowsActivateDetails
                        // is null, and the resulting exception is logged on each pass that is due.
                        if (windowsActivateDetails.State.Equals(ConfigConstants.Disabled, StringComparison.OrdinalIgnoreCase) == false)
                        {
                            RunPlugin(windowsActivateDetails, typeof(WindowsActivateService));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogIt("Unable to execute scheduled task: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Joins threads in start order; threads that have already finished are skipped.
        /// </summary>
        void WaitForAllThreadsToComplete()
        {
            foreach (Ec2ConfigLibrary.Model.ThreadObject tObj in pluginThreadList)
            {
                string name = string.IsNullOrEmpty(tObj.RunnerThread.Name) ? tObj.WorkerObject.GetType().FullName : tObj.RunnerThread.Name;
                if (tObj.RunnerThread.IsAlive)
                {
                    LogIt("Waiting for background plugin to complete: " + name);
                    tObj.RunnerThread.Join();
                    LogIt("Background plugin complete: " + name);
                }
            }
        }

        /// <summary>
        /// Matches by thread name: HandlePlugin names each thread after its config plugin, which is
        /// how after-ready threads are recognised here.
        /// </summary>
        void WaitForAfterReadyPluginsToComplete()
        {
            foreach (Ec2ConfigLibrary.Model.ThreadObject tObj in pluginThreadList)
            {
                string name = string.IsNullOrEmpty(tObj.RunnerThread.Name) ? tObj.WorkerObject.GetType().FullName : tObj.RunnerThread.Name;
                if (afterReadyPluginsList.ContainsKey(name))
                {
                    if (tObj.RunnerThread.IsAlive)
                    {
                        LogIt("Waiting for background plugin to complete: " + name);
                        tObj.RunnerThread.Join();
                        LogIt("Background plugin complete: " + name);
                    }
                }
            }

            LogIt("After ready plugins complete.");
        }

        /// <summary>
        /// Joins every plugin thread whose plugin reports it should execute before ready; a worker
        /// implementing neither interface defaults to true. Join on a finished thread returns at
        /// once, so no IsAlive check is needed.
        /// </summary>
        void WaitForBeforeReadyThreadsToComplete(Dictionary<string, Type> pluginsTypes)
        {
            foreach (Ec2ConfigLibrary.Model.ThreadObject tObj in pluginThreadList)
            {
                string name = string.IsNullOrEmpty(tObj.RunnerThread.Name) ? tObj.WorkerObject.GetType().FullName : tObj.RunnerThread.Name;

                var pluginInstance = tObj.WorkerObject;

                bool executeBeforeReady = true;

                if (pluginInstance is Ec2ConfigLibrary.Model.IServices)
                {
                    executeBeforeReady = ((Ec2ConfigLibrary.Model.IServices)pluginInstance).ShouldExecuteBeforeReady();
                }
                else if (pluginInstance is Ec2ConfigLibrary.Model.IServices2)
                {
                    executeBeforeReady = ((Ec2ConfigLibrary.Model.IServices2)pluginInstance)
                        .ShouldExecuteBeforeReady();
                }

                if (executeBeforeReady)
                {
                    LogIt("Waiting for background plugin to complete: " + name);
                    tObj.RunnerThread.Join();
                    LogIt("Background plugin complete: " + name);
                }
            }
        }

        /// <summary>
        /// Retries the native check every ten seconds until it reports availability or a stop
        /// arrives. Metadata is cached in either case.
        /// </summary>
        void WaitForMetaDataAvailable()
        {
            bool metadataAvailable = false;
            bool stopServiceFired = false;
            LogIt("Message: Waiting for meta-data accessibility...", true, true);
            int ctr = 0;
            while (!metadataAvailable && !stopServiceFired && ServiceState < InternalServiceState.StopSignaled)
            {
                ctr++;
                try
                {
                    var res = Imds.IsImdsAvailable(out metadataAvailable);
                    if(!string.IsNullOrEmpty(res))
                    {
                        metadataAvailable = false;
                        throw new Exception(res);
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogIt("Initialize: Meta-data unavailable: " + ex.Message);
                    metadataAvailable = false;
                }

                if (!metadataAvailable)
                {
                    // ctr counts attempts. After 11 failures, about 100 seconds of waiting, a
                    // console reminder is logged and the count restarts from 0.
                    if (ctr >= 11)
                    {
                        LogIt("Still waiting for meta-data accessibility...", true, true);
                        ctr = 0;
                    }
                    // WaitOne serves as the sleep, and it returns true at once if InitiateStop has
                    // set the event.
                    stopServiceFired = stopServiceEvent.WaitOne(10000, false);
                }
            }
            if (metadataAvailable)
            {
                LogIt("Message: Meta-data is now available.", true, true);
            }
            // Runs even when a stop ended the wait.
            new InstanceMetaDataHndlr().CacheMetadata();
        }

        /// <summary>
        /// Console failures are written to the file log instead, so a disposed or failing console
        /// logger never interrupts start-up; WriteToEventLog below does the same for the event log.
        /// </summary>
        void WriteToConsole(string message, bool writeTimeStamp)
        {
            try
            {
                Ec2ConsoleLog.Instance.WriteToConsole(message, writeTimeStamp);
            }
            catch (Exception ex)
            {
                LogIt(" Error: " + ex);
            }
        }

        void WriteToEventLog(EventLogEntryType eventLogType, string message, int eventId)
        {
            try
            {
                Ec2EventLog.Instance.WriteToEventLog(eventLogType, message, eventId);
            }
            catch (Exception ex)
            {
                LogIt(" Error: " + ex);
            }
        }

        /// <summary>
        /// Writes ConfigServiceInstance.Instance.Id under the service's Parameters key. A missing
        /// key or any failure is logged and start-up continues.
        /// </summary>
        void WriteWmiInstanceIdToRegistry()
        {
            try
            {
                string subKeyPath =
                    string.Format(@"SYSTEM\CurrentControlSet\Services\{0}\Parameters",
                                  "Ec2Config");

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyPath, true))
                {
                    if (key != null)
                    {
                        key.SetValue("WmiIdentifier", ConfigServiceInstance.Instance.Id, RegistryValueKind.String);
                    }
                    else
                    {
                        LogIt(string.Format("Error: Failed to add WMI instance ID to registry : {0}. OpenSubKey returned null", subKeyPath));
                    }
                }
            }
            catch (Exception ex)
            {
                LogIt("Error: Failed to add WMI instance ID to registry.", ex);
            }
        }

        #region IPC Methods

        protected WaitHandle ActionQueuedEventHandle
        {
            get { return actionQueuedEventHandle; }
        }

        protected WaitHandle RemotingRequestEventHandle
        {
            get { return remotingRequestEventHandle; }
        }

        /// <summary>
        /// Enqueue comes before Set, so when the loop wakes the item is already in the queue.
        /// </summary>
        protected void QueueAction(IpcActionPairs actionPair)
        {
            threadSafeActionQueue.Enqueue(actionPair);
            actionQueuedEventHandle.Set();
        }

        /// <summary>
        /// Runs when the remoted singleton raises OnActionRequest. The caller's resultObj travels
        /// with the action so TakeActionOnQueue can complete it later.
        /// </summary>
        void m_RemoteSingleton_OnActionRequest(IpcActionRequest action, IpcActionResult resultObj, params object[] parameters)
        {
            LogIt("Command received on IPC Channel: " + action);
            QueueAction(new IpcActionPairs(action, resultObj));
            remotingRequestEventHandle.Set();
        }

        /// <summary>
        /// Opens a local IPC channel named Ec2ConfigServiceIPC, restricted to the group from
        /// ConfigConstants.LocalAdminGroup() or to the IpcAuthorizedGroup app setting when that key
        /// exists. The binary formatter's TypeFilterLevel is set to Full instead of the default
        /// Low. The singleton is then fetched through its own ipc URL, so the action handler and
        /// logging function attach to the instance the channel serves.
        /// </summary>
        void SetupIpcServer()
        {
            string authorizedGroup = ConfigConstants.LocalAdminGroup();

            bool customGroupEntry = ConfigurationManager.AppSettings.AllKeys.Contains("IpcAuthorizedGroup");
            if (customGroupEntry)
            {
                authorizedGroup = ConfigurationManager.AppSettings["IpcAuthorizedGroup"];
            }

            ipcSinkProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };

            var ipcProperties = new Dictionary<string, string>
            {
                {"ref", "ipc"},
                {"portName", "Ec2ConfigServiceIPC"},
                {"authorizedGroup", authorizedGroup}
            };

            ipcServerChannel = new IpcServerChannel(ipcProperties, ipcSinkProvider);

            ChannelServices.RegisterChannel(ipcServerChannel, false);

            RemotingConfiguration.RegisterWellKnownServiceType(typeof(Ec2ConfigIpc), "RequestInterface", WellKnownObjectMode.Singleton);

            remoteSingleton =
                (Ec2ConfigIpc)
                Activator.GetObject(typeof(Ec2ConfigIpc),
                                    string.Format("ipc://{0}/{1}", "Ec2ConfigServiceIPC", "RequestInterface"));

            remoteSingleton.OnActionRequest += m_RemoteSingleton_OnActionRequest;
            remoteSingleton.SetLoggingFunction(LogIt);
        }

        void UnregisterIpcServer()
        {
            // The channel is null when a stop arrives before SetupIpcServer has run, and then
            // there is nothing to unregister.
            if (ipcServerChannel == null) { return; }

            try
            {
                ChannelServices.UnregisterChannel(ipcServerChannel);
            }
            catch (Exception e)
            {
                LogIt("Error occured while unregistering the IPC Server Channel. ", e);
            }
        }
        #endregion

    }
}
