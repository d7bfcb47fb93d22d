/*
 * Keeps the id of the document this instance last applied, caching it in memory and saving it as a
 * small XML file under the document-state directory so it outlasts a restart. The getter loads the
 * file lazily with double-checked locking on lockObject, and SetDocumentId writes both the file
 * and the cache under the same lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Plugins.GetDocument
{
    internal class CurrentInstanceDocument : ICurrentInstanceDocument
    {
        private const string RootNodeName = "InstanceDocument";

        private const string DocumentIdName = "DocumentId";

        private const string FileName = "EC2Config.InstanceDocument.xml";

        /// <summary>
        /// Volatile so that the unlocked first check in DocumentId sees a value published by
        /// another thread; it stays empty until it is loaded or set.
        /// </summary>
        private volatile Optional<string> currentDocumentId = new Optional<string>(null);

        private readonly object lockObject = new object();

        public Optional<string> DocumentId
        {
            get
            {
                // If the file is missing, nothing is read and the empty value is returned; a
                // failed load is logged and leaves the cache empty, so the next call tries again.
                if (!currentDocumentId.HasValue && File.Exists(FilePath))
                {
                    Monitor.Enter(lockObject);
                    try
                    {
                        if (!currentDocumentId.HasValue)
                        {
                            try
                            {
                                // Single throws unless exactly one InstanceDocument element
                                // exists; a missing DocumentId child casts to a null string.
                                currentDocumentId = new Optional<string>((string)XDocument.Load(FilePath).Descendants(RootNodeName).Single().Element(DocumentIdName));
                            }
                            catch (Exception exception)
                            {
                                LogFactory.GetLogger(GetType()).Error(exception.Message, exception);
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(lockObject);
                    }
                }
                return currentDocumentId;
            }
        }

        internal static string FilePath
        {
            get
            {
                return Path.Combine(Constants.Instance.DocumentState, "EC2Config.InstanceDocument.xml");
            }
        }

        public void SetDocumentId(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "currentDocumentId");
            Monitor.Enter(lockObject);
            try
            {
                if (!currentDocumentId.Equals(documentId))
                {
                    try
                    {
                        if (!Directory.Exists(Constants.Instance.DocumentState))
                        {
                            Directory.CreateDirectory(Constants.Instance.DocumentState);
                        }
                        XDocument xDocument = new XDocument(new XDeclaration("1.0", Encoding.UTF8.ToString(), "yes"),
                            new XElement(RootNodeName, new XElement(DocumentIdName, documentId)));
                        xDocument.Save(CurrentInstanceDocument.FilePath);
                    }
                    catch (IOException exception)
                    {
                        // An IO failure while writing is only logged, and the in-memory id is
                        // still updated below, so after a restart the file may be missing or hold
                        // the earlier id.
                        LogFactory.GetLogger(GetType()).Warn("Unable to write current document Id to disk.", exception);
                    }
                    currentDocumentId = new Optional<string>(documentId);
                }
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }
    }
}
