/*
 * Holds the flow definitions as a sequence of strings.
 */
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration
{
    public interface IFlowDefinitions
    {
        IEnumerable<string> Flows { get; }
    }
}
