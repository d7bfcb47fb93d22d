/*
 * Contract for turning a component name into a log component.
 */
namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IComponentResolver
    {
        ILogComponent Resolve(string componentName);
    }
}
