/*
 * Base for input components that remember how far they have read. The tracker stores one timestamp
 * per component Id; subclasses read and update it through the two virtual helpers, while
 * GetLogData does the reading itself.
 */
using System;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    public abstract class InputComponentBase : ComponentBase, ILogInputComponent
    {
        protected ITimestampTracker _timestampTracker;

        public abstract void GetLogData(IContext context);

        public InputComponentBase(ILogger logger, ITimestampTracker timestampTracker) : base(logger, ComponentType.Input)
        {
            if (timestampTracker == null) 
            {
                throw new ArgumentNullException("timestampTracker");
            }
            
            _timestampTracker = timestampTracker;
        }

        protected virtual DateTimeOffset GetLastMessageTimeStamp()
        {
            // The lookup is keyed by Id, so two components with the same Id share one stored
            // timestamp.
            return _timestampTracker.GetLastTimestamp(Id);
        }
        
        protected virtual void SetLastMessageTimeStamp(DateTimeOffset lastTimestamp)
        {
            _timestampTracker.SetLastTimestamp(Id, lastTimestamp);
        }
    }
}
