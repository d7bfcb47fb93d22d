/*
 * Works with Systems Manager through SsmAdapter to fetch a named document and its parameters,
 * stores the result locally through the document repository, and reports progress on the
 * association status. GetCurrentDocumentId asks the service which document is associated with this
 * instance. SubmitDocument passes only an id to the repository, so it relies on a document that
 * DownloadDocument has already persisted under that name.
 */
using System;
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.Execute;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Plugins.GetDocument;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.SimpleSystemsManagement;

namespace Amazon.ZalraLor.Config.Internal.Plugins.GetDocument
{
    internal class DesiredStateDocument : IDesiredStateDocument
    {
        private readonly IDocumentRepository documentRepository;

        private readonly SsmAdapter ssmAdapter;

        public DesiredStateDocument(IAmazonSimpleSystemsManagement ssmClient, IDocumentRepository documentRepository)
        {
            Guard.AgainstNull(ssmClient, "ssmClient");
            Guard.AgainstNull(documentRepository, "documentRepository");
            this.documentRepository = documentRepository;
            Log = LogFactory.GetLogger(GetType());
            ssmAdapter = new SsmAdapter(ssmClient);
        }

        internal ILogger Log { get; set; }

        public void DownloadDocument(string documentName)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentName, "documentName");
            try
            {
                Log.InfoFormat("Downloading document '{0}'", documentName);
                string document = ssmAdapter.GetDocument(documentName);
                Dictionary<string, List<string>> parameters = ssmAdapter.GetParameters(documentName);
                DocumentDto documentDto;
                // ParseFromString merges the document text and its parameter values into a
                // DocumentDto; the two flags set next are written into the persisted JSON.
                DocumentDto.ParseFromString(documentName, document, parameters, out documentDto);
                documentDto.UpdateAssociationStatus = true;
                documentDto.SendReply = false;
                documentRepository.PersistDocument(documentName, documentDto.ToJsonString());
                // The status stays Pending after a successful download, and the message is the
                // current UTC time followed by ": document downloaded".
                ssmAdapter.UpdateAssociationStatus(documentName, Amazon.SimpleSystemsManagement.AssociationStatusName.Pending, string.Concat(DateTime.UtcNow, ": document downloaded"));
            }
            catch (Exception ex)
            {
                CoralUtil.LogException(ex, string.Format("Failed to download document {0}", documentName));
                // A failure is also reported on the association, still as Pending, with the
                // exception type and message, and is then rethrown so that the caller sees it.
                ssmAdapter.UpdateAssociationStatus(documentName, Amazon.SimpleSystemsManagement.AssociationStatusName.Pending, string.Format("{0}: Failed to download document. ExceptionType:{1}, ExceptionMessage:{2}", DateTime.UtcNow, ex.GetType(), ex.Message));
                throw;
            }
        }

        public Optional<string> GetCurrentDocumentId()
        {
            return ssmAdapter.GetCurrentDocumentId();
        }

        public void SubmitDocument(string documentId, bool reapply = false)
        {
            documentRepository.SubmitDocument(documentId, reapply);
        }
    }
}
