/*
 * Runs the configured log and metric data flows. Configure parses and checks each flow definition
 * and builds the components the flows name. Start then builds one context per flow and launches a
 * low-priority background thread; once per poll interval, that thread hands each idle flow's start
 * steps to the thread pool. Each pooled step runs one component. DataProcessed takes a component's
 * output and queues the flow's next steps with that data. Each flow's progress is held in its
 * context's remaining-step count, so a flow is scheduled again only after its steps have finished
 * or one has thrown. Configure must succeed before Start, because the run loop reads the flows,
 * components and poll interval that Configure sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BELLATIA.EC2.Windows.CloudWatch.DataFlowParser;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using Microsoft.Practices.Unity;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// The CloudWatch engine that will execute the workflow.
    /// This implementation is not thread safe. Calls from multiple threads must not be made in parallel.
    /// </summary>
    public class Engine : IEngine
    {
        /// <summary>
        /// Configure replaces any poll interval under the 5-second minimum with the 30-second
        /// recommended one, not with the minimum itself.
        /// </summary>
        private static readonly TimeSpan MinPollingInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan RecommendedPollingInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DefaultPollingInterval = TimeSpan.FromSeconds(15);

        protected const int MaxCreationRetryCount = 3;

        /// <summary>
        /// Request to stop the engine
        /// </summary>
        private bool _stopRequested;

        /// <summary>
        /// The long poll event wait handle
        /// </summary>
        private readonly AutoResetEvent _stopRequestEvent = new AutoResetEvent(false);

        /// <summary>
        /// Collects each diagnostic line written by Configure and its helpers; it is never cleared,
        /// so a second Configure on the same instance appends to the earlier text.
        /// </summary>
        private StringBuilder _fullErrorMessage = new StringBuilder();

        /// <summary>
        /// The thread run all flows
        /// </summary>
        private Thread _engineThread;

        /// <summary>
        /// One context per data flow, rebuilt by each Start that creates a new engine thread and
        /// read only by the run loop on that thread.
        /// </summary>
        private IEnumerable<IContext> _contexts;

        /// <summary>
        /// Initializes a new instance of the <see cref="Engine"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">These parameters must not be null: container, logger</exception>
        public Engine(IUnityContainer container, ILogger logger)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            ComponentsCreationCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Container = container;
            // The resolver is taken from the container once, at construction, and reused for every
            // component that Configure builds.
            ComponentResolver = Container.Resolve<IComponentResolver>();
            Logger = logger;
        }

        protected IUnityContainer Container { get; private set; }

        protected IComponentResolver ComponentResolver { get; private set; }

        protected ILogger Logger { get; private set; }

        protected IEngineConfiguration Configuration { get; private set; }

        protected IEnumerable<Flow> DataFlows { get; private set; }
        /// <summary>
        /// Keyed case-insensitively by component id; one instance serves every step in any flow
        /// that names that id, so two scheduled flows can run the same component on two pool
        /// threads at once.
        /// </summary>
        protected Dictionary<string, ILogComponent> Components { get; private set; }

        /// <summary>
        /// Contains the number of times that the component failed to create
        /// </summary>
        protected Dictionary<string, int> ComponentsCreationCount { get; private set; }
        
        /// <summary>
        /// Configures the engine with the provided configuration.
        /// </summary>
        /// <param name="engineConfiguration">The engine configuration.</param>
        /// <returns>Flag indicating whether the <see cref="Engine"/> was successfully configured</returns>
        public bool Configure(IEngineConfiguration engineConfiguration)
        {
            if (engineConfiguration == null)
            {
                Logger.LogError("EngineConfiguration parameter is null.");
                AppendDiagnosticMessage("EngineConfiguration parameter is null.");
                return false;
            }

            // Example: a 2-second interval is raised to 30 seconds. The caller's configuration
            // object is changed in place.
            if (engineConfiguration.PollInterval < MinPollingInterval)
            {
                string message = "PollingInterval can not be less than {0}, set the polling interval to recommended interval {1}";
                AppendDiagnosticMessage(string.Format(message, MinPollingInterval, RecommendedPollingInterval));
                Logger.LogError(message, MinPollingInterval, RecommendedPollingInterval);
                engineConfiguration.PollInterval = RecommendedPollingInterval;
            }

            Configuration = engineConfiguration;
            // Components are built only when at least one flow survived parsing; the && stops at
            // the first failure.
            return TryCreateDataFlows() && CreateAndConfigureAllComponents();
        }

        /// <summary>
        /// Data Processed.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="componentId">The component id.</param>
        /// <param name="data">The data.</param>
        public void DataProcessed(IContext context, string componentId, IEnumerable<IData> data)
        {
            try
            {
                // Each next step the flow returns for componentId is queued as its own pool work
                // item, and all of them get the same data sequence.
                var steps = context.DataFlow.GetNextSteps(componentId);

                foreach (var step in steps)
                {
                    // End steps are skipped here as in CreateAndConfigureAllComponents, which
                    // builds no component for their targets.
                    if (step.StepType == StepType.End)
                    {
                        continue;
                    }

                    var stepData = new ThreadStepData(
                        context,
                        step.TargetId,
                        data);

                    ThreadPool.QueueUserWorkItem(ExecuteDataFlowStep, stepData);

                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and are not passed back to the caller.
                Logger.LogError("Exception occurred in component ID {0}, {1}", componentId, ex.Message);
            }
        }

#region Public implemented method

        /// <summary>
        /// Starts the engine. Does nothing if the engine has already been started. 
        /// </summary>
        public void Start()
        {
            try
            {
                if (_engineThread == null)
                {
                    // Contexts are built only with a new thread, so a Start while the engine runs
                    // leaves the flows in flight alone.
                    CreateAllContext();
                    // A background thread does not keep the process alive, and the lowest priority
                    // lets other work go first.
                    _engineThread = new Thread(StartAndRunAllFlows)
                                        {
                                            Priority = ThreadPriority.Lowest,
                                            IsBackground = true
                                        };
                    // The flag is cleared just before the thread starts, so that an earlier Stop
                    // does not end the new loop at once.
                    _stopRequested = false;
                    _engineThread.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception occurred: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stops the engine.
        /// </summary>
        public void Stop()
        {
            // The flag ends the loop at its next check, and setting the event wakes a thread that
            // is waiting out the poll interval. Clearing the thread field lets a later Start
            // create a new thread; Stop does not wait for the old one to exit.
            _stopRequested = true;
            _engineThread = null;
            _stopRequestEvent.Set();
        }
#endregion

        /// <summary>
        /// Returns every message appended so far, one per line.
        /// </summary>
        public string ConfigureDiagnosticMessage { get { return _fullErrorMessage.ToString(); } }

#region Nonpublic methods
        private bool TryCreateDataFlows()
        {
            try
            {
                var flows = new List<Flow>();

                // A parse or Validate failure drops only that flow, with a warning. An
                // ArgumentException from ValidateFlow leaves the loop for the catch below, so
                // Configure fails as a whole.
                foreach (string flowDefinition in Configuration.Flows.Flows)
                {
                    Flow flow;
                    if (Parser.TryParseDataFlowDefinition(flowDefinition, out flow) &&
                        flow.Validate() == ValidationStatus.Valid && ValidateFlow(flow))
                    {
                        flows.Add(flow);
                    }
                    else
                    {
                        string message = "The data flow definition '{0}' is not valid and will not be used";
                        Logger.LogWarning(message, flowDefinition);
                        AppendDiagnosticMessage(string.Format(message, flowDefinition));
                    }
                }

                // DataFlows is set even when the list is empty, so later reads see an empty
                // sequence rather than null.
                DataFlows = flows;

                if (flows.Count == 0)
                {
                    string error = "There are no valid data flows, no data will be uploaded to CloudWatch";
                    Logger.LogError(error);
                    AppendDiagnosticMessage(error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                string message = "Could not create the data flows, no data will be sent to CloudWatch: {0}";
                Logger.LogError(message, ex.Message);
                AppendDiagnosticMessage(string.Format(message, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Validate the workflow to make sure the workflow contains appropriate components
        /// </summary>
        /// <param name="flow"></param>
        public bool ValidateFlow(Flow flow)
        {
            // Only Start and End steps are checked: the component a start step targets must not be
            // an Output, and the component an end step leaves from must not be an Input. A
            // component that cannot be created does not fail this check. The instances created
            // here are not kept.
            foreach (var step in flow.Steps)
            {
                if (step.StepType == StepType.Start)
                {
                    ILogComponent component;
                    if (TryCreateAndConfigureComponent(step.TargetId, out component) &&
                        component.Type == ComponentType.Output)
                    {
                        throw new ArgumentException("Please verify the workflow contains the appropriate input components");
                    }
                }
                else if (step.StepType == StepType.End)
                {
                    ILogComponent component;
                    if (TryCreateAndConfigureComponent(step.SourceId, out component) &&
                        component.Type == ComponentType.Input)
                    {
                        throw new ArgumentException("Please verify the workflow contains the appropriate output components");
                    }
                }
            }

            return true;
        }

        private void AppendDiagnosticMessage(string message)
        {
            _fullErrorMessage.AppendLine(message);
        }

        private void StartAndRunAllFlows()
        {
            try
            {
                // One cycle, as an example: the context of a flow with 3 unique steps reads as
                // Startable at count 0. It is set to Scheduled (count 3) and its start steps are
                // queued. Finished steps take the count to 2 and 1 (Running), then to 0, and a
                // later pass sees the flow as Startable and runs it again.
                while (!_stopRequested)
                {
                    foreach (var context in _contexts)
                    {
                        // Scheduled, Running and Impaired contexts are all skipped, so a flow
                        // never overlaps itself. An impaired flow stays stopped until a new Start
                        // rebuilds the contexts.
                        if (context.Status != ContextStatus.Startable)
                        {
                            Logger.LogDebugging("Skip the context due to status being {0}", context.Status);
                            continue;
                        }
                        // setting the context status to be scheduled which will make sure
                        // this context is not going to run again before current run is done.
                        context.Status = ContextStatus.Scheduled;
                        var steps = context.DataFlow.GetStartSteps();
                        foreach (var step in steps)
                        {
                            var startType = new ThreadStepData(context, step.TargetId);
                            ThreadPool.QueueUserWorkItem(ExecuteDataFlowStep, startType);
                        }
                    }

                    // Waits for the poll interval or until Stop sets the event, whichever comes
                    // first; this wait paces the loop, not the time the steps take.
                    _stopRequestEvent.WaitOne(Configuration.PollInterval);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop and the thread. _engineThread still refers to that
                // thread, so Start will not launch another until Stop has been called.
                Logger.LogError("Exception occurred when start all flows. {0}", ex.Message);
            }
        }

        private void ExecuteDataFlowStep(object contextObject)
        {
            // The thread pool passes in the ThreadStepData queued by StartAndRunAllFlows or
            // DataProcessed.
            var context = contextObject as ThreadStepData;

            try
            {
                ILogComponent component;
                if (Components.ContainsKey(context.ComponentId))
                {
                    component = Components[context.ComponentId];
                }
                else
                {
                    // Impaired sets the count to -1, which AddOneFinishedComponent never changes,
                    // so the poll loop skips this flow from now on.
                    context.Context.Status = ContextStatus.Impaired;
                    Logger.LogError("Failed to find component {0} and the workflow which contains this component will be stopped.", context.ComponentId);
                    return;
                }

                if (component.IsImpaired)
                {
                    context.Context.Status = ContextStatus.Impaired;
                    Logger.LogInformation(Properties.Resources.ComponentImpairedMessage, component.Id);
                    return;
                }

                // The first matching case wins, so a component that implements several of these
                // interfaces runs only as the earliest one listed. A component that matches none
                // does nothing but is still counted as finished.
                switch (component)
                {
                    case ILogInputComponent inputComponent:
                        inputComponent.GetLogData(context.Context);
                        break;
                    case ILogProcessorComponent processorComponent:
                        // Data is the sequence passed to DataProcessed. Each element is cast as it
                        // is enumerated, so an element of the wrong type throws inside the
                        // component call and lands in the catch below.
                        processorComponent.ProcessLogData(context.Context, context.Data.Cast<ILogData>());
                        break;
                    case ILogOutputComponent outputComponent:
                        outputComponent.SendLogData(context.Context, context.Data.Cast<ILogData>());
                        break;
                    case PerformanceCounterComponent.IMetricDataInputComponent inputComponent:
                        inputComponent.GetMetricData(context.Context);
                        break;
                    case CloudWatch.ICloudWatchOutputComponent outputComponent:
                        outputComponent.SendMetricData(context.Context, context.Data.Cast<CloudWatch.IMetricData>());
                        break;
                }

                // Counts this step as done; when the count reaches 0 the context reads as
                // Startable and the next poll cycle restarts the flow.
                context.Context.AddOneFinishedComponent();
                // A component that became impaired during this call stops the flow, even though
                // its step has already been counted.
                if (component.IsImpaired)
                {
                    context.Context.Status = ContextStatus.Impaired;
                }
            }
            catch (Exception ex)
            {
                // Set the context to be startable so that the flow will not be blocked.
                // The number of retries will be limited due to the fact that
                // once the component is impaired, the flow will not be run.
                try
                {
                    Logger.LogDebugging("Set context to Startable after exception thrown by component {0}", context.ComponentId);
                    // Startable sets the count to 0, so steps of this run that are still in flight
                    // no longer change it, and the next cycle may start the flow while they
                    // finish.
                    context.Context.Status = ContextStatus.Startable;    
                }
                catch (Exception exception)
                {
                    string message =
                        "Failed to set workflow to be startable, the workflow will not be scheduled to run. Component ID is {0}, error message {1}";
                    Logger.LogError(message, context.ComponentId, exception.Message);
                }

                // The whole exception object is logged here, so its text includes the stack trace;
                // the other handlers log only Message.
                Logger.LogError("Exception occurred in executing data flow with Component ID {0}, {1}", context.ComponentId, ex);
            }
        }

        private IComponentConfiguration FindConfiguration(string componentId)
        {
            if (Configuration == null || Configuration.Components == null)
            {
                return null;
            }

            // A linear, case-insensitive search; if ids repeat, the first matching entry wins.
            foreach (var component in Configuration.Components)
            {
                if (String.Compare(componentId, component.Id, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return component;
                }
            }

            return null;
        }

        private void IncreaseComponentCreationFailureCount(string componentId)
        {
            if (!ComponentsCreationCount.ContainsKey(componentId))
            {
                ComponentsCreationCount[componentId] = 1;
                return;
            }

            ComponentsCreationCount[componentId]++;
        }

        private IContext CreateLogContext(Flow dataFlow)
        {
            using (var context = Container.CreateChildContainer())
            {
                context.RegisterInstance(dataFlow);
                context.RegisterInstance<IEngine>(this);
                return context.Resolve<IContext>();
            }
        }

        private bool CreateAndConfigureAllComponents()
        {
            // A new dictionary is made on each call, so components from an earlier Configure are
            // not reused.
            Components = new Dictionary<string, ILogComponent>(StringComparer.OrdinalIgnoreCase);

            foreach (var flow in DataFlows)
            {
                foreach (var step in flow.Steps)
                {
                    if (step.StepType == StepType.End)
                    {
                        continue;
                    }

                    // A component id used by several steps or flows is built once and shared.
                    if (Components.ContainsKey(step.TargetId))
                    {
                        continue;
                    }

                    ILogComponent component;
                    if (TryCreateAndConfigureComponent(step.TargetId, out component))
                    {
                        Components.Add(step.TargetId, component);
                        continue;
                    }

                    string error = @"Workflow creation failed: Could not create component ID {0}. " +
                                   @"Please verify the components in the workflow are defined in the configuration.";

                    Logger.LogError(error, step.TargetId);
                    AppendDiagnosticMessage(string.Format(error, step.TargetId));
                    // One component that cannot be built fails the whole configuration: every
                    // component built so far is dropped, while DataFlows keeps its flows.
                    Components.Clear();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false, never throws, when the configuration is missing, the type cannot be
        /// resolved, or Configure refuses or throws; component may then be non-null but unusable.
        /// </summary>
        private bool TryCreateAndConfigureComponent(string componentId, out ILogComponent component)
        {
            component = null;

            try
            {
                var configuration = FindConfiguration(componentId);
                if (configuration == null)
                {
                    Logger.LogInformation(Properties.Resources.ComponentCreationFailedMissingConfigurationMessage, componentId);
                    component = null;
                    return false;
                }

                // FullName selects the implementation; a null result means the resolver produced
                // no component for it.
                component = ComponentResolver.Resolve(configuration.FullName);

                if (component == null)
                {
                    Logger.LogInformation(Properties.Resources.ComponentResolvingFailedMessage, configuration.FullName, configuration.Id);
                    return false;
                }

                return component.Configure(configuration);

            }
            catch (Exception e)
            {
                Logger.LogError("Failed to create and configure component ID {0} {1}", componentId, e.Message);
                return false;
            }
        }

        private void CreateAllContext()
        {
            var contexts = new List<IContext>();
            foreach (var flow in DataFlows)
            {
                // Each Context starts with its remaining count at 0, so it reads as Startable on
                // the first poll pass. A flow whose TotalUniqueStepCount is 0 instead reads as
                // Scheduled and is never started.
                IContext logContext = new Context(flow, this);
                contexts.Add(logContext);
            }

            _contexts = contexts;
        }
#endregion

        /// <summary>
        /// Carries one queued step to its pool thread: the flow's context, the component to run
        /// and, for steps after a start step, the data handed to DataProcessed. Start steps carry
        /// null data.
        /// </summary>
        private class ThreadStepData
        {
            public ThreadStepData(IContext context, string componentId) : this(context, componentId, null)
            {}

            public ThreadStepData(IContext context, string componentId, IEnumerable<IData> data)
            {
                Context = context;

                ComponentId = componentId;
                Data = data;
            }

            public IContext Context
            {
                get; private set;
            }

            public string ComponentId
            {
                get; private set;
            }

            public IEnumerable<IData> Data
            {
                get; private set;
            }
        }
    }
}
