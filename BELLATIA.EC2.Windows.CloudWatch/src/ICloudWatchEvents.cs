/*
 * Holds the actions that can follow a signal check: run V2, run V3 or error. Also holds the
 * contract for signalling V2 and V3 events and checking whether they were signalled, plus an
 * SsmEnabled switch.
 */
namespace BELLATIA.EC2.Windows.CloudWatch
{
    public enum SsmSignalActionResult
    {
        RunV2,
        RunV3,
        Error
    }
}

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ICloudWatchEvents
    {
        // V2
        void SignalCloudWatchV2Event();

        // V3
        void SignalCloudWatchV3Event();

        // V2
        bool CheckCloudWatchV2EventSignaled();

        //V3
        bool CheckCloudWatchV3EventSignaled();

        /// <summary>
        /// Returns one of the three SsmSignalActionResult values to tell the caller what to do
        /// next.
        /// </summary>
        SsmSignalActionResult GetNextAction();

        bool SsmEnabled { get; }
    }
}
