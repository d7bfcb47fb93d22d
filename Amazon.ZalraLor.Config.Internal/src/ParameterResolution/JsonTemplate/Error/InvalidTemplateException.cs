/*
 * Exception raised when a JSON template cannot be parsed or rendered. The parameterless
 * constructor supplies a default message.
 */
using System;
using System.Runtime.Serialization;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error
{
    [Serializable]
    public class InvalidTemplateException : Exception
    {
        public InvalidTemplateException() : base("JSON template is invalid.") { }

        public InvalidTemplateException(string message) : base(message) { }

        public InvalidTemplateException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Together with [Serializable], lets runtime serialization rebuild the exception from
        /// SerializationInfo.
        /// </summary>
        protected InvalidTemplateException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
