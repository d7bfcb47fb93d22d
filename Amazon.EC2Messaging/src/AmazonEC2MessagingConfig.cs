using Amazon.Runtime;

namespace Amazon.EC2Messaging
{
    /// <summary>
    /// Configuration for accessing EC2Messaging: region, retries, timeout and the service address.
    /// </summary>
    public class AmazonEC2MessagingConfig : ClientConfig
    {
        /// <summary>
        /// The name the service is signed and addressed with.
        /// </summary>
        public const string ServiceName = "ec2messages";
    }
}
