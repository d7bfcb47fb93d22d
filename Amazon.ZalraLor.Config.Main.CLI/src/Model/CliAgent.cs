/*
 * Runs one CLI invocation. The agent first requires the current user to be an administrator. It
 * then has CmdLineParser fill a CliArguments instance from the raw arguments. It stops if help was
 * requested or parsing failed; otherwise it hands each requested action to the service client or
 * the updater. Dependencies come from ResolveDependencies in the parameterless constructor, and
 * the other constructor receives the service client from its caller.
 */
using Amazon.ZalraLor.Config.Internal.Client.Service;
using Amazon.ZalraLor.Config.Main.CLI.Parsers;
using Amazon.ZalraLor.Config.Main.CLI.Utils;
using Amazon.ZalraLor.Config.Plugins.EC2Update;


namespace Amazon.ZalraLor.Config.Main.CLI.Model
{
    public class CliAgent
    {
        #region private properties
        private CliArguments CliArguments { get; set; }
        private IMachine Machine { get; set; }
        private IServiceClient ServiceClient { get; set; } //Backend client that performs server related tasks
        private UpdateAgent Updater {get; set;}
        #endregion

        #region constructor
        public CliAgent()
        {
            ResolveDependencies();
        }

        public CliAgent(IServiceClient serviceClient)
        {
            ServiceClient = serviceClient;
        }
        #endregion

        #region public
        public void Execute(string[] args)
        {

            // A non-admin user ends the run silently here; Machine has already logged the reason,
            // and the process still exits normally.
            if (!Machine.IsUserAdministrator())
            {
                return;
            }

            var parser = new CmdLineParser();
            // Parsing fills CliArguments in place through the option callbacks, so the flags
            // checked below are only valid after this call.
            var result = parser.Parse(args, CliArguments);

            // Help output and error reporting are already done inside the parser, so nothing is
            // left to do here.
            if (result.HelpCalled || result.HasErrors)
            {
                return;
            }

            // The checks are independent, so one invocation can run several actions, and they
            // always run in this order: for example, -a -l applies the configuration, then lists
            // documents.
            if(CliArguments.Apply)
            {
                ServiceClient.Apply();
            }
            if (!string.IsNullOrEmpty(CliArguments.CommandFilePath))
            {
                ServiceClient.SubmitCommand(CliArguments.CommandFilePath);
            }
            if (!string.IsNullOrEmpty(CliArguments.DocumentFilePath))
            {
                ServiceClient.SubmitDocument(CliArguments.DocumentFilePath);    
            }
            if(CliArguments.ListDocuments)
            {
                ServiceClient.ListDocuments();
            }
            if(!string.IsNullOrEmpty(CliArguments.SubmitDocumentName))
            {
                ServiceClient.SubmitDocumentName(CliArguments.SubmitDocumentName);
            }
            if(CliArguments.ListResults)
            {
                ServiceClient.ListResults();
            }
            if(!string.IsNullOrEmpty(CliArguments.DisplayResultOfDocumentName))
            {
                // Verbose affects only this action.
                ServiceClient.DisplayResultOfDocument(CliArguments.DisplayResultOfDocumentName, CliArguments.Verbose);
            }
            if(CliArguments.Ping)
            {
                ServiceClient.Ping();
            }
            if (CliArguments.DisplayVersion)
            {
                Updater.DisplayEC2ConfigVersion();
            }           
        }
        #endregion

        #region privates
        //Resolve dependency if not manually specified
        private void ResolveDependencies()
        {
            // Creates a default only for a member that is still null.
            if (Machine == null)
            {
                Machine = new Machine();
            }
            if (ServiceClient == null)
            {
                ServiceClient = new ServiceClient();
            }
            if (Updater == null)
            {
                Updater = UpdateFactory.CreateUpdater();
            }
            if (CliArguments == null)
            {
                CliArguments = new CliArguments();
            }
        }
        #endregion
    }
}
