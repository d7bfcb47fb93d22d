/*
 * Contract for a log service, built on the common service contract. It reads a log group's
 * retention, creates groups and streams if missing, uploads log data and accepts temporary
 * credentials. Each Try method returns a bool for success instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface ICloudWatchLogService : IBellatiaService
    {
        bool TryGetLogGroupRetention(string logGroupName, out TimeSpan logGroupRetention);

        bool TryCreateLogGroupIfNotExist(string logGroupName);

        /// <summary>
        /// sequenceToken is passed by ref, so stream creation can hand back a token for the next
        /// upload.
        /// </summary>
        bool TryCreateLogStreamIfNotExist(string logGroupName, string logStreamName, ref string sequenceToken);

        /// <summary>
        /// sequenceId is passed by ref, so one upload can pass the updated id on to the next call.
        /// </summary>
        bool TryUploadLogs(
            string logGroupName, string logStreamName, ref string sequenceId, IEnumerable<ICloudWatchLogData> logData);

        void SetTemporaryCredentials(string accessKey, string secretKey, string sessionToken);
    }
}
