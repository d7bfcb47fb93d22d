/*
 * Contract for storing and fetching the last event record id for each component id.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.EventLog
{
    public interface IEventRecordIdTracker
    {
        void SetLastEventRecordId(string componentId, long? eventRecordId);

        long GetLastEventRecordId(string componentId);
    }
}
