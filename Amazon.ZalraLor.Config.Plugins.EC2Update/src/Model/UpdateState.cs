/*
 * Lists the stages an update can be in, as recorded in UpdateContext.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public enum UpdateState
    {
        NotStarted = 0,
        
        Initialized = 1,

        Staged = 2,

        Installed = 3,

        Rollback = 4,

        RolledBack = 5,

        Completed = 6,
    }
}
