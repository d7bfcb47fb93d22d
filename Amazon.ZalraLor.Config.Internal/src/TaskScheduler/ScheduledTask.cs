/*
 * Holds what a scheduled worker plugin needs to run: its schedule, plugin, arguments, a name, a
 * non-empty id, and an execution context copied from the caller's. Execute calls the plugin with
 * that context and those arguments, then logs the result at a level chosen by its status. Any
 * exception raised in the try block is caught and logged.
 */
using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.TaskScheduler
{
    /// <summary>
    /// Encapsulates all of the required state for a task that has been scheduled.
    /// </summary>
    public class ScheduledTask
    {
        public ISchedule Schedule { get; private set; }
        public IWorkerPlugin WorkerPlugin { get; private set; }
        public PluginExecutionContext Context { get; private set; }
        public PluginArgs PluginArgs { get; private set; }
        
        public Guid TaskId { get; set; }

        public string TaskName { get; set; }

        internal ILogger Log { get; set; }

        public ScheduledTask(ISchedule schedule, IWorkerPlugin workerPlugin, IContext context, PluginArgs pluginArgs,
                             string taskName, Guid taskId)
        {
            Guard.AgainstNull(schedule, "schedule");
            Guard.AgainstNull(workerPlugin, "workerPlugin");
            Guard.AgainstNull(context, "context");
            Guard.AgainstNull(pluginArgs, "pluginArgs");
            Guard.AgainstEmptyOrWhiteSpace(taskName, "taskName");
            // Guid.Empty is refused, so every task has a real id. ScheduleTask supplies that id
            // from Guid.NewGuid.
            Guard.AgainstFalse(taskId != Guid.Empty, "taskId");

            TaskId = taskId;
            Schedule = schedule;
            WorkerPlugin = workerPlugin;
            PluginArgs = pluginArgs;
            // Builds a separate PluginExecutionContext from four members of the IContext passed
            // in, so the task keeps its own context object rather than the caller's.
            Context = new PluginExecutionContext
                          {
                              Log = context.Log,
                              Scheduler = context.Scheduler,
                              InstanceMetadata = context.InstanceMetadata,
                              FrameworkMetadata = context.FrameworkMetadata,
                          };

            TaskName = taskName;
            Log = LogFactory.GetLogger(GetType());
        }

        public void Execute()
        {
            try
            {
                Result result = WorkerPlugin.Execute(Context, PluginArgs);
                // The status picks the log level. Succeeded and Reboot log at debug, Failed logs
                // at error, and any other status logs as a warning. Each log line carries the task
                // name, status, result code and standard output.
                switch (result.Status)
                {
                    case ResultStatus.Succeeded:
                    case ResultStatus.Reboot:
                        Log.DebugFormat("Task[{0}].Execute() returned Status = '{1}', ResultCode = '{2}', Message = '{3}'",
                                    TaskName, result.Status, result.ResultCode, result.ResultStandardOut);
                        break;
                    case ResultStatus.Failed:
                        Log.ErrorFormat("Task[{0}].Execute() returned Status = '{1}', ResultCode = '{2}', Message = '{3}'",
                                    TaskName, result.Status, result.ResultCode, result.ResultStandardOut);
                        break;
                    default:
                        Log.WarnFormat("Task[{0}].Execute() returned Status = '{1}', ResultCode = '{2}', Message = '{3}'",
                                    TaskName, result.Status, result.ResultCode, result.ResultStandardOut);
                        break;
                }

            }
            catch (Exception ex)
            {
                // Exceptions from the plugin, or from reading Status on a null result, are logged
                // here and not rethrown, so a caller such as QuartzJobAdapter sees a normal
                // return.
                Log.Error(ex.Message, ex);
            }
        }
    }
}
