/*
 * The states a context can be in, from Startable to Impaired.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public enum ContextStatus
    {
        Startable,
        Scheduled,
        Running,
        Impaired
    }
}
