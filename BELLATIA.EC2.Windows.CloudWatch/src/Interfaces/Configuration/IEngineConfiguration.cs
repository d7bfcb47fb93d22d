/*
 * Engine settings: a poll interval that can be changed, the component configurations and the flow
 * definitions.
 */
using System;
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration
{
    public interface IEngineConfiguration
    {
        TimeSpan PollInterval { get; set; }

        IEnumerable<IComponentConfiguration> Components { get; }

        IFlowDefinitions Flows { get; }
    }
}
