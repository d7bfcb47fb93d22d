using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Plugin execution result.
    /// </summary>
    [Serializable]
    public class Result
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Result"/> class.
        /// </summary>
        public Result()
        {
            // Both times start as the construction time, so a result that never runs still carries
            // a valid UTC start and end.
            this.StartDateTimeUtc = DateTime.UtcNow;
            this.EndDateTimeUtc = DateTime.UtcNow;
            // New results are NotStarted with every flag false, so only explicit updates mark
            // cancellation, timeout or a reboot request.
            this.Status = ResultStatus.NotStarted;
            this.IsCancelled = false;
            this.IsTimedOut = false;
            this.IsRebootRequested = false;
        }

        /// <summary>
        /// Gets or sets the status. Note: even if the <see cref="Result"/> object itself
        /// is created before serialization by Json.Net and does not appear to have a JsonConverter attribute,
        /// this instance field MUST have one nonetheless. Otherwise, the integer values for the status field
        /// will be serialized to the local configuration file being generated.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ResultStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the result code.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "code")]
        public int ResultCode { get; set; }

        /// <summary>
        /// Gets or sets the result output.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "standardOut")]
        public string ResultStandardOut { get; set; }

        /// <summary>
        /// Gets or sets the result error output.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "standardError")]
        public string ResultStandardError { get; set; }

        /// <summary>
        /// Gets or sets the fully-qualified pathname for the result output file.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "standardOutFile")]
        public string ResultStandardOutFile { get; set; }

        /// <summary>
        /// Gets or sets the fully-qualified pathname for the result error output file.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "standardErrorFile")]
        public string ResultStandardErrorFile { get; set; }

        /// <summary>
        /// Gets or sets the start datetime as a UTC. Round-trip format, <a href="http://en.wikipedia.org/wiki/ISO_8601">ISO 8601</a>.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "startDateTimeUtc")]
        [JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime StartDateTimeUtc { get; set;}

        /// <summary>
        /// Gets or sets the end datetime as a UTC. Round-trip format, <a href="http://en.wikipedia.org/wiki/ISO_8601">ISO 8601</a>.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "endDateTimeUtc")]
        [JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime EndDateTimeUtc { get; set;}

        /// <summary>
        /// Gets or sets a value indicating whether the plugin execution was cancelled.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "isCancelled")]
        public bool IsCancelled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the plugin execution timed out.
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "isTimedOut")]
        public bool IsTimedOut { get; set; }

        /// <summary>
        /// Gets or sets a flag whether or not the application and success of the plugin requires a system
        /// reboot
        /// </summary>
        [JsonProperty(Required = Required.Default, PropertyName = "isRebootRequested")]
        public bool IsRebootRequested { get; set; }
        
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Output and error text are written as-is, so a null value appears as an empty part of
            // the string.
            return string.Format("status:{0}, code:{1}, message:{2}, error:{3}", this.Status, this.ResultCode, this.ResultStandardOut, this.ResultStandardError);
        }
    }
}
