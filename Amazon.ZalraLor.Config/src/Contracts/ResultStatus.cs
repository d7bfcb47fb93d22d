namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Status of a plugin or document run. Aliases name the same status under the spellings callers use.
    /// </summary>
    public enum ResultStatus
    {
        NotStarted,
        Pending,
        InProgress,
        Success,
        Succeeded = Success,
        Passed = Success,
        SuccessAndReboot,
        SuccessReboot = SuccessAndReboot,
        Reboot = SuccessAndReboot,
        SuccessfulRequiresReboot = SuccessAndReboot,
        Failed,
        Error = Failed,
        Cancelled,
        TimedOut,
        Skipped,
        Stopped
    }
}
