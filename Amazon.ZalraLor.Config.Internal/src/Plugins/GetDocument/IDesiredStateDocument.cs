/*
 * Desired-state document steps: find the current document id, download a document by name, and
 * submit it, with reapply defaulting to false.
 */
using Ec2Logger = Amazon.ZalraLor.Config.Impl;
using Ec2Config = Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Plugins.GetDocument
{
    public interface IDesiredStateDocument
    {
        Optional<string> GetCurrentDocumentId();

        void DownloadDocument(string documentName);

        void SubmitDocument(string documentId, bool reapply = false);
    }
}
