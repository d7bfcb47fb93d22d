/*
 * Collects the text of each flow child of a dataFlows element as a raw string, such as (1,2),4,
 * without interpreting it.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Xml
{
    public class FlowDefinitions : IFlowDefinitions
    {
        private string FlowName = "flow";
        public FlowDefinitions(XElement flows)
        {
            Flows = ReadFlows(flows);
        }

        /// <summary>
        /// A null element yields an empty list. Value joins all text inside a flow element, so
        /// nested markup is flattened into one string.
        /// </summary>
        private IEnumerable<string> ReadFlows(XElement flows)
        {
            var flowStrings = new List<string>();

            if (flows == null)
            {
                return flowStrings;
            }

            var flowElements = flows.Elements(FlowName);
            foreach (var flow in flowElements)
            {
                flowStrings.Add(flow.Value);
            }

            return flowStrings;
        }

        public IEnumerable<string> Flows { get; private set; }
    }
}
