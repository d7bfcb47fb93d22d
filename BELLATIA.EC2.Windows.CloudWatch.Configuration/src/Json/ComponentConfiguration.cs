/*
 * Data holder that Json.NET fills for one component: an id, a full name and a name-to-value
 * parameter map.
 */
using System.Collections.Generic;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Json
{
    public class ComponentConfiguration : IComponentConfiguration
    {
        private const string ComponentName = "component";
        private const string IdAttribute = "id";
        private const string NameAttribute = "name";
        private const string ParametersElement = "parameters";
        private const string ParameterElement = "parameter";
        private const string ValueAttribute = "value";

        /// <summary>
        /// Starting with an empty dictionary means a component whose JSON omits parameters still
        /// exposes a map, which the substitution pass iterates without a null check.
        /// </summary>
        public ComponentConfiguration()
        {
            Parameters = new Dictionary<string, string>();
        }

        public string Id { get; set; }

        public string FullName { get; set; }

        public IDictionary<string, string> Parameters { get; set; }
    }
}
