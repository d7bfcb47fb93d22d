/*
 * Contract for the saved read state of one log file: its fingerprint, name, offset, sequence token
 * and last read time.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface IStateInfo
    {
        string FingerPrint { get; }

        string FileName { get; }

        long Offset { get; }

        string SequenceToken { get; }

        DateTimeOffset LastReadTime { get; }
    }
}
