/*
 * Runs one configuration or command document end to end. It parses the document from the current
 * repository, discovers and attaches plugins from the bundle repository, and schedules them
 * through a dependency-ordered job runner. It then saves results and moves the document to
 * completed or corrupt, or leaves it in current. Plugins run in one or more sets, each handed to a
 * fresh ScheduledJobsRunner stored in pluginsExecutor. Each finished job calls back into
 * PluginJobRunnerOnJobCompleted, which records the result and sends a per-plugin reply. A shared
 * cancellation token lets StopAll, Cancel and RequestStop interrupt RunDocument between steps, and
 * the recorded stop type decides whether an interrupted run is reported as cancelled or kept to
 * resume.
 */
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Logs;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.ZalraLor.Config.Internal.TaskScheduler;
using Amazon.ZalraLor.Config.Internal.Unity;
using Amazon.ZalraLor.Config.Tools.Execute;
using Amazon.ZalraLor.Config.Tools.Execute.ThreadPool;
using Amazon.ZalraLor.Config.Tools.Execute.Timer;
using Amazon.ZalraLor.Config.Tools.Schedule;
using Amazon.ZalraLor.Config.Tools.Util;
using Amazon.EC2Messaging;
using Amazon.SimpleSystemsManagement;
using CommonServiceLocator;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using log4net;
using System.Threading;
using Microsoft.Practices.Unity;


namespace Amazon.ZalraLor.Config.Internal.Execute
{
    /// <summary>
    /// Implements IStopable so a scheduler can run it through Execute and interrupt it through
    /// RequestStop; one instance handles one run of the document whose id is given to the
    /// constructor.
    /// </summary>
    internal class DocumentTask : IStopable
    {
        #region Fields

        private static readonly ILogger Log = LogFactory.GetLogger(typeof(DocumentTask));
        /// <summary>
        /// Shared by every DocumentTask instance: plugin discovery and worker-plugin stops both
        /// take it, so two documents don't discover plugins or stop workers at the same time.
        /// </summary>
        private static readonly object StaticLockObject = new object();
        /// <summary>
        /// Per-instance lock that serializes plugin completion callbacks, which may arrive
        /// concurrently when plugins run in parallel, so result updates and replies for one
        /// document happen one at a time.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Loaded on first access through DocummentSchedulerState and then shared by all instances
        /// for the life of the process.
        /// </summary>
        private static DocumentSchedulerStateDto schedulerStateDto;
        private readonly BundleRepository bundleRepository;
        private readonly IDocumentRepository documentRepository;
        private readonly IThreadPool threadPool;
        /// <summary>
        /// Null until ParseDocument runs; most members below dereference it and so require
        /// RunDocument to have parsed the document first.
        /// </summary>
        private DocumentDto documentDto;
        /// <summary>
        /// The id passed to the constructor, used for repository lookups and moves; the DocumentId
        /// property instead reports the parsed document's own id.
        /// </summary>
        private readonly string documentId;
        private PluginJobRunnerFactory pluginJobRunnerFactory;
        /// <summary>
        /// Set by InitializePluginRunner to GetPluginRunner and handed to each ScheduledJobsRunner,
        /// which uses it to obtain a runner per plugin id.
        /// </summary>
        private Func<string, IJobRunner<PluginInfo>> pluginRunnerCallBack;
        private readonly IRestartManager restartManager;
        /// <summary>
        /// StopAll cancels the source, and RunDocument and the plugin loops check this token
        /// between steps to stop at a step boundary.
        /// </summary>
        private CancellationToken documentCancellationToken;
        private volatile CancellationTokenSource documentCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Written by StopAll on the stopping thread and read by RunDocument's handler and
        /// BlockUntilComplete on the running thread, hence volatile.
        /// </summary>
        private volatile StopType stopType;
        /// <summary>
        /// Starts true, so a run that fails with an ordinary exception still counts as complete;
        /// only a stop other than HardStop sets it false to keep the document in current.
        /// </summary>
        private volatile bool isComplete = true;
        /// <summary>
        /// Replaced by RunPlugins for each plugin set, so StopAll and BlockUntilComplete only see
        /// the set scheduled most recently; null until a non-empty set runs.
        /// </summary>
        private ScheduledJobsRunner<string, PluginInfo> pluginsExecutor;
        private readonly string runId;
        /// <summary>
        /// Pushed as the log4net nested diagnostic context for the run and copied onto the document
        /// so completion callbacks can push the same context on their own threads.
        /// </summary>
        private readonly string diagnosticsContext;
        /// <summary>
        /// Set once any S3 validation or upload reports a message; from then on UploadLogsToS3
        /// returns early for the rest of this task's life.
        /// </summary>
        private bool s3TestUploadFailed;

        #endregion

        #region Initialization

        internal const string DocumentIdKey = "DocumentId";
        /// <summary>
        /// Truncation markers inserted by MergeOutput; their lengths count against the character
        /// cap, so changing their text shifts every truncation point.
        /// </summary>
        internal const string TruncationForOutput = "\n--------------Output truncated--------------\n";
        internal const string TruncationForError = "\n--------------Error truncated--------------\n";
        /// <summary>
        /// Placed between standard output and standard error in the merged text;
        /// CalculateLimitsForStandardOutputAndError reserves its length whenever both streams have
        /// text.
        /// </summary>
        internal const string BeginningOfError = "\n--------------ERROR--------------\n";
        /// <summary>
        /// Character cap for the merged output of a single plugin in each per-plugin reply sent by
        /// SendResponseOnPluginCompletion.
        /// </summary>
        internal const int SsmOutputCap = 2400;

        /// <summary>
        /// Default constructor to get the document
        /// </summary>
        /// <param name="documentId">document id</param>
        /// <exception cref='ArgumentNullException'> is thrown when documentId is null or empty</exception>
        public DocumentTask(string documentId)
        {
            // Rejects a blank id before any service is resolved.
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");

            // The source is only assigned at its field initializer, so this token stays bound to
            // the one StopAll cancels.
            documentCancellationToken = documentCancellationTokenSource.Token;

            this.documentId = documentId;

            // The value from DocumentDto.IsoDate tags this run in logs and on the document; a new
            // task gets a new run id even for the same document.
            runId = DocumentDto.IsoDate();

            // For example document abc with run id R gives DocumentName=abc,RunId=R.
            diagnosticsContext = string.Format("DocumentName={0},RunId={1}", this.documentId, runId);

            // Services come from the global service locator, so it must be configured before any
            // DocumentTask is constructed; the document repository is resolved by its concrete
            // type though the field holds the interface.
            documentRepository = ServiceLocator.Current.GetInstance<DocumentRepository>();
            bundleRepository = ServiceLocator.Current.GetInstance<BundleRepository>();
            restartManager = ServiceLocator.Current.GetInstance<IRestartManager>();
            threadPool = ServiceLocator.Current.GetInstance<IThreadPool>();

            // Each dependency is checked right after resolution so a missing registration fails
            // construction instead of surfacing partway through a run.
            Guard.AgainstNull(documentRepository, "DocumentRepository", "DocumentRepository cannot be null");
            Guard.AgainstNull(bundleRepository, "bundleRepository", "Bundle repository cannot be null");
            Guard.AgainstNull(restartManager, "restartManager", "Restart manager cannot be null");
            Guard.AgainstNull(threadPool, "threadPool", "threadPool cannot be null");
        }
        #endregion

        //IStopable implementation
        public void Execute()
        {
            // Runs the whole document on the caller's thread and returns only after the run ends;
            // StopAll from another thread is the way to interrupt it.
            RunDocument();
        }

        /// <summary>
        /// Empty until ParseDocument has loaded the document, and afterwards the parsed document's
        /// id rather than the constructor argument; FriendlyName and several log lines use it.
        /// </summary>
        public string DocumentId
        {
            get
            {
                if (documentDto != null)
                {
                    return documentDto.DocumentId;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Lazily loads the scheduler state under the static lock; the C# lock is reentrant, so
        /// DiscoverPlugins can read this while already holding the same lock.
        /// </summary>
        internal static DocumentSchedulerStateDto DocummentSchedulerState
        {
            get
            {
                lock (StaticLockObject)
                {
                    return schedulerStateDto ?? (schedulerStateDto = DocumentSchedulerStateDto.LoadState());
                }
            }
        }

        /// <summary>
        /// Reads the document file from the current repository into documentDto, which every later
        /// step uses, and logs the interim state loaded with it.
        /// </summary>
        private void ParseDocument()
        {
            string source = documentRepository.GetDocumentPath(documentId, DocumentRepositoryType.Current);
            Log.DebugFormat("Processing document {0} at {1} : ", documentId, source);
            documentDto = DocumentDto.ParseFromFilePath(source);
            Log.DebugFormat("Interim Document state : {0}: ", documentDto.DocumentState.ToJsonStringIndented());
        }

        /// <summary>
        /// Asks the scheduled task store to stop a running worker by friendly name, under the
        /// static lock. If the store can't be resolved the stop is skipped with an error log and
        /// PersistWorkersPlugin carries on with the next worker.
        /// </summary>
        private void StopWorkerPlugin(string friendlyName)
        {
            lock (StaticLockObject)
            {
                IScheduledTaskStore taskStore;
                try
                {
                    taskStore = ServiceLocator.Current.GetInstance<IScheduledTaskStore>();
                }
                catch (Exception)
                {
                    Log.Error("Failed to get IScheduledTaskStore instance from unity.");
                    return;
                }

                if (taskStore != null)
                {
                    taskStore.StopWorkerPlugin(friendlyName);
                }
            }
        }

        /// <summary>
        /// Drives one run: parse, validate, evaluate, discover plugins, build the runner factory,
        /// then run plugins, checking the cancellation token between steps. Whatever happens
        /// inside, it then waits for running plugins, recomputes the overall status, saves results
        /// and either moves the document to completed and replies, or leaves it in current.
        /// </summary>
        public void RunDocument()
        {
            // Every log line of this run on this thread, including those from called methods,
            // carries the document name and run id.
            using (log4net.NDC.Push(this.diagnosticsContext))
            {
                try
                {
                    Log.DebugFormat("RunDocument : DocumentName={0}, RunId={1}", documentId, runId);
                    try
                    {
                        // Must come first, since every later step reads documentDto.
                        ParseDocument();
                        Guard.AgainstNull(documentDto, "documentDto", "documentDto cannot be null for documentId=" + documentId);
                        // Stamped onto the document so saved results, replies and plugin callbacks
                        // carry this run's identity.
                        documentDto.RunId = runId;
                        documentDto.DiagnosticsContext = this.diagnosticsContext;
                        Log.Info(string.Format("RunDocument : DocumentName={0}, RunId={1}, Reapply={2}, SchemaVersion={3}",
                            documentDto.DocumentId, documentDto.RunId, documentDto.Reapply, documentDto.SchemaVersion));
                        // The document is validated here and its state in Evaluate; a failure in
                        // either goes to the general handler and marks the run Failed.
                        documentDto.Validate();
                        Evaluate();

                        // Checked before discovery so a stop requested while parsing or validating
                        // skips all plugin work.
                        documentCancellationToken.ThrowIfCancellationRequested();
                        // Discovery runs only while the shared scheduler state says plugins are
                        // undiscovered, so later documents in the same process skip it.
                        DiscoverPlugins();

                        // Must precede plugin execution because GetPluginRunner uses the factory
                        // built here.
                        InitializePluginRunner();

                        documentCancellationToken.ThrowIfCancellationRequested();
                        // A reboot request or a cancellation can make this return or throw before
                        // every plugin set has run.
                        LoadAndRunPlugins();

                        isComplete = true;

                        documentCancellationToken.ThrowIfCancellationRequested();
                        // A reboot needs both the document state flag, set by a plugin completion,
                        // and a pending request on the restart manager. Results are saved and the
                        // reboot requested, and the early return skips waiting, status
                        // determination and the move to completed, so the document stays in
                        // current for the next start.
                        if (documentDto.DocumentState.RequestedReboot && restartManager.RebootRequestCount > 0)
                        {
                            //write the local final document state to the disk.
                            SaveResults();

                            //request a reboot.
                            RebootMachine();
                            return;
                        }

                        // A stop that arrives after plugins finished still throws here and is
                        // reported by the stop handler rather than as a normal finish.
                        documentCancellationToken.ThrowIfCancellationRequested();
                    }
                    catch (Exception e)
                    {
                        // Cancellation arrives as OperationCanceledException from
                        // ThrowIfCancellationRequested; the stop type recorded by StopAll decides
                        // how the interrupted run is reported.
                        if (e is OperationCanceledException)
                        {
                            if (stopType == StopType.HardStop)
                            {
                                //hard stop: treat it as a cancelled task, not an incomplete task.
                                Log.InfoFormat("Document execution was cancelled. DocumentId={0}, stopType={1}", documentId, stopType);
                                documentDto.DocumentResult.Status = ResultStatus.Cancelled;
                                documentDto.DocumentResult.ResultStandardOut = string.Format("User Cancelled: Document execution was cancelled by the user. ErrorType:{0}, ErrorMessage:{1},",
                                    e.GetType(), e.Message);
                                // A hard stop counts as complete, so the cancelled document moves
                                // to completed and goes through the completion reply below.
                                isComplete = true;
                            }
                            else
                            {
                                //other stops: treat it as an incomplete task so that it is resumed after the service starts again.
                                Log.InfoFormat("Document execution will resume post service restart. DocumentId={0}, stopType={1}", documentId, stopType);
                                documentDto.DocumentResult.Status = ResultStatus.InProgress;
                                documentDto.DocumentResult.ResultStandardOut = string.Format("Service Restart: Document execution will resume post service start. ErrorType:{0}, ErrorMessage:{1},",
                                        e.GetType(), e.Message);
                                // A false flag is what keeps the document in current after the
                                // checks below, unless its recomputed status counts as complete
                                // anyway.
                                isComplete = false;
                            }
                        }
                        else
                        {
                            // Any other failure marks the run Failed and also writes the message
                            // into the trace output carried by the completion reply; isComplete is
                            // left untouched, so a failed document still moves to completed.
                            Log.Error(string.Format("Failed to run document {0}. ErrorType:{1}, ErrorMessage: {2}", documentId, e.GetType(), e.Message), e);
                            documentDto.DocumentResult.Status = ResultStatus.Failed;
                            documentDto.DocumentResult.ResultStandardOut = documentDto.DocumentTraceOutput = string.Format("Document failed to execute. ErrorMessage:{0}, ErrorType:{1}",
                                        e.Message, e.GetType());
                        }
                    }

                    //block until all plugins complete.
                    BlockUntilComplete();

                    // The saved result and state carry the overall status, which the CLI's result listing shows.
                    DetermineOverallDocumentStatus();
                    SaveResults();

                    // The document leaves current when the run finished, failed or was hard
                    // stopped, or when its recomputed status counts as complete even though a soft
                    // stop cleared the flag.
                    if (isComplete || (documentDto != null && documentDto.DocumentResult.Status.IsResultStatusComplete()))
                    {
                        Log.DebugFormat("Document={0} is complete, hence moving to completed.", documentId);
                        // The move happens before the reply, so an exception while replying
                        // reaches the outer handler after the document has already left current.
                        documentRepository.MoveFromCurrentToCompleted(documentId);

                        SendResponseOnDocumentCompletion();
                    }
                    else
                    {
                        Log.DebugFormat("Document={0} is not complete yet, hence leaving it in current.", this.DocumentId);
                    }
                }
                catch (Exception e)
                {
                    // Catches anything thrown outside the inner handler, including from waiting,
                    // status determination, saving, moving or replying, and from the inner handler
                    // itself, then moves the document to corrupt.
                    Log.Error(string.Format("Fatal error encountered while running DocumentId={0}", documentId), e);
                    documentRepository.MoveFromCurrentToCorrupt(documentId);
                }
            }
        }

        private void RebootMachine()
        {
            // The reboot is delegated to the task manager resolved from the locator; if that
            // resolves to null, nothing more happens and the document stays in current.
            DocumentsTaskManager taskManager = ServiceLocator.Current.GetInstance<DocumentsTaskManager>();
            if (taskManager != null)
            {
                taskManager.RebootMachine();
            }
        }

        private void InitializePluginRunner()
        {
            // The factory receives the parsed document, so this must run after ParseDocument; the
            // callback is stored for RunPlugins to hand to each executor.
            pluginJobRunnerFactory = new PluginJobRunnerFactory(this.documentDto, threadPool);
            pluginRunnerCallBack = GetPluginRunner;
        }

        #region Methods

        /// <summary>
        /// Requires a parsed document; RunPluginsSet uses it to decide whether plugins completed in
        /// an earlier run are skipped.
        /// </summary>
        public bool IsCommand
        {
            get
            {
                return documentDto.IsCommandDocument;
            }
        }

        /// <summary>
        /// Upload status to service
        /// </summary>
        /// <param name="documentId">documentId</param>
        /// <param name="documentOverallStatus">overall doc status</param>
        /// <param name="statusMessage">status message</param>
        public static void UploadStatus(string documentId, AssociationStatusName documentOverallStatus, string statusMessage)
        {
            // Acts as a no-op when desired-state document updates are turned off in the agent
            // constants.
            if (!Constants.Instance.DesiredStateDocumentUpdateEnabled)
            {
                return;
            }

            var ssmAdapter = new SsmAdapter(ServiceLocator.Current.GetInstance<IAmazonSimpleSystemsManagement>());
            ssmAdapter.UpdateAssociationStatus(documentId, documentOverallStatus, statusMessage);
        }

        /// <summary>
        /// Invoking this function would determine the overall document
        /// status based on the status of all invoked plugins
        /// </summary>
        public void DetermineOverallDocumentStatusForConfig()
        {
            // Config rules: an earlier Cancelled, Failed or TimedOut document status is kept;
            // otherwise any plugin with a pending status makes it InProgress, all plugins Success
            // makes it Success, and anything else makes it Failed. For example three Success
            // plugins give Success, while two Success plugins and one whose status is neither
            // pending nor Success give Failed.
            Guard.AgainstNull(documentDto);
            var result = documentDto.DocumentResult;
            // With no plugins at all the document counts as succeeded unless already terminal, the
            // result code is reset to 0, and the message is replaced even when a terminal status
            // is kept.
            if (!documentDto.RuntimeConfig.Any())
            {
                if (result.Status != ResultStatus.Cancelled && result.Status != ResultStatus.Failed && result.Status != ResultStatus.TimedOut)
                {
                    result.Status = ResultStatus.Success;
                }

                result.ResultStandardOut = "RuntimeStatusCounts=[], RuntimeStatus=[], RuntimeConfig is empty, nothing to process, marking as succeeded.";
                result.ResultCode = 0;
            }
            else
            {
                // Groups plugins by status into counts, for example {Success: 2, Failed: 1} for
                // three plugins.
                var statusCounts = documentDto.RuntimeConfig.Values.GroupBy(p => p.Result.Status).ToDictionary(s => s.Key, s => s.Count());

                // Pending is decided by IsResultStatusPending, so several distinct statuses can
                // add to this count.
                var pendingCount = statusCounts.Where(s => s.Key.IsResultStatusPending()).Sum(s => s.Value);
                var successCount = statusCounts.Where(s => s.Key == ResultStatus.Success).Sum(s => s.Value);

                if (result.Status != ResultStatus.Cancelled &&
                    result.Status != ResultStatus.Failed &&
                    result.Status != ResultStatus.TimedOut)
                {
                    if (pendingCount > 0)
                    {
                        result.Status = ResultStatus.InProgress;
                    }
                    else if (successCount == documentDto.RuntimeConfig.Count)
                    {
                        // Compared with the number of plugins, so disabled plugins that
                        // RunPluginsSet reported as Success count toward it.
                        result.Status = ResultStatus.Success;
                    }
                    else
                    {
                        result.Status = ResultStatus.Failed;
                    }
                }

                // Kept on the document with string keys so both reply methods can send the counts
                // in AdditionalInfo.
                documentDto.RuntimeStatusCounts = statusCounts.ToDictionary(s => s.Key.ToString(), s => s.Value);

                // Builds the counts part, for example Success=2,Failed=1, with commas only between
                // entries.
                StringBuilder statusCountBuilder = new StringBuilder();
                int counter = 0;
                foreach (var keyValPair in statusCounts)
                {
                    statusCountBuilder.AppendFormat(counter++ == 0 ? "{0}={1}" : ",{0}={1}",
                        keyValPair.Key,
                        keyValPair.Value);
                }

                StringBuilder pluginSetStatusBuilder = new StringBuilder();
                counter = 0;
                // Each plugin becomes name={Status}, and one that did not succeed also carries its
                // standard output after a comma, for example a={Success},b={Failed,<its output>}.
                foreach (var keyValPair in documentDto.RuntimeConfig)
                {
                    string runtimeStatus = keyValPair.Value.Result.Status.ToString();
                    if (keyValPair.Value.Result.Status != ResultStatus.Success)
                    {
                        runtimeStatus = string.Format("{0},{1}",
                             runtimeStatus,
                             keyValPair.Value.Result.ResultStandardOut);
                    }

                    pluginSetStatusBuilder.AppendFormat(counter++ == 0 ? "{0}={{{1}}}" : ",{0}={{{1}}}",
                        keyValPair.Key,
                        runtimeStatus);
                }

                // The summary replaces the document's standard output, for example
                // RuntimeStatusCounts=[Success=1,Failed=1],
                // RuntimeStatus=[a={Success},b={Failed,...}].
                result.ResultStandardOut = string.Format("RuntimeStatusCounts=[{0}], RuntimeStatus=[{1}]", statusCountBuilder, pluginSetStatusBuilder);
            }

            Log.Debug(documentDto.DocumentResult.ResultStandardOut);
        }

        /// <summary>
        /// Invoking this function would determine the overall document
        /// status based on the status of all invoked plugins
        /// </summary>
        public void DetermineOverallDocumentStatusForCommand()
        {
            // Command rules: plugin outcomes override in the order Failed, then TimedOut, then
            // Cancelled, each chosen if any plugin or the prior document status has it; only then
            // does all-Success give Success, and anything else is InProgress. For example one
            // Failed and one still-running plugin give Failed, and one TimedOut and one Cancelled
            // plugin give TimedOut.
            Guard.AgainstNull(documentDto);
            var result = documentDto.DocumentResult;
            // Same empty-document handling as the config variant.
            if (!documentDto.RuntimeConfig.Any())
            {
                if (result.Status != ResultStatus.Cancelled &&
                    result.Status != ResultStatus.Failed &&
                    result.Status != ResultStatus.TimedOut)
                {
                    result.Status = ResultStatus.Success;
                }

                result.ResultStandardOut = "RuntimeStatusCounts=[], RuntimeStatus=[], RuntimeConfig is empty, nothing to process, marking as succeeded.";
                result.ResultCode = 0;
            }
            else
            {
                var statusCounts = documentDto.RuntimeConfig.Values.GroupBy(p => p.Result.Status).ToDictionary(s => s.Key, s => s.Count());

                var pendingCount = statusCounts.Where(s => s.Key.IsResultStatusPending()).Sum(s => s.Value);
                var successCount = statusCounts.Where(s => s.Key == ResultStatus.Success).Sum(s => s.Value);
                var failedCount = statusCounts.Where(s => s.Key == ResultStatus.Failed).Sum(s => s.Value);
                var timedOutCount = statusCounts.Where(s => s.Key == ResultStatus.TimedOut).Sum(s => s.Value);
                var cancelledCount = statusCounts.Where(s => s.Key == ResultStatus.Cancelled).Sum(s => s.Value);

                // The order of this chain sets the precedence; reordering it changes which status
                // wins when plugins end differently.
                if (failedCount > 0 || result.Status == ResultStatus.Failed)
                    result.Status = ResultStatus.Failed;
                else if (timedOutCount > 0 || result.Status == ResultStatus.TimedOut)
                    result.Status = ResultStatus.TimedOut;
                else if (cancelledCount > 0 || result.Status == ResultStatus.Cancelled)
                    result.Status = ResultStatus.Cancelled;
                else if (successCount == documentDto.RuntimeConfig.Count)
                    result.Status = ResultStatus.Success;
                else
                    result.Status = ResultStatus.InProgress;

                documentDto.RuntimeStatusCounts = statusCounts.ToDictionary(s => s.Key.ToString(), s => s.Value);

                var statusCountBuilder = new StringBuilder();
                int counter = 0;
                foreach (var keyValPair in statusCounts)
                {
                    statusCountBuilder.AppendFormat(counter++ == 0 ? "{0}={1}" : ",{0}={1}",
                        keyValPair.Key,
                        keyValPair.Value);
                }

                StringBuilder pluginSetStatusBuilder = new StringBuilder();
                counter = 0;
                // Built the same way as in the config variant, so both kinds of document produce
                // the same summary format.
                foreach (var keyValPair in documentDto.RuntimeConfig)
                {
                    string runtimeStatus = keyValPair.Value.Result.Status.ToString();
                    if (keyValPair.Value.Result.Status != ResultStatus.Success)
                    {
                        runtimeStatus = string.Format("{0},{1}",
                             runtimeStatus,
                             keyValPair.Value.Result.ResultStandardOut);
                    }

                    pluginSetStatusBuilder.AppendFormat(counter++ == 0 ? "{0}={{{1}}}" : ",{0}={{{1}}}",
                        keyValPair.Key,
                        runtimeStatus);
                }

                result.ResultStandardOut = string.Format("RuntimeStatusCounts=[{0}], RuntimeStatus=[{1}]", statusCountBuilder, pluginSetStatusBuilder);
            }

            Log.Debug(documentDto.DocumentResult.ResultStandardOut);
        }

        /// <summary>
        /// Invoking this function would determine the overall document
        /// status based on the status of all invoked plugins
        /// </summary>
        public void DetermineOverallDocumentStatus()
        {
            Log.DebugFormat("Requesting overall document status");
            // Dispatches on document kind; RunDocument and both reply methods call this, so the
            // status is recomputed before each save and each reply.
            if (documentDto.IsCommandDocument)
            {
                DetermineOverallDocumentStatusForCommand();
            }
            else
            {
                DetermineOverallDocumentStatusForConfig();
            }
        }

        /// <summary>
        /// Discovers the plugins in the bundle repository once
        /// </summary>
        public void DiscoverPlugins()
        {
            // The flag check and the discovery happen under one static lock, so concurrent
            // documents can't both run discovery.
            lock (StaticLockObject)
            {
                if (!DocummentSchedulerState.PluginsDiscovered)
                {
                    Log.Debug("Discovering plugins...");
                    bundleRepository.DiscoverPlugins();
                    DocummentSchedulerState.PluginsDiscovered = true;
                    Log.Debug("Done discovering plugins.");
                }
            }
        }

        public void Evaluate()
        {
            // Only the document state is validated here; RunDocument validates the document itself
            // just before.
            documentDto.DocumentState.Validate();
        }

        /// <summary>
        /// Execute plugins in a given document
        /// </summary>
        public void LoadAndRunPlugins()
        {
            documentCancellationToken.ThrowIfCancellationRequested();

            Log.Debug("starting to run plugins");

            // An empty config returns without starting an executor or clearing the reboot flag, so
            // BlockUntilComplete afterwards returns at once.
            if (documentDto == null || documentDto.RuntimeConfig == null || !documentDto.RuntimeConfig.Any())
            {
                Log.Warn("Document RuntimeConfig is empty. Nothing to process.");
                return;
            }

            // Cleared before any plugin runs so only a reboot requested by this run's completions
            // can trigger the reboot path in RunDocument.
            documentDto.DocumentState.RequestedReboot = false;

            //Load the plugin metadata
            AttachPlugins(documentDto.RuntimeConfig);

            // Must follow AttachPlugins, which fills in the plugin type and enabled flag that the
            // worker filter reads.
            PersistWorkersPlugin();
            
            //pre-upload the document logs to s3, before anything will be executed.
            UploadLogsToS3(true);
            
            // The serial or parallel choice comes from agent constants, not from the document.
            if (Constants.Instance.PluginSerialExecutionMode)
            {
                Log.DebugFormat("Executing plugins of documentId {0} in serial order.", documentDto.DocumentId);
                LoadAndRunPluginsInSerial();
            }
            else
            {
                Log.DebugFormat("Executing plugins of documentId {0} in parallel order.", documentDto.DocumentId);
                LoadAndRunPluginsInParallel();
            }
        }

        /// <summary>
        /// Writes each worker plugin in the document out as a standalone single-plugin document in
        /// the workers folder, or deletes that file when its start type is not Enabled; in both
        /// cases any running copy of the worker is then stopped.
        /// </summary>
        public void PersistWorkersPlugin()
        {
            //1. get worker plugins for the current document.
            IDictionary<string,PluginDto> configs = documentDto.RuntimeConfig;
            if (configs.Any())
            {
                // A worker is an enabled plugin whose type string equals the full name of
                // IWorkerPlugin; the query is deferred, so Count and the loop each re-evaluate it.
                var workers = configs.Where(p => p.Value.Enabled && typeof (IWorkerPlugin).FullName.Equals(p.Value.PluginType));
                Log.InfoFormat("Applicable worker plugins in document={0} is {1} ", documentId, workers.Count());
                //2. persist into workers folder.
                foreach (KeyValuePair<string,PluginDto> w in workers)
                {
                    // The file path is built from the plugin key as returned by PathName, inside
                    // the workers repository.
                    string path = documentRepository.GetDocumentPath(w.Key.PathName(), DocumentRepositoryType.Workers);
                    if (w.Value.Settings.StartType == WorkerStartType.Enabled)
                    {
                        // Persisted is set on the document's own plugin entry by
                        // GetWorkerDocument, so a worker already written out is not rewritten.
                        if (!w.Value.Persisted)
                        {
                            DocumentDto dto = GetWorkerDocument(w.Key, w.Value);
                            // The workers directory may not exist before the first worker is
                            // written.
                            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentWorkers);
                            Log.DebugFormat("Persisting worker plugin {0} at {1}", w.Key, path);
                            //json file.
                            File.WriteAllText(path, JsonConvert.SerializeObject(dto, Formatting.Indented));
                            //txt file to view in the browser.
                            File.WriteAllText(string.Format("{0}.{1}.txt", path, DocumentDto.IsoDate()), JsonConvert.SerializeObject(dto, Formatting.Indented));
                        }
                    }
                    else
                    {
                        Log.DebugFormat("Deleting worker plugin {0} at {1} since its startType is disabled.", w.Key, path);
                        // Disabling the entry here also makes RunPluginsSet treat it as a disabled
                        // plugin later in this document.
                        FileUtils.Delete(path);
                        w.Value.Enabled = false;
                    }
                    //3. stop any existing worker plugins.
                    Log.DebugFormat("Stopping any existing worker plugin {0}", w.Key);
                    // Runs for every worker, whether it was persisted, skipped or deleted.
                    this.StopWorkerPlugin(w.Key);
                }
            }
        }

        /// <summary>
        /// Reuses the document's own PluginDto instance rather than a copy, so setting
        /// SourceDocumentId and Persisted here also changes the entry in this document's
        /// RuntimeConfig.
        /// </summary>
        private DocumentDto GetWorkerDocument(string friendlyName, PluginDto pluginDto)
        {
            PluginDto workerPluginDto = pluginDto;
            workerPluginDto.SourceDocumentId = documentId;
            workerPluginDto.Persisted = true;
            // The worker document is keyed by the name PathName returns, is always reapplied, and
            // neither replies nor updates association status.
            DocumentDto workerDoc = new DocumentDto
            {
                DocumentId = friendlyName.PathName(),
                Reapply = true,
                SendReply = false,
                UpdateAssociationStatus = false,
                SchemaVersion = "1.0",
                Description = string.Format("worker config for {0}", friendlyName),
                RuntimeConfig = new Dictionary<string, PluginDto>()
                {
                    {friendlyName, workerPluginDto}
                },
            };

            return workerDoc;
        }

        #region Results

        /// <summary>
        /// Save document result and current state to disk
        /// </summary>
        public void SaveResults()
        {
            documentDto.SaveResults();
        }

        #endregion

        /// <summary>
        /// Stops all plugins being executed in the current DocumentTask instance
        /// </summary>
        /// <param name="stopTypeEnum">hard or soft stop plugins.</param>
        public void StopAll(StopType stopTypeEnum)
        {
            // Recorded before cancelling so the running thread sees the stop type when its
            // OperationCanceledException handler runs.
            this.stopType = stopTypeEnum;
            Log.DebugFormat("DocumentTask has been requested to stoptype={0} for Document {1}", this.stopType, this.DocumentId);
            // Cancelling the token only stops RunDocument at its next check; plugins already
            // running are stopped through the executor below.
            documentCancellationTokenSource.Cancel();
            if (pluginsExecutor != null)
            {
                Log.DebugFormat("Stopping all plugins for DocumentId={1}", this.stopType, this.DocumentId);
                // Only the most recently scheduled set is reached, since each set replaces
                // pluginsExecutor; the caller then waits as well, so StopAll returns only once
                // jobs finish or the budget runs out.
                pluginsExecutor.StopAll(this.stopType);
            }

            //block until documenttask completes.
            BlockUntilComplete();
        }

        /// <summary>
        /// Polls the active job count. Under HardStop it waits up to
        /// HardStopPluginExecutionTimeoutInSeconds in 0.5 s steps. Otherwise it waits up to
        /// SoftStopPluginExecutionTimeoutInSeconds in 10 s steps. The interval is subtracted before
        /// sleeping, so with a 60 s budget and 10 s steps there are at most 5 sleeps, or 50 s. It
        /// returns at once if no set was started.
        /// </summary>
        private void BlockUntilComplete()
        {
            // Called at the end of RunDocument and from StopAll, possibly on two threads at once;
            // each call runs its own countdown.
            Log.DebugFormat("waiting for Document={0} to complete.", this.DocumentId);
            TimeSpan timeToWait = TimeSpan.FromSeconds(Constants.Instance.SoftStopPluginExecutionTimeoutInSeconds);
            var waitInterval = TimeSpan.FromSeconds(10);
            if (stopType == StopType.HardStop)
            {
                timeToWait = TimeSpan.FromSeconds(Constants.Instance.HardStopPluginExecutionTimeoutInSeconds);
                waitInterval = TimeSpan.FromSeconds(0.5);
            }
            
            // Only the latest executor's active jobs are counted, and the loop ends as soon as
            // none remain without spending the rest of the budget.
            while (pluginsExecutor != null && pluginsExecutor.CountActiveJobs() > 0)
            {
                //subtract the wait interval
                timeToWait = timeToWait.Subtract(waitInterval);
                if (timeToWait.TotalSeconds <= 0)
                {
                    Log.WarnFormat("waited too long for document={0} to complete. Exiting.", this.DocumentId);
                    break;
                }
                Log.DebugFormat("waiting for Document={0} to complete. Will wait another {1} [d.]hh:mm:ss units.", this.DocumentId, timeToWait);
                Thread.Sleep(waitInterval);
            }
        }

        /// <summary>
        /// Reports the execution results to service
        /// </summary>
        public void SendResponseOnDocumentCompletion()
        {
            // Sends the final reply and association status after the document has moved to
            // completed, then uploads working-directory logs to S3. Status is recomputed first so
            // the reply and association status carry the same overall status.
            Log.DebugFormat("Sending Response on document={0} completion", documentId);
            DetermineOverallDocumentStatus();
            // The completion reply carries no per-plugin entries; those went out in the per-plugin
            // replies.
            if (documentDto.SendReply)
            {
                var result = new DocumentResultDto
                {
                    AdditionalInfo = new AdditionalInfo()
                    {
                        Agent = Constants.Instance.ServiceInfo,
                        DateTime = DateTime.UtcNow.ToIso8601String(),
                        RunId = documentDto.RunId,
                        RuntimeStatusCounts = documentDto.RuntimeStatusCounts,
                        Metrics = documentDto.Metrics
                    },
                    DocumentStatus = documentDto.IsCommandDocument ?
                                         CoralUtil.ConvertToCommandInvocationStatusName(documentDto.DocumentResult.Status).ToString() :
                                         CoralUtil.ConvertToAssociationStatusName(documentDto.DocumentResult.Status).ToString(),
                    DocumentTraceOutput = documentDto.DocumentTraceOutput,
                    RuntimeStatus = new Dictionary<string, PluginResultDto>()
                };

                // The completion time is recorded as a metric under a fixed key, matching the
                // reply timestamp.
                result.AdditionalInfo.Metrics.Add("documentCompleteTimestamp", result.AdditionalInfo.DateTime);
                Log.DebugFormat("SendReply on document completion : {0}", result.ToJsonStringIndented());

                var mdsAdapter = new MdsAdapter(ServiceLocator.Current.GetInstance<IAmazonEC2Messaging>());
                // While an bellatia:updateAgent run is still InProgress, the reply is sent without
                // deleting the message. The log line says another process handles the deletion.
                if (documentDto.RuntimeConfig != null &&
                    documentDto.RuntimeConfig.ContainsKey("bellatia:updateAgent") &&
                    documentDto.DocumentResult.Status == ResultStatus.InProgress)
                {
                    Log.InfoFormat("MessageDeletion skipped as it will be handled by external process");
                    mdsAdapter.SendReply(documentDto.MessageId, result.ToJsonString());
                }
                else
                {
                    // Every other case replies and deletes the message with the document's message
                    // id in one call.
                    mdsAdapter.SendReplyAndDeleteMessage(documentDto.MessageId, result.ToJsonString());
                }
            }

            // Association status is sent independently of SendReply; its failures are logged
            // together with a dump of the Unity container contents and don't stop the log upload
            // below.
            if (documentDto.UpdateAssociationStatus)
            {
                try
                {
                    AssociationStatusName statusName = CoralUtil.ConvertToAssociationStatusName(documentDto.DocumentResult.Status);
                    var ssmAdapter = new SsmAdapter(ServiceLocator.Current.GetInstance<IAmazonSimpleSystemsManagement>());
                    ssmAdapter.UpdateAssociationStatus(documentDto.DocumentId, statusName, documentDto.DocumentResultString);

                }
                catch (Exception e)
                {
                    Log.Error("Failed to upload configuration status to ssm service.", e);
                    Initialization.DumpUnityContents();
                }
            }
            
            //upload logs to s3
            UploadLogsToS3(false);
        }


        /// <summary>
        /// Called with dryRun true before any plugin runs, where it only validates bucket access,
        /// and with false at completion, where it uploads the working directory. A non-empty
        /// message from either step counts as a failure: it is appended to the trace output and
        /// blocks every later upload from this task. Exceptions are logged at debug level and
        /// swallowed, so S3 problems never fail the document.
        /// </summary>
        private void UploadLogsToS3(bool dryRun)
        {
            if (s3TestUploadFailed)
            {
                Log.Debug("skipping upload since test upload to s3 failed");
                return;
            }
            
            try
            {
                if (Constants.Instance.S3LogUpload)
                {
                    //get values from the document first. 
                    string bucketName = documentDto.OutputS3BucketName;
                    // The key prefix comes from the same source as the bucket, so a document
                    // bucket is never paired with the agent's prefix; the prefix itself may be
                    // empty.
                    string keyPrefix = documentDto.OutputS3KeyPrefix;
                    if (string.IsNullOrEmpty(bucketName))
                    {
                        //get from the agent configuration.
                        bucketName = Constants.Instance.S3LogBucket;
                        keyPrefix = Constants.Instance.S3LogKey;
                    }
                    if (!string.IsNullOrEmpty(bucketName))
                    {
                        // Writing the chosen values back lets SendResponseOnPluginCompletion
                        // report them in each plugin reply.
                        documentDto.OutputS3BucketName = bucketName;
                        documentDto.OutputS3KeyPrefix = keyPrefix;
                        LogsUpload logsUpload = new LogsUpload(Constants.Instance.InstanceRegion());
                        // For prefix P and relative path R the upload goes under P/R; an empty
                        // prefix gives a path starting with a slash.
                        string logsPath = string.Format("{0}/{1}", keyPrefix, documentDto.S3RelativeKeyPath);
                        
                        if (dryRun)
                        {
                            // The validation message becomes the upload message, so a failed dry
                            // run also disables the final upload.
                            documentDto.S3UploadMessage =
                                logsUpload.ValidateAccess(bucketName, keyPrefix);
                        }
                        else
                        {
                            // Empty files and folders are pruned first, and the existence check
                            // then skips the upload when no working directory is left.
                            FileUtils.RemoveEmptyFilesOrFolders(documentDto.WorkingDirectory);
                            if (Directory.Exists(documentDto.WorkingDirectory))
                            {
                                documentDto.S3UploadMessage = logsUpload.UploadDirectory(bucketName, logsPath, documentDto.WorkingDirectory);
                            }
                        }
                        if (!documentDto.S3UploadMessage.IsNullOrWhiteSpace())
                        {
                            s3TestUploadFailed = true;
                            Log.Warn("s3upload failed. " + documentDto.S3UploadMessage);
                            documentDto.DocumentTraceOutput += documentDto.S3UploadMessage;
                        }
                    }
                    else
                    {
                        Log.DebugFormat("No bucket/key specified, skipping uploading logs to s3.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug("failed to upload logs to s3", e);
            }
        }

        /// <summary>
        /// Splits a character budget between standard output and standard error. With both present,
        /// the error header's length is reserved and the rest halved, output taking the smaller
        /// half: for a 2400 cap and a 35-character header, 2365 remain, so output may use 1182 and
        /// error 1183. If only one side overflows its half, it takes what the other leaves, so
        /// output 500 and error 3000 give error 1865. With one side only, output may use the whole
        /// cap and error the cap minus the header.
        /// </summary>
        private void CalculateLimitsForStandardOutputAndError(string output, string error, int totalLength, out int outputSize, out int errorSize)
        {
            var errorBeginningSize = BeginningOfError.Length;

            outputSize = output.IsNullOrWhiteSpace() ? 0 : output.Length;
            errorSize = error.IsNullOrWhiteSpace() ? 0 : error.Length;

            if (outputSize > 0 && errorSize > 0)
            {
                var remainsAfterErrorBeginning = totalLength - errorBeginningSize;
                var allowedOutputSize = remainsAfterErrorBeginning / 2;
                var allowedErrorSize = remainsAfterErrorBeginning - allowedOutputSize;

                // When both fit together, each keeps its own length even if one exceeds its half.
                if (outputSize + errorSize > remainsAfterErrorBeginning)
                {
                    if (errorSize > allowedErrorSize && outputSize > allowedOutputSize)
                    {
                        outputSize = allowedOutputSize;
                        errorSize = allowedErrorSize;
                    }
                    else if (errorSize > allowedErrorSize && outputSize <= allowedOutputSize)
                    {
                        errorSize = remainsAfterErrorBeginning - output.Length;
                    }
                    else if (outputSize > allowedOutputSize && errorSize <= allowedErrorSize)
                    {
                        outputSize = remainsAfterErrorBeginning - error.Length;
                    }
                }
            }
            else if (outputSize == 0 && errorSize != 0)
            {
                errorSize = totalLength - errorBeginningSize;
            }
            else if (outputSize != 0 && errorSize == 0)
            {
                outputSize = totalLength;
            }
        }

        /// <summary>
        /// Trims both streams, gets per-stream limits, and joins output, then the error header and
        /// error. A stream longer than its limit keeps its first limit-minus-marker characters
        /// followed by the truncation marker, so its part ends exactly at the limit. Blank streams
        /// add nothing, and with both blank the result is empty.
        /// </summary>
        public string MergeOutput(string standardOut, string standardError, int characterLimit)
        {
            // Trimming happens before measuring, so leading and trailing whitespace never uses up
            // the cap.
            if (!string.IsNullOrEmpty(standardOut))
            {
                standardOut = standardOut.Trim();
            }

            if (!string.IsNullOrEmpty(standardError))
            {
                standardError = standardError.Trim();
            }

            int outputLimit;
            int errorLimit;
            CalculateLimitsForStandardOutputAndError(standardOut, standardError, characterLimit, out outputLimit, out errorLimit);

            var errorLength = errorLimit;
            var outputLength = outputLimit;

            var builder = new StringBuilder();
            if (!standardOut.IsNullOrWhiteSpace())
            {
                if (standardOut.Length <= outputLength)
                    builder.Append(standardOut);
                else
                {
                    builder
                        .Append(standardOut.Substring(0, outputLength - TruncationForOutput.Length))
                        .Append(TruncationForOutput);
                }
            }

            if (!standardError.IsNullOrWhiteSpace())
            {
                // The header is written only when there is error text to follow it.
                builder.Append(BeginningOfError);
                if (standardError.Length <= errorLength)
                    builder.Append(standardError);
                else
                {
                    builder
                        .Append(standardError.Substring(0, errorLength - TruncationForError.Length))
                        .Append(TruncationForError);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reports the execution results to service
        /// </summary>
        public void SendResponseOnPluginCompletion(string pluginId)
        {
            // Sends a per-plugin reply when the document asks for replies;
            // PluginJobRunnerOnJobCompleted calls it under the instance lock right after storing
            // the plugin's result.
            Log.DebugFormat("Sending Response after executing plugin={0} for document={1}", pluginId, documentId);
            if (documentDto.SendReply)
            {
                // The result object belongs to the plugin entry, so the status changes below
                // persist in the document and feed the overall status.
                var result = documentDto.GetPluginConfig(pluginId).Result;

                // For command documents the timeout and cancel flags on the result override its
                // status; cancel is checked second, so it wins when both are set.
                if (documentDto.IsCommandDocument && result.IsTimedOut)
                {
                    result.Status = ResultStatus.TimedOut;
                    Log.InfoFormat("Setting plugin-result status of {0} to TimedOut:{1}", pluginId, result.Status);
                }
                if (documentDto.IsCommandDocument && result.IsCancelled)
                {
                    result.Status = ResultStatus.Cancelled;
                    Log.InfoFormat("Setting plugin-result status of {0} to Cancelled:{1}", pluginId, result.Status);
                }

                // A plugin that succeeded and asked for a reboot gets the restart count and limit
                // appended to its standard error on a new line, for example
                // RestartCount=1;MaxRestartLimit=N.
                if (result.Status == ResultStatus.SuccessAndReboot)
                {
                    result.ResultStandardError = string.Format("{0}{1}RestartCount={2};MaxRestartLimit={3}",
                            result.ResultStandardError, Environment.NewLine, documentDto.DocumentState.RequestedRebootCount, Constants.Instance.MaxRebootsPerDocument);
                }

                string mergedOutput = MergeOutput(result.ResultStandardOut, result.ResultStandardError, SsmOutputCap);
                // Recomputed on every plugin completion, so each reply reports the document status
                // as of this plugin, using its just-updated result.
                DetermineOverallDocumentStatus();

                Log.InfoFormat("Plugin's merged output length :{0}\nMerged Output:\r\n{1}", mergedOutput.Length, mergedOutput);

                // The per-plugin S3 prefix is the bare document prefix when either the prefix or
                // the bucket is empty, and otherwise prefix/relative path/plugin name path, for
                // example P/R/N.
                var documentResultDto = new DocumentResultDto
                {
                    AdditionalInfo = new AdditionalInfo()
                    {
                        Agent = Constants.Instance.ServiceInfo,
                        DateTime = DateTime.UtcNow.ToIso8601String(),
                        RunId = documentDto.RunId,
                        RuntimeStatusCounts = documentDto.RuntimeStatusCounts,
                        Metrics = documentDto.Metrics
                    },
                    DocumentStatus = documentDto.IsCommandDocument ?
                                        CoralUtil.ConvertToCommandInvocationStatusName(documentDto.DocumentResult.Status).ToString() :
                                        CoralUtil.ConvertToAssociationStatusName(documentDto.DocumentResult.Status).ToString(),
                    DocumentTraceOutput = documentDto.DocumentTraceOutput,
                    RuntimeStatus = new Dictionary<string, PluginResultDto>()
                    {
                        {
                          pluginId, new PluginResultDto
                            {
                                Name = documentDto.GetPluginConfig(pluginId).Name,
                                Code = result.ResultCode.ToString(CultureInfo.InvariantCulture),
                                Status = documentDto.IsCommandDocument ?
                                        CoralUtil.ConvertToCommandInvocationStatusName(result.Status).ToString() :
                                        CoralUtil.ConvertToAssociationStatusName(result.Status).ToString(),
                                Output = mergedOutput,
                                StartDateTime = result.StartDateTimeUtc.ToIso8601String(),
                                EndDateTime = result.EndDateTimeUtc.ToIso8601String(),
                                OutputS3BucketName = documentDto.OutputS3BucketName,
                                OutputS3KeyPrefix = documentDto.OutputS3KeyPrefix.IsEmpty() || documentDto.OutputS3BucketName.IsEmpty() ?
                                    documentDto.OutputS3KeyPrefix : string.Format("{0}/{1}/{2}", documentDto.OutputS3KeyPrefix, documentDto.S3RelativeKeyPath, documentDto.GetPluginConfig(pluginId).NamePath)
                            }
                        }
                    }
                };

                // The metric key is the plugin id followed by CompleteTimestamp, for example
                // myPluginCompleteTimestamp.
                documentResultDto.AdditionalInfo.Metrics.Add(pluginId + "CompleteTimestamp", documentResultDto.AdditionalInfo.DateTime);
                Log.DebugFormat("SendReply on plugin completion: {0}", documentResultDto.ToJsonStringIndented());

                var mdsAdapter = new MdsAdapter(ServiceLocator.Current.GetInstance<IAmazonEC2Messaging>());
                // Plugin replies never delete the message; deletion, where it happens, is left to
                // the completion reply.
                mdsAdapter.SendReply(documentDto.MessageId, documentResultDto.ToJsonString());
            }
        }

        /// <summary>
        /// Populate internal documentClass collection based on group of plugins in document
        /// </summary>
        /// <param name="pluginsData">plugins in this group</param>
        private void AttachPlugins(IEnumerable<KeyValuePair<string, PluginDto>> pluginsData)
        {
            Guard.AgainstNull(pluginsData, "pluginsData", "pluginsData parameter cannot be null");
            // Captured once before the loop: if the interim state is empty at the start every
            // plugin is recorded, and if it already holds entries from an earlier interrupted run
            // none are, so the saved states survive a resume.
            bool isInterimStateEmpty = documentDto.DocumentState.InterimPluginStates.Count == 0;
            foreach (var pluginData in pluginsData)
            {
                Log.Debug("Attaching plugin assembly details for plugin=" + pluginData.Key);

                // Look up assembly information from bundle
                PluginStateDto pluginStateInfo;
                // A plugin name missing from the bundle repository fails this guard and, through
                // RunDocument's handler, fails the whole run.
                Guard.AgainstFalse(bundleRepository.TryGetPlugin(pluginData.Key, out pluginStateInfo),
                                   "Plugin details cannot be found in repository with given plugin name " + pluginData.Key);

                PluginDto pluginConfig = pluginData.Value;
                pluginConfig.Name = pluginData.Key;
                pluginConfig.PluginClass = pluginStateInfo.ClassName;
                // The enabled flag comes from the bundle's plugin state, overriding any value in
                // the document; PersistWorkersPlugin may clear it again afterwards.
                pluginConfig.Enabled = pluginStateInfo.IsEnabled();
                pluginConfig.AssemblyPath = pluginStateInfo.AssemblyPath;
                pluginConfig.PluginType = pluginStateInfo.Type;
                pluginConfig.HasConsoleAccess = PluginClassification.HasInstanceConsoleAccess(pluginData.Key);
                pluginConfig.CriticalPath = PluginClassification.IsCriticalPlugin(pluginData.Key);
                // Every plugin gets the same timeout from the agent constants, converted from
                // seconds to milliseconds, for example 3600 seconds becomes 3600000.
                pluginConfig.TimeoutInMilliseconds = Constants.Instance.NormalPluginExecutionTimeoutInSeconds * 1000;
                if (isInterimStateEmpty)
                {
                    //only save interim PluginDtos into the interim document state for the first time
                    documentDto.DocumentState.InterimPluginStates.Add(pluginData.Key, pluginData.Value);
                }
            }
        }

        /// <summary>
        /// Builds the dependency graph for one set and rejects orderings that can't be met. An edge
        /// from a plugin to one it depends on is added only when that plugin is in the same set, so
        /// dependencies outside the set are ignored.
        /// </summary>
        private DirectedGraph<string> BuildDependencyGraph(IEnumerable<PluginDto> pluginConfigs)
        {
            HashSet<string> uniquePlugins = new HashSet<string>(pluginConfigs.Select(pc => pc.Name));
            var graph = new DirectedGraph<string>(null);
            foreach (PluginDto pluginConfig in pluginConfigs)
            {
                string name = pluginConfig.Name;
                graph.AddNode(name);
                if (pluginConfig.DependsOn != null)
                {
                    foreach (string dependentPluginName in pluginConfig.DependsOn)
                    {
                        if (uniquePlugins.Contains(dependentPluginName))
                        {
                            graph.AddEdge(name, dependentPluginName);
                        }
                    }
                }
            }

            //1. Circular dependency in the entire document
            if (graph.HasCycles())
            {
                throw new PluginException("Detected circular dependency among plugins!");
            }

            //2. Critical plugins cannot depend on non-critical plugins
            var criticalPlugins = pluginConfigs.Where(x => x.CriticalPath);
            var nonCriticalPlugins = pluginConfigs.Where(x => !x.CriticalPath);

            // Making every non-critical plugin depend on every critical one turns any dependency
            // of a critical plugin on a non-critical one into a cycle. For example critical A
            // depending on non-critical B gives edge A to B, and the added edge B to A closes the
            // loop.
            foreach (var nonCriticalPluginConfig in nonCriticalPlugins)
            {
                foreach (var criticalPlugin in criticalPlugins)
                {
                    graph.AddEdge(nonCriticalPluginConfig.Name, criticalPlugin.Name);
                }
            }

            // The first check already passed, so this one can only fail because of the edges just
            // added.
            if (graph.HasCycles())
            {
                throw new PluginException("Critical plugins cannot depend on non-critical plugins!");
            }

            return graph;
        }

        /// <summary>
        /// Called by the executor for each plugin id; the runner reports back through
        /// PluginJobRunnerOnJobCompleted with the id captured here, which links a finished job to
        /// its document entry.
        /// </summary>
        private IJobRunner<PluginInfo> GetPluginRunner(string pluginId)
        {
            IJobRunner<PluginInfo> runner = pluginJobRunnerFactory.CreatePluginJobRunner(pluginId);

            runner.JobCompleted += delegate(PluginInfo pluginInfo, Exception exception)
            {
                PluginJobRunnerOnJobCompleted(pluginId, pluginInfo, exception);
            };

            return runner;
        }

        /// <summary>
        /// Run plugins in the group in parallel:
        /// critical plugins first, then core plugins, then the rest.
        /// </summary>
        private void LoadAndRunPluginsInParallel()
        {
            // Sets run one after another in the order critical, core, then the rest, each with its
            // own executor; the last set holds plugins that are neither core nor critical.
            IDictionary<string, PluginDto> rc = documentDto.RuntimeConfig;

            Log.Info("starting critical plugins");
            var criticalPlugins = rc.Where(x => PluginClassification.IsCriticalPlugin(x.Key));
            RunPluginsSet(criticalPlugins);
            
            //explicitly check to see if any critical plugins requested a reboot.
            if (restartManager.RebootRequestCount > 0)
            {
                // Core and remaining plugins are left unrun, and RunDocument's reboot check takes
                // over from here.
                Log.Info("critical plugins have requested a reboot.");
                return;
            }
             
            documentCancellationToken.ThrowIfCancellationRequested();
            Log.Info("starting core plugins");
            var corePlugins = rc.Where(x => PluginClassification.IsCorePlugin(x.Key));
            RunPluginsSet(corePlugins);
            
            documentCancellationToken.ThrowIfCancellationRequested();
            Log.Info("starting rest plugins");
            var offCorePlugins = rc.Where(x => !PluginClassification.IsCorePlugin(x.Key) && !PluginClassification.IsCriticalPlugin(x.Key));
            RunPluginsSet(offCorePlugins);
        }

        /// <summary>
        /// The function executes a plugin at time.
        /// </summary>
        private void LoadAndRunPluginsInSerial()
        {
            // Each plugin becomes its own one-item set in dictionary order, so dependency edges
            // never apply here, and a reboot request stops the loop before the next plugin.
            foreach (KeyValuePair<string, PluginDto> pluginSet in documentDto.RuntimeConfig)
            {
                documentCancellationToken.ThrowIfCancellationRequested();
                RunPluginsSet(new[] { pluginSet });

                //explicitly check for any plugins requesting a reboot.
                if (restartManager.RebootRequestCount > 0)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Invoked when a plugin has completed its execution.
        /// </summary>
        /// <param name="pluginId">The plugin id.</param>
        /// <param name="pluginInfo">The plugin information.</param>
        /// <param name="exception">The exception.</param>
        private void PluginJobRunnerOnJobCompleted(string pluginId, PluginInfo pluginInfo, Exception exception)
        {
            // Holds the instance lock for the whole update and reply, so completions from parallel
            // plugins are recorded and reported one at a time, and pushes the run's diagnostic
            // context on the callback thread.
            lock (lockObject)
            {
                using (log4net.NDC.Push(documentDto.DiagnosticsContext))
                {
                    if (exception == null)
                    {
                        Log.Info(string.Format("PluginCompletion: {0} plugin execution completed successfully. Result-length : {1}. Result: {2}",
                            pluginId, pluginInfo.ExecutionOutput.ToString().Length, pluginInfo.ExecutionOutput));
                        // A reboot request is registered with the restart manager and the document
                        // state, and the interim state is saved with IsRebootRequested set before
                        // the result is stored on the document.
                        if (pluginInfo.ExecutionOutput.Status == ResultStatus.SuccessAndReboot)
                        {
                            restartManager.RequestPendingReboot();
                            documentDto.DocumentState.RequestReboot();

                            if (documentDto.DocumentState.InterimPluginStates.ContainsKey(pluginId))
                            {
                                Log.DebugFormat("{0} requested a reboot - therefore setting IsRebootRequested field to be true.", pluginId);
                                documentDto.DocumentState.InterimPluginStates[pluginId].Result.IsRebootRequested = true;
                            }

                            string jsonContents = documentDto.DocumentState.ToJsonStringIndented();
                            Log.DebugFormat("{0} requested a reboot - persisting interim document state to disk: {1}", pluginId, jsonContents);
                            documentDto.DocumentState.SaveState();
                        }

                        // The runner's output replaces the plugin's result in the document, which
                        // the status methods and the reply read next.
                        documentDto.GetPluginConfig(pluginId).Result = pluginInfo.ExecutionOutput;
                    }
                    else
                    {
                        Log.Error(string.Format("PluginCompletion: {0} plugin execution failed.", pluginId), exception);
                        // An exception from the runner becomes a Failed result with code 255 and
                        // the exception message as output.
                        documentDto.GetPluginConfig(pluginId).Result = new Result()
                        {
                            Status = ResultStatus.Failed,
                            ResultStandardOut = string.Format("{0} plugin execution failed with unhandled exception: {1}", pluginId, exception.Message),
                            ResultCode = 255
                        };
                    }

                    // Sent for both outcomes.
                    SendResponseOnPluginCompletion(pluginId);
                }
            }
        }

        /// <summary>
        /// Schedules one set: builds the dependency graph, gives every plugin an identical schedule
        /// so only the graph can order them, and starts a new ScheduledJobsRunner that replaces
        /// pluginsExecutor. An empty set schedules nothing and leaves the previous executor in
        /// place.
        /// </summary>
        private void RunPlugins(IEnumerable<PluginDto> enabledPlugins)
        {
            documentCancellationToken.ThrowIfCancellationRequested();
            Guard.AgainstNull(enabledPlugins, "enabledPlugins", "EnabledPlugins parameter cannot be null");

            if (enabledPlugins.Any())
            {
                DirectedGraph<string> dependencyGraph = this.BuildDependencyGraph(enabledPlugins);
                // Keyed by plugin name, which must be unique in the set or ToDictionary throws.
                var pluginSchedules = enabledPlugins.ToDictionary(x => x.Name, x => new JobSchedule(TimeSpan.Zero, 1));
                // Timers are made on demand as threading timer adapters for whatever delay the
                // scheduler asks for.
                Func<TimeSpan, ITimer> timerProvider = timeSpan => new ThreadingTimerAdapter(timeSpan);
                var dependentJobsScheduler = new DependentJobsScheduler<string>(dependencyGraph, pluginSchedules, timerProvider);
                pluginsExecutor = new ScheduledJobsRunner<string, PluginInfo>(dependentJobsScheduler, pluginRunnerCallBack, SaveSettingsIfNeeded);
                pluginsExecutor.RunJobs();
            }
        }

        /// <summary>
        /// Run plugins of a group from execution line up
        /// </summary>
        /// <param name="pluginsSet">plugins to run</param>
        private void RunPluginsSet(IEnumerable<KeyValuePair<string, PluginDto>> pluginsSet)
        {
            documentCancellationToken.ThrowIfCancellationRequested();
            Guard.AgainstNull(pluginsSet, "pluginsSet", "PluginsSet paremeter cannot be null");

            // Splits one set into disabled, skipped and runnable plugins, logs each group and runs
            // the runnable ones. For command documents, a plugin whose interim status is already
            // complete is skipped, so a command resumed after a restart or reboot does not rerun
            // finished plugins.
            if (pluginsSet.Any())
            {
                // Disabled plugins
                IEnumerable<KeyValuePair<string, PluginDto>> disabledPlugins = new List<KeyValuePair<string, PluginDto>>();

                // Plugins yet to be processed
                IEnumerable<PluginDto> pluginsAvailable = new List<PluginDto>();

                //Plugins skipped as part of command document plugin restart
                IEnumerable<string> pluginsToBeSkipped  = new List<string>();

                IDictionary<string, PluginDto> interimStates = documentDto.DocumentState.InterimPluginStates;
                if (IsCommand)
                {
                    // Looked up by plugin key in the interim states recorded by AttachPlugins;
                    // these queries are deferred and re-evaluated on each use.
                    pluginsToBeSkipped = pluginsSet.Where(p => interimStates[p.Key].Result.Status.IsResultStatusComplete()).Select(x => x.Value.Name);

                    pluginsAvailable = pluginsSet.Where(p => p.Value.Enabled && (!pluginsToBeSkipped.Contains(p.Value.Name))).Select(x => x.Value);

                }
                else
                {
                    pluginsAvailable = pluginsSet.Where(p => p.Value.Enabled).Select(x => x.Value);
                }
                
                // Disabled plugins, including workers disabled by PersistWorkersPlugin, are
                // reported as Success with a short message instead of being run.
                disabledPlugins = pluginsSet.Where(p => !p.Value.Enabled);
                // 1) Handle disabled plugins if any
                foreach (var disabledPlugin in disabledPlugins)
                {
                    string statusMessage = string.Format("{0} disabled.", disabledPlugin.Key);
                    Log.Info(statusMessage);
                    disabledPlugin.Value.Result.Status = ResultStatus.Success;
                    disabledPlugin.Value.Result.ResultStandardOut = statusMessage;
                }

                // 2) Handle available plugins
                //  2.1) Log all available
                var pluginNames = new StringBuilder();
                // Logs every plugin in the set, enabled or not.
                foreach (var pluginConfig in pluginsSet)
                {
                    pluginNames.AppendFormat("{0}{1}", pluginConfig.Key, Environment.NewLine);
                }

                Log.DebugFormat("Plugins available for execution:{0}", pluginNames);

                if (pluginsAvailable.Any())
                {
                    // 2.2) Log all enabled
                    pluginNames = new StringBuilder();
                    foreach (PluginDto pluginConfig in pluginsAvailable)
                    {
                        pluginNames.AppendFormat("{0}{1}", pluginConfig.Name, Environment.NewLine);
                    }

                    Log.DebugFormat("Enabled Plugins:{0}", pluginNames);
                }

                if (pluginsToBeSkipped.Any())
                {
                    //Log all skipped plugins
                    pluginNames = new StringBuilder();
                    foreach (var pluginConfig in pluginsToBeSkipped)
                    {
                        pluginNames.AppendFormat("{0}{1}", pluginConfig, Environment.NewLine);
                    }

                    Log.DebugFormat("Skipped Plugins:{0}", pluginNames);
                }

                // 2.3) Log all disabled
                if (disabledPlugins.Any())
                {
                    Log.DebugFormat("Printing disabled plugins..");
                    pluginNames = new StringBuilder();
                    foreach (var pluginConfig in disabledPlugins)
                    {
                        pluginNames.AppendFormat("{0}:{1}", pluginConfig.Key, pluginConfig.Value.ToJsonStringIndented());
                    }

                    Log.DebugFormat("Disabled Plugins:{0}", pluginNames);
                }
                
                // 2.4) Execute all plugins and return responses
                RunPlugins(pluginsAvailable);
            }
        }

        private void SaveSettingsIfNeeded()
        {
        }

        #endregion

        /// <summary>
        /// Cancels the document processing with a hard stop.
        /// </summary>
        internal void Cancel()
        {
            // A hard stop makes RunDocument report the run as Cancelled and treat it as complete,
            // and StopAll waits with the hard-stop budget and half-second polling.
            Log.InfoFormat("An existing document={0} processing is being cancelled.", this.documentId);
            StopAll(StopType.HardStop);
        }

        public string FriendlyName
        {
            // Before parsing, DocumentId is empty, so this reads just DocumentTask:.
            get { return "DocumentTask:" + this.DocumentId; }
        }

        public void RequestStop(StopType stopType)
        {
            // Unlike Cancel, the caller picks the stop type; StopAll records it before cancelling
            // so RunDocument reports the run accordingly.
            Log.InfoFormat("An existing document={0} processing is being requested to stop with stoptype={1}", this.documentId, stopType);
            StopAll(stopType);
        }
    }
}
