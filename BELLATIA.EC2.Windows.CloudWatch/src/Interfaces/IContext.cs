/*
 * Per-run context that gives the data flow, the engine and a status that can be changed.
 * Components report completion by calling AddOneFinishedComponent once each.
 */
using BELLATIA.EC2.Windows.CloudWatch.DataFlowParser;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IContext
    {
        IFlow DataFlow { get; }

        IEngine Engine { get; }

        ContextStatus Status { get; set; }

        void AddOneFinishedComponent();
    }
}
