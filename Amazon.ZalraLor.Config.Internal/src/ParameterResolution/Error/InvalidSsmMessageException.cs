/*
 * Exception for an SSM message judged invalid. The parameterless constructor supplies a default
 * message.
 */
using System;
using System.Runtime.Serialization;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.Error
{
    [Serializable]
    internal class InvalidSsmMessageException : Exception
    {
        public InvalidSsmMessageException() : base("SSM message is invalid.") { }

        public InvalidSsmMessageException(string message) : base(message) { }

        public InvalidSsmMessageException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Together with [Serializable], lets runtime serialization rebuild the exception from
        /// SerializationInfo.
        /// </summary>
        protected InvalidSsmMessageException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
