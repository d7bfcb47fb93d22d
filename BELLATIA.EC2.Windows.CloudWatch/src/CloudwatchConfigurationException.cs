/*
 * Defines an exception type for CloudWatch configuration errors that adds no members of its own
 * and passes each constructor's arguments unchanged to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// Represents the exception handling for the Cloudwatch plugin which takes care of CloudwatchConfiguration
    /// </summary>
    public class CloudwatchConfigurationException : Exception
    {
        public CloudwatchConfigurationException()
            : base()
        {
        }

        public CloudwatchConfigurationException(string message)
            : base(message)
        {
        }

        public CloudwatchConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets .NET serialization rebuild the exception from the data stored in SerializationInfo.
        /// </summary>
        protected CloudwatchConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
