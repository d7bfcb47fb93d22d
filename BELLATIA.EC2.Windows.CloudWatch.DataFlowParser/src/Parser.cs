/*
 * Turns a definition string into a Flow through DataFlowParser and holds the identifier rule
 * shared by that parser and Step.
 */
using System;
using System.Text.RegularExpressions;

namespace BELLATIA.EC2.Windows.CloudWatch.DataFlowParser
{
    public static class Parser
    {
        // ids: alphanumeric and dashes only.
        private static readonly Regex _idValidator = new Regex("^[a-zA-Z0-9\\-]+$", RegexOptions.Compiled);

        public static bool TryParseDataFlowDefinition(String dataFlowDefinition, out Flow flow)
        {
            flow = null;

            // null signifies no flow defined, which is okay for validation purposes.
            if (dataFlowDefinition == null)
            {
                return false;
            }

            var dataFlowParser = new DataFlowParser(dataFlowDefinition);

            // Only ParseResult.Success gives true, so an empty or space-only definition, which
            // yields Empty, returns false with a null flow.
            return dataFlowParser.TryParseFlowDefinition(out flow) == ParseResult.Success;
        }

        /// <summary>
        /// Requires one or more ASCII letters, digits or hyphens; null and empty give false.
        /// </summary>
        public static bool IsValidId(String id)
        {
            if (String.IsNullOrEmpty(id))
            {
                return false;
            }
            return _idValidator.IsMatch(id);
        }
    }
}
