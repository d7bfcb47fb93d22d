/*
 * Exception type for document errors, derived from Ec2ConfigAgentException; its three constructors
 * pass a message, an inner exception or serialization data to the base and add no state.
 */
namespace Amazon.ZalraLor.Config.Internal.Client.Coral
{
    using Framework;
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class InvalidDocumentException : Ec2ConfigAgentException
    {
        public InvalidDocumentException(string message) : base(message)
        {
        }

        public InvalidDocumentException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public InvalidDocumentException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
