/*
 * Answers fixed membership questions about plugin friendly names with three static sets. Matching
 * is exact and case-sensitive, and a null name gives false. The critical and console-access sets
 * hold the same two names but are checked independently.
 */
using System.Collections.Generic;
using System.Linq;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    class PluginClassification
    {
        private static readonly IEnumerable<string> CorePlugins = new HashSet<string>
        {
            "bellatia:plugins",
            "bellatia:applications"
        };

        private static readonly IEnumerable<string> CriticalPlugins = new HashSet<string>
        {
            "bellatia:domainJoin",
            "bellatia:demoPlugin"
        };

        private static readonly IEnumerable<string> PluginsHavingConsoleAccess = new HashSet<string>
        {
            "bellatia:domainJoin",
            "bellatia:demoPlugin"
        };

        public static bool IsCorePlugin (string friendlyName)
        {
            return PluginClassification.CorePlugins.Contains(friendlyName);
        }

        public static bool IsCriticalPlugin(string friendlyName)
        {
            return PluginClassification.CriticalPlugins.Contains(friendlyName);
        }

        public static bool HasInstanceConsoleAccess(string friendlyName)
        {
            return PluginClassification.PluginsHavingConsoleAccess.Contains(friendlyName);
        }
    }
}
