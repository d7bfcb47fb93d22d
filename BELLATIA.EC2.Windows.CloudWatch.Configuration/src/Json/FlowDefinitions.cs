/*
 * Holds the raw flow strings of a JSON configuration, such as (1,2),4, exactly as Json.NET sets
 * them.
 */
using System.Collections.Generic;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Json
{
    public class FlowDefinitions : IFlowDefinitions
    {
        public FlowDefinitions()
        {
        }

        public IEnumerable<string> Flows { get; set; }
    }
}
