/*
 * Reads config.xml into the typed settings dataset and writes one line per plug-in row, giving its
 * name and state, to the log and the console.
 */
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.FeatureLogging
{
    /// <summary>
    /// Writes which of the service's features (plug-ins) are on to the console.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class FeatureLoggingService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2FeatureLogging"; }
        }

        /// <summary>
        /// Returning false, unlike the ConfigPlugin default, keeps this step out of the steps run
        /// before the machine reports ready.
        /// </summary>
        public override bool ShouldExecuteBeforeReady()
        {
            return false;
        }

        protected override void Run()
        {
            var settings = new Ec2ConfigurationSettings();
            settings.ReadXml(ConfigConstants.ConfigFile);
            // Each row goes through LogToConsole, so the line reaches both the service log and the
            // console.
            foreach (Ec2ConfigurationSettings.PluginRow plugin in settings.Plugin)
                LogToConsole("Ec2ConfigFeature: " + plugin.Name + " " + plugin.State);
        }
    }
}
