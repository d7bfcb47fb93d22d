using System;
using BELLATIA.EC2.Windows.CloudWatch.DataFlowParser;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// Contains the log configuration
    /// </summary>
    public class Context : IContext
    {
        /// <summary>
        /// Counts down from the flow's unique step count to 0 as steps finish; -1 means impaired.
        /// Status is derived from this value alone.
        /// </summary>
        private int remainingWorkItemCount;
        private readonly object totalWorkItemCountLock;
        private readonly int totalWorkItemCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="Context"/> class.
        /// </summary>
        public Context(IFlow dataFlow, IEngine engine)
        {
            if (dataFlow == null)
            {
                throw new ArgumentNullException("dataFlow");
            }

            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }

            DataFlow = dataFlow;
            Engine = engine;
            totalWorkItemCountLock = new object();
            totalWorkItemCount = dataFlow.TotalUniqueStepCount;
        }

        /// <summary>
        /// Gets the DataFlow.
        /// </summary>
        public IFlow DataFlow { get; private set; }

        /// <summary>
        /// The engine.
        /// </summary>
        public IEngine Engine { get; private set; }

        /// <summary>
        /// To record the number of components that have finished running in current context.
        /// </summary>
        public void AddOneFinishedComponent()
        {
            // Decrements and assignments are taken under the lock because steps finish on several
            // pool threads at once. A count already reset to Startable, or Impaired, stays as it is.
            lock (totalWorkItemCountLock)
            {
                if (remainingWorkItemCount > 0)
                {
                    remainingWorkItemCount--;
                }
            }
        }

        /// <summary>
        /// Gets or sets the context status. Setting the status to ContextStatus.Running has no effect.
        /// </summary>
        public ContextStatus Status
        {

            get
            {
                // Display the correct status back to client
                if (remainingWorkItemCount == totalWorkItemCount)
                {
                    return ContextStatus.Scheduled;
                }

                if (remainingWorkItemCount == 0)
                {
                    return ContextStatus.Startable;
                }

                if (remainingWorkItemCount > 0 && remainingWorkItemCount < totalWorkItemCount)
                {
                    return ContextStatus.Running;
                }

                // Only an Impaired setting makes the count negative.
                return ContextStatus.Impaired;
            }
            set
            {
                switch (value)
                {
                    case ContextStatus.Scheduled:
                        lock (totalWorkItemCountLock)
                        {
                            remainingWorkItemCount = totalWorkItemCount;
                        }
                        break;
                    case ContextStatus.Startable:
                        lock (totalWorkItemCountLock)
                        {
                            remainingWorkItemCount = 0;
                        }
                        break;
                    case ContextStatus.Impaired:
                        lock (totalWorkItemCountLock)
                        {
                            remainingWorkItemCount = -1;
                        }
                        break;
                    // Setting Running, or any other value, changes nothing because Running is only
                    // ever derived from the count.
                    default:
                        return;
                }
            }
        }
    }
}
