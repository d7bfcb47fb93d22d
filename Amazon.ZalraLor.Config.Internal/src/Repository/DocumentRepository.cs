using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Model;
using Microsoft.Practices.EnterpriseLibrary.Common.Utility;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    internal class DocumentRepository : IDocumentRepository
    {
        /// <summary>
        /// Ids running now, each mapped to the position it was added at (0, 1, 2...). Enumeration
        /// follows SortedList key order, so Take picks ids alphabetically, while the log queries
        /// order by the stored position.
        /// </summary>
        private readonly SortedList<string, int> currentDocuments = new SortedList<string, int>();

        /// <summary>
        /// Guards the lists and the status map in the methods that are not marked Synchronized.
        /// Synchronized methods lock the instance instead, so the two locks are distinct, and each
        /// may be re-entered on the same thread.
        /// </summary>
        private readonly object lockObject = new object();

        private readonly ILogger log = LogFactory.GetLogger(typeof(DocumentRepository));

        /// <summary>
        /// Ids waiting to run, valued by their add position in the same way as currentDocuments.
        /// </summary>
        private readonly SortedList<string, int> todoDocuments = new SortedList<string, int>();
        /// <summary>
        /// Largest number of ids that a pick returns; it stays 1 until Start overwrites it from
        /// Constants.
        /// </summary>
        private int throttleDocumentsToRun = 1;
        private Dictionary<string, DocumentRepositoryType> documentAndItsStatus = new Dictionary<string, DocumentRepositoryType>();


        public DocumentRepository()
        {
            Start();
        }

        public void CancelDocument(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");

            lock (lockObject)
            {
                if (todoDocuments.ContainsKey(documentId))
                {
                    log.InfoFormat("Cancelling todo document {0} from processing.", documentId);
                    MoveFromTodoToCompleted(documentId);
                }

                if (currentDocuments.ContainsKey(documentId))
                {
                    log.InfoFormat("Cancelling current document {0} from processing.", documentId);
                    MoveFromCurrentToCompleted(documentId);
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool DocumentExists(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");
            return documentAndItsStatus.ContainsKey(documentId);
        }

        /// <summary>
        /// Checks that the document is in Store, where SubmitDocument takes it from.
        /// </summary>
        public void GetDocumentFromStore(string documentId)
        {
            // Nothing is read or returned. An absent file raises FileNotFoundException carrying
            // the path that was looked up.
            var documentPath = GetDocumentPath(documentId, DocumentRepositoryType.Store);
            if (!File.Exists(documentPath))
                throw new FileNotFoundException("Document " + documentId + " is not in the store.", documentPath);
        }

        public string GetDocumentPath(string documentId, DocumentRepositoryType documentRepositoryType)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");
            return Path.Combine(GetDocumentDirectory(documentRepositoryType), DocumentIdwithExtension(documentId));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<string> GetNextDocumentsToRun()
        {
            log.Debug("Finding next set of documents to run.");

            // Rebuilds both lists from the folders first, so the pick follows the files as they
            // are now rather than earlier in-memory state.
            LoadDocuments();

            var documentsPickedToRun = new SortedList<string, int>();
            var idx = 0;

            // if we have more documents in current execution 
            // than our throttling size, stop 
            // picking todoDocuments for processing
            if (currentDocuments.Count() >= throttleDocumentsToRun)
            {
                // At or over the limit: return the first throttle ids in key order and promote
                // nothing. With a throttle of zero or less, this branch always runs and the result
                // is empty.
                foreach (var cd in currentDocuments.Take(throttleDocumentsToRun))
                {
                    documentsPickedToRun.Add(cd.Key, idx);
                    idx++;
                }
            }
            else
            {
                // otherwise, pick as many as we can from todoDocuments to process.
                foreach (var cd in currentDocuments)
                {
                    documentsPickedToRun.Add(cd.Key, idx);
                    idx++;
                }

                // Fewer than the throttle are running at this point, so maxTodoDocumentsLimit
                // below is at least 1.
                if (todoDocuments.Any())
                {
                    // right-limit of our execution
                    var maxTodoDocumentsLimit = throttleDocumentsToRun - idx;

                    var totalCountofTodoDocumentsQueue = todoDocuments.Count();

                    // This implies we have more documents in queue than our throttling limit. No bother, we will take 
                    // what we can take and the rest will be taken in the next execution
                    var maxDocumentsLeftToSelect = totalCountofTodoDocumentsQueue < maxTodoDocumentsLimit
                        ? totalCountofTodoDocumentsQueue
                        : maxTodoDocumentsLimit;

                    var todoDocumentsToProcessList = todoDocuments.Take(maxDocumentsLeftToSelect).ToList();
                    foreach (var td in todoDocumentsToProcessList)
                    {
                        if (currentDocuments.Contains(td))
                        {
                            // remove it from todo because it is already in current
                            DeleteDocument(td.Key, DocumentRepositoryType.Todo);
                        }
                        else
                        {
                            // Moves the file and updates both lists and the status map before the
                            // id joins the result.
                            MoveFromTodoToCurrent(td.Key);
                            documentsPickedToRun.Add(td.Key, idx);
                            idx++;
                        }
                    }
                }
            }

            // These queries are deferred. They run inside the logging calls, so they show the
            // lists after promotion.
            var todo = from t in todoDocuments orderby t.Value select t.Key;
            var current = from c in currentDocuments orderby c.Value select c.Key;
            var picked = (from n in documentsPickedToRun orderby n.Value select n.Key).ToList();

            log.DebugFormat("Count = {0}{1}Todo Documents = [{2}]", todo.Count(), Environment.NewLine,
                string.Join(",", todo.ToArray()));
            log.DebugFormat("Count = {0}{1}Current Documents = [{2}]", current.Count(), Environment.NewLine,
                string.Join(",", current.ToArray()));
            // idx equals the number of ids picked.
            log.DebugFormat("There are {0} documents picked to run. They are : [{1}]", idx,
                string.Join(",", picked.ToArray()));
            return picked;
        }

        /// <summary>
        /// Yields bare ids, which are the names of files matching DocumentExtension with the
        /// extension stripped. The stripping happens as the result is enumerated.
        /// </summary>
        public IEnumerable<string> ListDocuments(DocumentRepositoryType documentRepositoryType)
        {
            var documentDirectory = GetDocumentDirectory(documentRepositoryType);
            var extension = "*" + Constants.Instance.DocumentExtension;
            return FileUtils.GetFiles(new DirectoryInfo(documentDirectory), extension)
                .Select(f => Path.GetFileNameWithoutExtension(f.Name));
        }

        private string GetDocumentDirectory(DocumentRepositoryType documentRepositoryType)
        {
            switch (documentRepositoryType)
            {
                case DocumentRepositoryType.Store:
                    return Constants.Instance.DocumentStore;

                case DocumentRepositoryType.Todo:
                    return Constants.Instance.DocumentTodo;

                case DocumentRepositoryType.Current:
                    return Constants.Instance.DocumentCurrent;

                case DocumentRepositoryType.Completed:
                    return Constants.Instance.DocumentCompleted;

                case DocumentRepositoryType.Corrupt:
                    return Constants.Instance.DocumentCorrupt;

                case DocumentRepositoryType.Workers:
                    return Constants.Instance.DocumentWorkers;
            }

            // Reached by Unknown or any value not listed above.
            throw new ArgumentOutOfRangeException("documentRepositoryType");
        }

        /// <summary>
        /// Memory is updated before the file moves, so if MoveAndOverWrite throws, the id is
        /// already gone from currentDocuments and the status map while its file is still in
        /// Current. Removing an id that is absent does nothing.
        /// </summary>
        public void MoveFromCurrentToCompleted(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId);
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCompleted);

            log.Debug($"Moving {documentId} from Current to Completed");

            lock (lockObject)
            {
                documentAndItsStatus.Remove(documentId);
                currentDocuments.Remove(documentId);
                FileUtils.MoveAndOverWrite(GetDocumentPath(documentId, DocumentRepositoryType.Current),
                    GetDocumentPath(documentId, DocumentRepositoryType.Completed));
            }
        }

        public void MoveFromCurrentToCorrupt(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId);
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCorrupt);

            log.Debug($"Moving {documentId} from Current to Corrupt");

            lock (lockObject)
            {
                documentAndItsStatus.Remove(documentId);
                currentDocuments.Remove(documentId);
                FileUtils.MoveAndOverWrite(GetDocumentPath(documentId, DocumentRepositoryType.Current),
                    GetDocumentPath(documentId, DocumentRepositoryType.Corrupt));
            }
        }

        /// <summary>
        /// SortedList.Add throws ArgumentException if the id is already in Current, so only ids
        /// that are not running may be passed. The value is the next position, for example 2 when
        /// two ids are running.
        /// </summary>
        public void MoveFromTodoToCurrent(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCurrent);

            log.Debug($"Moving {documentId} from Todo to Current");

            lock (lockObject)
            {
                currentDocuments.Add(documentId, currentDocuments.Count); // to utilize the sorted properties of SortedList
                todoDocuments.Remove(documentId);
                documentAndItsStatus[documentId] = DocumentRepositoryType.Current;
                FileUtils.MoveAndOverWrite(Path.Combine(Constants.Instance.DocumentTodo, DocumentIdwithExtension(documentId)),
                    Path.Combine(Constants.Instance.DocumentCurrent, DocumentIdwithExtension(documentId)));
            }
        }

        /// <summary>
        /// CancelDocument uses this for a waiting document. After it runs, DocumentExists returns
        /// false for the id.
        /// </summary>
        public void MoveFromTodoToCompleted(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCompleted);

            log.Debug($"Moving {documentId} from Todo to Completed");

            lock (lockObject)
            {
                todoDocuments.Remove(documentId);
                documentAndItsStatus.Remove(documentId);
                FileUtils.MoveAndOverWrite(Path.Combine(Constants.Instance.DocumentTodo, DocumentIdwithExtension(documentId)),
                    Path.Combine(Constants.Instance.DocumentCompleted, DocumentIdwithExtension(documentId)));
            }
        }

        public void MoveFromTodoToCorrupt(string documentId)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCorrupt);

            log.Debug($"Moving {documentId} from Todo to Corrupt");

            lock (lockObject)
            {
                todoDocuments.Remove(documentId);
                documentAndItsStatus.Remove(documentId);
                FileUtils.MoveAndOverWrite(Path.Combine(Constants.Instance.DocumentTodo, DocumentIdwithExtension(documentId)),
                    Path.Combine(Constants.Instance.DocumentCorrupt, DocumentIdwithExtension(documentId)));
            }
        }

        /// <summary>
        /// Writes the raw content to Store, replacing any file already there for the id. The lists
        /// and the status map are unchanged. SubmitDocument later reads from this same Store path
        /// to queue the document.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void PersistDocument(string documentId, string documentContent)
        {
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");
            Guard.AgainstEmptyOrWhiteSpace(documentContent, "documentContent");
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentStore);

            var documentPath = GetDocumentPath(documentId, DocumentRepositoryType.Store);
            File.WriteAllText(documentPath, documentContent);

            log.DebugFormat("Document={0} persisted at store path {1}", documentId, documentPath);
        }

        /// <summary>
        /// Creates the folders before LoadDocuments reads them and takes the throttle from
        /// Constants. Calling it again re-reads the throttle and reloads the lists from disk.
        /// </summary>
        public void Start()
        {
            log.Debug("Starting documentRepository");
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentInputWatcher);
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentTodo);
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCurrent);
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCompleted);
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentState);
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentCorrupt);
            throttleDocumentsToRun = Constants.Instance.DocumentExecutionThrottleSize;

            LoadDocuments();
        }

        /// <summary>
        /// Only logs; the lists, the maps and the files are left as they are.
        /// </summary>
        public void Stop()
        {
            log.Debug("stopping document repository notifications.");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SubmitDocument(string documentId, bool reapply = false)
        {
            if (todoDocuments.ContainsKey(documentId))
            {
                log.DebugFormat("Document={0} is already submitted for processing.", documentId);
                return;
            }

            log.DebugFormat("Document={0} with reapply={1} is being submitted for processing...", documentId, reapply);
            Guard.AgainstEmptyOrWhiteSpace(documentId, "documentId");
            var storeDocumentPath = GetDocumentPath(documentId, DocumentRepositoryType.Store);
            Guard.AgainstFalse(File.Exists(storeDocumentPath),
                $"DocumentId:{documentId} must exist in the local configuration store", "documentId");
            var documentContent = File.ReadAllText(storeDocumentPath);
            DocumentDto documentDto;
            Guard.AgainstFalse(DocumentDto.TryParseFromString(documentId, documentContent, out documentDto),
                $"The content of documentId={documentId} is isvalid.", "documentContent");

            lock (lockObject)
            {
                if (documentAndItsStatus.ContainsKey(documentId))
                {
                    log.DebugFormat(
                        "Document={0} with reapply={1} already exists for processing at {2}. Skipping this submission.",
                        documentId, reapply, documentAndItsStatus[documentId]);
                    return;
                }

                documentDto.SubmittedAtDateTime = DateTime.UtcNow;
                documentDto.Reapply = reapply;
                FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentTodo);
                var documentPath = GetDocumentPath(documentId, DocumentRepositoryType.Todo);
                File.WriteAllText(documentPath, JsonConvert.SerializeObject(documentDto, Formatting.Indented));
                todoDocuments.Add(documentId, todoDocuments.Count);
                documentAndItsStatus.Add(documentId, DocumentRepositoryType.Todo);
                log.DebugFormat("Document={0} with reapply={1} submitted for processing at {2}", documentId, reapply,
                    documentPath);
                SignalToProcessDocument();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SubmitWorker(string documentId)
        {
            if (todoDocuments.ContainsKey(documentId) || currentDocuments.ContainsKey(documentId))
            {
                log.DebugFormat("worker document={0} is already submitted for processing.", documentId);
                return;
            }

            log.DebugFormat("worker document={0} is being submitted for processing...", documentId);
            var storeDocumentPath = GetDocumentPath(documentId, DocumentRepositoryType.Workers);
            Guard.AgainstFalse(File.Exists(storeDocumentPath),
                $"DocumentId:{documentId} must exist in the local worker store", "documentId");
            var documentContent = File.ReadAllText(storeDocumentPath);
            DocumentDto documentDto;
            Guard.AgainstFalse(DocumentDto.TryParseFromString(documentId, documentContent, out documentDto),
                $"The content of documentId={documentId} is isvalid.", "documentContent");
            
            documentDto.Reapply = true;
            FileUtils.EnsureDirectoryExists(Constants.Instance.DocumentTodo);
            var documentPath = GetDocumentPath(documentId, DocumentRepositoryType.Todo);
            File.WriteAllText(documentPath, JsonConvert.SerializeObject(documentDto, Formatting.Indented));
            lock (lockObject)
            {
                todoDocuments.Add(documentId, todoDocuments.Count);
                documentAndItsStatus.Add(documentId, DocumentRepositoryType.Todo);
            }
            log.DebugFormat("worker Document={0} submitted for processing at {1}", documentId,
                    documentPath);
            SignalToProcessDocument();
        }

        /// <summary>
        /// Removes only the file; the caller keeps the lists and the status map in step.
        /// </summary>
        private void DeleteDocument(string documentId, DocumentRepositoryType documentRepositoryType)
        {
            FileUtils.Delete(GetDocumentPath(documentId, documentRepositoryType));
        }

        /// <summary>
        /// Appends DocumentExtension, so ids are passed without it, in the same form ListDocuments
        /// returns them.
        /// </summary>
        private string DocumentIdwithExtension(string documentId) { return documentId + Constants.Instance.DocumentExtension; }

        /// <summary>
        /// Maps a folder name to its enum member, ignoring case when asked. A name matching no
        /// member is logged as an error and yields Unknown, which LoadDocuments treats as a file to
        /// delete.
        /// </summary>
        private DocumentRepositoryType GetConfigurationEnum(string value, bool ignoreCase)
        {
            try
            {
                return (DocumentRepositoryType)Enum.Parse(typeof(DocumentRepositoryType), value, ignoreCase);
            }
            catch
            {
                log.Error("Could not find configuration type for " + value);
                return DocumentRepositoryType.Unknown;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void LoadDocuments()
        {
            var documentDirectory = Constants.Instance.DocumentInputWatcher;
            var extension = "*" + Constants.Instance.DocumentExtension;

            var docDirectoryInfo = new DirectoryInfo(documentDirectory);

            lock (lockObject)
            {
                // load all documents in the path
                //--------------------------------
                var docs = FileUtils.GetFiles(docDirectoryInfo, extension);

                // delete all the documents that are in the root folder of DocumentInput
                docs.Where(fileInfo =>
                        fileInfo.Directory != null && GetConfigurationEnum(fileInfo.Directory.Name, true) == DocumentRepositoryType.Unknown)
                    .ForEach(FileUtils.Delete);

                // Collects id and state for this pass, and becomes documentAndItsStatus at the
                // end.
                var docList = new Dictionary<string, DocumentRepositoryType>();

                // clear out the documents from both the lists, we will recompute all of the lists in this method
                todoDocuments.Clear();
                currentDocuments.Clear();

                // Deferred queries over the just-emptied lists. They run at the logging lines
                // below, after refilling, so they show the new contents.
                var current = from c in currentDocuments orderby c.Value select c.Key;
                var todo = from t in todoDocuments orderby t.Value select t.Key;

                // load all of the current documents
                foreach (var doc in docs)
                {
                    if (doc.Directory != null &&
                        GetConfigurationEnum(doc.Directory.Name, true) == DocumentRepositoryType.Current)
                    {
                        var docId = Path.GetFileNameWithoutExtension(doc.Name);
                        docList.Add(docId, DocumentRepositoryType.Current);
                        currentDocuments.Add(docId, currentDocuments.Count); // to utilize the sorted properties of SortedList
                    }
                }

                // if todo is present along with the current, we need to first delete the todo.
                foreach (var doc in docs)
                {
                    if (doc.Directory != null && GetConfigurationEnum(doc.Directory.Name, true) == DocumentRepositoryType.Todo)
                    {
                        var docId = Path.GetFileNameWithoutExtension(doc.Name);
                        if (docList.ContainsKey(docId))
                        {
                            // it means that the document is already in the current documents list and our todo
                            // was not deleted because worker would not have started to process it
                            // so delete it here
                            FileUtils.Delete(doc);
                        }
                        else
                        {
                            docList.Add(docId, DocumentRepositoryType.Todo);
                            // Positions follow the order GetFiles returns, so after a reload,
                            // position reflects file enumeration rather than submission order.
                            todoDocuments.Add(docId, todoDocuments.Count);
                        }
                    }

                    // Completed, DocumentState and others, nothing to do
                }

                documentAndItsStatus = docList.Where(x => x.Value != DocumentRepositoryType.Unknown)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);

                log.DebugFormat("Todo Documents = [{0}]", string.Join(",", todo.ToArray()));
                log.DebugFormat("Current Documents = [{0}]", string.Join(",", current.ToArray()));
            }
        }

        private void SignalToProcessDocument() { FrameworkEvents.DocumentSubmittedAutoResetEvent.Set(); }
    }
}
