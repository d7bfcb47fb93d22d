/*
 * Engine section of a JSON configuration, built by Json.NET through its constructor from
 * components and flow definitions. The poll interval starts at 15 seconds and is overwritten when
 * the JSON supplies one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using Newtonsoft.Json;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Json
{
    public class EngineConfiguration : IEngineConfiguration
    {
        private const string EngineElementName = "engine";
        private const string ComponentsName = "components";
        private const string FlowsName = "dataFlows";
        private const string PollIntervalName = "pollIntervalSeconds";

        private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// components must not be null, because Cast throws on a null source. The copy in
        /// ComponentList is JsonIgnore, so serializing writes the list once, under Components.
        /// </summary>
        public EngineConfiguration(IEnumerable<ComponentConfiguration> components, FlowDefinitions flows)
        {
            ComponentList = components.Cast<IComponentConfiguration>().ToList();
            Flows = flows;
            PollInterval = DefaultPollInterval;
        }

        [JsonIgnore]
        public List<IComponentConfiguration> ComponentList { get; private set; } 

        public TimeSpan PollInterval { get; set; }

        public IEnumerable<IComponentConfiguration> Components
        {
            get { return ComponentList; }
        }

        public IFlowDefinitions Flows { get; set; }
    }
}
