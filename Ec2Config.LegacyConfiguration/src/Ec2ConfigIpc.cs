/*
 * Passes each remote action request, with one shared result object, to every subscribed handler
 * and returns that result. Handler errors go to a replaceable logger that does nothing until one
 * is set.
 */
using Ec2ConfigLibrary.ExecutionContext;
using Ec2ConfigLibrary.Ipc;
using System;

namespace Ec2Config.LegacyConfiguration
{
    internal class Ec2ConfigIpc : MarshalByRefObject, IEc2ConfigIpcInterface
    {
        public event OnActionRequestDelegate OnActionRequest;
        public delegate void LoggingFunction(string message);
        LoggingFunction logger = InternalNullLogger;

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so it is not dropped when a
        /// lease would expire.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public IpcActionResult RequestAction(IpcActionRequest action, params object[] parameters)
        {
            var result = new IpcActionResult(IpcActionResultCode.Unknown, string.Empty);

            if (OnActionRequest != null)
            {
                // Calling each handler separately means one that throws is logged and the others
                // still run.
                foreach (var del in OnActionRequest.GetInvocationList())
                {
                    try
                    {
                        ((OnActionRequestDelegate)del)(action, result, parameters);
                    }
                    catch (Exception ex)
                    {
                        LogIt("[Error] " + ex.Message);
                    }
                }
            }
            else
            {
                // With no handlers, the result is completed and its handle signalled at once, so a
                // waiting caller does not block; the code stays Unknown.
                result.IsComplete = true;
                result.SignalHandle.Set();
            }
            return result;
        }

        public void SetLoggingFunction(LoggingFunction loggingFunction)
        {
            logger = loggingFunction;
        }


        static void InternalNullLogger(string message)
        {
        }

        void LogIt(string message)
        {
            logger("Ipc Server: " + message);
        }
    }
}
