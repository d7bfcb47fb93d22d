using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Command-line arguments for a plugin.
    /// </summary>
    [Serializable]
    public class PluginArgs
    {
        /// <summary>
        /// Gets or sets the stringified JSON build of the plugin configuration properties.
        /// </summary>
        public String PluginConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the plugin friendly name.
        /// </summary>
        public String PluginFriendlyName { get; set; }
    }
}
