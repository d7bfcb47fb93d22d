/*
 * Hosts the CloudWatch log and metric engine as a config plugin. Apply checks its arguments,
 * builds a Unity container of engine components and signals an event. It then configures the
 * resolved log host from the JSON text and hands the plugin to the scheduler for a single run.
 * Execute starts that host, blocks until a stop is requested, then stops it. Apply must run before
 * Execute and RequestStop, because it sets the shared context, host, logger and stop policy they
 * read. Both entry points catch exceptions into a Result whose status is Cancelled for
 * OperationCanceledException and Failed otherwise.
 */
using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
using Amazon.ZalraLor.Config.Plugins.Common.Impl;
using BELLATIA.EC2.Windows.CloudWatch;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using log4net;
using Microsoft.Practices.Unity;
using ILogger = BELLATIA.EC2.Windows.CloudWatch.Interfaces.ILogger;

namespace Amazon.ZalraLor.Config.Plugins.CloudWatch
{
    public class CloudWatchPlugin : IConfigPlugin, IStopable, IWorkerPlugin, IDisposable
    {
        private const string PluginName = "bellatia:cloudWatch";
        /// <summary>
        /// Set by Apply and read later by Execute, RequestStop and the catch blocks for logging and
        /// stop timeouts.
        /// </summary>
        private PluginApplyContext context;
        private ILogHost host;
        /// <summary>
        /// Either injected through the constructor or created in ResolveDependencies; Dispose
        /// disposes it either way.
        /// </summary>
        private IStopPolicy stopPolicy;
        private ILogger logger;
        /// <summary>
        /// Replaced with a fresh container on every Apply call, so registrations never carry over
        /// between applies.
        /// </summary>
        private IUnityContainer _container;

        public CloudWatchPlugin()
        {
        }

        /// <summary>
        /// Lets a caller supply its own stop policy; ResolveDependencies keeps it instead of
        /// creating a PluginStopPolicy.
        /// </summary>
        public CloudWatchPlugin(IStopPolicy stopPolicy)
            : this()
        {
            this.stopPolicy = stopPolicy;
        }

        /// <summary>
        /// An example configuration:
        /// {
        ///    "EngineDefinition": {
        ///        "UpdateInterval": 60,
        ///        "MetricsPublicationInterval": 60,
        ///        "FlowControlEnabled": true,
        ///        "LogFile": "",
        ///        "MetricsFile": "",
        ///        "DrainGracePeriod": 10000
        ///    },
        ///    "CloudWatchDefinition": {
        ///        "Namespace": "",
        ///        "CategoryDefinition": [
        ///            {
        ///                "CategoryName": "",
        ///                "CounterName": "",
        ///                "InstanceName": "",
        ///                "MetricName": "",
        ///                "MetricUnit": ""
        ///            },
        ///                        {
        ///                "CategoryName": "Memory",
        ///                "CounterName": "Available Bytes",
        ///                "InstanceName": "",
        ///                "MetricName": "Memory Available Bytes",
        ///                "MetricUnit": ""
        ///            }
        ///        ]
        ///    },
        ///    "LogFileDefinition": [
        ///        {
        ///            "EncodingEntry": "UTF-8",
        ///            "MaxRecentFiles": 2,
        ///            "MultilineStartRegExStr": "<[ ]*Event[ ]*>",
        ///            "TimeZone": "Local",
        ///            "TimestampString": "yyyy-MM-dd HH:mm:ss,SSS",
        ///            "PositionFile": "",
        ///            "LogFilePath": "",
        ///            "FingerprintBytes": 1024
        ///            "NamespaceReference": ""
        ///        }
        ///    ],
        ///    "EventLogDefinition": [
        ///        {
        ///                "BookmarkFilename": "",
        ///                "Channels": [
        ///                    ""
        ///                ],
        ///                "ExecutionContext": "",
        ///                "NamespaceReference": ""
        ///        }
        ///    ]
        ///}
        /// </summary>
        public Result Apply(PluginApplyContext applyContext, PluginArgs pluginArgs)
        {
            // Starts as in progress; only Status is changed below to report the outcome, while
            // ResultCode keeps its initial value.
            Result res = new Result
            {
                ResultCode = (int)ResultCode.SUCCESS,
                ResultStandardOut = "",
                Status = ResultStatus.InProgress
            };

            try
            {
                // Stored before the guards so the catch block and the final log line can write
                // through this context.
                context = applyContext;

                Guard.AgainstNull(applyContext, "applyContext");
                Guard.AgainstNull(pluginArgs, "Invalid configuration data for CloudWatch PlugIn");
                Guard.AgainstEmptyOrWhiteSpace(pluginArgs.PluginConfiguration, "Invalid or empty configuration data for CloudWatch PlugIn");

                // Must run before anything below, since it creates the stop policy, the container
                // and the logger used next.
                ResolveDependencies();

                // Checked before any configuration work, so a stop requested early ends Apply with
                // status Cancelled.
                stopPolicy.ThrowIfCancellationRequested();

                _container.Resolve<ICloudWatchEvents>().SignalCloudWatchV3Event();

                applyContext.Log.Debug("Configuratoin received: " + pluginArgs.PluginConfiguration);
                applyContext.Log.Debug("CloudWatch2Event signaled.");

                String configuration = pluginArgs.PluginConfiguration;

                // The container builds Host and its registered dependencies here, so every
                // interface it needs must be registered in Initialize.
                host = _container.Resolve<ILogHost>();
                Guard.AgainstNull(host);

                // Parsing or validation errors from the JSON surface as exceptions and end in the
                // Failed branch.
                host.Configure(configuration);

                // RunOnce asks for a single run of this plugin with the same context and
                // arguments.
                var schedule = new Schedule { RunOnce = true };
                applyContext.Scheduler.ScheduleTask(schedule, this, applyContext, pluginArgs);
                logger.LogDebugging("CloudWatch PlugIn scheduled to be running.");

                res.Status = ResultStatus.Success;
                // The host's diagnostic text is placed before the success message so both reach
                // standard output.
                res.ResultStandardOut = host.ConfigureDiagnosticMessage +"CloudWatch plugin has been configured successfully.";
            }
            catch (Exception e)
            {
                // Cancellation raised by the stop policy is reported as Cancelled rather than
                // Failed.
                if (e is OperationCanceledException)
                {
                    res.Status = ResultStatus.Cancelled;
                }
                else
                {
                    res.Status = ResultStatus.Failed;
                }
                context.Log.Error(string.Format("{0} plugin raised exception.", FriendlyName), e);
                Console.Error.WriteLine(string.Format("{0} plugin raised exception.", FriendlyName), e);
                // Apply records message and stack trace in standard error, unlike Execute, which
                // records only the message.
                res.ResultStandardError = e.Message + Environment.NewLine + e.StackTrace;
            }

            // Reached on both success and failure, since the catch block does not return.
            context.Log.Info(string.Format("{0} plugin configuration verified", FriendlyName));
            return res;
        }

        public Result Execute(PluginExecutionContext executionContext, PluginArgs pluginArgs)
        {
            // Pushes the plugin name onto the log4net NDC stack for every log line in this block;
            // disposing the returned scope pops it.
            using (LogicalThreadContext.Stacks["NDC"].Push(PluginName))
            {
                Result res = new Result
                {
                    ResultCode = (int)ResultCode.SUCCESS,
                    ResultStandardOut = "",
                    Status = ResultStatus.InProgress
                };

                try
                {
                    Guard.AgainstNull(executionContext, "executionContext");
                    Guard.AgainstNull(pluginArgs, "pluginArgs");

                    // Uses the context stored by Apply, not executionContext; Execute relies on
                    // Apply having set context, host, logger and stop policy.
                    context.Log.Info("CloudWatch execution started.");

                    stopPolicy.ThrowIfCancellationRequested();
                    logger.LogInformation("Starting the CloudWatch plug-in");

                    host.Start();
                    // The host runs while this thread waits here; the wait ends when RequestStop
                    // is called through the stop policy.
                    stopPolicy.BlockUntilRequestedToStop(FriendlyName);
                    logger.LogInformation("Stop request received, stopping CloudWatch plugin.");

                    host.Stop();

                    res.Status = ResultStatus.Success;
                }
                catch (Exception e)
                {
                    if (e is OperationCanceledException)
                    {
                        res.Status = ResultStatus.Cancelled;
                    }
                    else
                    {
                        res.Status = ResultStatus.Failed;
                    }
                    context.Log.ErrorFormat("{0} plugin failed with exception : {1}", FriendlyName, e.Message);
                    // Only the message is kept, in both output streams, without the stack trace.
                    res.ResultStandardOut = e.Message;
                    res.ResultStandardError = e.Message;
                }
                finally
                {
                    // Runs on success, failure and cancellation alike, so the stop policy is
                    // always set when Execute leaves.
                    stopPolicy.Set();
                }

                context.Log.Debug(string.Format("{0} plugin exiting", FriendlyName));
            
                return res;
            }
        }

        /// <summary>
        /// request Stop.  Can be a soft or hard request.
        /// </summary>
        public void RequestStop(StopType stopType)
        {
            // Cancel comes before the timed stop request. Timeouts are read in seconds from
            // framework metadata, so a SoftStopTimeoutInSeconds of 30 becomes a 30-second
            // TimeSpan. Both context and stopPolicy must already be set by Apply.
            stopPolicy.Cancel();
            stopPolicy.RequestStop(FriendlyName, stopType, TimeSpan.FromSeconds(context.FrameworkMetadata.SoftStopTimeoutInSeconds), TimeSpan.FromSeconds(context.FrameworkMetadata.HardStopTimeoutInSeconds));
        }

        /// <summary>
        /// Dispose of IDisposable object applies if plugin passes subpolicies
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // stopPolicy is null when no policy was injected and Apply never ran, so nothing is
            // disposed then.
            if (disposing && stopPolicy != null)
            {
                stopPolicy.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern; tells the runtime no finalizer call is needed after
            // explicit disposal.
            GC.SuppressFinalize(this);
        }

        public string FriendlyName { get { return PluginName; } }

        private void ResolveDependencies()
        {
            // An injected policy is kept; a new one is created only when none exists yet.
            if (stopPolicy == null)
            {
                stopPolicy = new PluginStopPolicy(context.Log);
            }
            Initialize();
        }

        private void Initialize()
        {
            _container = new UnityContainer();
            // The logger is registered and resolved first because later registrations pass it in
            // directly.
            _container.RegisterInstance<ILogger>(new BELLATIA.EC2.Windows.CloudWatch.PlugIn.Ec2ConfigLogger(context.Log));
            logger = _container.Resolve<ILogger>();

            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration.IHostConfiguration, BELLATIA.EC2.Windows.CloudWatch.Configuration.Json.HostConfiguration>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IEngine, BELLATIA.EC2.Windows.CloudWatch.Engine>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.ILogHost, BELLATIA.EC2.Windows.CloudWatch.Host>();
            // Registered as a single instance wrapping the context's instance metadata, so every
            // component resolving host information shares it.
            _container.RegisterInstance<BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration.IHostInformation>(new BELLATIA.EC2.Windows.CloudWatch.PlugIn.Ec2ConfigHostInformationV3(logger, context.InstanceMetadata));
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IComponentResolver, BELLATIA.EC2.Windows.CloudWatch.ComponentResolver>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.ITimestampTracker, BELLATIA.EC2.Windows.CloudWatch.TimestampTracker>();

            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IFileChangeTracker, BELLATIA.EC2.Windows.CloudWatch.IisLog.FileChangeTracker>();
            // InjectionConstructor makes Unity call the CloudWatchLogsService constructor that
            // takes this logger.
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.ICloudWatchLogService, BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs.CloudWatchLogsService>(new InjectionConstructor(logger));
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IEventLogReaderHelper, BELLATIA.EC2.Windows.CloudWatch.InputComponents.EventReaderHelper>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IIisLogReaderHelper, BELLATIA.EC2.Windows.CloudWatch.IisLog.IisLogReaderHelper>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IContext, BELLATIA.EC2.Windows.CloudWatch.Context>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IEventQueryStringConstructor, BELLATIA.EC2.Windows.CloudWatch.EventLog.EventQueryStringConstructor>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.IOsInformationProvider, BELLATIA.EC2.Windows.CloudWatch.EventLog.OsInformationProvider>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CustomLog.ITimestampParser, BELLATIA.EC2.Windows.CloudWatch.CustomLog.TimestampParser>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CustomLog.ICustomLogFileReader, BELLATIA.EC2.Windows.CloudWatch.CustomLog.CustomLogFileReader>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.ITimestampTracker, BELLATIA.EC2.Windows.CloudWatch.TimestampTracker>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CustomLog.ILatestModifiedFileWatcher, BELLATIA.EC2.Windows.CloudWatch.CustomLog.LatestModifiedFileWatcher>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CustomLog.ILogFileState, BELLATIA.EC2.Windows.CloudWatch.CustomLog.LogFileState>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CustomLog.IFingerPrintGenerator, BELLATIA.EC2.Windows.CloudWatch.CustomLog.FingerPrintGenerator>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CustomLog.ITimestampSplitter, BELLATIA.EC2.Windows.CloudWatch.CustomLog.TimestampSplitter>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CloudWatch.ICloudWatchService, BELLATIA.EC2.Windows.CloudWatch.CloudWatch.CloudWatchService>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.PerformanceCounterComponent.IPerformanceCounterReader, BELLATIA.EC2.Windows.CloudWatch.PerformanceCounterComponent.PerformanceCounterReader>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CloudWatch.IMetricDataSizeCalculator, BELLATIA.EC2.Windows.CloudWatch.CloudWatch.MetricDataSizeCalculator>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.EventLog.IEventRecordIdTracker, BELLATIA.EC2.Windows.CloudWatch.EventLog.EventRecordIdTracker>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CustomLog.ILastModifiedTimeRefresher, BELLATIA.EC2.Windows.CloudWatch.CustomLog.LastModifiedTimeRefresher>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.Interfaces.ICloudWatchEvents, BELLATIA.EC2.Windows.CloudWatch.CloudWatchEvents>();
            _container.RegisterType<BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs.ILogSizeCalculator, BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs.LogSizeCalculator>();
        }
    }
}
