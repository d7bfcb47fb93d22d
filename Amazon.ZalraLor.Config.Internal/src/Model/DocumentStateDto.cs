/*
 * Keeps per-document progress across restarts as indented JSON, one file per document id under
 * Constants.Instance.DocumentState. LoadState reads that file and falls back to a fresh Pending
 * state when the file is absent or cannot be deserialized; SaveState writes the current instance
 * back to the same path. DocumentDto.SaveResults updates status, run id, diagnostics context,
 * result file and failure count, then calls SaveState. RequestReboot raises the reboot counter,
 * and Validate compares both counters with the limits in Constants. The static LoadState holds a
 * lock on the DocumentStateDto type, while SaveState holds a lock on the instance it is called on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    /// keep the state of been processed via ec2config or ssm agent across reboots and service restarts.
    /// This class must be threadsafe via synchronized methods otherwise file access it uses could throw for the same file.
    /// </summary>
    class DocumentStateDto
    {
        static readonly ILogger Log = LogFactory.GetLogger(typeof(DocumentStateDto));

        /// <summary>
        /// Each state file is named after the document id plus this extension, e.g. "abc.txt".
        /// </summary>
        internal const string Extension = ".txt";

        /// <summary>
        /// Status and documentId are Required.Always, so a state file missing either fails
        /// deserialization and LoadState replaces it with a fresh state.
        /// </summary>
        [JsonProperty("status", Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ResultStatus Status { get; set; }

        [JsonProperty("documentId", Required = Required.Always)]
        public string DocumentId { get; set; }

        [JsonProperty("lastRunMessage", Required = Required.Default)]
        public string LastRunMessage { get; set; }

        [JsonProperty("lastRunId", Required = Required.Default)]
        public string LastRunId { get; set; }

        [JsonProperty("lastDiagnosticsContext", Required = Required.Default)]
        public string LastDiagnosticsContext { get; set; }

        [JsonProperty("lastResultFileName", Required = Required.Default)]
        public string LastResultFile { get; set; }

        [JsonProperty("failedCount", Required = Required.Default)]
        public int FailedCount { get; set; }

        [JsonProperty("requestedReboot", Required = Required.Default)]
        public bool RequestedReboot { get; set; }

        [JsonProperty("requestedRebootCount", Required = Required.Default)]
        public int RequestedRebootCount { get; set; }

        /// <summary>
        /// A null InterimPluginStates is left out of the saved JSON instead of being written as
        /// null.
        /// </summary>
        [JsonProperty("interimPluginStates", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public IDictionary<string, PluginDto> InterimPluginStates { get; set; }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static DocumentStateDto LoadState(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");

            var path = FileNameStoringInterimDocumentState(documentId);

            DocumentStateDto documentState = null;

            if(File.Exists(path))
            {
                // Only deserialization sits inside the try; an error while reading the file itself
                // is not caught here.
                var content = File.ReadAllText(path);
                try
                {
                    documentState = JsonConvert.DeserializeObject<DocumentStateDto>(content);
                }
                catch(Exception ex)
                {
                    Log.Error("Could not deserialize " + path + ". creating a new one.", ex);
                }
            }
            
            // A fresh state starts Pending with both counters at zero and empty strings for the
            // last-run fields; it is not written to disk until SaveState is called.
            var state = documentState ?? new DocumentStateDto
            {
                Status = ResultStatus.Pending,
                DocumentId = documentId,
                RequestedRebootCount = 0,
                FailedCount = 0,
                RequestedReboot = false,
                LastDiagnosticsContext = string.Empty,
                LastRunId = string.Empty,
                LastResultFile = string.Empty,
                InterimPluginStates = new Dictionary<string, PluginDto>()
            };

            return state;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SaveState()
        {
            // DocumentId picks the file name, so it must be set before saving.
            Guard.AgainstEmptyOrWhiteSpace(DocumentId);

            string stateFile = FileNameStoringInterimDocumentState(DocumentId);

            Log.Debug("Saving configuration state to file: " + stateFile);
            var stateJson = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(stateFile, stateJson);
        }

        public void RequestReboot()
        {
            RequestedReboot = true;
            // The count only grows, so repeated reboot requests across runs add up toward
            // MaxRebootsPerDocument.
            RequestedRebootCount++;
        }

        public void Validate()
        {
            // Compares the accumulated FailedCount with MaxFailCountPerDocument; the message
            // reports both numbers.
            Guard.LessOrEqual(Constants.Instance.MaxFailCountPerDocument, FailedCount,
                "FailedCount",
                string.Format("Document has failed {0} times which is more than allowed limit of {1}.",FailedCount, Constants.Instance.MaxFailCountPerDocument) +
                " Please investigate previous failures.");

            // Compares RequestedRebootCount, raised by RequestReboot, with MaxRebootsPerDocument
            // in the same way.
            Guard.LessOrEqual(Constants.Instance.MaxRebootsPerDocument, RequestedRebootCount,
                "RequestedRebootCount",
                string.Format("Document has rebooted {0} times which is more than allowed limit of {1}.", RequestedRebootCount, Constants.Instance.MaxRebootsPerDocument) +
                " Please investigate why so many reboots are required.");
        }

        public static string FileNameStoringInterimDocumentState(string documentId)
        {
            // For id "abc" this gives "<DocumentState>\abc.txt"; LoadState and SaveState both use
            // it, so they always agree on the file.
            return Path.Combine(Constants.Instance.DocumentState, documentId + Extension);
        }

        public string ToJsonStringIndented()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
