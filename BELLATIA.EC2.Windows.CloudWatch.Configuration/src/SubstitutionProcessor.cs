/*
 * Replaces registered placeholder tokens in strings with their values. The mapping table is
 * static, so mappings added through any instance apply to every instance. A later mapping for the
 * same token overwrites the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration
{
    public class SubstitutionProcessor
    {
        private static Dictionary<string, string> _substitutions = new Dictionary<string, string>();

        public void AddSubstitutionVariableMapping(string variable, string value)
        {
            if (string.IsNullOrEmpty(variable))
            {
                throw new ArgumentNullException("variable");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            _substitutions[variable] = value;
        }

        public string ProcessSubstitutions(string source)
        {
            var result = new StringBuilder(source);

            // Each token is replaced everywhere in the string before the next is applied. A null
            // source comes back as an empty string.
            foreach (var variable in _substitutions.Keys)
            {
                result.Replace(variable, _substitutions[variable]);
            }

            return result.ToString();
        }
    }
}
