namespace BELLATIA.EC2.Windows.CloudWatch.PerformanceCounterComponent
{
    using System;
    using System.Diagnostics;
    using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

    /// <summary>
    /// Wrapper of System.Diagnostics.PerformanceCounter
    /// </summary>
    public class PerformanceCounterReader : IPerformanceCounterReader
    {
        private PerformanceCounter _performanceCounter;

        /// <summary>
        /// Get next performance counter value
        /// </summary>
        /// <returns>Next performance counter value</returns>
        public float NextValue()
        {
            if (_performanceCounter == null)
            {
                throw new NullReferenceException("SetParameter must be called before NextValue can be called.");
            }

            // For rate counters the first reading after creation is typically 0, because a rate
            // needs two samples.
            return _performanceCounter.NextValue();
        }

        /// <summary>
        /// Set performance counter parameter including counter name and instance name.
        /// </summary>
        /// <param name="categoryName">Category to query</param>
        /// <param name="counterName">Counter to query</param>
        /// <param name="instanceName">Instance to query</param>
        public void SetParameter(string categoryName, string counterName, string instanceName)
        {
            // The final argument opens the counter read-only, so it cannot be used to change
            // counter values.
            _performanceCounter = new PerformanceCounter(categoryName, counterName, instanceName, true);
        }
    }
}
