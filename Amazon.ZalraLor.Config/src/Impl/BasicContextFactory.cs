namespace Amazon.ZalraLor.Config.Impl
{
    #region Using Directives

    using System;

    using Contracts;

    #endregion

    /// <summary>
    ///     Factory to create plugin contexts for manual instantiation, backed by basic framework metadata.
    /// </summary>
    public class BasicContextFactory : IContextFactory
    {
        /// <summary>
        /// The framework metadata.
        /// </summary>
        private IFrameworkMetadata frameworkMetadata;

        /// <summary>
        /// Gets the framework metadata.
        /// </summary>
        public IFrameworkMetadata FrameworkMetadata
        {
            get
            {
                // Lazily creates basic metadata on first read. Assigning null makes the next read
                // create a fresh instance.
                return frameworkMetadata ?? (frameworkMetadata = new BasicFrameworkMetadata());
            }
            set
            {
                frameworkMetadata = value;
            }
        }

        /// <summary>
        /// Gets the plugin apply context.
        /// </summary>
        /// <param name="className">The class name.</param>
        /// <returns>The <see cref="PluginApplyContext">plugin apply context</see>.</returns>
        /// <exception cref="System.ArgumentNullException" />
        /// <exception cref="System.ArgumentException" />
        public PluginApplyContext GetApplyContext(string className)
        {
            // An empty or whitespace class name is rejected before a logger is created.
            Guard.AgainstEmptyOrWhiteSpace(className, "className");
            return new PluginApplyContext
            {
                Log = GetLogger(className),
                FrameworkMetadata = FrameworkMetadata
            };
        }

        /// <summary>
        /// Gets the plugin execution context.
        /// </summary>
        /// <param name="className">The class name.</param>
        /// <returns>The <see cref="PluginExecutionContext">plugin execution context</see>.</returns>
        /// <exception cref="System.ArgumentNullException" />
        /// <exception cref="System.ArgumentException" />
        public PluginExecutionContext GetExecutionContext(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");
            return new PluginExecutionContext
            {
                Log = GetLogger(className),
                FrameworkMetadata = FrameworkMetadata
            };
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <param name="className">The class name.</param>
        /// <returns>The <see cref="ILogger">logger</see>.</returns>
        private static ILogger GetLogger(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");
            // A new log factory is built per call, so every context gets its own logger lookup.
            return new PluginLogFactory().GetPluginLogger(className);
        }

        /// <summary>
        /// Always throws, as this factory has no access to the instance console.
        /// </summary>
        /// <returns></returns>
        public PluginApplyContext GetApplyContextHavingConsoleAccess(string className)
        {
            // Always throws, so callers needing console access must use a different factory.
            throw new UnauthorizedAccessException("Basic Context factory doesn't have access to Instance console.");
        }
    }

    /// <summary>
    /// Basic framework metadata with fixed timeouts.
    /// </summary>
    public class BasicFrameworkMetadata : IFrameworkMetadata
    {
        /// <summary>
        /// Hard stop timeout in seconds which defines the duration for which the plugin execution
        /// and logging threads would be killed.
        /// </summary>
        public int HardStopTimeoutInSeconds
        {
            get
            {
                // 30 seconds.
                return Convert.ToInt32(TimeSpan.FromSeconds(30).TotalSeconds);
            }
        }

        /// <summary>
        /// Soft stop timeout in seconds defines the duration for which Ec2Config waits since the time
        /// 1/2 - Instance shutdown or user/system termination.
        /// 2/2 - Execution of plugin which should be stopped has finished.
        /// </summary>
        public int SoftStopTimeoutInSeconds
        {
            get
            {
                // 2 hours, which is 7200 seconds.
                return Convert.ToInt32(TimeSpan.FromHours(2).TotalSeconds);
            }
        }

        /// <summary>
        /// Normal stop timeout in seconds defines the duration for which Ec2Config waits since the time
        /// system receives a system shutdown call to kill plugin execution.
        /// </summary>
        public int NormalStopTimeoutInSeconds
        {
            get
            {
                // 5 hours, which is 18000 seconds.
                return Convert.ToInt32(TimeSpan.FromHours(5).TotalSeconds);
            }
        }
    }
}
