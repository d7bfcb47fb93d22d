/*
 * Reads an engine element. The poll interval comes from an attribute with a 15 second default.
 * Components and flow strings are read only when both the components and dataFlows children exist;
 * otherwise Components and Flows stay null, which ConfigurationValidator reports as invalid.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Xml
{
    public class EngineConfiguration : IEngineConfiguration
    {
        private const string EngineElementName = "engine";
        private const string ComponentsName = "components";
        private const string FlowsName = "dataFlows";
        private const string PollIntervalName = "pollIntervalSeconds";

        private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(15);

        public EngineConfiguration(XElement engineConfiguration)
        {
            if (engineConfiguration == null)
            {
                throw new ArgumentNullException("engineConfiguration");
            }

            // The comparison goes through XName, so an engine element in an XML namespace does not
            // match and is rejected.
            if (engineConfiguration.Name != EngineElementName)
            {
                throw new ArgumentException("The provided XElement must be an 'engine' element", "engineConfiguration");
            }

            ProcessConfiguration(engineConfiguration);
        }

        private void ProcessConfiguration(XElement engineConfiguration)
        {
            var componentList = engineConfiguration.Element(ComponentsName);
            var flowsElement = engineConfiguration.Element(FlowsName);
            PollInterval = ReadPollInterval(engineConfiguration);
            if (componentList != null
                && flowsElement != null)
            {
                Components = ComponentConfiguration.ReadComponents(componentList);
                Flows = ReadFlows(flowsElement);
            }
        }

        /// <summary>
        /// Falls back to 15 seconds when the attribute is missing, not an integer, zero or
        /// negative. For example, 30 gives 30 seconds, while abc or -5 give 15.
        /// </summary>
        private TimeSpan ReadPollInterval(XElement engineConfiguration)
        {
            XAttribute pollIntervalAttribute = engineConfiguration.Attribute(PollIntervalName);
            if (pollIntervalAttribute == null)
            {
                return DefaultPollInterval;
            }

            int pollIntervalSeconds = 0;
            if (!int.TryParse(pollIntervalAttribute.Value, out pollIntervalSeconds)
                || pollIntervalSeconds <= 0)
            {
                return DefaultPollInterval;
            }

            return TimeSpan.FromSeconds(pollIntervalSeconds);
        }

        /// <summary>
        /// Wraps the dataFlows element so that each flow child becomes one raw string.
        /// </summary>
        private IFlowDefinitions ReadFlows(XElement flows)
        {
            return new FlowDefinitions(flows);
        }

        public TimeSpan PollInterval { get; set; }

        public IEnumerable<IComponentConfiguration> Components { get; private set; }

        public IFlowDefinitions Flows { get; private set; }
    }
}
