/*
 * Bit flags, so levels can be combined. For example, Error | Warning gives 3, and None (0) means
 * no level.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.EventLog
{
    [Flags]
    public enum LogLevels
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Information = 4,
        SuccessAudit = 8,
        FailureAudit = 16,
    }
}
