/*
 * A scheduled worker that polls Systems Manager for the document associated with this instance
 * and, when that document differs from the locally recorded id, downloads and submits it. Apply
 * only registers a recurring task with the scheduler, passing this plugin as the task, and Execute
 * does the polling. Execute gets the associated id from IDesiredStateDocument, compares it with
 * ICurrentInstanceDocument, and records the new id only after both download and submit return. The
 * poll frequency and the submission counter are static and shared by every instance, while the
 * stop, first-poll and console-logging flags belong to each instance.
 */
using System;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.Execute;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.Runtime;
using Amazon.SimpleSystemsManagement;
using log4net;

namespace Amazon.ZalraLor.Config.Internal.Plugins.GetDocument
{
    internal class GetDocumentPlugin : IConfigPlugin, IStopable, IWorkerPlugin
    {
        private const string PluginName = "bellatia:getDocument";

        private const string UpdateFrequencyKey = "SsmPollFrequencyMinutes";

        /// <summary>
        /// The lookup for SsmPollFrequencyMinutes receives these bounds and the default: at least 5
        /// minutes and at most 1440, one day.
        /// </summary>
        private const int MaxUpdateFrequencyMinutes = 1440;

        private const int MinUpdateFrequencyMinutes = 5;

        private const int DefaultUpdateFrequencyMinutes = 5;

        /// <summary>
        /// Sentinel value meaning the frequency has not been read yet.
        /// </summary>
        private const int UninitializedMinutes = 0;

        private readonly ICurrentInstanceDocument currentInstanceDocument;

        private readonly IDesiredStateDocument desiredStateDocument;

        private readonly IAmazonSimpleSystemsManagement amazonSSM;

        private readonly ILogger log;

        /// <summary>
        /// Cleared by RequestStop and checked once per Execute, so a run that is already past the
        /// check is not interrupted.
        /// </summary>
        private bool enabled = true;

        private bool enableJitter = true;

        /// <summary>
        /// True when the next failure should also go to the EC2 console; every successful poll sets
        /// it back to true.
        /// </summary>
        private bool logExceptionToConsole = true;

        private static int updateFrequencyMinutes = 0;

        private static readonly Random RandomNumber = new Random();

        /// <summary>
        /// Lets the first poll after start run at once, while later scheduled polls wait for a
        /// random jitter first.
        /// </summary>
        private bool firstPollCompleted;

        private static int configurationSubmittedCount = 0;

        /// <summary>
        /// Read from app config on first use and cached in the static field, which all instances
        /// share.
        /// </summary>
        private static int UpdateFrequencyMinutes
        {
            get
            {
                if (GetDocumentPlugin.updateFrequencyMinutes == UninitializedMinutes)
                {
                    GetDocumentPlugin.updateFrequencyMinutes = Constants.AppConfigFindInteger(UpdateFrequencyKey, DefaultUpdateFrequencyMinutes, MinUpdateFrequencyMinutes, MaxUpdateFrequencyMinutes);
                }
                return GetDocumentPlugin.updateFrequencyMinutes;
            }
        }

        public GetDocumentPlugin(ICurrentInstanceDocument currentInstanceDocument, IDesiredStateDocument desiredStateDocument, IAmazonSimpleSystemsManagement amazonSSM) : this(currentInstanceDocument, desiredStateDocument, amazonSSM, new Log4NetAndConsoleLogger(LogManager.GetLogger(typeof(GetDocumentPlugin)), Ec2ConsoleLog.Instance))
        {
        }

        internal GetDocumentPlugin(ICurrentInstanceDocument currentInstanceDocument, IDesiredStateDocument desiredStateDocument, IAmazonSimpleSystemsManagement amazonSSM, ILogger log)
        {
            Guard.AgainstNull(currentInstanceDocument, "currentInstanceDocument");
            Guard.AgainstNull(desiredStateDocument, "desiredStateDocument");
            Guard.AgainstNull(amazonSSM, "amazonSSM");
            Guard.AgainstNull(log, "log");
            this.log = log;
            this.currentInstanceDocument = currentInstanceDocument;
            this.desiredStateDocument = desiredStateDocument;
            this.amazonSSM = amazonSSM;
            this.log.Debug("InstanceConfigurationUpdated created");
        }

        public Result Apply(PluginApplyContext applyContext, PluginArgs pluginArgs)
        {
            Result result;
            Guard.AgainstNull(pluginArgs, "pluginArgs");
            Guard.AgainstNull(applyContext, "applyContext");
            Guard.AgainstNull(applyContext.Scheduler, "context.Scheduler");
            try
            {
                log.InfoFormat("Apply called - scheduling recurring configuration update check to run every {0} minutes.", UpdateFrequencyMinutes);
                ISchedule schedule = new Amazon.ZalraLor.Config.Impl.Schedule()
                {
                    CrontabExpression = string.Format("{0} */{1} * * * ?", DateTime.Now.Second, UpdateFrequencyMinutes)
                };
                applyContext.Scheduler.ScheduleTask(schedule, this, applyContext, pluginArgs);
                log.Debug("Recurring task scheduled to update configuration.");
                // Success is reported as SuccessfulRequiresReboot, the same status Execute returns
                // for its successful outcomes.
                result = new Result()
                {
                    Status = ResultStatus.SuccessfulRequiresReboot
                };
            }
            catch (Exception ex)
            {
                // Scheduling errors are not rethrown; the message and stack trace go into
                // ResultStandardOut instead.
                result = new Result()
                {
                    Status = ResultStatus.Failed,
                    ResultStandardOut = string.Format("{0}\n{1}", ex.Message, ex.StackTrace)
                };
                log.Error(ex.Message, ex);
            }
            return result;
        }

        public string FriendlyName
        {
            get
            {
                return "bellatia:getDocument";
            }
        }

        internal bool EnableJitter
        {
            get
            {
                return enableJitter;
            }
            set
            {
                enableJitter = value;
            }
        }

        public void RequestStop(StopType stopType)
        {
            enabled = false;
        }

        public Result Execute(PluginExecutionContext context, PluginArgs pluginArgs)
        {
            Result result;
            // Every log line from this run carries the plugin name in log4net's nested diagnostic
            // context until the using block ends.
            using (LogicalThreadContext.Stacks["NDC"].Push("bellatia:getDocument"))
            {
                log.Debug("GetDocumentPlugin.Execute called");
                if (Constants.Instance.UpdateInstanceInfoEnabled)
                {
                    // Reports the agent as online; a failure here is only logged and does not stop
                    // the poll.
                    UpdateInstanceInfo();
                }
                // With document updates turned off, the poll still counts as successful after the
                // optional instance-info update.
                if (!Constants.Instance.DesiredStateDocumentUpdateEnabled)
                {
                    result = new Result()
                    {
                        Status = ResultStatus.SuccessfulRequiresReboot
                    };
                }
                else
                {
                    // A reapply request arrives as plugin configuration text equal to
                    // ReapplyConfiguration.txt, ignoring case; it skips the jitter and resubmits a
                    // document even when it is unchanged.
                    bool reapply = string.Equals(pluginArgs.PluginConfiguration, "ReapplyConfiguration.txt", StringComparison.OrdinalIgnoreCase);
                    log.Debug("GetDocumentPlugin.Execute Reapply = " + reapply.ToString());
                    if (!enabled)
                    {
                        log.Warn("Not checking for updated configuration - GetDocumentPlugin has been stopped.");
                        result = new Result()
                        {
                            Status = ResultStatus.Stopped
                        };
                    }
                    else
                    {
                        try
                        {
                            // Jitter applies only to scheduled polls after the first and never to
                            // a reapply, so a first or on-demand poll starts at once.
                            if (firstPollCompleted)
                            {
                                if (!reapply)
                                {
                                    IntroduceJitter();
                                }
                            }
                            // This is set before the service call, so even a failing first poll
                            // makes later polls wait for jitter.
                            firstPollCompleted = true;
                            Optional<string> currentDocumentId = desiredStateDocument.GetCurrentDocumentId();
                            log.DebugFormat("Associated configId for this instance is '{0}'", currentDocumentId);
                            // When no document is associated, nothing is downloaded or submitted
                            // and the poll still succeeds.
                            if (currentDocumentId.HasValue)
                            {
                                // For example, a local id A and an associated id B take the
                                // download path, while matching ids take the reapply or skip
                                // branch.
                                if (!currentDocumentId.Equals(currentInstanceDocument.DocumentId))
                                {
                                    log.InfoFormat("DocumentId has changed, downloading associated config '{0}', old config '{1}'", currentDocumentId.Value, currentInstanceDocument.DocumentId);
                                    log.Ec2Console(LoggingLevel.Warn, "Downloading config " + currentDocumentId.Value);
                                    // The download must come before submit. The new id is recorded
                                    // only after both the download and the submit succeed, so a
                                    // failed attempt is retried on the next poll.
                                    DownloadConfiguration(currentDocumentId);
                                    SubmitConfiguration(currentDocumentId, reapply);
                                    currentInstanceDocument.SetDocumentId(currentDocumentId.Value);
                                    log.Debug("New config file successfully downloaded and submitted for processing.");
                                }
                                else if (reapply)
                                {
                                    log.Debug("DocumentId hasn't changed. Reapplying on demand.");
                                    // A reapply resubmits the document already stored, without
                                    // downloading it again or changing the recorded id.
                                    SubmitConfiguration(currentDocumentId, true);
                                    log.Debug("Existing config file successfully submitted for processing.");
                                }
                                else
                                {
                                    log.Debug("DocumentId hasn't changed. Skipping as it has been processed already.");
                                }
                            }
                            logExceptionToConsole = true;
                            result = new Result()
                            {
                                Status = ResultStatus.SuccessfulRequiresReboot
                            };
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = ex.Message;
                            // Service errors get the request id, error code, error type and HTTP
                            // status appended, e.g. "Access denied,
                            // RequestId=r1,ErrorCode=AccessDenied,ErrorType=Sender,StatusCode=Forbidden
                            // ".
                            if (ex is AmazonServiceException)
                            {
                                AmazonServiceException amazonServiceException = ex as AmazonServiceException;
                                errorMessage = string.Format("{0}, RequestId={1},ErrorCode={2},ErrorType={3},StatusCode={4} ",
                                    errorMessage,
                                    amazonServiceException.RequestId,
                                    amazonServiceException.ErrorCode,
                                    amazonServiceException.ErrorType,
                                    amazonServiceException.StatusCode);
                            }
                            result = new Result()
                            {
                                Status = ResultStatus.Failed,
                                ResultStandardOut = errorMessage
                            };
                            log.Error(errorMessage, ex);
                            // Only the first failure in a run of consecutive failures reaches the
                            // console: the sequence fail, fail, succeed, fail writes the first and
                            // the fourth.
                            if (logExceptionToConsole)
                            {
                                log.Ec2Console(LoggingLevel.Exception, errorMessage);
                                logExceptionToConsole = false;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a new SsmAdapter over the shared client for this single call.
        /// </summary>
        private void UpdateInstanceInfo()
        {
            try
            {
                SsmAdapter ssmAdapter = new SsmAdapter(amazonSSM);
                ssmAdapter.UpdateInstanceInfo(AgentHealthStatus.Online.ToString());
            }
            catch (Exception ex)
            {
                CoralUtil.LogException(ex, "Failed to update instance information.");
            }
        }

        private void IntroduceJitter()
        {
            if (EnableJitter)
            {
                // Picks a random delay from 0 up to, but not including, 120000 ms (two minutes);
                // Thread.Sleep blocks the calling thread for that long.
                int delayInMilliseconds = GetDocumentPlugin.RandomNumber.Next(0, Convert.ToInt32(TimeSpan.FromMinutes(2.0).TotalMilliseconds));
                log.DebugFormat("GetDocumentPlugin : Introducing random delay {0} milliseconds before polling.", delayInMilliseconds);
                Thread.Sleep(TimeSpan.FromMilliseconds(delayInMilliseconds));
            }
        }

        /// <summary>
        /// Value is read without a HasValue check; Execute calls this and SubmitConfiguration only
        /// after confirming that the id has a value.
        /// </summary>
        internal void DownloadConfiguration(Optional<string> configId)
        {
            desiredStateDocument.DownloadDocument(configId.Value);
        }

        internal void SubmitConfiguration(Optional<string> configId, bool reapply = false)
        {
            desiredStateDocument.SubmitDocument(configId.Value, reapply);
            // The submission is counted only after SubmitDocument returns, in a static counter
            // that all instances share.
            configurationSubmittedCount++;
        }
    }
}
