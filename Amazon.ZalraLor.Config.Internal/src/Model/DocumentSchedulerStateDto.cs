namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// State of the document scheduler for the life of the process. It is not read back from an earlier
    /// process: the plugin registry is built anew by each process, so plugins must be discovered again.
    /// </summary>
    internal class DocumentSchedulerStateDto
    {
        /// <summary>
        /// Whether the plugins of the bundle repository have been discovered by this process.
        /// </summary>
        public bool PluginsDiscovered { get; set; }

        internal static DocumentSchedulerStateDto LoadState()
        {
            return new DocumentSchedulerStateDto { PluginsDiscovered = false };
        }
    }
}
