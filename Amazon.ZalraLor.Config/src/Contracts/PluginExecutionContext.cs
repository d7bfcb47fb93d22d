using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Aggregate class for the <see cref="IWorkerPlugin"/>. Collects all dependencies and
    /// is passed to the <see cref="IWorkerPlugin.Execute"/> method when a configuration document
    /// is executed.
    /// </summary>
    [Serializable]
    public class PluginExecutionContext : IContext
    {
        /// <summary>
        /// Gets or sets the working directory for the plugin.
        /// </summary>
        public string WorkingDirectory { get; set; }
        
        /// <summary>
        /// Gets or sets the log.
        /// </summary>
        public ILogger Log { get; set; }

        /// <summary>
        /// Gets or sets the scheduler.
        /// </summary>
        public ITaskScheduler Scheduler { get; set; }

        /// <summary>
        /// Gets or sets the instance metadata.
        /// </summary>
        public IInstanceMetadata InstanceMetadata { get; set; }

        /// <summary>
        /// Gets or sets the framework metadata.
        /// </summary>
        public IFrameworkMetadata FrameworkMetadata { get; set; }
    }
}
