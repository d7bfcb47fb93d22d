using Ec2ConfigLibrary.Ipc;

namespace Ec2ConfigLibrary.ExecutionContext
{
    /// <summary>
    /// The object the service publishes on its IPC channel.
    /// </summary>
    public interface IEc2ConfigIpcInterface
    {
        IpcActionResult RequestAction(IpcActionRequest action, params object[] parameters);
    }
}
