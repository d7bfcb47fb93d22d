/*
 * Framework contracts: launching and shutting down the framework, yes/no flags for credentials and
 * SSM access, framework state values, first-boot configuration events, and a restart manager that
 * tracks reboot requests and exposes a timeout before rebooting.
 */
namespace Amazon.ZalraLor.Config.Internal.Framework
{
    public interface IFramework
    {
        void Launch();
        void Shutdown();
    }
    
    internal enum BellatiaCredentialsEnum { No, Yes }
    internal enum SsmAccessEnum { No, Yes }
    /// <summary>
    /// The states come in opposing pairs, one for each aspect of the framework.
    /// </summary>
    internal enum FrameworkStateEnum
    {
        PluginFrameWorkDisabled, PluginFrameWorkEnabled,
        Active, Inactive,
        Disabled, Enabled,
        SsmPollPassed, SsmPollFailed,
        MdsClientCreationPassed, MdsClientCreationFailed
    }

    internal interface IFrameworkEvents
    {
        void FirstBootConfigurationPassCompleted();
        void FirstBootConfigurationPassStarted();
    }

    internal interface IRestartManager
    {
        bool RestartInitiated { get; }
        int RebootRequestCount { get; }

        void RequestPendingReboot();

        int TimeOutInSecondsBeforeReboot { get; }

        void RebootMachine();
    }
}
