namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Common interface for all aggregate plugin context types.
    /// </summary>
    public interface IContext
    {
        /// <summary>
        /// Gets or sets the working directory for the plugin.
        /// </summary>
        string WorkingDirectory { get; set; }

        /// <summary>
        /// Gets or sets the log.
        /// </summary>
        ILogger Log { get; set; }

        /// <summary>
        /// Gets or sets the scheduler.
        /// </summary>
        ITaskScheduler Scheduler { get; set; }

        /// <summary>
        /// Gets or sets the instance metadata.
        /// </summary>
        IInstanceMetadata InstanceMetadata { get; set; }
        
        /// <summary>
        /// Gets or sets the framework metadata.
        /// </summary>
        IFrameworkMetadata FrameworkMetadata { get; set; }
    }
}
