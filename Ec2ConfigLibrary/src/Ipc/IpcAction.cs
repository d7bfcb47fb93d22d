using System;
using System.Threading;

namespace Ec2ConfigLibrary.Ipc
{
    /// <summary>
    /// Actions a client can ask of the service over its IPC channel.
    /// </summary>
    public enum IpcActionRequest
    {
        Sysprep,
        Reboot,
        Shutdown,
        Poll
    }

    public enum IpcActionResultCode
    {
        Unknown,
        Success,
        Failure
    }

    /// <summary>
    /// Outcome of a requested action. It stays in the service and the client holds a proxy, so the
    /// client sees it complete; its lease never ends.
    /// </summary>
    public class IpcActionResult : MarshalByRefObject
    {
        private readonly ManualResetEvent signalHandle = new ManualResetEvent(false);

        public IpcActionResult(IpcActionResultCode resultCode, string message)
        {
            ResultCode = resultCode;
            Message = message;
        }

        public IpcActionResultCode ResultCode { get; set; }

        public string Message { get; set; }

        public bool IsComplete { get; set; }

        /// <summary>
        /// Set once the action is complete.
        /// </summary>
        public EventWaitHandle SignalHandle
        {
            get { return signalHandle; }
        }

        /// <summary>
        /// Records the outcome and wakes the waiters.
        /// </summary>
        public void SetComplete(IpcActionResultCode resultCode, string message)
        {
            ResultCode = resultCode;
            Message = message;
            IsComplete = true;
            signalHandle.Set();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// A requested action with the result its requester waits on.
    /// </summary>
    public class IpcActionPairs
    {
        public IpcActionPairs(IpcActionRequest request)
            : this(request, new IpcActionResult(IpcActionResultCode.Unknown, string.Empty))
        {
        }

        public IpcActionPairs(IpcActionRequest request, IpcActionResult result)
        {
            Request = request;
            Result = result;
        }

        public IpcActionRequest Request { get; private set; }

        public IpcActionResult Result { get; private set; }
    }
}
