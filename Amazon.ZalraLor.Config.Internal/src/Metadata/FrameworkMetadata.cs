/*
 * Exposes three plugin execution timeouts, in seconds, by reading them from the shared Constants
 * instance on every access, so nothing is cached here.
 */
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Metadata
{
    internal class FrameworkMetadata : IFrameworkMetadata
    {
        public int HardStopTimeoutInSeconds
        {
            get
            {
                return Constants.Instance.HardStopPluginExecutionTimeoutInSeconds;
            }
        }

        public int SoftStopTimeoutInSeconds
        {
            get
            {
                return Constants.Instance.SoftStopPluginExecutionTimeoutInSeconds;
            }
        }

        /// <summary>
        /// The normal timeout maps to the normal plugin execution constant, which is not named like
        /// the two stop constants.
        /// </summary>
        public int NormalStopTimeoutInSeconds
        {
            get
            {
                return Constants.Instance.NormalPluginExecutionTimeoutInSeconds;
            }
        }
    }
}
