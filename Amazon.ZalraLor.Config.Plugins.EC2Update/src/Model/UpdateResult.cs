/*
 * Gives the overall outcome that ReturnResult.UpdateResult derives and UpdateContext stores.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public enum UpdateResult
    {
        InProgress = 0,

        // Succeeded and Skipped
        Succeeded = 1,

        Failed = 2,
    }
}
