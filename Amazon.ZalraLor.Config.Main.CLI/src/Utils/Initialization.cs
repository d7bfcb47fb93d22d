namespace Amazon.ZalraLor.Config.Main.CLI.Utils
{
    /// <summary>
    /// Initialization of configuration
    /// </summary>
    internal class Initialization
    {
        #region public properties
        /// <summary>
        /// Set before logging is configured, so a failure while configuring is not retried on a
        /// later call.
        /// </summary>
        public static bool Initialized { get; private set; }
        #endregion

        /// <summary>
        /// Initializes EC2Config settings, such as:
        ///   - Configure logging
        /// </summary>
        public static void Initialize()
        {
            if (!Initialized)
            {
                Initialized = true;
                LoggingConfiguration.ConfigureLogging();
            }
        }
    }
}
