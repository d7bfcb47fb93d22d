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

        /// <summary>
        /// The version of the service's interface that the marshallers speak.
        /// </summary>
        public const string ServiceVersion = "2016-11-14";
    }
}
