using System;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// Health states reported for the agent, covering an update and its rollback.
    /// </summary>
    public enum AgentHealthStatus
    {
        Online,
        UpdateInitialized,
        UpdateStaged,
        UpdateInprogress,
        RollingBack,
        RollBackCompleted,
        UpdateSucceeded,
        UpdateFailed,
    }
    /// <summary>
    /// BundleActionEnum
    ///
    /// NOTE: IMPORTANT - do not re-order.
    /// </summary>
    [Serializable]
    public enum BundleActionEnum
    {
        Install,
        Uninstall,
        // Plugin-specific actions, below
        Enable,
        Disable,

        // Clear and allow plugins to downgrade
        Clear,
    }
    
    /// <summary>
    /// BundleStateEnum
    /// 
    /// NOTE: IMPORTANT - do not re-order.
    /// 
    /// Each state indicates:
    ///  -Configuration
    ///  -Health
    ///
    /// </summary>
    [Serializable]
    public enum BundleStateEnum
    {
        NotPresent, //Initial state

        Installed, //OK OK  Operation succeeded = MoveNext @ RarTransitions
        PinInstalled, //OK OK  Operation succeeded = MoveNext @ RarTransitions
        Superseded, //OK OK  Operation succeeded = MoveNext @ RarTransitions
        Uninstalled, //OK OK  Operation succeeded = MoveNext @ RarTransitions
        
        Disabled, //OK Suspended by user

        /// <summary>
        /// Unresponsive faults are not transient or user selectable loop-waties.
        /// They are blocking, and our state machine loops causing AgentUnresponsive notifications and status.
        /// Some operation on the bundle should be done to resolve (uninstall, install, upgrade, etc.)
        /// </summary>
        Unresponsive // Not OK Failed = do nothing (keep current). For install, they will still CreateBundle but stay out of Tracking Mode
    }
}
