/*
 * Decides whether a parsed configuration can drive the engine. It needs an engine section, a poll
 * interval above zero seconds, at least one component and at least one flow. Any missing piece
 * gives false rather than an exception.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using System.Linq;

namespace BELLATIA.EC2.Windows.CloudWatch.Configuration
{
    public static class ConfigurationValidator
    {
        public static bool IsValid(ICloudWatchConfiguration configuration)
        {
            if (configuration != null && configuration.EngineConfiguration != null)
            {
                var engine = configuration.EngineConfiguration;
                if (engine.PollInterval.TotalSeconds <= 0)
                {
                    return false;
                }

                return ComponentsAreValid(engine);
            }

            return false;
        }

        /// <summary>
        /// Example: two components with an empty flow list gives false, as does a null component
        /// sequence.
        /// </summary>
        private static bool ComponentsAreValid(IEngineConfiguration engine)
        {
            if (engine.Components != null && engine.Flows != null && engine.Components.Count() > 0 && engine.Flows != null && engine.Flows.Flows.Count() > 0)
            {
                return true;
            }

            return false;
        }
    }
}
