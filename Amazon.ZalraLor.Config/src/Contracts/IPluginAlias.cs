using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// A plugin known under further names.
    /// </summary>
    public interface IPluginAlias
    {
        /// <summary>
        /// Gets the other names of the plugin.
        /// </summary>
        IEnumerable<string> AliasList { get; }
    }
}
