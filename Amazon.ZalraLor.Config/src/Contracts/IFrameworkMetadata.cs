namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Metadata specific to the EC2Config Windows Service.
    /// </summary>
    public interface IFrameworkMetadata
    {
        /// <summary>
        /// Gets the hard stop timeout in seconds.
        /// </summary>
        int HardStopTimeoutInSeconds { get; }

        /// <summary>
        /// Gets the soft stop timeout in seconds.
        /// </summary>
        int SoftStopTimeoutInSeconds { get; }

        /// <summary>
        /// Gets the normal stop timeout in seconds.
        /// </summary>
        int NormalStopTimeoutInSeconds { get; }
    }
}
