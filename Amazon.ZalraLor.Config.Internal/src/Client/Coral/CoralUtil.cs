/*
 * Static helpers for the service-client code. LogException builds one error log line and adds
 * request and status details when the exception comes from an AWS service call. Two extension
 * methods translate an agent ResultStatus into an association status or a command invocation
 * status. The methods keep no state, so they can be called in any order. The class also holds
 * shared numeric constants and a set of exception type names.
 */
namespace Amazon.ZalraLor.Config.Internal.Client.Coral
{
    using Amazon.ZalraLor.Config.Contracts;
    using SimpleSystemsManagement;
    using System;
    using System.Collections.Generic;
    using log4net;
    using Runtime;
    using Impl;

    public static class CoralUtil
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof(CoralUtil));
        public static readonly HashSet<string> RetryableExceptions = new HashSet<string> { "AmazonServiceException" };
        public const int DefaultMaxResults = 25;
        public const int InitialRetryDelayMilliseconds = 1000;
        public const int RetryTimeoutMilliseconds = 45000;

        public static void LogException(Exception ex, string errorMessage)
        {
            // The pattern match binds serviceException only for AmazonServiceException and its
            // subclasses, which add the request id, error code, error type, HTTP status code and
            // message, so the log line identifies the failed service request.
            if (ex is AmazonServiceException serviceException)
            {
                errorMessage = $"{errorMessage}, RequestId={serviceException.RequestId},ErrorCode={serviceException.ErrorCode},ErrorType={serviceException.ErrorType},StatusCode={serviceException.StatusCode},Message={serviceException.Message}";
            }
            else
            {
                // Other exceptions get only their runtime type name and message, with no stack
                // trace; ex must not be null, because this branch dereferences it.
                errorMessage = $"{errorMessage}, ErrorType={ex.GetType()}, ErrorMessage={ex.Message}";
            }

            Log.Error(errorMessage);
        }

        /// <summary>
        /// Success and Skipped map to Success, SuccessReboot to Pending. TimedOut is
        /// not listed, so it throws NotSupportedException like any other unlisted value.
        /// </summary>
        public static AssociationStatusName ConvertToAssociationStatusName(this ResultStatus resultStatus)
        {
            switch (resultStatus)
            {
                // NotStarted, InProgress, SuccessReboot and Cancelled all collapse into Pending,
                // so a cancelled run is reported as Pending here.
                case ResultStatus.NotStarted:
                case ResultStatus.InProgress:
                case ResultStatus.SuccessReboot:
                case ResultStatus.Cancelled:
                    return AssociationStatusName.Pending;
                case ResultStatus.Success:
                case ResultStatus.Skipped:
                    return AssociationStatusName.Success;
                case ResultStatus.Failed:
                    return AssociationStatusName.Failed;
                default:
                    throw new NotSupportedException("Unknown documentStatus " + resultStatus);
            }
        }

        /// <summary>
        /// Success and Skipped map to Success, SuccessReboot to InProgress. Any value
        /// not listed throws NotSupportedException.
        /// </summary>
        public static CommandInvocationStatus ConvertToCommandInvocationStatusName(this ResultStatus resultStatus)
        {
            // Unlike the association mapping, TimedOut and Cancelled keep their own statuses and
            // SuccessReboot becomes InProgress; only NotStarted and InProgress map to Pending.
            switch (resultStatus)
            {
                case ResultStatus.NotStarted:
                case ResultStatus.InProgress:
                    return CommandInvocationStatus.Pending;
                case ResultStatus.SuccessReboot:
                    return CommandInvocationStatus.InProgress;
                case ResultStatus.Success:
                case ResultStatus.Skipped:
                    return CommandInvocationStatus.Success;
                case ResultStatus.Failed:
                    return CommandInvocationStatus.Failed;
                case ResultStatus.TimedOut:
                    return CommandInvocationStatus.TimedOut;
                case ResultStatus.Cancelled:
                    return CommandInvocationStatus.Cancelled;
                default:
                    throw new NotSupportedException("Unknown CommandInvocationStatus " + resultStatus);
            }
        }

    }
}
