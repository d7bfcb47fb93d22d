namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// A plugin that runs scheduled work.
    /// </summary>
    public interface IWorkerPlugin : IStopable
    {
        /// <summary>
        /// Executes the worker plugin.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="pluginArgs">The arguments</param>
        /// <returns>Results to return from plugin execution.</returns>
        Result Execute(PluginExecutionContext context, PluginArgs pluginArgs);
    }
}
