/*
 * Runs one document as a Quartz job. It reads the DocumentId from the job's data map, looks up the
 * matching in-flight task in the DocumentsTaskManager taken from the service locator, and executes
 * it. Exceptions are logged and not rethrown. The job always reports completion at once through an
 * already completed Task.
 */
using System;
using System.Threading.Tasks;
using Amazon.ZalraLor.Config.Impl;
using Quartz;
using log4net;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    internal class DocumentTaskQuartzJobAdapter : IJob
    {
        internal ILog Log = LogManager.GetLogger(typeof(DocumentTaskQuartzJobAdapter));

        public Task Execute(IJobExecutionContext context)
        {
            var documentId = string.Empty;
            DocumentsTaskManager documentTaskManager = null;
            try
            {
                Guard.AgainstNull(context, "context");
                documentTaskManager = CommonServiceLocator.ServiceLocator.Current.GetInstance<DocumentsTaskManager>();
                documentId = context.JobDetail.JobDataMap["DocumentId"].ToString();
                
                var documentTask = documentTaskManager.GetDocumentTask(documentId);

                if (documentTask != null)
                {
                    this.Log.DebugFormat("Execute Document Task ID = {0}", documentId);
                    documentTask.Execute();
                    this.Log.DebugFormat("Document Task ID = {0} succeeded.", documentId);
                }
                else
                {
                    this.Log.WarnFormat("Could not fine document Task ID = {0}", documentId);
                }
            }
            catch (Exception ex)
            {
                this.Log.Error(string.Format("Document Task ID = {0} failed.", documentId), ex);
            }
            finally
            {
                // Cleanup runs after success, failure or a missing task. It frees the manager's
                // entry and signals its completion event, so a parallel Execute pass waiting on
                // that event wakes up.
                if (documentTaskManager != null && !string.IsNullOrEmpty(documentId))
                {
                    documentTaskManager.RemoveDocumentTask(documentId);
                }
            }
            return Task.CompletedTask;
        }
    }
}
