/*
 * An exception with only a message and an optional inner exception, marked Serializable so it can
 * be serialized like standard exceptions.
 */
using System;

namespace Amazon.ZalraLor.Config.Tools
{
    [Serializable]
    public class OperationFailedException : Exception
    {
        public OperationFailedException()
        {
        }

        public OperationFailedException(string message) : base(message)
        {
        }

        public OperationFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
