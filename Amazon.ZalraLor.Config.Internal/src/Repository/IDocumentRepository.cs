/*
 * Contract for a document repository that can be started and stopped and that accepts workers and
 * documents by id. It also stores document content, checks whether a document exists, fetches it
 * from a store and cancels it. Documents can be listed, and their paths resolved, per repository
 * type. A current document can be moved to the completed or corrupt set.
 */
using System.Runtime.CompilerServices;
using Amazon.ZalraLor.Config.Internal.EC2;
using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    internal interface IDocumentRepository
    {
        void Start();
        void Stop();
        void SubmitWorker(string worker);
        /// <summary>
        /// Callers that omit reapply get false.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void SubmitDocument(string documentId, bool reapply = false);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void PersistDocument(string documentId, string documentContent);
        [MethodImpl(MethodImplOptions.Synchronized)]
        bool DocumentExists(string documentId);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void GetDocumentFromStore(string documentId);
        [MethodImpl(MethodImplOptions.Synchronized)]
        void CancelDocument(string documentId);

        [MethodImpl(MethodImplOptions.Synchronized)]
        IEnumerable<string> ListDocuments(
            DocumentRepositoryType documentRepositoryType);

        /// <summary>
        /// Resolves a document's location within the given repository type.
        /// </summary>
        string GetDocumentPath(string documentId,
            DocumentRepositoryType documentRepositoryType);

        [MethodImpl(MethodImplOptions.Synchronized)]
        List<string> GetNextDocumentsToRun();

        void MoveFromCurrentToCompleted(string documentId);
        void MoveFromCurrentToCorrupt(string doccumentId);
    }
}
