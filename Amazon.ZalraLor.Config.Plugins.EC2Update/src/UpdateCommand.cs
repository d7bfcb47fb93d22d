/*
 * Gathers the fixed hyphenated lowercase strings used as command and argument names for update
 * operations. These include setup, update and health-update, plus values for current and target
 * versions, their sources and hashes, the package name, the history count, message and document
 * ids, the endpoint, the instance id and region, and the user agent.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common
{
    public static class UpdateCommand
    {
        public const string SetupInstallation = "setup-installation";
        public const string Update = "update";
        public const string CurrentVersion = "current-version";
        public const string TargetVersion = "target-version";
        public const string TargetVersionSource = "target-source";
        public const string TargetVersionHash = "target-hash";
        public const string CurrentVersionSource = "current-source";
        public const string CurrentVersionHash = "current-hash";
        public const string PackageName = "package-name";
        public const string NumberOfHistories = "history";
        public const string MessageId = "message-id";
        public const string DocumentId = "document-id";
        public const string MdsEndPoint = "mds-endpoint";
        public const string InstanceId = "instance-id";
        public const string InstanceRegion = "instance-region";
        public const string UserAgent = "user-agent";
        public const string HealthUpdate = "health-update";
    }
}
