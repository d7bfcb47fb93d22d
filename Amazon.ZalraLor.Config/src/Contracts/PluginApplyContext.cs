using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Aggregate class for the <see cref="IConfigPlugin"/>. Collects all dependencies and
    /// is passed to the <see cref="IConfigPlugin.Apply"/> method when a configuration document
    /// is applied.
    /// </summary>
    public class PluginApplyContext : MarshalByRefObject, IContext
    {
        /// <summary>
        /// Gets or sets the working directory for the plugin.
        /// </summary>
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Gets or sets the document id.
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Gets or sets the message id.
        /// </summary>
        public string MessageId { get; set; }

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
