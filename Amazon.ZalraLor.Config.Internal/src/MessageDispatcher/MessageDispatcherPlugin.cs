/*
 * Runs the message poll loop on a background thread. Start launches Run, and each round checks the
 * poll settings, calls Poll, logs and swallows any error, then waits for the sleep interval or
 * until RequestStop or a hard stop signals. Poll either reads offline command files or fetches
 * messages from the messaging service with a new request id. Dispatch routes each item to the
 * plugin that owns its topic. For online messages it also reports an unknown topic or a handler
 * failure to the service, and acknowledges the message before the plugin runs. The volatile
 * stopped flag is checked between items, so a stop lets the current item finish and skips the
 * rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.EC2Messaging;
using Amazon.EC2Messaging.Model;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;

namespace Amazon.ZalraLor.Config.Internal.MessageDispatcher
{
    /// <summary>
    /// Fetches the instance's messages from the messaging service, or in offline mode the command files of
    /// the new-commands folder, and hands each to the message plugin of its topic. Polling backs off on
    /// errors as the poll settings say, and ends on RequestStop or a hard stop.
    /// </summary>
    public class MessageDispatcherPlugin : IStopable
    {
        /// <summary>
        /// Also used as the poll thread's name and as FriendlyName.
        /// </summary>
        public const string PluginName = "bellatia:messageDispatcher";
        /// <summary>
        /// Topics with this prefix go to the plugin's CancelMessage; every other topic goes to
        /// ProcessMessage.
        /// </summary>
        private const string CancelCommandTopicPrefix = "bellatia.ssm.cancelCommand";
        /// <summary>
        /// Passed with every GetMessages request.
        /// </summary>
        private const int VisibilityTimeoutInSeconds = 600;

        private readonly ILogger log = LogFactory.GetLogger(typeof(MessageDispatcherPlugin));
        private readonly IPluginRepository pluginRepository;
        private readonly IPollSettings pollSettings;
        private readonly MdsAdapter mdsAdapter;
        /// <summary>
        /// Set by RequestStop so the wait between rounds ends at once instead of after the full
        /// sleep interval.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread pollThread;
        /// <summary>
        /// Volatile so the poll thread sees a write made by RequestStop on another thread.
        /// </summary>
        private volatile bool stopped;

        public MessageDispatcherPlugin(IAmazonEC2Messaging mdsClient, IPluginRepository pluginRepository)
        {
            this.pluginRepository = pluginRepository;
            // Each bound is read from app settings and clamped. For example, MessagePollMinSeconds
            // set to "0" becomes 1, and a missing value gives 5.
            pollSettings = new PollSettings(new PollConfig
            {
                PluginName = PluginNameEnum.MessageDispatcherPlugin,
                MinPollTimeSeconds = Constants.AppConfigFindInteger("MessagePollMinSeconds", 5, 1, 3600),
                MaxPollTimeSeconds = Constants.AppConfigFindInteger("MessagePollMaxSeconds", 300, 1, 86400),
                ThresholdTimeWithMaxPollHours = Constants.AppConfigFindInteger("MessagePollThresholdHours", 24, 1, 8760)
            });
            // The adapter receives the same poll settings object that Run reads.
            mdsAdapter = new MdsAdapter(mdsClient, pollSettings);
        }

        public string FriendlyName
        {
            get { return PluginName; }
        }

        /// <summary>
        /// Starts polling on a background thread.
        /// </summary>
        public void Start()
        {
            log.InfoFormat("Starting {0}", PluginName);
            // A background thread does not keep the process alive once the foreground threads end.
            pollThread = new Thread(Run) { IsBackground = true, Name = PluginName };
            pollThread.Start();
        }

        public void RequestStop(StopType stopType)
        {
            log.InfoFormat("{0} is requested to stop {1}", PluginName, stopType);
            // The flag is set before the event, so when the wait returns the loop condition
            // already sees the stop.
            stopped = true;
            stopEvent.Set();
        }

        private void Run()
        {
            while (!stopped && !FrameworkEvents.HardStopCancellationToken.IsCancellationRequested)
            {
                // When this returns false, the thread ends without waiting, and nothing in this
                // class restarts it.
                if (!pollSettings.ContinueToPoll())
                {
                    log.Error("Messages could not be fetched for too long; message polling stops.");
                    return;
                }
                try
                {
                    Poll();
                }
                catch (Exception ex)
                {
                    // Errors are swallowed so that one failed round does not end the thread; the
                    // next round runs after the usual wait.
                    log.Error("Message polling failed.", ex);
                }
                // Wakes on a stop request, a hard stop or the timeout. Math.Max keeps the wait at
                // 1 second or more; for example, an interval of 0 still waits 1 second, so the
                // loop never spins.
                WaitHandle.WaitAny(new[] { stopEvent, FrameworkEvents.HardStopCancellationToken.WaitHandle },
                    TimeSpan.FromSeconds(Math.Max(1, pollSettings.GetSleepIntervalSeconds())));
            }
            log.InfoFormat("{0} stopped.", PluginName);
        }

        /// <summary>
        /// Fetches and dispatches one round of messages; returns how many were dispatched.
        /// </summary>
        internal int Poll()
        {
            if (Constants.Instance.OfflineModeEnabled)
                return DispatchOfflineCommands();

            // The "D" format gives 36 characters with hyphens.
            var messagesRequestId = Guid.NewGuid().ToString("D");
            var response = mdsAdapter.GetMessages(messagesRequestId, Constants.Instance.InstanceId(), VisibilityTimeoutInSeconds);
            foreach (var message in response.Messages)
            {
                if (stopped)
                    break;
                // Uses the request id echoed by the service when present, otherwise the id sent.
                Dispatch(new MdsMessage(message, response.MessagesRequestId ?? messagesRequestId), true);
            }
            // Counts the messages received in the response.
            return response.Messages.Count;
        }

        /// <summary>
        /// Runs each command file of the new-commands folder, oldest first, and moves it to the executed-commands
        /// folder.
        /// </summary>
        private int DispatchOfflineCommands()
        {
            // Both folders are created first, so listing and moving work on a fresh data folder.
            FileUtils.EnsureDirectoryExists(Constants.Instance.NewCommandsDirectory);
            FileUtils.EnsureDirectoryExists(Constants.Instance.ExecutedCommandsDirectory);
            // Oldest last-write time first. The list is built up front, so moving files below does
            // not change what this round processes.
            var files = new DirectoryInfo(Constants.Instance.NewCommandsDirectory).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
            foreach (var file in files)
            {
                if (stopped)
                    break;
                try
                {
                    // If a file cannot be read or parsed, the error is logged and the file is
                    // still moved below, so it is not picked up again every round.
                    var command = OfflineCommandDto.ParseMdsMessageFromString(File.ReadAllText(file.FullName));
                    // online is false, so no acknowledgement or failure is sent to the service;
                    // the file name serves as the message id.
                    Dispatch(new MdsMessage(command.Parameters, command.SSMDocument, file.Name), false);
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Offline command {0} could not be read.", file.Name), ex);
                }
                // This call is outside the try, so a failed move escapes to Run's catch and ends
                // the round. The remaining files wait for the next round.
                FileUtils.MoveAndOverWrite(file.FullName, Path.Combine(Constants.Instance.ExecutedCommandsDirectory, file.Name));
            }
            // Counts every file listed at the start of the round.
            return files.Count;
        }

        private void Dispatch(IMdsMessage message, bool online)
        {
            log.InfoFormat("Dispatching message {0} with topic {1}", message.MessageId, message.Topic);
            // For an unowned topic, an online message is reported as NoHandlerExists and is never
            // acknowledged.
            if (!pluginRepository.IsTopicValid(message.Topic))
            {
                log.WarnFormat("No plugin takes topic {0} of message {1}", message.Topic, message.MessageId);
                if (online)
                    mdsAdapter.FailMessage(message.MessageId, FailureType.NoHandlerExists);
                return;
            }
            try
            {
                // The acknowledgement is sent before the plugin runs. If the plugin then throws, a
                // failure report still follows for the same message id.
                if (online)
                    mdsAdapter.AcknowledgeMessage(message.MessageId);
                var plugin = pluginRepository.GetMessagePlugin(message.Topic);
                if (message.Topic.StartsWith(CancelCommandTopicPrefix))
                    plugin.CancelMessage(message);
                else
                    plugin.ProcessMessage(message);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Message {0} could not be handled.", message.MessageId), ex);
                // If this report itself throws, the exception leaves Dispatch and Poll, and the
                // rest of the round's messages are not dispatched.
                if (online)
                    mdsAdapter.FailMessage(message.MessageId, FailureType.InternalHandlerException);
            }
        }
    }
}
