/*
 * Exposes the instance's current document id as an Optional, with a setter to replace it. This
 * matches the Optional that SsmAdapter.GetCurrentDocumentId returns, which wraps null when no
 * document is associated.
 */
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.CompoundActivity;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.ZalraLor.Config.Internal.SsmPolling;
using Amazon.ZalraLor.Config.Internal.Util;
using Ec2Config = Amazon.ZalraLor.Config.Contracts;
using Ec2Logger = Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.Plugins.GetDocument
{
    public interface ICurrentInstanceDocument
    {
        Optional<string> DocumentId { get; }

        void SetDocumentId(string documentId);
    }
}
