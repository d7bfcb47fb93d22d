/*
 * Tracks exponential polling backoff for one plugin. The interval starts at the configured
 * minimum, doubles on each failure that calls for a back-off up to the maximum, and returns to the
 * minimum on success. Once the interval sits at the maximum, further failures measure how long it
 * has stayed there, and after ThresholdTimeWithMaxPollHours they clear the continue flag.
 * UpdateSettings classifies each exception to choose between resetting and increasing, and
 * MdsAdapter calls it alongside ResetSettings.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.Runtime;

namespace Amazon.ZalraLor.Config.Internal.Client.Coral
{
    internal class PollSettings : IPollSettings
    {
        private readonly PollConfig pollConfig;
        
        private readonly ILogger log = LogFactory.GetLogger(typeof(PollSettings));
        
        /// <summary>
        /// Service error codes that trigger a back-off when the inner exception type is
        /// HttpErrorResponseException. Any other code in that case resets the interval instead.
        /// </summary>
        private readonly HashSet<string> fatalExceptionErrorCode = new HashSet<string>()
        {
            "AccessDeniedException", // PollMessage API
            "AuthorizationFailureException", // SendReply API
            "InternalServerException", // For all 3 APIs
            "InvalidDestinationException", // PollMessage API
            "InvalidMessageIdException", // DeleteMessage API
            "RequestTimeoutException", // PollMessage API
            "RequestAbortedException", // PollMessage API
            "TooManyRequestsException", // PollMessage API
            "UnsupportedMessageOperationException", // PollMessage API
            "ThrottlingException"
        };

        /// <summary>
        /// Inner-exception type names that, for the message dispatcher with a Sender error type,
        /// reset the interval instead of backing off.
        /// </summary>
        private readonly HashSet<string> nonFatalTypeExceptions = new HashSet<string>()
        {
            "WebException"
        };

        /// <summary>
        /// Guards continueToPoll, sleepIntervalSeconds and startTimeWithMaxPoll so readers on other
        /// threads see consistent values.
        /// </summary>
        private readonly object lockObject = new object();
        
        private bool continueToPoll;
        private int sleepIntervalSeconds;
        /// <summary>
        /// Set on every reset and every increase. Because the step that reaches the maximum also
        /// sets it, while at the maximum it marks when the maximum was reached.
        /// </summary>
        private DateTime startTimeWithMaxPoll;

        public PollSettings()
            : this(new PollConfig())
        {
        }

        public PollSettings(PollConfig pollConfig)
        {
            this.pollConfig = pollConfig;
            this.continueToPoll = true;
            // Polling starts enabled and at the minimum interval.
            this.sleepIntervalSeconds = this.pollConfig.MinPollTimeSeconds;
            this.startTimeWithMaxPoll = DateTime.UtcNow;
            log.DebugFormat(
                "Initialized poll settings of {0} with poll frequency of {1} seconds",
                this.pollConfig.PluginName, this.sleepIntervalSeconds);
        }

        public void ResetSettings()
        {
            lock (this.lockObject)
            {
                this.continueToPoll = true;
                this.sleepIntervalSeconds = this.pollConfig.MinPollTimeSeconds;
                this.startTimeWithMaxPoll = DateTime.UtcNow;
            }
            log.DebugFormat(
                "Poll settings of {0} has been reset with pollfrequency of {1} seconds",
                this.pollConfig.PluginName, sleepIntervalSeconds);
        }

        /// <summary>
        /// Each getter takes the lock so it observes writes made under the lock by UpdateSettings
        /// or ResetSettings on another thread.
        /// </summary>
        public bool ContinueToPoll()
        {
            lock (this.lockObject)
            {
                return this.continueToPoll;
            }
        }

        public int GetSleepIntervalSeconds()
        {
            lock (this.lockObject)
            {
                return this.sleepIntervalSeconds;
            }
        }

        public DateTime GetStartTimeWithMaxPoll()
        {
            lock (this.lockObject)
            {
                return this.startTimeWithMaxPoll;
            }
        }

        public void UpdateSettings(
            OperationNameEnum operationName,
            PluginNameEnum pluginName,
            Exception ex)
        {
            // Exceptions that are not AmazonServiceException skip classification and always back
            // off.
            if (ex is AmazonServiceException)
            {
                var serviceEx = ex as AmazonServiceException;
                // Uses the inner exception's type name when one exists, otherwise the service
                // exception's own type name. For example, a service exception wrapping a
                // WebException yields "WebException".
                var innerEx = (serviceEx).InnerException != null ?
                     (serviceEx).InnerException.GetType().Name : (serviceEx).GetType().Name;
                // The early reset applies only to the message dispatcher plugin with a
                // WebException inner type and ErrorType.Sender. A WebException with any other
                // error type falls through to the checks below and backs off.
                if (pluginName.Equals(PluginNameEnum.MessageDispatcherPlugin) &&
                    nonFatalTypeExceptions.Contains(innerEx))
                {
                    if(serviceEx.ErrorType.Equals(ErrorType.Sender))
                    {
                        ResetSettings();
                        log.DebugFormat(
                            "Encountered exception={0} for operation - {1}. Poll frequency of {2} is set to {3} seconds",
                            (serviceEx).Message, operationName, pluginName, this.pollConfig.MinPollTimeSeconds);
                        return;
                    }
                }
                // An HTTP error response is decided by its error code: codes in
                // fatalExceptionErrorCode back off, and any other code resets. Every other inner
                // type backs off.
                if (innerEx.Equals("HttpErrorResponseException"))
                {
                    if (fatalExceptionErrorCode.Contains(serviceEx.ErrorCode))
                    {
                        IncreaseSleepInterval();
                    }
                    else
                    {
                        ResetSettings();
                    }
                }
                else
                {
                    IncreaseSleepInterval();
                }
                log.DebugFormat(
                    "Exception encountered {0} for operation - {1}. Poll frequency of {2} is set to {3} seconds",
                    serviceEx.ErrorCode, operationName, pluginName, this.sleepIntervalSeconds);
            }
            else
            {
                IncreaseSleepInterval();
                log.DebugFormat(
                    "Encountered {0} for operation - {1}. Poll frequency of {2} is set to {3} seconds",
                    ex.Message, operationName, pluginName, this.sleepIntervalSeconds);
            }
            // Read after the increase, so the stop is logged as soon as continueToPoll has turned
            // false.
            if (!this.continueToPoll)
            {
                log.InfoFormat(
                   "{0} will be stopped. Last known error message: Exception Type - {1}, Exception message - {2}",
                   pluginName, ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Doubles the interval, capped at the maximum, and restarts the timer. For example, with
        /// minimum 5 and maximum 60 the steps are 5, 10, 20, 40, 60. At 60 the interval stays put,
        /// and continueToPoll becomes false once more than ThresholdTimeWithMaxPollHours*3600
        /// seconds have passed since it reached 60.
        /// </summary>
        private void IncreaseSleepInterval()
        {
            lock(this.lockObject)
            {
                var pollTimeSecondsCurrent = this.sleepIntervalSeconds;
                // Exact equality: the interval reaches the cap only through the Math.Min below or
                // when the minimum already equals the maximum.
                if (this.sleepIntervalSeconds == this.pollConfig.MaxPollTimeSeconds)
                {
                    var currentTime = DateTime.UtcNow;
                    this.continueToPoll = 
                        (currentTime - this.startTimeWithMaxPoll).TotalSeconds <= 
                        this.pollConfig.ThresholdTimeWithMaxPollHours * 60 * 60;
                    log.DebugFormat(
                        "{0} is already polling at maximum allowed frequency of {1} seconds",
                        this.pollConfig.PluginName, this.sleepIntervalSeconds);
                    return;
                }
                // Any real increase sets polling back on, even if an earlier check had turned it
                // off.
                this.continueToPoll = true;
                this.sleepIntervalSeconds = Math.Min(
                    this.sleepIntervalSeconds * 2, this.pollConfig.MaxPollTimeSeconds);

                this.startTimeWithMaxPoll = DateTime.UtcNow;
                log.DebugFormat("Increased polling frequency of {0} from {1} seconds to {2} seconds",
                    this.pollConfig.PluginName, pollTimeSecondsCurrent, this.sleepIntervalSeconds);
            }
        }
    }

    /// <summary>
    /// In the code here, the operation name only appears in log text written by UpdateSettings.
    /// </summary>
    public enum OperationNameEnum
    {
        AcknowledgeMessage,
        DeleteMessage,
        FailMessage,
        GetMessages,
        SendReply
    }

    /// <summary>
    /// Only MessageDispatcherPlugin takes the WebException reset path in UpdateSettings.
    /// </summary>
    public enum PluginNameEnum
    {
        MessageDispatcherPlugin,
        GetDocumentPlugin
    }
}
