namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Interface for a plugin to handle configuration document application.
    /// </summary>
    public interface IConfigPlugin : IStopable
    {
        /// <summary>
        /// Applies the desired state configuration managed by the plugin.
        /// </summary>
        /// <param name="applyContext">The context.</param>
        /// <param name="pluginArgs">The plugin arguments.</param>
        /// <returns>Results from plugin execution.</returns>
        Result Apply(PluginApplyContext applyContext, PluginArgs pluginArgs);
    }
}
