/*
 * Reads one component element into an id, a full name and a parameter dictionary, and rejects
 * components without an id or name attribute. The static ReadComponents walks a components element
 * and skips any component that fails that check, so one bad entry does not drop the whole list.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration.Xml
{
    public class ComponentConfiguration : IComponentConfiguration
    {
        private const string ComponentName = "component";
        private const string IdAttribute = "id";
        private const string NameAttribute = "name";
        private const string ParametersElement = "parameters";
        private const string ParameterElement = "parameter";
        private const string ValueAttribute = "value";

        public ComponentConfiguration(XElement component)
        {
            if (component == null)
            {
                throw new ArgumentNullException(ComponentName);
            }

            ProcessConfiguration(component);
        }

        /// <summary>
        /// An id or name attribute that is absent or empty fails with an ArgumentException, which
        /// ReadComponents relies on to skip the element.
        /// </summary>
        private void ProcessConfiguration(XElement component)
        {
            Id = SafeGetAttributeValue(component, IdAttribute);
            FullName = SafeGetAttributeValue(component, NameAttribute);
            Parameters = ReadParameters(component.Element(ParametersElement));
            if (string.IsNullOrEmpty(Id))
            {
                throw new ArgumentException("The id attribute must be specified for a component", ComponentName);
            }
            if (string.IsNullOrEmpty(FullName))
            {
                throw new ArgumentException("The name attribute must be specified for a component", ComponentName);
            }
        }

        /// <summary>
        /// A missing parameters element yields an empty dictionary. Parameters without a name are
        /// dropped, and a missing value attribute stores null. A repeated name keeps the last
        /// value: two LogName parameters with values A then B leave LogName as B.
        /// </summary>
        private IDictionary<string, string> ReadParameters(XElement parameters)
        {
            var parameterList = new Dictionary<string, string>();
            var parameterElements = parameters == null ? null : parameters.Elements(ParameterElement);
            if (parameterElements != null)
            {
                foreach (var parameter in parameterElements)
                {
                    var parameterName = SafeGetAttributeValue(parameter, NameAttribute);
                    var parameterValue = SafeGetAttributeValue(parameter, ValueAttribute);
                    if (!string.IsNullOrEmpty(parameterName))
                    {
                        parameterList[parameterName] = parameterValue;
                    }
                }
            }
            return parameterList;
        }

        /// <summary>
        /// Returns null instead of throwing when the element, the attribute name or the attribute
        /// itself is missing, so callers need only a null-or-empty check.
        /// </summary>
        private string SafeGetAttributeValue(XElement element, string attributeName)
        {
            if (element == null || string.IsNullOrEmpty(attributeName))
            {
                return null;
            }
            XAttribute attribute = element.Attribute(attributeName);
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Only direct component children are read, in document order, and a null components
        /// element gives an empty list.
        /// </summary>
        public static IEnumerable<IComponentConfiguration> ReadComponents(XElement components)
        {
            List<IComponentConfiguration> componentList = new List<IComponentConfiguration>();
            if (components != null)
            {
                var componentElements = components.Elements(ComponentName);
                foreach (var component in componentElements)
                {
                    // Only ArgumentException is caught, which covers both the missing id and
                    // missing name cases; any other exception still propagates.
                    try
                    {
                        componentList.Add(new ComponentConfiguration(component));
                    }
                    catch (ArgumentException)
                    {
                        //eat argument exceptions
                    }

                }
            }

            return componentList;
        }
        
        public string Id { get; private set; }

        public string FullName { get; private set; }

        public IDictionary<string, string> Parameters { get; private set; }
    }
}
