using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Base plugin to import into plugin projects.
    /// </summary>
    public abstract class ConfigPlugin : MarshalByRefObject, IConfigPlugin
    {
        /// <summary>
        /// Applies the desired state configuration managed by the plugin.
        /// </summary>
        /// <param name="applyContext">The context.</param>
        /// <param name="pluginArgs">The plugin arguments.</param>
        /// <returns>
        /// Results from plugin execution.
        /// </returns>
        public abstract Result Apply(PluginApplyContext applyContext, PluginArgs pluginArgs);
        /// <summary>
        /// Requests the stop of the plugin operation.
        /// </summary>
        /// <param name="stopType">Stop type to evaluate.</param>
        public abstract void RequestStop(StopType stopType);

        /// <summary>
        /// Gets the friendly name of the plugin.
        /// </summary>
        /// <value>
        /// The name of the friendly.
        /// </value>
        public abstract string FriendlyName { get; }
    }
}
