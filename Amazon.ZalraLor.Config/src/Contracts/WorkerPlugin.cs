using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Base plugin to import into plugin projects.
    /// </summary>
    public abstract class WorkerPlugin : MarshalByRefObject, IWorkerPlugin
    {
        /// <summary>
        /// Executes the worker plugin
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="pluginArgs">The arguments</param>
        /// <returns>
        /// Results to return from plugin execution.
        /// </returns>
        public abstract Result Execute(PluginExecutionContext context, PluginArgs pluginArgs);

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
