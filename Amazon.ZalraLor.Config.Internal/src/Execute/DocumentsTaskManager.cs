/*
 * Receives send and cancel command messages, persists and submits their documents to a repository,
 * and runs queued documents from a background loop. Start launches a long-lived task that wakes on
 * the document-submitted event, on a hard stop or after one minute, and then calls Execute.
 * Execute pulls batches from the repository and either runs each document inline or schedules it
 * as a Quartz job handled by DocumentTaskQuartzJobAdapter. The documentTasks table, guarded by
 * documentTaskLockObject, is the shared record of in-flight documents: Execute adds entries,
 * GetDocumentTask and CancelDocument read them, and RemoveDocumentTask deletes them and signals
 * the static completion event. A pending reboot request stops further runs and leads to
 * RebootMachine.
 */
using Amazon.ZalraLor.Config.ConsoleLogger;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.ZalraLor.Config.Internal.TaskScheduler;
using Amazon.ZalraLor.Config.Tools.Execute.ThreadPool;
using Amazon.SimpleSystemsManagement;
using log4net;
using log4net.Util;
using Quartz;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using Constants = Amazon.ZalraLor.Config.Internal.Model.Constants;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    internal class DocumentsTaskManager : IMessagePlugin, IStopable
    {
        private readonly ILogger log = LogFactory.GetLogger(typeof(DocumentsTaskManager));

        private const string FrameworkName = "Framework";
        private const string NestedDiagnosticContext = "NDC";
        private const string PluginName = "bellatia:documentsManager";
        
        private const string CancelCommandTopicPrefix = "bellatia.ssm.cancelCommand";
        private const string SendCommandTopicPrefix = "bellatia.ssm.sendCommand";
        /// <summary>
        /// A message is accepted when its topic starts with either prefix; see IsTopicValid.
        /// </summary>
        private readonly List<string> topicsToProcess = new List<string> {SendCommandTopicPrefix, CancelCommandTopicPrefix};
        
        private IDocumentRepository documentRepository;

        /// <summary>
        /// Counts documents dispatched by Execute. SignalCloudWatchThatDocumentHasBeenSubmitted
        /// polls it from another thread to learn whether the first document has arrived.
        /// </summary>
        private volatile uint documentRunsCount = 0;

        private IRestartManager restartManager;

        private IScheduledTaskStore taskSchedulerStore;

        private IThreadPool threadPool;

        /// <summary>
        /// Set by RequestStop, by a hard-stop cancellation or by a reboot request. It ends Start's
        /// loop and makes Execute return immediately.
        /// </summary>
        private volatile bool stopped = false;

        /// <summary>
        /// Lets RebootMachine run its stop-and-reboot sequence only once per manager.
        /// </summary>
        private volatile bool restartInitiated = false;

        private Task documentsTask = null;

        /// <summary>
        /// Documents currently submitted, keyed by document ID. Execute does not submit an ID again
        /// while it is present here. Every access goes through documentTaskLockObject.
        /// </summary>
        private readonly Dictionary<string, DocumentTask> documentTasks = new Dictionary<string, DocumentTask>();
        private readonly object documentTaskLockObject = new object();
        /// <summary>
        /// Serializes whole passes of Execute, so two passes never fetch and dispatch batches at
        /// the same time.
        /// </summary>
        private readonly object executeLock = new object();

        /// <summary>
        /// Any null argument is filled in from the service locator by ResolveDependencies. That
        /// method throws if the repository, thread pool or restart manager is still null
        /// afterwards.
        /// </summary>
        public DocumentsTaskManager(
            IDocumentRepository documentRepository, 
            IRestartManager restartManager,
            IScheduledTaskStore taskSchedulerStore,
            IThreadPool threadPool)
        {
            this.documentRepository = documentRepository;
            this.restartManager = restartManager;
            this.taskSchedulerStore = taskSchedulerStore;
            this.threadPool = threadPool;
            this.ResolveDependencies();
        }

        public string FriendlyName
        {
            get { return PluginName; }
        }

        public uint DocumentRunsCount
        {
            get { return documentRunsCount; }
            set { documentRunsCount = value; }
        }

        /// <summary>
        /// Ensures the workers directory exists, then submits every document the repository lists
        /// as a worker. This is separate from the Start loop and its documentTasks table.
        /// </summary>
        public void StartWorkers()
        {
            this.log.DebugFormat("Starting workers");
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentWorkers);
            List<string> workers = this.documentRepository.ListDocuments(DocumentRepositoryType.Workers).ToList();
            foreach (var workerDocument in workers)
            {
                this.log.DebugFormat("Starting worker: {0}", workerDocument);
                this.documentRepository.SubmitWorker(workerDocument);
            }
        }

        public void Start()
        {
            // The loop runs on its own task. WaitAny returns on a submitted document, on a hard
            // stop or after one minute, so pending documents are checked about once a minute even
            // without a signal. An exception escaping Execute is logged and ends the loop for
            // good.
            documentsTask = Task.Factory.StartNew(() =>
                {
                     try {
                         
                        var waitTimeSpan = TimeSpan.FromMinutes(1);
                        var waitHandles = new [] { FrameworkEvents.DocumentSubmittedAutoResetEvent, FrameworkEvents.HardStopCancellationToken.WaitHandle};
                        while (!stopped)
                        {
                             this.log.Debug("Waiting for documents...");
                             WaitHandle.WaitAny(waitHandles, waitTimeSpan);
                             this.log.Debug("checking documents... ");
                             this.Execute();
                             MachineUtils.MinimizeFootprint();
                             this.log.Debug("Done executing documents");
                        }
                    }
                    catch (Exception e)
                    {
                        this.log.Error("failed to execute documents manager", e);
                    }
                });

            this.log.Info("Documents Manager started");
        }

        /// <summary>
        /// Drains the repository in repeated passes: each pass fetches the next batch and
        /// dispatches every document not already in documentTasks. The passes end after two
        /// consecutive empty fetches, on a hard stop or on a reboot request. Example: a batch is
        /// found (attempt reset to 0), then an empty fetch (attempt 1, sleep 2 s), then another
        /// empty fetch (attempt 2), and the loop exits.
        /// </summary>
        private void Execute()
        {
            if (this.stopped)
            {
                return;
            }

            lock (executeLock)
            {
                // Tags log entries from this thread with the framework context. The finally block
                // sets the tag again after every pass, so later log lines keep it.
                GlobalContext.Properties[NestedDiagnosticContext] = FrameworkName;
                int attempt = 0;
                bool noWork = false;
                do
                {
                    try
                    {
                        FrameworkEvents.HardStopCancellationToken.ThrowIfCancellationRequested();

                        // A pending reboot marks the manager stopped and breaks out of the passes,
                        // which leads to the RebootMachine call after the loop.
                        if (this.restartManager.RebootRequestCount > 0)
                        {
                            this.log.Debug("A reboot has been requested, not executing any more documents.");
                            this.stopped = true;
                            break;
                        }

                        List<string> documentSend;
                        var hasWork = this.TryGetNextSetOfDocumentsToRun(out documentSend);
                        noWork = !hasWork;

                        if (noWork)
                        {
                            // Only consecutive empty fetches count toward the limit of two
                            // attempts in the loop condition, because a non-empty batch resets
                            // attempt to 0.
                            attempt++;
                            this.log.DebugFormat("No work found, sleeping for 2 seconds, attempt={0}", attempt);
                            Thread.Sleep(TimeSpan.FromMilliseconds(2000));
                        }
                        else
                        {
                            attempt = 0;
                            foreach (string documentId in documentSend)
                            {
                                this.log.DebugFormat("Processing documentId {0}", documentId);
                                FrameworkEvents.HardStopCancellationToken.ThrowIfCancellationRequested();
                                DocumentTask documentTask;
                                // The check and the add happen under the same lock, so an ID whose
                                // earlier run is still registered is never submitted twice. The
                                // continue skips it without counting it in DocumentRunsCount.
                                lock (this.documentTaskLockObject)
                                {
                                    if (documentTasks.ContainsKey(documentId))
                                    {
                                        this.log.DebugFormat("Document Task {0} is already submitted for processing.", documentId);
                                        continue;
                                    }

                                    this.log.DebugFormat("Document Task {0} is being submitted for processing.", documentId);
                                    documentTask = new DocumentTask(documentId);
                                    this.documentTasks.Add(documentId, documentTask);
                                }

                                // In serial mode the document runs on this thread and its entry is
                                // removed right after. In parallel mode the Quartz job adapter
                                // removes the entry when the job finishes.
                                if (Constants.Instance.DocumentSerialExecutionMode)
                                {
                                    this.log.DebugFormat("Running documents serially ");
                                    documentTask.RunDocument(); // serial running of documents
                                    this.RemoveDocumentTask(documentId);
                                }
                                else
                                {
                                    this.log.DebugFormat("Running documents in parallel.");
                                    // The job identity is the document ID. The adapter reads the
                                    // ID back from this DocumentId key, so the key names must
                                    // match.
                                    var map = new JobDataMap {{"DocumentId", documentId}};

                                    var jobDetail =
                                        Quartz.JobBuilder.Create<DocumentTaskQuartzJobAdapter>()
                                            .WithIdentity(documentId)
                                            .UsingJobData(map)
                                            .Build();

                                    var trigger = Quartz.TriggerBuilder.Create().StartNow().Build();
                                    // Blocks until Quartz has accepted the job. The trigger starts
                                    // the job immediately on a scheduler thread.
                                    taskSchedulerStore.QuartzScheduler.ScheduleJob(jobDetail, trigger).GetAwaiter().GetResult();
                                }

                                // Breaking here leaves the rest of the batch undispatched. The
                                // reboot check after the foreach then ends the passes.
                                if (this.restartManager.RebootRequestCount > 0)
                                {
                                    //if at all we are rebooting we do not want to execute any more documents
                                    this.log.DebugFormat("A reboot has been requested, not executing any more documents.", documentId);
                                    break;
                                }
                                // Raises the first-boot signal for the first two dispatched
                                // documents (counts 0 and 1). Later documents skip it.
                                if (this.DocumentRunsCount <= 1)
                                {
                                    this.FirstBootConfigurationPassCompleted();
                                }
                                DocumentRunsCount++;
                            }

                            if (!Constants.Instance.DocumentSerialExecutionMode)
                            {
                                // Waits up to 15 seconds for a RemoveDocumentTask call before the
                                // next fetch. The event is static and auto-reset: a completion
                                // signalled before this wait also releases it, and each signal
                                // releases only one wait.
                                taskCompletedAutoResetEvent.WaitOne(TimeSpan.FromSeconds(15));
                            }
                        }
                        FrameworkEvents.HardStopCancellationToken.ThrowIfCancellationRequested();

                        if (this.restartManager.RebootRequestCount > 0)
                        {
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // After a hard stop, the loop condition sees the cancelled token and ends
                        // the passes.
                        this.log.Info("DocumentsManager has been requested to stop.");
                        this.stopped = true;
                    }
                    catch (Exception e)
                    {
                        // Any other failure is logged, followed by a ten-second pause. Then the
                        // pass loop retries, with attempt unchanged.
                        this.log.Error("Failed to run document. ", e);
                        Thread.Sleep(TimeSpan.FromSeconds(10));
                    } 
                    finally
                    {
                        GlobalContext.Properties[NestedDiagnosticContext] = FrameworkName;
                    }
                }
                while (!FrameworkEvents.HardStopCancellationToken.IsCancellationRequested && attempt < 2);

                // A hard stop takes priority over a pending reboot: the manager stops without
                // rebooting.
                if (FrameworkEvents.HardStopCancellationToken.IsCancellationRequested)
                {
                    this.stopped = true;
                    return;
                }

                if (this.restartManager.RebootRequestCount > 0)
                {
                    this.log.Debug("A reboot has been requested, preparing to reboot");
                    this.RebootMachine();
                }
            }
        }

        public string[] GetTopics()
        {
            return this.topicsToProcess.ToArray();
        }

        /// <summary>
        /// Handles a send-command message: it persists the document, submits it to the repository
        /// and replies InProgress. If any of these steps throws, it sends a Failed reply with the
        /// exception type and message and deletes the message. Exceptions from the guards above the
        /// try, or from the failure reply itself, propagate to the caller.
        /// </summary>
        public void ProcessMessage(IMdsMessage mdsMessage)
        {
            Guard.AgainstNull(mdsMessage, "mdsMessage", "mdsMessage cannot be null");
            Guard.AgainstNull(mdsMessage.MessageId, "MessageId", "MessageId cannot be null");
            Guard.AgainstFalse(this.IsTopicValid(mdsMessage.Topic), "Cannot process message-id:" + mdsMessage.MessageId + " having topic " + mdsMessage.Topic);
            // The adapter is built before the try so the catch block can use it to report failure.
            var mdsAdapter = new MdsAdapter(ServiceLocator.Current.GetInstance<Amazon.EC2Messaging.IAmazonEC2Messaging>());
            this.log.InfoFormat("Processing MessageId {0}", mdsMessage.MessageId);
        
            try
            {
                // Deserialize the input message.
                SsmMdsMessage message = new SsmMdsMessage(mdsMessage);
                DocumentDto dto = message.GetDocument();
                documentRepository.PersistDocument(dto.DocumentId, dto.ToJsonString());
                documentRepository.SubmitDocument(dto.DocumentId, false);
                // ack mds for the SendCommand message with status: InProgress
                var documentResult = CreateDocumentResult(mdsMessage, CommandInvocationStatus.InProgress, "");
                // The metric reuses the reply's own UTC DateTime, so both timestamps match.
                documentResult.AdditionalInfo.Metrics.Add("cmdInProgressTimestamp", documentResult.AdditionalInfo.DateTime);
                
                this.log.DebugFormat("SendReply : {0}", documentResult.ToJsonStringIndented());
                mdsAdapter.SendReply(mdsMessage.MessageId, documentResult.ToJsonString());
            }
            catch (Exception e)
            {
                this.log.DebugFormat("Failed to process message. ExceptionType:{0} ExceptionMessage:{1} ", e.GetType(), e.Message);
                
                // ack MDS with a Failed status and delete the SendCommand message.
                var documentResult = CreateDocumentResult(mdsMessage, CommandInvocationStatus.Failed, string.Format("Failed to process message. ExceptionType:{0} ExceptionMessage:{1} ", e.GetType(), e.Message));
                documentResult.AdditionalInfo.Metrics.Add("documentComplete", documentResult.AdditionalInfo.DateTime);
                this.log.DebugFormat("SendReply : {0}", documentResult.ToJsonStringIndented());
                mdsAdapter.SendReplyAndDeleteMessage(mdsMessage.MessageId, documentResult.ToJsonString());
            }
        }

        /// <summary>
        /// Builds a reply with an empty run ID, no plugin results and the current UTC time in ISO
        /// 8601 form. Metrics is taken from the incoming message.
        /// </summary>
        private DocumentResultDto CreateDocumentResult(IMdsMessage mdsMessage, string documentStatus, string output)
        {
            return new DocumentResultDto
            {
                AdditionalInfo = new AdditionalInfo
                {
                    Agent = Constants.Instance.ServiceInfo,
                    DateTime = DateTime.UtcNow.ToIso8601String(),
                    RunId = String.Empty,
                    Metrics = mdsMessage.Metrics
                },
                DocumentStatus = documentStatus,
                DocumentTraceOutput = output,
                RuntimeStatus = new Dictionary<string, PluginResultDto>()
            };
        }


        /// <summary>
        /// Handles a cancel-command message: it persists the cancel document and cancels the
        /// document named by its CancelMessageId. Failures are only logged. The finally block
        /// deletes the message in every case and only logs a failed delete. The guards still throw
        /// to the caller.
        /// </summary>
        public void CancelMessage(IMdsMessage mdsMessage)
        {
            Guard.AgainstNull(mdsMessage, "mdsMessage", "mdsMessage cannot be null");
            Guard.AgainstNull(mdsMessage.MessageId, "MessageId", "CancelMessageId cannot be null");
            Guard.AgainstFalse(this.IsTopicValid(mdsMessage.Topic), "Cannot process message-id:" + mdsMessage.MessageId + " having topic " + mdsMessage.Topic);
            this.log.DebugFormat("Cancel Request MessageId {0}", mdsMessage.MessageId);
            this.log.Debug(mdsMessage.PropertiesToString());
            try
            {
                SsmMdsMessage message = new SsmMdsMessage(mdsMessage);
                DocumentDto dto = message.GetDocument();
                documentRepository.PersistDocument(dto.DocumentId, dto.ToJsonString());
                CancelDocument(dto.CancelMessageId);
            }
            catch (Exception e)
            {
                this.log.DebugFormat("Failed to cancel message. ExceptionType:{0} ExceptionMessage:{1} ", e.GetType(), e.Message);
            }
            finally
            {
                try
                {
                    var mdsAdapter = new MdsAdapter(ServiceLocator.Current.GetInstance<Amazon.EC2Messaging.IAmazonEC2Messaging>());
                    mdsAdapter.DeleteMessage(mdsMessage.MessageId);
                }
                catch (Exception ex)
                {
                    CoralUtil.LogException(ex, "Failed to delete message");
                }
            }
        }

        /// <summary>
        /// Cancels the in-memory task if one is registered. The repository is asked to cancel the
        /// document whether or not a task was found. The entry stays in documentTasks until its run
        /// removes it. Errors are logged at debug level and swallowed.
        /// </summary>
        internal void CancelDocument(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId cannot be null");
            this.log.InfoFormat("Cancelling document {0}", documentId);

            try
            {
                DocumentTask documentTask = null;
                // The task is fetched under the lock but cancelled outside it, so Execute and the
                // job adapter can still use the table while Cancel runs.
                lock (this.documentTaskLockObject)
                {
                    if (this.documentTasks.ContainsKey(documentId))
                    {
                        this.log.DebugFormat("Removing Document Task {0}", documentId);
                        documentTask = this.documentTasks[documentId];
                    }
                }

                if (documentTask != null)
                {
                    documentTask.Cancel();
                }
                
                this.log.InfoFormat("Cancelling document {0} if it exists.", documentId);
                documentRepository.CancelDocument(documentId);
            }
            catch (Exception e)
            {
                this.log.DebugFormat("Failed to remove document Task {0}. ErrorType:{1}, ErrorMessage={2}", documentId, e.GetType(), e.Message);
            }
        }

        /// <summary>
        /// Stops in this order: mark the manager stopped, stop the repository, ask every in-flight
        /// task to stop in parallel, clear the Quartz scheduler, then shut down the thread pool.
        /// The timeout comes from the soft or hard stop setting and bounds both the pool shutdown
        /// and the wait for it. A task that fails to stop is logged and does not hold up the
        /// others.
        /// </summary>
        public void RequestStop(StopType stopType)
        {
            this.log.DebugFormat("DocumentsTaskManager is requested to stop {0}", stopType);
            stopped = true;
            var timeoutTimeSpan = stopType == StopType.SoftStop ? TimeSpan.FromSeconds(Constants.Instance.SoftStopPluginExecutionTimeoutInSeconds)
               : TimeSpan.FromSeconds(Constants.Instance.HardStopPluginExecutionTimeoutInSeconds);
            
            if (this.documentRepository != null)
            {
                this.documentRepository.Stop();
            }

            List<KeyValuePair<string, DocumentTask>> taskList;
            lock (this.documentTaskLockObject)
            {
                // The entries are copied under the lock, so tasks are stopped without holding it
                // and finishing jobs can still remove their entries meanwhile.
                taskList = this.documentTasks.ToList();
            }

            if (taskList.Any())
            {
                this.log.DebugFormat("Documents Count={0} is being requested to {1}", taskList.Count, stopType);
                
                Parallel.ForEach(taskList, (documentTask) =>
                                            {
                                                try
                                                {
                                                    var documentId = documentTask.Key;
                                                    var task = documentTask.Value;

                                                    this.log.DebugFormat("Requesting stop for document Task '{0}'", documentId);
                                                    task.RequestStop(stopType);
                                                }
                                                catch (Exception ex)
                                                {
                                                    this.log.Error(ex.Message, ex);
                                                }
                                            }
                                          );
            }
            else
            {
                this.log.DebugFormat("No documents to {0}", stopType);
            }
            
            this.log.Debug("Quartz Task Scheduler stopping.");
            if (this.taskSchedulerStore != null)
            {
                this.taskSchedulerStore.Clear(stopType);
            }
            this.log.Debug("Quartz Task Scheduler stopped.");

            this.log.Debug("Smart Thread Pool stopping.");
            // The shutdown runs on a separate task, so the Wait below caps the time spent here
            // even if Shutdown takes longer than its own timeout.
            var stopThreadPoolTask = Task.Factory.StartNew(() =>
                {
                     if (this.threadPool != null)
                     {
                         this.threadPool.Shutdown(true, Convert.ToInt32(timeoutTimeSpan.TotalMilliseconds));
                     }
                }
                );

            stopThreadPoolTask.Wait(timeoutTimeSpan);
            this.log.Debug("Smart Thread Pool Stopped.");
        }

        /// <summary>
        /// Waits for the first document to be dispatched, polling every 15 seconds up to the
        /// configured first-boot wait. Example: with a 60 s setting the remaining time goes 60→45,
        /// 45→30 and 30→15, with a sleep after each step, then 15→0 breaks, for at most three
        /// sleeps. If no document was counted by then, or a hard stop is seen at the check, the
        /// first-boot event is raised here.
        /// </summary>
        public void SignalCloudWatchThatDocumentHasBeenSubmitted()
        {
            var firstBootConfigurationWaitTime = TimeSpan.FromSeconds(Amazon.ZalraLor.Config.Internal.Model.Constants.Instance.FirstBootConfigurationWaitTimeInSeconds);
            var waitInterval = TimeSpan.FromSeconds(15);
            while (this.DocumentRunsCount < 1)
            {
                this.log.Debug("waiting for document work to be fetched." + firstBootConfigurationWaitTime);
                if (FrameworkEvents.HardStopCancellationToken.IsCancellationRequested)
                {
                    break;  
                }

                firstBootConfigurationWaitTime = firstBootConfigurationWaitTime.Subtract(waitInterval);
                if (firstBootConfigurationWaitTime.TotalSeconds <= 0)
                {
                    break;
                }

                // A hard stop during this sleep makes Wait throw OperationCanceledException out of
                // the method, and the event is then not raised here.
                Task.Factory.StartNew(() => { Thread.Sleep(waitInterval); }, FrameworkEvents.HardStopCancellationToken).Wait(FrameworkEvents.HardStopCancellationToken);
            }

            this.log.Debug("DocumentRunsCount is " + this.DocumentRunsCount);
            if (this.DocumentRunsCount < 1)
            {
                this.log.Debug("No document fetched in reasonable time period. Setting FirstBootConfigurationPassCompleted.");
                this.FirstBootConfigurationPassCompleted();
            }
        }

        private void FirstBootConfigurationPassCompleted()
        {
            if (this.log != null) this.log.Debug("Set FirstBootConfigurationPassCompleted Event");
            FrameworkEvents.FirstBootConfigurationPassCompleted();
        }

        /// <summary>
        /// Runs the reboot sequence once per manager: a soft stop of all work, then the restart
        /// manager's reboot, then polling for the operating system shutdown. The method returns
        /// whether or not shutdown is seen.
        /// </summary>
        public void RebootMachine()
        {
            Guard.GreaterOrEqual(0, this.restartManager.RebootRequestCount);
            
            if (this.restartInitiated)
            {
                //reboot has already been initated.
                return;
            }
            else
            {
                // The flag is set before RequestStop, so a call made while the stop is still
                // running returns at once.
                this.restartInitiated = true;
            }

            //request all document tasks to stop
            this.RequestStop(StopType.SoftStop);
            this.restartManager.RebootMachine();
            
            //The waiting time while Windows Machine | Document Manager initiates a restart. 
            //In best scenarios the machine would have already shutdown and this would be ignored.
            var waitIntervalInSecondsBeforeRebootingTheMachine = this.restartManager.TimeOutInSecondsBeforeReboot / 2;
         
            bool isShuttingDown = false;

            // Up to ten checks of Environment.HasShutdownStarted, each followed by a sleep of half
            // the restart manager's timeout (integer division). Example: a 60 s timeout gives 30 s
            // sleeps, so about five minutes at most before the warning.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    isShuttingDown = Environment.HasShutdownStarted;
                    if (isShuttingDown)
                    {
                        this.log.Info("Shutdown has started.");
                        break;
                    }
                    else
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(waitIntervalInSecondsBeforeRebootingTheMachine));
                        this.log.Info(String.Format("Shutdown hasn't started yet, waiting for shutdown. sleeping for {0} seconds.", waitIntervalInSecondsBeforeRebootingTheMachine));
                    }
                }
                catch (Exception e)
                {
                    // If sleeping or logging throws, shutdown is checked again before the next
                    // attempt.
                    isShuttingDown = Environment.HasShutdownStarted;
                    if (isShuttingDown)
                    {
                        this.log.Info("Shutdown has started.");
                        break;
                    }
                    else
                    {
                        this.log.Error("Shutdown hasn't started yet, waiting for shutdown threw exception", e);
                    }
                }
            }

            if (isShuttingDown)
            {
                return;
            }
            else
            {
                this.log.Warn("Shutdown didn't seem to occur due to unknown reasons, Waiting indefinitely for shutdown to occur.");
            }
        }

        /// <summary>
        /// Falls back to the service locator for each dependency left null. The repository is
        /// resolved as the concrete DocumentRepository. Then it throws if the repository, thread
        /// pool or restart manager is still null.
        /// </summary>
        private void ResolveDependencies()
        {
            if (this.documentRepository == null)
            {
                this.documentRepository = ServiceLocator.Current.GetInstance<DocumentRepository>();
            }

            if (taskSchedulerStore == null)
            {
                taskSchedulerStore = ServiceLocator.Current.GetInstance<IScheduledTaskStore>();
            }

            if (this.threadPool == null)
            {
                this.threadPool = ServiceLocator.Current.GetInstance<IThreadPool>();
            }

            if (this.restartManager == null)
            {
                this.restartManager = ServiceLocator.Current.GetInstance<IRestartManager>();
            }

            Guard.AgainstNull(this.documentRepository, "documentRepository", "documentRepository cannot be null");
            Guard.AgainstNull(this.threadPool, "threadPool", "threadPool cannot be null");
            Guard.AgainstNull(this.restartManager, "restartManager", "restartManager cannot be null");
        }

        /// <summary>
        /// Returns true only for a non-empty batch. The batch itself is always handed back through
        /// the out parameter.
        /// </summary>
        private bool TryGetNextSetOfDocumentsToRun(out List<string> documentSets)
        {
            documentSets = this.documentRepository.GetNextDocumentsToRun();

            if (documentSets.Any())
            {
                return true;
            }

            this.log.DebugFormat("Next set of documents to run is empty.");
            return false;
        }

        /// <summary>
        /// Returns the registered task for the ID, or null when none is registered. Lookup errors,
        /// such as a null ID, are logged and also give null.
        /// </summary>
        public DocumentTask GetDocumentTask(string documentId)
        {
            try
            {
                lock (this.documentTaskLockObject)
                {
                    if (this.documentTasks.ContainsKey(documentId))
                    {
                        this.log.DebugFormat("Getting Document Task {0}", documentId);
                        return this.documentTasks[documentId];
                    }
                }
            }
            catch (Exception e)
            {
                this.log.DebugFormat("Failed to get document Task {0}. ErrorType:{1}, ErrorMessage={2}", documentId, e.GetType(), e.Message);
            }

            return null;
        }

        /// <summary>
        /// Static, so it is shared by all instances. Execute waits on it in parallel mode.
        /// </summary>
        static AutoResetEvent taskCompletedAutoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Removes the entry if present, and signals the completion event even when the entry was
        /// absent, so a waiting Execute pass wakes after every job. It is called from the serial
        /// path in Execute and from the job adapter's finally block.
        /// </summary>
        internal void RemoveDocumentTask(string documentId)
        {
            try
            {
                lock (this.documentTaskLockObject)
                {
                    if (this.documentTasks.ContainsKey(documentId))
                    {
                        this.log.DebugFormat("Removing Document Task {0}", documentId);
                        this.documentTasks.Remove(documentId);
                    }

                    taskCompletedAutoResetEvent.Set();
                }
            }
            catch (Exception e)
            {
                this.log.DebugFormat("Failed to remove document Task {0}. ErrorType:{1}, ErrorMessage={2}", documentId, e.GetType(), e.Message);
            }
        }

        /// <summary>
        /// Prefix match, so for example a topic of bellatia.ssm.sendCommand.extra passes. A null
        /// topic makes StartsWith throw.
        /// </summary>
        private bool IsTopicValid(string topic)
        {
            foreach (var prefix in this.topicsToProcess)
            {
                if (topic.StartsWith(prefix))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
