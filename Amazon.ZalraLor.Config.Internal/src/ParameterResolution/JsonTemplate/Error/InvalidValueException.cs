/*
 * Exception raised when supplied template parameter values are malformed. The parameterless
 * constructor supplies a default message.
 */
using System;
using System.Runtime.Serialization;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error
{
    [Serializable]
    public class InvalidValueException : Exception
    {
        public InvalidValueException() : base("JSON template value is invalid.") { }

        public InvalidValueException(string message) : base(message) { }

        public InvalidValueException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Together with [Serializable], lets runtime serialization rebuild the exception from
        /// SerializationInfo.
        /// </summary>
        protected InvalidValueException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
