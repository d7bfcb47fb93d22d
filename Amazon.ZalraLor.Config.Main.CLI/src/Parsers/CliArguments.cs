/*
 * A plain property bag that the parser callbacks fill and CliAgent reads. The parser defaults the
 * string options to string.Empty, which is why CliAgent tests them with IsNullOrEmpty rather than
 * for null.
 */
namespace Amazon.ZalraLor.Config.Main.CLI.Parsers
{
    public class CliArguments 
    {
        public bool Apply { get; set; }
        public string CommandFilePath { get; set; }
        public string DocumentFilePath { get; set; }
        public bool ListDocuments { get; set; }
        public string SubmitDocumentName { get; set; }
        public bool ListResults { get; set; }
        public string DisplayResultOfDocumentName { get; set; }
        public string EventLogsOfDocument { get; set; }
        /// <summary>
        /// Read together with DisplayResultOfDocumentName when a document result is shown.
        /// </summary>
        public bool Verbose { get; set; }

        public bool Ping { get; set; }

        public bool Update { get; set; }
        public string Version { get; set; }
        public string Source { get; set; }
        public bool DisplayVersion {get; set;}
        public bool AllowDowngrade { get; set; }

    }
}
