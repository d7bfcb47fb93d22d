using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Internal.Metadata;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// The agent's folders, limits and switches. Each value comes from the app setting of the same name when it
    /// is set, else from its default. Folders lie under the app setting <c>DataDirectory</c>, by default the
    /// common application data folder's Amazon/Ec2Config.
    /// </summary>
    public class Constants
    {
        private static readonly Lazy<IInstanceMetadata> instanceMetadata = new Lazy<IInstanceMetadata>(() => new InstanceMetadata());

        /// <summary>
        /// Private, so Instance is the only source of objects.
        /// </summary>
        private Constants()
        {
            Init();
        }

        public static Constants Instance
        {
            get { return ConstantsInternal.NestedInstance; }
        }

        /// <summary>
        /// The app settings; a missing key reads as null.
        /// </summary>
        public static NameValueCollection AppConfigData
        {
            get { return ConfigurationManager.AppSettings; }
        }

        #region Folders and files

        public string DataDirectory { get; private set; }

        /// <summary>
        /// Root of the document queue; its direct child folders are the queue's stages.
        /// </summary>
        public string DocumentInputWatcher { get; private set; }

        public string DocumentStore { get; private set; }

        public string DocumentTodo { get; private set; }

        public string DocumentCurrent { get; private set; }

        public string DocumentCompleted { get; private set; }

        public string DocumentCorrupt { get; private set; }

        public string DocumentWorkers { get; private set; }

        public string DocumentState { get; private set; }

        public string DocumentLogs { get; private set; }

        /// <summary>
        /// Extension of queued documents, with the dot. Not ".txt", which state and result files use.
        /// </summary>
        public string DocumentExtension { get; private set; }

        public string CommandRepositoryDirectory { get; private set; }

        public string NewCommandsDirectory { get; private set; }

        public string ExecutedCommandsDirectory { get; private set; }

        public string BundlesDirectory { get; private set; }

        public string BundlesStagingDirectory { get; private set; }

        public string BundesDownloadsDirectory { get; private set; }

        public string BundlesStateFile { get; private set; }

        public string PluginsStateFile { get; private set; }

        #endregion

        #region Limits and switches

        public int DocumentExecutionThrottleSize { get; private set; }

        public bool DocumentSerialExecutionMode { get; private set; }

        public bool PluginSerialExecutionMode { get; private set; }

        public int SoftStopPluginExecutionTimeoutInSeconds { get; private set; }

        public int HardStopPluginExecutionTimeoutInSeconds { get; private set; }

        public int NormalPluginExecutionTimeoutInSeconds { get; private set; }

        public int FirstBootConfigurationWaitTimeInSeconds { get; private set; }

        public int MaxFailCountPerDocument { get; private set; }

        public int MaxRebootsPerDocument { get; private set; }

        public int TimeOutInSecondsBeforeReboot { get; private set; }

        public int ErrorThreshold { get; private set; }

        public bool DesiredStateDocumentUpdateEnabled { get; private set; }

        public bool UpdateInstanceInfoEnabled { get; private set; }

        public bool OfflineModeEnabled { get; private set; }

        public bool FindPluginsInSeparateAppDomain { get; private set; }

        /// <summary>
        /// Off by default: without the Windows certificate store no plugin signature can be trusted.
        /// </summary>
        public bool AssemblySignatureVerificationEnabled { get; private set; }

        public bool S3LogUpload { get; private set; }

        public string S3LogBucket { get; private set; }

        public string S3LogKey { get; private set; }

        /// <summary>
        /// Regions whose object store buckets are not located through the public endpoint.
        /// </summary>
        public List<string> SpecialRegions { get; private set; }

        /// <summary>
        /// Address of the systems-management service; empty means the region's.
        /// </summary>
        public string SsmUrl { get; private set; }

        /// <summary>
        /// Address of the messaging service; empty means the region's.
        /// </summary>
        public string MdsEndpoint { get; private set; }

        public int AmazonEc2MessagingClientConfigTimeoutSeconds { get; private set; }

        /// <summary>
        /// Name of the hash algorithm for log file fingerprints. Keep it stable: stored positions depend on it.
        /// </summary>
        public string HashAlgorithm { get; private set; }

        public Agent ServiceInfo { get; private set; }

        #endregion

        /// <summary>
        /// Reads the values again from the app settings.
        /// </summary>
        public void Init()
        {
            DataDirectory = AppConfigFindString("DataDirectory",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Amazon", "Ec2Config"));

            DocumentInputWatcher = Path.Combine(DataDirectory, "Documents");
            DocumentStore = Path.Combine(DocumentInputWatcher, "Store");
            DocumentTodo = Path.Combine(DocumentInputWatcher, "Todo");
            DocumentCurrent = Path.Combine(DocumentInputWatcher, "Current");
            DocumentCompleted = Path.Combine(DocumentInputWatcher, "Completed");
            DocumentCorrupt = Path.Combine(DocumentInputWatcher, "Corrupt");
            DocumentWorkers = Path.Combine(DocumentInputWatcher, "Workers");
            DocumentState = Path.Combine(DataDirectory, "DocumentState");
            DocumentLogs = Path.Combine(DataDirectory, "DocumentLogs");
            DocumentExtension = AppConfigFindString("DocumentExtension", ".json");

            CommandRepositoryDirectory = Path.Combine(DataDirectory, "Commands");
            NewCommandsDirectory = Path.Combine(CommandRepositoryDirectory, "New");
            ExecutedCommandsDirectory = Path.Combine(CommandRepositoryDirectory, "Executed");

            BundlesDirectory = Path.Combine(DataDirectory, "Bundles");
            BundlesStagingDirectory = Path.Combine(DataDirectory, "BundlesStaging");
            BundesDownloadsDirectory = Path.Combine(DataDirectory, "BundlesDownloads");
            BundlesStateFile = Path.Combine(DataDirectory, "BundlesState.json");
            PluginsStateFile = Path.Combine(DataDirectory, "PluginsState.json");

            DocumentExecutionThrottleSize = AppConfigFindInteger("DocumentExecutionThrottleSize", 5, 1, 100);
            DocumentSerialExecutionMode = AppConfigFindBoolean("DocumentSerialExecutionMode", true);
            PluginSerialExecutionMode = AppConfigFindBoolean("PluginSerialExecutionMode", true);
            SoftStopPluginExecutionTimeoutInSeconds = AppConfigFindInteger("SoftStopPluginExecutionTimeoutInSeconds", 7200, 1, int.MaxValue / 1000);
            HardStopPluginExecutionTimeoutInSeconds = AppConfigFindInteger("HardStopPluginExecutionTimeoutInSeconds", 30, 1, int.MaxValue / 1000);
            NormalPluginExecutionTimeoutInSeconds = AppConfigFindInteger("NormalPluginExecutionTimeoutInSeconds", 18000, 1, int.MaxValue / 1000);
            FirstBootConfigurationWaitTimeInSeconds = AppConfigFindInteger("FirstBootConfigurationWaitTimeInSeconds", 600, 0, 86400);
            MaxFailCountPerDocument = AppConfigFindInteger("MaxFailCountPerDocument", 3, 1, 100);
            MaxRebootsPerDocument = AppConfigFindInteger("MaxRebootsPerDocument", 5, 1, 100);
            TimeOutInSecondsBeforeReboot = AppConfigFindInteger("TimeOutInSecondsBeforeReboot", 15, 0, 3600);
            ErrorThreshold = AppConfigFindInteger("ErrorThreshold", 10, 1, 1000);

            DesiredStateDocumentUpdateEnabled = AppConfigFindBoolean("DesiredStateDocumentUpdateEnabled", true);
            UpdateInstanceInfoEnabled = AppConfigFindBoolean("UpdateInstanceInfoEnabled", true);
            OfflineModeEnabled = AppConfigFindBoolean("OfflineModeEnabled", false);
            FindPluginsInSeparateAppDomain = AppConfigFindBoolean("FindPluginsInSeparateAppDomain", false);
            AssemblySignatureVerificationEnabled = AppConfigFindBoolean("AssemblySignatureVerificationEnabled", false);

            S3LogUpload = AppConfigFindBoolean("S3LogUpload", false);
            S3LogBucket = AppConfigFindString("S3LogBucket", string.Empty);
            S3LogKey = AppConfigFindString("S3LogKey", string.Empty);
            SpecialRegions = AppConfigFindString("SpecialRegions", "cn-north-1,cn-northwest-1,us-gov-west-1,us-gov-east-1")
                .Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
            SsmUrl = AppConfigFindString("SsmUrl", string.Empty);
            MdsEndpoint = AppConfigFindString("MdsEndpoint", string.Empty);
            AmazonEc2MessagingClientConfigTimeoutSeconds = AppConfigFindInteger("AmazonEc2MessagingClientConfigTimeoutSeconds", 60, 1, 3600);
            HashAlgorithm = AppConfigFindString("HashAlgorithm", "System.Security.Cryptography.SHA256CryptoServiceProvider");

            ServiceInfo = new Agent
            {
                Language = "en-US",
                Name = "EC2Config",
                OsName = Environment.OSVersion.Platform.ToString(),
                OsVersion = Environment.OSVersion.Version.ToString(),
                Version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };
        }

        /// <summary>
        /// The instance id: app setting OverrideInstanceId, else the metadata service.
        /// </summary>
        public string InstanceId()
        {
            return instanceMetadata.Value.InstanceId;
        }

        /// <summary>
        /// The instance region: app setting OverrideInstanceRegion, else the metadata service.
        /// </summary>
        public string InstanceRegion()
        {
            return instanceMetadata.Value.InstanceRegion;
        }

        /// <summary>
        /// Reads an integer app setting; a missing or unreadable value gives the default, and the result is kept
        /// within [min, max].
        /// </summary>
        public static int AppConfigFindInteger(string key, int defaultValue, int min, int max)
        {
            int value;
            if (!int.TryParse(AppConfigData[key], out value))
                value = defaultValue;
            return Math.Max(min, Math.Min(max, value));
        }

        public static bool AppConfigFindBoolean(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(AppConfigData[key], out value) ? value : defaultValue;
        }

        public static string AppConfigFindString(string key, string defaultValue)
        {
            var value = AppConfigData[key];
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        /// <summary>
        /// The runtime runs this static initializer once, so every read of Instance returns the same object.
        /// </summary>
        private class ConstantsInternal
        {
            internal static readonly Constants NestedInstance = new Constants();
        }
    }
}
