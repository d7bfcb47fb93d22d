/*
 * Holds process-wide signals shared across the framework. A static cancellation source is
 * cancelled by the framework's stop, and uploads observe it through its token. An auto-reset event
 * marks document submission. A named Global event marks the first boot configuration pass; either
 * the started or the completed call opens it lazily under a static lock, and only the completed
 * call sets it. Other processes can open the same manual-reset event and wait on it.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Amazon.ZalraLor.Config.Internal.Framework
{
    internal class FrameworkEvents
    {
        /// <summary>
        /// Created signalled, so the first wait passes without a prior Set; after that, each Set
        /// releases one waiter.
        /// </summary>
        internal static volatile AutoResetEvent DocumentSubmittedAutoResetEvent = new AutoResetEvent(true);

        private static readonly object StaticLockObject = new object();

        private static EventWaitHandle firstBootConfigurationPassCompleted;
        private static readonly CancellationTokenSource hardStopCancellationTokenSource = new CancellationTokenSource();

        private const string FirstBootConfigurationPassCompletedEventName =
            @"Global\Bellatia.Ec2Config.FirstBootConfigurationPassCompleted";

        public static CancellationToken HardStopCancellationToken
        {
            get { return hardStopCancellationTokenSource.Token; }
        }

        public static CancellationTokenSource HardStopCancellationTokenSource
        {
            get { return hardStopCancellationTokenSource; }
        }

        public static void FirstBootConfigurationPassCompleted()
        {
            lock (StaticLockObject)
            {
                if (firstBootConfigurationPassCompleted == null)
                {
                    firstBootConfigurationPassCompleted = OpenOrCreate(FirstBootConfigurationPassCompletedEventName,
                        false, EventResetMode.ManualReset);
                }

                firstBootConfigurationPassCompleted.Set();
            }
        }

        public static void FirstBootConfigurationPassStarted()
        {
            lock (StaticLockObject)
            {
                if (firstBootConfigurationPassCompleted == null)
                {
                    firstBootConfigurationPassCompleted = OpenOrCreate(FirstBootConfigurationPassCompletedEventName,
                        false, EventResetMode.ManualReset);
                }
            }
        }

        private static EventWaitHandle OpenOrCreate(string name, bool initialState, EventResetMode mode)
        {
            try
            {
                // Important to only request modify and synchronize rights, any more will fail when the process is
                // running without Administrator privledges.
                return EventWaitHandle.OpenExisting(name,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Reached only when no event of that name exists yet. initialState therefore
                // applies only to the creator; an opened event keeps its current state.
                return new EventWaitHandle(initialState, mode, name);
            }
        }
    }
}
