/*
 * Exception raised when a JSON template parameter definition is malformed. The parameterless
 * constructor supplies a default message.
 */
using System;
using System.Runtime.Serialization;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error
{
    [Serializable]
    public class InvalidDefinitionException : Exception
    {
        public InvalidDefinitionException() : base("JSON template parameter definition is invalid.") { }

        public InvalidDefinitionException(string message) : base(message) { }

        public InvalidDefinitionException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Together with [Serializable], lets runtime serialization rebuild the exception from
        /// SerializationInfo.
        /// </summary>
        protected InvalidDefinitionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
