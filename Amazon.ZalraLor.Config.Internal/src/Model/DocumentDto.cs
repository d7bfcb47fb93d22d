/*
 * Holds one JSON document together with its run result and the state kept for it on disk.
 * ParseFromFilePath and the string parsers fill the object from JSON, set DocumentId and then
 * attach DocumentState through DocumentStateDto.LoadState, so the id must be known before state is
 * loaded. ParseFromString also resolves SSM parameters before parsing and checks the schema
 * version afterwards. SaveResults writes the whole object to a result file and then copies the
 * outcome into DocumentState and saves that too. Several read-only properties (working directory,
 * S3 key path, isCommandDocument) derive their values from MessageId, DocumentId, RunId and
 * CommandId.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.ParameterResolution;
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.Repository;
using log4net;
using Microsoft.Practices.EnterpriseLibrary.Validation.Validators;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    /// <summary>
    ///     A generic json document to parse and execute certain operations
    /// </summary>
    [Serializable]
    class DocumentDto
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof (DocumentDto));

        /// <summary>
        /// The defaults hold for any property the parsed JSON leaves out, because both
        /// deserialization paths construct the object through this constructor first.
        /// </summary>
        public DocumentDto()
        {
            SchemaVersion = "1.0";
            // A NotStarted result with start and end set to the current UTC time means
            // DocumentResultString can be read before any run has happened.
            DocumentResult = new Result
            {
                Status = ResultStatus.NotStarted,
                StartDateTimeUtc = DateTime.UtcNow,
                EndDateTimeUtc = DateTime.UtcNow,
                IsCancelled = false,
                IsTimedOut = false,
                IsRebootRequested = false
            };
            DocumentTraceOutput = string.Empty;
        }

        /// <summary>
        /// CommandID of the document for SSM
        /// </summary>
        [JsonProperty("commandId", Required = Required.Default)]
        public string CommandId { get; set; }

        [JsonProperty("createdDate", Required = Required.Default)]
        public string CreatedDate { get; set; }

        [JsonProperty("description", Required = Required.Default)]
        public string Description { get; set; }

        [JsonProperty("destination", Required = Required.Default)]
        public string Destination { get; set; }

        [JsonProperty("diagnosticsContext", Required = Required.Default)]
        public string DiagnosticsContext { get; set; }

        [JsonProperty("documentId", Required = Required.Default)]
        [NotNullValidator(ErrorMessage = "DocumentId cannot be empty")]
        public string DocumentId { get; set; }
        
        [JsonProperty("documentName", Required = Required.Default)]
        public string DocumentName { get; set; }

        [JsonProperty("parameters", Required = Required.Default)]
        public object DocumentParameters { get; set; }

        [JsonProperty("outputS3BucketName", Required = Required.Default)]
        public string OutputS3BucketName { get; set; }

        [JsonProperty("outputS3KeyPrefix", Required = Required.Default)]
        public string OutputS3KeyPrefix { get; set; }

        [JsonProperty("documentResult", Required = Required.Default)]
        public Result DocumentResult { get; set; }

        [JsonProperty("runtimeStatusCounts", Required = Required.Default)]
        public IDictionary<string, int> RuntimeStatusCounts { get; set; }

        [JsonProperty("documentResultString", Required = Required.Default)]
        public string DocumentResultString
        {
            // Needs DocumentResult to be non-null; the constructor supplies one, but a JSON null
            // for documentResult would replace it.
            get { return DocumentResult.ToString(); }
        }

        [JsonIgnore]
        public DocumentStateDto DocumentState { get; set; }
        
        [JsonProperty("isCommandDocument", Required = Required.Default)]
        public bool IsCommandDocument
        {
            // A document counts as a command document only when it carries a non-empty MessageId;
            // WorkingDirectory and S3RelativeKeyPath pick their layout from this flag.
            get { return (string.IsNullOrEmpty(MessageId) == false); }
        }

        /// <summary>
        /// MessageId for SSM context
        /// </summary>
        [JsonProperty("messageId", Required = Required.Default)]
        public string MessageId { get; set; }

        /// <summary>
        /// CancelMessageId for SSM RFC provided this associated message id document needs to be cancelled
        /// </summary>
        [JsonProperty("cancelMessageId", Required = Required.Default)]
        public string CancelMessageId { get; set; }

        /// <summary>
        /// User provided Request id of messages:get call in SSM context. Will be logged and sent with BELLATIA calls.
        /// </summary>
        [JsonProperty("messagesGetRequestId", Required = Required.Default)]
        public string MessagesRequestId { get; set; }


        [JsonProperty("overrideParameters", Required = Required.Default)]
        public object OverrideParameters { get; set; }

        [JsonProperty("payloadDigest", Required = Required.Default)]
        public string PayloadDigest { get; set; }

        [JsonIgnore]
        public IEnumerable<PluginDto> PluginConfigurations
        {
            get
            {
                // Returns an empty collection when there is no runtimeConfig, so callers can
                // enumerate without a null check.
                if (RuntimeConfig == null) return new Collection<PluginDto>();
                return RuntimeConfig.Values;
            }
        }

        [JsonProperty("reapply", Required = Required.Default)]
        public bool Reapply { get; set; }

        [JsonProperty("runId", Required = Required.Default)]
        public string RunId { get; set; }

        [JsonProperty("runtimeConfig", Required = Required.Default)]
        public IDictionary<string, PluginDto> RuntimeConfig { get; set; }

        [JsonProperty("schemaVersion", Required = Required.Always)]
        [NotNullValidator(ErrorMessage = "Schemaversion cannot be empty or invalid")]
        public string SchemaVersion { get; set; }

        [JsonProperty("sendReply", Required = Required.Default)]
        public bool SendReply { get; set; }

        [JsonProperty("submittedAtDateTime", Required = Required.Default)]
        [JsonConverter(typeof (IsoDateTimeConverter))]
        public DateTime SubmittedAtDateTime { get; set; }

        [JsonProperty("metrics", Required = Required.Default)]
        public IDictionary<string, string> Metrics { get; set; }

        [JsonProperty("topic", Required = Required.Default)]
        public string Topic { get; set; }

        [JsonProperty("updateAssociationStatus", Required = Required.Default)]
        public bool UpdateAssociationStatus { get; set; }

        [JsonIgnore]
        public string WorkingDirectory
        {
            get
            {
                // Non-command documents get one folder per run, e.g. DocumentId "abc" and RunId
                // "r1" give "<DocumentLogs>\abc\r1", while a command document "abc" always uses
                // "<DocumentLogs>\abc".
                return IsCommandDocument ? 
                    string.Format("{0}\\{1}", Constants.Instance.DocumentLogs,DocumentId) : //leave here to prevent new dirs after ec2config restarts
                    string.Format("{0}\\{1}\\{2}", Constants.Instance.DocumentLogs, DocumentId, RunId);
            }
        }

        [JsonProperty("s3RelativeKeyPath", Required = Required.Default)]
        public string S3RelativeKeyPath
        {
            get
            {
                //create a unique relative key path under s3://bucket/map from ssm or ec2config that owns the document
                if (IsCommandDocument)
                    return string.Format("{0}/{1}" , CommandId, Constants.Instance.InstanceId());
               // Non-command documents are keyed by DocumentName, or by DocumentId when they have no
               // name, giving "name/instanceId".
               return string.Format("{0}/{1}", DocumentName ?? DocumentId, Constants.Instance.InstanceId());
            }
        }

        [JsonProperty("s3UploadMessage", Required = Required.Default)]
        public string S3UploadMessage { get; set; }

        public static DocumentDto ParseFromFilePath(string documentPath)
        {
            // Because these guard calls come before any reading, a blank path or a missing file is
            // reported before the file is opened.
            Guard.AgainstEmptyOrWhiteSpace(documentPath, "documentPath");

            Guard.AgainstFalse(File.Exists(documentPath), "File must exist at path " + documentPath);

            var content = FileUtils.ReadAllText(documentPath);
            Guard.AgainstEmptyOrWhiteSpace(content, "File must not be empty at path " + documentPath);
            // Json.NET raises a serialization error here if schemaVersion is absent, since that
            // property is marked Required.Always; this path does not call Validate, so the version
            // value itself is not checked.
            var documentDto = JsonConvert.DeserializeObject<DocumentDto>(content);

            //update documentId in the case when it is null
            if (documentDto.DocumentId == null) documentDto.DocumentId = Path.GetFileNameWithoutExtension(documentPath);
            // State is looked up by DocumentId, so this must come after the fallback above; a file
            // "abc.json" with no documentId loads the state kept for "abc".
            documentDto.DocumentState = DocumentStateDto.LoadState(documentDto.DocumentId);

            return documentDto;
        }

        /// <summary>
        /// The guards sit outside the try block, so anything they raise reaches the caller instead
        /// of becoming a false return.
        /// </summary>
        public static bool TryParseFromFilePath(string documentPath, out DocumentDto documentDto)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentPath, "documentPath");

            Guard.AgainstFalse(File.Exists(documentPath), "Document must exist at path " + documentPath);

            try
            {
                // Any failure while reading, deserializing or loading state is logged and turned
                // into false with a null result.
                documentDto = ParseFromFilePath(documentPath);
                return true;
            }
            catch(Exception ex)
            {
                Log.Error("Could not parse document file " + documentPath, ex);
                documentDto = null;
                return false;
            }
        }

        /// <summary>
        /// Parses from string content
        /// </summary>
        /// <param name="parameter">SSM doc parameters for parameter resolution</param>
        public static void ParseFromString(string documentId, 
                                           string documentContent, 
                                           Dictionary<string, List<string>> parameter,
                                           out DocumentDto documentDto)
        {
            // resolve any SSM systems manager parameter types before attempting to parse the content
            var content = documentContent;
            // Parameter resolution runs only for a non-empty parameter map; with null or an empty
            // map the content is parsed unchanged.
            if (parameter != null && parameter.Count > 0)
            {
                var resolver = new SsmParameterResolver();
                content = resolver.Resolve(content, parameter);
            }

            documentDto = new DocumentDto();
            // PopulateObject fills the freshly constructed instance, so constructor defaults
            // survive for properties the content omits.
            JsonConvert.PopulateObject(content, documentDto); //Validation of its format occurs outside of this class.
            // The caller's documentId always replaces any documentId that came from the content,
            // even when the caller passes null.
            documentDto.DocumentId = documentId;
            documentDto.DocumentState = DocumentStateDto.LoadState(documentDto.DocumentId);
            // Throws InvalidDocumentException unless SchemaVersion is "1.0" or "1.2";
            // TryParseFromString skips both this check and parameter resolution.
            documentDto.Validate();
        }

        public static bool TryParseFromString(string documentId, 
                                              string documentContent,
                                              out DocumentDto documentDto)
        {
            try
            {
                documentDto = new DocumentDto();
                JsonConvert.PopulateObject(documentContent, documentDto); //Validation of its format occurs outside of this class.
                documentDto.DocumentId = documentId;
                documentDto.DocumentState = DocumentStateDto.LoadState(documentDto.DocumentId);
                return true;
            }
            catch(Exception ex)
            {
                Log.Error("Failed to parse document string", ex);
                documentDto = null;
                return false;
            }

        }

        /// <summary>
        /// RuntimeConfig must be set and hold at least one entry, and pluginId must be one of its
        /// keys.
        /// </summary>
        public PluginDto GetPluginConfig(string pluginId)
        {
            Guard.AgainstEmptyOrWhiteSpace(pluginId, "pluginId");
            Guard.AgainstFalse(RuntimeConfig.Any(), "plugins must exist to query from");
            return RuntimeConfig[pluginId];
        }

        public bool IsResultStatusPending()
        {
            try
            {
                // Any exception, for example from a null DocumentState or Status, makes the
                // document count as pending.
                return DocumentState.Status.IsResultStatusPending();
            }
            catch(Exception)
            {
                return true;
            }
        }

        public void SaveResults()
        {
            // The result file is written before the state is updated, and DocumentState is not
            // part of the JSON because it is marked JsonIgnore.
            string resultFile = ResultFilePath();
            Log.Info("Saving results to file: " + resultFile);
            var docJson = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(resultFile, docJson);

            if (DocumentState != null)
            {
                //update its state
                DocumentState.Status = DocumentResult.Status;
                // Each save with a Failed result adds one to FailedCount, which
                // DocumentStateDto.Validate later checks against MaxFailCountPerDocument.
                if (DocumentResult.Status == ResultStatus.Failed) DocumentState.FailedCount++;
                DocumentState.LastDiagnosticsContext = DiagnosticsContext;
                DocumentState.LastRunId = RunId;
                DocumentState.LastResultFile = resultFile;
                // State is written only when a DocumentState is attached; otherwise just the
                // result file is saved.
                DocumentState.SaveState();
            }
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public void Validate()
        {
            // Only these two versions pass; for example "2.0" throws with a message listing
            // "1.0,1.2".
            var acceptedSchema = new HashSet<string> { "1.0", "1.2" };

            if (!acceptedSchema.Contains(SchemaVersion))
                throw new InvalidDocumentException(
                    string.Format(
                        "The ec2config agent currently supports document schemaVersion=[{0}] but \"{1}\" was provided. Please check the latest documentation for supported scenarios or contact BELLATIA support for assistance.", string.Join(",", acceptedSchema.ToArray()),
                        SchemaVersion));
        }

        string ResultFilePath()
        {
            // DocumentId "abc" with RunId "r1" gives "<DocumentCompleted>\abc.Result.r1.txt"; an
            // empty RunId gives "abc.Result..txt".
            return string.Format("{0}\\{1}.{2}.{3}.{4}", Constants.Instance.DocumentCompleted, DocumentId, "Result", RunId, "txt");
        }

        /// <summary>
        /// TraceOutput of this document system wide to where ssm will ss the trace logs
        /// </summary>
        public string DocumentTraceOutput { get; set; }

        /// <summary>
        /// Used for all preceding filename suffixes, dated to GMT timezone (which shall always be what GMT is as location is irrelevant)
        /// </summary>
        public static string IsoDate()
        {
            // The time part uses hyphens instead of colons, so the value can appear in a filename;
            // T and Z are literal characters and the time is UTC with milliseconds.
            return DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss.fffZ");
        }
    }
}
