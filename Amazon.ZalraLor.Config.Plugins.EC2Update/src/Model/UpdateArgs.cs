/*
 * Holds the parameters for one update request and derives from them where the request came from
 * and which version it targets.
 */
namespace Amazon.ZalraLor.Config.Plugins.EC2Update.Common.Model
{
    public class UpdateArgs
    {
        public const string Latest = "Latest";

        public string MessageId { get; set; }

        public string DocumentId { get; set; }

        public string Version { get; set; }

        public string Source { get; set; }

        public string MdsEndPoint { get; set; }

        public bool AllowDowngrade { get; set; }

        public bool IsUpdateFromCLI
        {
            // Treated as a command-line run whenever either the message id or the document id is
            // missing or empty.
            get { return string.IsNullOrEmpty(this.MessageId) || string.IsNullOrEmpty(this.DocumentId); }
        }

        public string TargetVersion
        {
            // An empty or null Version becomes the literal "Latest", which
            // UpdateDetail.UpdateTargetVersion recognises.
            get { return IsUpdateToLatest ? Latest : Version; }
        }

        public bool IsUpdateToLatest
        {
            get
            {
                if (string.IsNullOrEmpty(this.Version))
                {
                    return true;
                }

                return false;
            }
        }
    }
}
