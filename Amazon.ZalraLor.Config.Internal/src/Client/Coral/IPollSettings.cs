/*
 * Declares the polling-backoff contract: callers report a failed operation through UpdateSettings
 * and a success through ResetSettings, while a poll loop reads the other three members to decide
 * whether to poll and how long to sleep.
 */
using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.Runtime;

namespace Amazon.ZalraLor.Config.Internal.Client.Coral
{
    internal class PollConfig
    {
        public PluginNameEnum PluginName;
        public int MaxPollTimeSeconds;
        public int MinPollTimeSeconds;
        /// <summary>
        /// PollSettings multiplies this by 3600 before comparing it with elapsed seconds.
        /// </summary>
        public int ThresholdTimeWithMaxPollHours;
    }

    internal interface IPollSettings
    {
        /* Calls to settle polling frequency */
        void UpdateSettings(
            OperationNameEnum operationName,
            PluginNameEnum pluginName,
            Exception ex);
        void ResetSettings();
        /* Calls to get current polling frequency */
        bool ContinueToPoll();
        int GetSleepIntervalSeconds();
        DateTime GetStartTimeWithMaxPoll();
    }
}
