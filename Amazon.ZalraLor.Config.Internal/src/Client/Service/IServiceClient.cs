/*
 * Commands a service client offers: apply, list documents and results, submit a command or
 * document by path or name, show a result, and ping.
 */
namespace Amazon.ZalraLor.Config.Internal.Client.Service
{
    public interface IServiceClient
    {
        void Apply();
        void ListDocuments();
        void SubmitCommand(string commandDocumentPath);
        void SubmitDocument(string documentPath);
        void SubmitDocumentName(string documentName);
        void ListResults();
        void DisplayResultOfDocument(string documentName, bool verbose);
        void Ping();
    }
}
