namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Creates plugin contexts.
    /// </summary>
    public interface IContextFactory
    {
        /// <summary>
        /// Gets or sets the framework metadata.
        /// </summary>
        IFrameworkMetadata FrameworkMetadata { get; set; }

        /// <summary>
        /// Gets the apply context.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <returns>The context.</returns>
        PluginApplyContext GetApplyContext(string className);

        /// <summary>
        /// Gets the apply context that has access to console logger
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <returns>The context.</returns>
        PluginApplyContext GetApplyContextHavingConsoleAccess(string className);

        /// <summary>
        /// Gets the execution context.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <returns>The context.</returns>
        PluginExecutionContext GetExecutionContext(string className);
    }
}
