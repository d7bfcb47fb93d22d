/*
 * Contract for the saved reading state of log files, keyed by fingerprint. It stores state info,
 * gets and updates the read position, and reports the latest file read and when it was read. It
 * also cleans up stored data and is pointed at a log directory.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface ILogFileState
    {
        void StoreState(IStateInfo stateInfo);

        IStateInfo GetStateInfoByFingerPrint(string fingerPrint);

        long GetPositionByFingerPrint(string fingerPrint);

        void UpdatePositionByFingerPrint(string fingerPrint, long position);

        string GetLatestReadFileName();

        DateTimeOffset GetLatestReadTimestamp();

        void CleanUpStateData();

        void SetLogFileDirectory(string logDirectory);
    }
}
