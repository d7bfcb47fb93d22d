/*
 * Contract for a counter that is selected by category, counter and instance names and sampled as a
 * float.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.PerformanceCounterComponent
{
    public interface IPerformanceCounterReader
    {
        float NextValue();

        void SetParameter(string categoryName, string counterName, string instanceName);
    }
}
