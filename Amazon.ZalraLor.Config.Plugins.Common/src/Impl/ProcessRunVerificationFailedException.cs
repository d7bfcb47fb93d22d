using System;

namespace Amazon.ZalraLor.Config.Plugins.Common.Impl
{
    /// <summary>
    /// Thrown when a process returns an exit code that is not expected
    /// </summary>
    [Serializable]
    public class ProcessRunVerificationFailedException : Exception
    {
        /// <summary>
        /// Thrown by RunProcessAndVerify when the exit code is not in the accepted list.
        /// </summary>
        public ProcessRunVerificationFailedException()
        {
        }

        public ProcessRunVerificationFailedException(string msg)
            : base(msg)
        {
        }

        public ProcessRunVerificationFailedException(string msg, Exception inner)
            : base(msg, inner)
        {
        }
    }
}
