using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Metadata of the instance the plugin runs on.
    /// </summary>
    public interface IInstanceMetadata
    {
        /// <summary>
        /// Gets the host machine id.
        /// </summary>
        string HostMachineId { get; }

        /// <summary>
        /// Gets the instance id.
        /// </summary>
        string InstanceId { get; }

        /// <summary>
        /// Gets the instance region.
        /// </summary>
        string InstanceRegion { get; }

        /// <summary>
        /// Gets a metadata value.
        /// </summary>
        /// <param name="relativeMetadataUrl">The relative metadata URL.</param>
        /// <returns>The metadata value.</returns>
        string GetMetadata(string relativeMetadataUrl);

        /// <summary>
        /// Gets a metadata value, retrying on failure.
        /// </summary>
        /// <param name="relativeMetadataUrl">The relative metadata URL.</param>
        /// <param name="retries">The number of retries.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>The metadata value.</returns>
        string GetMetadataWithRetry(string relativeMetadataUrl, int retries, TimeSpan timeout);
    }
}
