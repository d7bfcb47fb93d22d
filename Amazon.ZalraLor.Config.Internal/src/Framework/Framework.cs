/*
 * Runs the plugin framework's lifecycle and machine restarts. Launch resolves the repositories and
 * the documents task manager under a lock, marks the first boot pass as started, starts the
 * manager, then the instance configuration and the message dispatcher. Shutdown performs a hard
 * stop: it cancels the shared hard-stop token, stops the command repository, waits a bounded time
 * for the documents manager, saves bundle state and disposes initialization, once per instance.
 * RestartManager counts pending reboot requests and starts at most one delayed reboot through
 * shutdown.exe. Ec2ConfigAgentException is a serializable exception with the three usual
 * constructors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Execute;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;
using Amazon.ZalraLor.Config.Internal.Plugins.GetDocument;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.ZalraLor.Config.Internal.TaskScheduler;
using Amazon.ZalraLor.Config.Internal.Unity;
using CommonServiceLocator;
using Microsoft.Practices.Unity;
using TaskFactory = System.Threading.Tasks.TaskFactory;

namespace Amazon.ZalraLor.Config.Internal.Framework
{
    [Serializable]
    public class Ec2ConfigAgentException : Exception
    {
        public Ec2ConfigAgentException(string message) : base(message)
        {
        }

        public Ec2ConfigAgentException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The serialization constructor lets the exception be rebuilt when it is deserialized,
        /// which the Serializable attribute alone does not provide.
        /// </summary>
        public Ec2ConfigAgentException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    public class Framework : IFramework
    {
        /// <summary>
        /// Held for the whole startup sequence in Launch. Stop does not take it, so Stop checks
        /// each component field for null before using it.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Static and assigned only in Launch, so it stays null until the first launch; Shutdown
        /// checks it before logging a failure.
        /// </summary>
        private static ILogger log;
        /// <summary>
        /// Set at the end of a completed Stop; any later Stop returns at once.
        /// </summary>
        private bool frameworkDisposed;
        private IBundleRepository bundleRepository;
        private ICommandRepository commandRepository;
        private IDocumentRepository documentRepository;
        private DocumentsTaskManager documentsTaskManager;
        private IScheduledTaskStore taskSchedulerStore;

        /// <summary>
        /// Initializes logging and the container, loads the bundle state, starts the documents manager with its
        /// workers, the command repository, the GetDocument plugin and the message dispatcher, then forces a garbage
        /// collection before trimming the working set, so freed memory is not paged back in.
        /// </summary>
        public void Launch()
        {
            lock (lockObject)
            {
                Initialization.Initialize();
                log = LogFactory.GetLogger(typeof(Framework));
                log.Info("Launching the plugin framework.");
                bundleRepository = ServiceLocator.Current.GetInstance<IBundleRepository>();
                // State is loaded before any worker starts, and Stop saves it again.
                bundleRepository.LoadState();
                documentRepository = ServiceLocator.Current.GetInstance<IDocumentRepository>();
                commandRepository = ServiceLocator.Current.GetInstance<ICommandRepository>();
                taskSchedulerStore = ServiceLocator.Current.GetInstance<IScheduledTaskStore>();
                documentsTaskManager = ServiceLocator.Current.GetInstance<DocumentsTaskManager>();

                // Opens or creates the named system event without setting it; only
                // FirstBootConfigurationPassCompleted sets it. An event that already exists keeps
                // its current state.
                FrameworkEvents.FirstBootConfigurationPassStarted();
                documentsTaskManager.StartWorkers();
                documentsTaskManager.Start();
                // Runs on a thread-pool task, so Launch does not wait for it, and exceptions from
                // it are not observed here.
                System.Threading.Tasks.Task.Factory.StartNew(documentsTaskManager.SignalCloudWatchThatDocumentHasBeenSubmitted);
                // Both launchers catch and log their own exceptions, so a failure in one neither
                // skips the other nor fails Launch.
                LaunchInstanceConfiguration();
                LaunchMessageDispatcher();
            }
            MachineUtils.MinimizeFootprint();
            MachineUtils.EmptyWorkingSet();
        }

        /// <summary>
        /// Applies the GetDocument plugin, which schedules its own polls for the associated document. A file
        /// created in the command folder runs it once more with the file's name as its configuration: the CLI's
        /// ReapplyConfiguration.txt makes it submit the associated document again.
        /// </summary>
        private void LaunchInstanceConfiguration()
        {
            try
            {
                Initialization.InitializeInstanceConfiguration();
                var getDocumentPlugin = ServiceLocator.Current.GetInstance<GetDocumentPlugin>();
                // The context's logger is named after the plugin's FriendlyName, which must
                // therefore be non-blank.
                var context = ServiceLocator.Current.GetInstance<IContextFactory>().GetApplyContext(getDocumentPlugin.FriendlyName);
                getDocumentPlugin.Apply(context, new PluginArgs());
                // Each change event reschedules the same plugin with the same context. The cast
                // requires the repository to raise FileSystemEventArgs, and an
                // InvalidCastException would otherwise surface inside the event handler, outside
                // this try block.
                commandRepository.CommandRepositoryChanged += (sender, args) => context.Scheduler.ScheduleTask(null, getDocumentPlugin, context,
                    new PluginArgs { PluginConfiguration = ((FileSystemEventArgs) args).Name });
            }
            catch (Exception ex)
            {
                log.Error("Failed to launch the instance configuration.", ex);
            }
        }

        /// <summary>
        /// Starts dispatching messages when the messaging service is reachable; in offline mode (always
        /// reachable) the dispatcher takes the command files of the commands folder instead.
        /// </summary>
        private void LaunchMessageDispatcher()
        {
            try
            {
                if (Initialization.IsMdsReachable)
                {
                    Initialization.InitializeMessageDispatcher();
                    ServiceLocator.Current.GetInstance<MessageDispatcherPlugin>().Start();
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to launch the message dispatcher.", ex);
            }
        }

        public void Shutdown()
        {
            try
            {
                // Stop is private and called only here, so the soft-stop timeout in Stop is never
                // chosen from this class.
                Stop(StopType.HardStop);
            }
            catch (Exception ex)
            {
                // log is null when Launch never ran, in which case the failure is dropped
                // silently.
                if (log != null)
                {
                    log.Debug("Failed to properly stop the plugin framework", ex);
                }
            }
        }

        /// <summary>
        ///     Stops the plugin framework within specified SoftStopPluginExecutionTimeout or HardStopPluginExecutionTimeoutInSeconds
        /// </summary>
        private void Stop(StopType stopType)
        {
            if (frameworkDisposed)
            {
                return;
            }
            TimeSpan timeoutTimeSpan = stopType==StopType.HardStop
                ? TimeSpan.FromSeconds(Constants.Instance.HardStopPluginExecutionTimeoutInSeconds)
                : TimeSpan.FromSeconds(Constants.Instance.SoftStopPluginExecutionTimeoutInSeconds);
            log.InfoFormat("Framework has been requested to {0} within {1} unit of time.", stopType, timeoutTimeSpan);
            DateTime requestTime = DateTime.UtcNow;
            // Cancelled first, so work waiting on HardStopCancellationToken, such as log uploads,
            // stops before the components below are torn down. The source is static and never
            // reset, so for the process the cancellation is one-way.
            FrameworkEvents.HardStopCancellationTokenSource.Cancel();

            if (commandRepository != null)
            {
                commandRepository.Stop();
            }

            // RequestStop runs on one task and a second task waits on it, while Stop waits on that
            // second task. Both waits use the same timeout, so Stop moves on after about one
            // timeout even if RequestStop hangs. The debug message is logged when the inner wait
            // ends, whether or not the manager finished.
            System.Threading.Tasks.Task documentsManagerStopTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (documentsTaskManager != null)
                {
                    documentsTaskManager.RequestStop(stopType);
                }
            });
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                documentsManagerStopTask.Wait(timeoutTimeSpan);
                log.Debug("DocumentsManager stopped.");
            }).Wait(timeoutTimeSpan);
            // Bundle state is saved even when the documents manager did not stop within the
            // timeout.
            if (bundleRepository != null)
            {
                bundleRepository.SaveState();
            }
            Initialization.Dispose();

            // Reached only if every step above succeeded; if one throws, the exception propagates
            // and a later Stop runs the whole sequence again.
            frameworkDisposed = true;
            log.InfoFormat("Framework stopped after {0} units of time since it was requested to {1}.", DateTime.UtcNow-requestTime, stopType);
        }
    }

    public class RestartManager : IRestartManager
    {
        /// <summary>
        /// Only incremented, atomically, by RequestPendingReboot. It does not trigger a reboot by
        /// itself and is never reset here.
        /// </summary>
        private int rebootRequestCount;
        private static readonly ILogger log = LogFactory.GetLogger(typeof (RestartManager));
        /// <summary>
        /// Volatile, so RestartInitiated read on another thread sees the latest value.
        /// </summary>
        private volatile bool restartInitiated;

        public RestartManager()
        {
            rebootRequestCount = 0;
            // Read once at construction; later changes to the constant do not affect this
            // instance.
            TimeOutInSecondsBeforeReboot = Constants.Instance.TimeOutInSecondsBeforeReboot;
        }

        public void RebootMachine()
        {
            // Only the first call schedules a reboot; later calls return without running
            // shutdown.exe.
            if (restartInitiated)
            {
                return;
            }
            restartInitiated = true;
            log.InfoFormat("Rebooting the machine in {0} Seconds..", TimeOutInSecondsBeforeReboot);
            // With a timeout of 60 this gives "-r -t 60": restart the machine after 60 seconds.
            string arguments = string.Format(@"-r -t {0}", TimeOutInSecondsBeforeReboot);
            RunCommand(@"shutdown.exe", arguments);
        }

        private void RunCommand(string toolName, string arguments)
        {
            log.Info(string.Format(@"Running command={0} , arguments={1}", toolName, arguments));
            using (var _process = new Process())
            {
                _process.StartInfo.FileName = toolName;
                _process.StartInfo.Arguments = Environment.ExpandEnvironmentVariables(arguments);
                _process.StartInfo.CreateNoWindow = true;
                // The shell locates shutdown.exe; output is not captured and the method does not
                // wait for the process to exit.
                _process.StartInfo.UseShellExecute = true;
                _process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                try
                {
                    _process.Start();
                    int processId = _process.Id;
                    if (processId > 0)
                    {
                        log.Debug("Executed the command. Pid=" + processId);
                    }
                    else
                    {
                        log.Error("Failed to executed the command. Pid=" + processId);
                    }
                }
                catch (Exception e)
                {
                    // Start failures are logged and swallowed, so the caller is not told and
                    // restartInitiated stays true.
                    log.Error("Failed to executed the command.", e);
                }
            }
        }

        public void RequestPendingReboot()
        {
            // Interlocked keeps concurrent requests from losing increments.
            Interlocked.Increment(ref rebootRequestCount);
            log.Info(@"A reboot has been requested. Pending it to run at appropriate time.");
            log.Info("Number of reboot requests until now " + RebootRequestCount);
        }

        public int RebootRequestCount
        {
            get { return rebootRequestCount; }
        }

        public int TimeOutInSecondsBeforeReboot { get; private set; }

        public bool RestartInitiated
        {
            get { return restartInitiated; }
        }
    }
}
