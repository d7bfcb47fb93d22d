/*
 * Store of scheduled tasks that exposes its Quartz scheduler and task count, finds tasks by Guid,
 * clears them by stop type and stops worker plugins by name.
 */
using System;

using Quartz;

using Amazon.ZalraLor.Config.Contracts;

namespace Amazon.ZalraLor.Config.Internal.TaskScheduler
{
    public interface IScheduledTaskStore
    {
        IScheduler QuartzScheduler { get; }
        int ScheduledTaskCount { get; }

        ScheduledTask GetScheduledTask(Guid taskId);
        void Clear(StopType stopType);
        void StopWorkerPlugin(string friendlyName);
    }
}
