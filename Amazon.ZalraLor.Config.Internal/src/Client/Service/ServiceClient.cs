/*
 * Command-line operations for the configuration agent. Apart from one cached directory path, the
 * client keeps no state and works through shared constants, file utilities and DocumentRepository.
 * Apply drops a timestamped marker file into the command repository, SubmitCommand copies a
 * checked command file into the offline commands directory, and SubmitDocument and
 * SubmitDocumentName register documents with the repository for processing. ListResults,
 * DisplayResultOfDocument and ListDocuments read repository listings and saved document state and
 * write them as console tables through log4net. The constructor runs level-one initialization
 * before any operation can be called.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.ZalraLor.Config.Internal.Unity;
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Amazon.Runtime;
using log4net;
using ConsoleTables;

namespace Amazon.ZalraLor.Config.Internal.Client.Service
{
    /// <summary>
    /// Holds the marker file name that Apply writes under the command repository directory.
    /// </summary>
    class ServiceClientConstants
    {
        public const string ReapplyConfiguration = "ReapplyConfiguration.txt";
    }

    public class ServiceClient : IServiceClient
    {
        /// <summary>
        /// Largest accepted command file size in bytes (64 KiB); SubmitCommand accepts a file of
        /// exactly 65536 bytes and rejects one of 65537.
        /// </summary>
        private const int SsmDocumentSizeLimit = 65536;
        /// <summary>
        /// Filled by the CommandRepositoryDirectory getter and null until that getter first runs.
        /// </summary>
        private string commandRepositoryDirectory;

        private readonly ILog log = LogManager.GetLogger(typeof(ServiceClient));

        #region Public API

        public ServiceClient()
        {
            Initialization.InitializeLevel1();
        }

        /// <summary>
        /// Reports whether the messaging service answers for this instance.
        /// </summary>
        public void Ping()
        {
            // This only logs the reachability flag held by Initialization; nothing is returned or
            // thrown, so the result is visible only in the log.
            log.InfoFormat("Messaging service reachable: {0}", Initialization.IsMdsReachable);
        }

        public void Apply()
        {
            FileUtils.EnsureDirectoryExists(CommandRepositoryDirectory);
            var applyConfigFilePath = Path.Combine(CommandRepositoryDirectory, ServiceClientConstants.ReapplyConfiguration);
            // File.Delete does not throw when the marker is absent, so the first Apply on a fresh
            // repository works; afterwards the file holds only the latest request time.
            File.Delete(applyConfigFilePath);

            log.Info("Applying Configuration on demand.");
            // UTC plus the invariant culture keep the written timestamp independent of the
            // machine's time zone and locale.
            File.WriteAllText(applyConfigFilePath, DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
        }

        public void SubmitCommand(string commandDocumentPath)
        {
            // Every failure, including guard violations, is caught and logged below, so the caller
            // never sees an exception and learns the outcome only from the log.
            try
            {
                // Input validation
                Guard.AgainstEmptyOrWhiteSpace(commandDocumentPath, "documentPath");
                Guard.AgainstFileNotExist(commandDocumentPath, "documentPath",
                    $"Document doesn't exist at {commandDocumentPath}");

                log.Warn("SubmitCommand works only when Ec2Config runs in Offline mode.");

                var offlineCommandsDirectory = Constants.Instance.NewCommandsDirectory;
                var executedCommandsDirectory = Constants.Instance.ExecutedCommandsDirectory;

                // A missing new-commands directory is treated as offline mode being off: the user
                // is told how to enable it and nothing is copied.
                if (Directory.Exists(offlineCommandsDirectory))
                {
                    // A fresh GUID in "D" format (hyphenated hex digits, no braces) names the
                    // copy, so resubmitting the same file never overwrites an earlier submission.
                    var commandId = Guid.NewGuid().ToString("D");
                    var commandTargetFile = Path.Combine(offlineCommandsDirectory, commandId);
                    
                    // If a document size is > 64kb, it can't be processed by SSM,
                    // So ignore the commands > 64kb in size
                    FileInfo fileInfo = new FileInfo(commandDocumentPath);
                    if (fileInfo.Length <= SsmDocumentSizeLimit)
                    {
                        // The parsed result is discarded, so the call works only as a format
                        // check; if it throws, the catch below logs the error and the copy never
                        // happens.
                        OfflineCommandDto.ParseMdsMessageFromString(FileUtils.ReadAllText(commandDocumentPath));

                        // Copy to new commands directory
                        FileUtils.Copy(commandDocumentPath, commandTargetFile);
                        log.InfoFormat("Successfully submitted new command {0} to Ec2Config", commandId);
                    }
                    else
                    {
                        log.Error("SSM Document can't be greater than 64Kb in size");
                    }
                }
                else
                {
                    log.Info("Set 'OfflineModeEnabled' to 'true' in Ec2Config Service AppConfig, restart Ec2Config and re-run this cli");
                }
            }
            catch (Exception e)
            {
                log.Error("SubmitCommand failed", e);
            }
        }

        public void SubmitDocument(string documentPath)
        {
            try
            {
                // Input validation
                Guard.AgainstEmptyOrWhiteSpace(documentPath, "documentPath");
                Guard.AgainstFileNotExist(documentPath, "documentPath", $"Document doesn't exist at {documentPath}");

                // Parses the document and validates it, while parsing various properties values are defaulted and computed
                DocumentDto documentDto = DocumentDto.ParseFromFilePath(documentPath);
                // Validation runs before the repository is touched, so an invalid document leaves
                // no persisted copy behind.
                documentDto.Validate();

                DocumentRepository repo = new DocumentRepository();

                // It's important the state gets initialized before a document is submitted for processing
                // since there is double book keeping done in the documentRepository 
                repo.PersistDocument(documentDto.DocumentId, File.ReadAllText(documentPath));
                repo.SubmitDocument(documentDto.DocumentId, true);
                log.InfoFormat("Sucessfully submitted document with Id={0} for processing.", documentDto.DocumentId);
            }
            catch (Exception e)
            {
                // The Error entry carries only the type and message; the full exception with its
                // stack trace goes to the Debug level.
                log.ErrorFormat("SubmitDocument failed. ExceptionType={0}, ExceptionMessage={1}", e.GetType(), e.Message);
                log.Debug("SubmitDocument failed", e);
            }
        }

        public void SubmitDocumentName(string documentName)
        {
            try
            {
                // Input validation
                Guard.AgainstEmptyOrWhiteSpace(documentName, "documentName");

                DocumentRepository repo = new DocumentRepository();

                // The name is resolved to a path in the Store repository, and unlike
                // SubmitDocument nothing is persisted here, because the file is read from that
                // store.
                string documentPath = repo.GetDocumentPath(documentName, DocumentRepositoryType.Store);

                // Input validation
                Guard.AgainstFileNotExist(documentPath, "documentName", $"Document doesn't exist at {documentPath}");

                // Parses the document and validates it, while parsing various properties values are defaulted and computed
                DocumentDto documentDto = DocumentDto.ParseFromFilePath(documentPath);
                documentDto.Validate();

                repo.SubmitDocument(documentDto.DocumentId, true);
                log.InfoFormat("Sucessfully submitted document with Id={0} for processing.", documentDto.DocumentId);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Submit document with name failed. ExceptionType={0}, ExceptionMessage={1}", e.GetType(), e.Message);
                log.Debug("Submit document with name failed", e);
            }
        }

        public void ListResults()
        {
            var repo = new DocumentRepository();
            // Only documents in the Completed repository appear, and each listed name also serves
            // as the key for loading its saved state.
            var docs = repo.ListDocuments(DocumentRepositoryType.Completed);
            var consoleTable = new ConsoleTable("DocumentName", "Status", "RunId");
            foreach (var doc in docs)
            {
                var documentStatus = DocumentStateDto.LoadState(doc);
                // Each row holds the document name, its last status and its last run id.
                consoleTable.AddRow(doc, documentStatus.Status, documentStatus.LastRunId);
            }

            // Build a full string reportOut all at once
            log.InfoFormat("Documents Results:{0}{0}{1}", Environment.NewLine, consoleTable);
        }

        /// <summary>
        /// Logs a detailed result reportOut to the console up for success, warning, and failure documents
        /// </summary>
        public void DisplayResultOfDocument(string documentName, bool verbose)
        {
            // State is loaded by name first; the optional rows below appear only when the state
            // carries that value, so the table always has at least Name and Status.
            var documentState = DocumentStateDto.LoadState(documentName);
            var outputBuilderLong = new StringBuilder();
            var consoleTable = new ConsoleTable("Document Property", "Property Value");

            string traceOutput = string.Empty;

            consoleTable.AddRow("Name", documentState.DocumentId);
            consoleTable.AddRow("Status", documentState.Status);

            if (!string.IsNullOrEmpty(documentState.LastRunId))
            {
                consoleTable.AddRow("RunId", documentState.LastRunId);
            }

            if (!string.IsNullOrEmpty(documentState.LastRunMessage))
            {
                consoleTable.AddRow("Message", documentState.LastRunMessage);
            }

            // The detailed result file is read only when its path is recorded and the file still
            // exists; otherwise the output holds only the state rows.
            if (!string.IsNullOrEmpty(documentState.LastResultFile) && File.Exists(documentState.LastResultFile))
            {
                var documentResult = DocumentDto.ParseFromFilePath(documentState.LastResultFile);

                // Populate Document Trace Output, if any
                if (!string.IsNullOrEmpty(documentResult.DocumentTraceOutput))
                {
                    traceOutput = documentResult.DocumentTraceOutput;
                }

                // Populate MMS Data 
                if (documentResult.IsCommandDocument == true)
                {
                    consoleTable.AddRow("CommandId", documentResult.CommandId);
                    consoleTable.AddRow("MessageId", documentResult.MessageId);
                    consoleTable.AddRow("Topic", documentResult.Topic);
                }

                consoleTable.AddRow("Plugins Count", documentResult.RuntimeConfig.Count());

                if (documentResult.RuntimeStatusCounts != null && documentResult.RuntimeStatusCounts.Any())
                {
                    // Each status key becomes one row; for example, a key Success with value 3
                    // becomes the row "Plugins Success | 3".
                    foreach (string status in documentResult.RuntimeStatusCounts.Keys)
                    {
                        consoleTable.AddRow("Plugins " + status, documentResult.RuntimeStatusCounts[status]);
                    }
                }

                if (documentResult.RuntimeConfig != null && documentResult.RuntimeConfig.Any())
                {
                    // The Verbose Result header appears only when the document-level standard
                    // output is non-empty, while the per-plugin tables below are added whenever
                    // verbose is set.
                    if (verbose && !string.IsNullOrEmpty(documentResult.DocumentResult.ResultStandardOut))
                    {
                        outputBuilderLong.AppendFormat("Verbose Result:{0}", Environment.NewLine);
                    }

                    foreach (string pluginKey in documentResult.RuntimeConfig.Keys)
                    {
                        // Each plugin gets a summary row in the main table; in verbose mode it
                        // also gets its own two-column table, followed by its result properties
                        // one per line.
                        consoleTable.AddRow("Plugin " + pluginKey, documentResult.RuntimeConfig[pluginKey].Result.Status);
                        if (verbose)
                        {
                            var table = new ConsoleTable("Plugin " + pluginKey,
                                documentResult.RuntimeConfig[pluginKey].Result.Status.ToString());
                            outputBuilderLong.AppendFormat("{0}{1}", Environment.NewLine, table);
                            outputBuilderLong.AppendFormat("{0}{1}", documentResult.RuntimeConfig[pluginKey].Result.PropertiesToStringPerLine(), Environment.NewLine);
                        }
                    }

                    if (verbose)
                    {
                        // Add S3 uploading messages
                        if (!string.IsNullOrEmpty(documentResult.OutputS3BucketName))
                        {
                            outputBuilderLong.AppendFormat("{0}{0}S3 Log URI: s3://{1}/{2}/{3}", Environment.NewLine, documentResult.OutputS3BucketName, documentResult.OutputS3KeyPrefix, documentResult.S3RelativeKeyPath);
                        }

                        if (!string.IsNullOrEmpty(documentResult.S3UploadMessage))
                        {
                            outputBuilderLong.AppendFormat("{0}S3 Upload Message: {1}", Environment.NewLine, documentResult.S3UploadMessage);
                        }
                    }
                }
            }

            // Build a full string reportOut all at once
            log.InfoFormat("{0}{0}Document Result:{0}{1}{0}{0}{2}{3}{0}", Environment.NewLine, traceOutput, consoleTable, outputBuilderLong);
        }

        public void ListDocuments()
        {
            var repo = new DocumentRepository();
            // Lists the Store repository, the same repository type SubmitDocumentName resolves
            // names in.
            var docs = repo.ListDocuments(DocumentRepositoryType.Store);
            var consoleTable = new ConsoleTable("DocumentName");
            foreach (var doc in docs)
            {
                consoleTable.AddRow(doc);
            }

            // Build a full string reportOut all at once
            log.InfoFormat("Listing Documents:{0}{0}{1}", Environment.NewLine, consoleTable);
        }

        public string CommandRepositoryDirectory
        {
            get
            {
                // The first read takes the path from Constants and creates the directory; later
                // reads return the cached value without checking the disk again.
                if (string.IsNullOrEmpty(commandRepositoryDirectory))
                {
                    commandRepositoryDirectory = Constants.Instance.CommandRepositoryDirectory;
                    FileUtils.EnsureDirectoryExists(commandRepositoryDirectory);
                }

                return commandRepositoryDirectory;
            }
        }
        #endregion
    }
}
