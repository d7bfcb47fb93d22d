/*
 * Runs as a Quartz job. It reads the task id stored in the job's data map, fetches the matching
 * ScheduledTask from the IScheduledTaskStore resolved through the service locator, and executes
 * it. The outcome is reported through context.Result instead of being thrown, so Quartz gets a
 * completed Task either way.
 */
using System;
using System.Threading.Tasks;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using log4net;
using CommonServiceLocator;
using Quartz;

namespace Amazon.ZalraLor.Config.Internal.TaskScheduler
{
    /// <summary>
    /// Bridges the gap between Quartz's scheduling model and the management task scheduling needs of this app.
    /// </summary>
    internal class QuartzJobAdapter : IJob
    {
        internal ILogger Log { get; set; }

        public QuartzJobAdapter()
        {
            Log = LogFactory.GetLogger(GetType());
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Guard.AgainstNull(context, "context");
                // Expects the Guid that QuartzTaskScheduler.ScheduleTask stored under TaskIdKey.
                // An entry that is not a Guid fails the cast and ends in the catch.
                Guid taskId = (System.Guid)context.JobDetail.JobDataMap[QuartzTaskScheduler.TaskIdKey];
                var scheduler = ServiceLocator.Current.GetInstance<IScheduledTaskStore>();
                // When the store is QuartzTaskScheduler, an id that is no longer registered throws
                // KeyNotFoundException, which also lands in the catch.
                ScheduledTask task = scheduler.GetScheduledTask(taskId);
                Log.DebugFormat("Execute scheduled task ID = {0}, Name = '{1}'", taskId, task.TaskName);

                task.Execute();

                Log.DebugFormat("Scheduled task ID = {0} succeeded.", taskId);
                context.Result = new Result
                                     {
                                         Status = ResultStatus.Succeeded
                                     };
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex);
                // Any exception, including one from the lookups above, becomes a Failed result
                // whose output holds the message and the stack trace.
                context.Result = new Result
                                     {
                                         Status = ResultStatus.Failed,
                                         ResultStandardOut = string.Format("Exception: {0}\n{1}", ex.Message, ex.StackTrace)
                                     };
            }
            return Task.CompletedTask;
        }
    }
}
