using System.Threading;

namespace Ec2Config.LegacyConfiguration
{
    /// <summary>
    /// Manages global events
    /// </summary>
    public class EventManager
    {
        /// <summary>
        /// Notifies the EC2Config Windows plugins if the OS is fully ready and booted up
        /// </summary>
        private static readonly ManualResetEvent WindowsAfterReadyPluginsDoneEvent
            = new ManualResetEvent(false);

        /// <summary>
        /// Manual reset, so once set it stays signalled for every waiter, including late ones.
        /// </summary>
        public static EventWaitHandle WindowsAfterReadyPluginsDone
        { 
            get
            {
                return WindowsAfterReadyPluginsDoneEvent;
            }
        }
    }
}
