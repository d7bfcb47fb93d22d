namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Interfaces
{
    using Amazon.ZalraLor.Config.Contracts;
    using Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model;

    /// <summary>
    /// Every method takes the context file path explicitly. UpdateStandardOut changes only the
    /// stored output text, while Save writes the whole UpdateContext.
    /// </summary>
    public interface IUpdateContextRepository
    {
        /// <summary>
        /// Centralized location to load the update context
        /// </summary>
        UpdateContext Load(string updateContextFile);

        /// <summary>
        /// Initialize a new update context file
        /// </summary>
        void InitializeUpdateContextFile(string updateContextFile);

        /// <summary>
        /// Save the update context
        /// </summary>
        void Save(string updateContextFile, UpdateContext updateContext);

        /// <summary>
        /// Update the standard out on the UpdateContext
        /// </summary>
        void UpdateStandardOut(string updateContextFile, string standardOut);
    }
}
