/*
 * Base contract for every engine component: an id, an input or output type, an impaired flag and a
 * Configure step that reports success.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ILogComponent
    {
        string Id { get; }

        ComponentType Type { get; }

        bool IsImpaired { get; }

        bool Configure(IComponentConfiguration configuration);
    }
}
