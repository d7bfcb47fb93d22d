using System;

namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Schedules worker plugins.
    /// </summary>
    public interface ITaskScheduler
    {
        /// <summary>
        /// Schedules the worker to run on the schedule.
        /// </summary>
        /// <param name="schedule">When to run.</param>
        /// <param name="worker">The worker plugin.</param>
        /// <param name="context">The context of the caller.</param>
        /// <param name="pluginArgs">The arguments handed to the worker.</param>
        /// <returns>The id of the scheduled task.</returns>
        Guid ScheduleTask(ISchedule schedule, IWorkerPlugin worker, IContext context, PluginArgs pluginArgs);
    }
}
