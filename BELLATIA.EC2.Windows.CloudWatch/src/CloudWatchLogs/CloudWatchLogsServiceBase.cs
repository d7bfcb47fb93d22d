/*
 * Shared base for log services: it holds the logger, credentials, region and impaired flag, while
 * subclasses supply the four Try operations. Credentials arrive through SetCredentials or
 * SetTemporaryCredentials and are read back by subclasses through the protected properties. The
 * two Has checks tell a subclass which kind of credentials it has.
 */
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using System;
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs
{
    public abstract class CloudWatchLogsServiceBase : ICloudWatchLogService
    {
        protected CloudWatchLogsServiceBase(ILogger logger)
        {
            // Fails at construction on a null logger, so subclasses can use Logger without a null
            // check.
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            Logger = logger;
        }

        public abstract bool TryGetLogGroupRetention(string logGroupName, out TimeSpan logGroupRetention);

        public abstract bool TryCreateLogGroupIfNotExist(string logGroupName);

        public abstract bool TryCreateLogStreamIfNotExist(string logGroupName, string logStreamName, ref string sequenceToken);

        public abstract bool TryUploadLogs(
            string logGroupName, string logStreamName, ref string sequenceId, IEnumerable<ICloudWatchLogData> logData);

        protected ILogger Logger { get; private set; }

        /// <summary>
        /// True only when both key and secret are non-empty. For example, key "a" with an empty
        /// secret gives false.
        /// </summary>
        protected bool HasSpecificBellatiaCredentials
        {
            get
            {
                return !string.IsNullOrEmpty(BellatiaAccessKey) && !string.IsNullOrEmpty(BellatiaSecretKey);
            }
        }

        /// <summary>
        /// Adds a non-empty session token to the HasSpecificBellatiaCredentials test. For example,
        /// key "a", secret "b" and a null token give false here but true there.
        /// </summary>
        protected bool HasTemporaryBellatiaCredentials
        {
            get
            {
                return
                    !string.IsNullOrEmpty(BellatiaAccessKey) && !string.IsNullOrEmpty(BellatiaSecretKey)
                    && !string.IsNullOrEmpty(BellatiaSessionToken);
            }
        }

        protected string BellatiaAccessKey { get; private set; }

        protected string BellatiaSecretKey { get; private set; }

        protected string BellatiaSessionToken { get; private set; }

        /// <summary>
        /// Only subclasses can set this flag; callers outside the class can only read it.
        /// </summary>
        public bool IsImpaired { get; protected set; }

        public string RegionName { get; set; }

        /// <summary>
        /// Leaves BellatiaSessionToken untouched. A token stored by an earlier
        /// SetTemporaryCredentials call stays, so HasTemporaryBellatiaCredentials can still be
        /// true.
        /// </summary>
        public void SetCredentials(string accessKey, string secretKey)
        {
            BellatiaAccessKey = accessKey;
            BellatiaSecretKey = secretKey;
        }

        public void SetTemporaryCredentials(string accessKey, string secretKey, string sessionToken)
        {
            BellatiaAccessKey = accessKey;
            BellatiaSecretKey = secretKey;
            BellatiaSessionToken = sessionToken;
        }
    }
}
