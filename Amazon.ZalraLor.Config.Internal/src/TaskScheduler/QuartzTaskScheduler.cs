using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;
using log4net;
using Quartz;
using Quartz.Impl;
using Quartz.Util;
using ILogger = Amazon.ZalraLor.Config.Contracts.ILogger;

namespace Amazon.ZalraLor.Config.Internal.TaskScheduler
{
    /// <summary>
    /// The QuartzTaskScheduler manages the scheduling of tasks. The reason for this is twofold;
    /// 1. To insulate the Quartz Task Scheduling implementation from the classes that use 
    /// the task scheduler.
    /// 2. Provide additional functionality beyond what Quartz has to offer, such as the ability to stop a given plugin in an orderly fashion.
    /// </summary>
    internal class QuartzTaskScheduler : ITaskScheduler, IScheduledTaskStore
    {
        /// <summary>
        /// Job data key that links a Quartz job back to its entry in scheduledTasks.
        /// </summary>
        internal const string TaskIdKey = "ScheduledTaskId";
        private readonly static object StaticLockObject = new object();
        private const int DefaultThreadPoolSize = 10;
        private const string ThreadPoolSizeKey = "QuartzThreadPoolSize";
        /// <summary>
        /// Volatile so the double-checked lock in Instance never hands out a reference to a partly
        /// built scheduler.
        /// </summary>
        private static volatile QuartzTaskScheduler instance;
        private readonly ILogger log;
        private readonly IScheduler quartzScheduler;

        private readonly object lockObject = new object();

        /// <summary>
        /// Tracks the tasks that have been scheduled via this interface. We use a Quartz.Net IScheduler,
        /// but don't want to make that a public dependency. Therefore we wrap IScheduler and maintain a list
        /// of ScheduledTask instances to track workers that have registered with this scheduler.
        /// </summary>
        private readonly Dictionary<Guid, ScheduledTask> scheduledTasks = new Dictionary<Guid, ScheduledTask>();

        /// <summary>
        /// This constructor is offered to allow mocks to be passed in by Unity for testing.
        /// </summary>
        /// <param name="quartzScheduler"></param>
        /// <param name="log"></param>
        internal QuartzTaskScheduler(IScheduler quartzScheduler, ILogger log)
        {
            Guard.AgainstNull(quartzScheduler, "quartzScheduler");
            Guard.AgainstNull(log, "log");
            
            this.quartzScheduler = quartzScheduler;
            
            // The Quartz scheduler is started in the constructor, so jobs can fire as soon as they
            // are scheduled.
            QuartzScheduler.Start().GetAwaiter().GetResult();
            this.log = log;
            log.Debug("Started Quartz scheduler");

        }

        private QuartzTaskScheduler() : this(CreateDefaultQuartzScheduler(), LogFactory.GetLogger(typeof(QuartzTaskScheduler)))
        {
        }

        public static QuartzTaskScheduler Instance
        {
            get
            {
                // See http://msdn.microsoft.com/en-us/library/ff650316.aspx for explanation
                if (instance == null)
                {
                    lock (StaticLockObject)
                    {
                        if (instance == null)
                        {
                            instance = new QuartzTaskScheduler();
                        } 
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Read without taking lockObject.
        /// </summary>
        public int ScheduledTaskCount { get { return scheduledTasks.Count; } }

        public IScheduler QuartzScheduler
        {
            get
            {
                return quartzScheduler;
            }
        }
        
        /// <summary>
        /// Stops all workers and clears all the scheduled tasks.
        /// </summary>
        public void Clear(StopType stopType)
        {
            // Holding the lock means no new task can be scheduled while stopping and shutdown are
            // in progress.
            lock (lockObject)
            {
                try
                {
                    log.Debug("Stopping Quartz scheduler");
                    // Plugins are asked to stop before Quartz is cleared and shut down, so running
                    // workers get an orderly stop request first.
                    StopScheduledTasks(stopType, scheduledTasks);

                    if(QuartzScheduler != null && !QuartzScheduler.IsShutdown)
                    {
                        QuartzScheduler.Clear().GetAwaiter().GetResult();
                        QuartzScheduler.Shutdown().GetAwaiter().GetResult();
                    }

                    log.Debug("Clearing scheduled task dictionary");
                    scheduledTasks.Clear();
                }
                catch (Exception ex)
                {
                    // Failures are only logged at debug level, so a shutdown error never reaches
                    // the caller.
                    log.Debug("Failed to stop quartz scheduler. ignoring.", ex);
                }
            }
        }

        public ScheduledTask GetScheduledTask(Guid taskId)
        {
            log.DebugFormat("Getting scheduled task '{0}'", taskId);
            ScheduledTask scheduledTask;
            bool retValue;

            // Only the dictionary lookup is locked; logging and the throw happen outside it.
            lock (lockObject)
            {
                retValue = scheduledTasks.TryGetValue(taskId, out scheduledTask);
            }

            if (!retValue)
            {
                log.WarnFormat("Scheduled task '{0}' was not found.", taskId);
                throw new KeyNotFoundException("No scheduled task found for id " + taskId);
            }

            return scheduledTask;
        }

        public void StopWorkerPlugin(string friendlyName)
        {
            lock (lockObject)
            {
                log.InfoFormat("{0} is being requested to stop.", friendlyName);
                try
                {
                    // Lazy query over the live dictionary, evaluated inside the lock; it matches
                    // every task of that plugin, whatever its schedule.
                    var filteredTasks = scheduledTasks.Where(p => p.Value.WorkerPlugin.FriendlyName == friendlyName);
                    StopScheduledTasks(StopType.PluginDisabled, filteredTasks);
                }
                catch (Exception ex)
                {
                    log.DebugFormat("Failed to stop plugin {0} errorType={1}, errorMesage={2}", friendlyName, ex.GetType(), ex.Message);
                }
            }
        }

        private void StopScheduledTasks(StopType stopType, IEnumerable<KeyValuePair<Guid, ScheduledTask>> scheduledTasksToStop)
        {
            // attempt to stop the tasks in parallel, which is important when the execution engine and
            // and scheduler are attempting to shut things down and all this would be expected to take less time than
            // doing them in sequence.
            // It is undesirable again for shutdown performance to have the operation question whether the
            // underlying plugin stopped and retry, so it is expected that the underlying plugin will throw
            // an exception if it could not be stopped. An example of this would be a plugin getting stuck
            // in an infinite loop. 
            Parallel.ForEach(scheduledTasksToStop, scheduledTaskInfo =>
                {
                    try
                    {
                        Guid taskId = scheduledTaskInfo.Key;
                        ScheduledTask task = scheduledTaskInfo.Value;
                        log.DebugFormat("Requesting stop for plugin '{0}'", task.WorkerPlugin.FriendlyName);
                        
                        task.WorkerPlugin.RequestStop(stopType);
                        
                        log.DebugFormat("Plugin '{0}' stopped.", task.WorkerPlugin.FriendlyName);

                        // The Quartz job is deleted only after RequestStop returns; if the stop
                        // throws, the job stays scheduled and the error is only logged.
                        QuartzScheduler.DeleteJob(GetJobKey(taskId)).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message, ex);
                    }
                });

            // Remove the task from the dictionary only after all worker threads have stopped running.
            foreach (var taskId in scheduledTasksToStop.Select(t => t.Key).ToArray())
            {
                scheduledTasks.Remove(taskId);    
            }
        }

        public Guid ScheduleTask(ISchedule schedule, IWorkerPlugin worker, IContext context, PluginArgs pluginArgs)
        {
            Guard.AgainstNull(worker, "worker");
            Guard.AgainstNull(context, "context");
            Guard.AgainstNull(pluginArgs, "pluginArgs");

            // allow null schedule as a convenience
            if(schedule == null)
            {
                schedule = new Schedule
                                         {
                                             RunOnce = true
                                         };
                
            }

            // For example, a plugin "Foo" on cron "0 0 * * * ?" is named "Foo(0 0 * * * ?)", and a
            // run-once plugin is named "Foo(RunOnce)".
            string friendlyName = string.Format("{0}({1})", worker.FriendlyName, schedule.RunOnce ? "RunOnce" : schedule.CrontabExpression);
            var taskId = Guid.NewGuid();
            ScheduledTask task = new ScheduledTask(schedule, worker, context, pluginArgs, friendlyName, taskId);

            JobDataMap jobDataMap = new JobDataMap
                                        {
                                            {
                                                TaskIdKey, taskId
                                                }
                                        };

            IJobDetail job = JobBuilder.Create<QuartzJobAdapter>()
                                        .WithIdentity(GetJobKey(taskId))
                                        .UsingJobData(jobDataMap)
                                        .Build();

            // The time zone only affects cron triggers; run-once triggers ignore it.
            var timeZone = schedule.UseUniveralTime ? TimeZoneInfo.Utc : TimeZoneInfo.Local;
            ITrigger trigger;
            if (schedule.RunOnce)
            {
                trigger = TriggerBuilder.Create()
                    .StartNow()
                    .Build();
            }
            else
            {
                // Misfires fire once right away and then follow the cron schedule again.
                trigger = TriggerBuilder.Create()
                        .StartAt(schedule.StartDate)
                        .EndAt(schedule.EndDate)
                        .WithCronSchedule(schedule.CrontabExpression, x => x.InTimeZone(timeZone)
                                            .WithMisfireHandlingInstructionFireAndProceed())
                        .Build();
            }

            lock (lockObject)
            {
                // The task is stored before the job is scheduled, so a job that fires at once can
                // already find its task by id.
                scheduledTasks[taskId] = task;
                QuartzScheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
                log.DebugFormat("Scheduled task {0}", friendlyName);
            }

            return taskId;
        }
        
        private static IScheduler CreateDefaultQuartzScheduler()
        {
            var log = LogManager.GetLogger(typeof(QuartzTaskScheduler));
            log.Debug("Creating Quartz volatile scheduler");
            int threadPoolSize;
            // A missing or non-numeric config value falls back to 10 threads.
            if (!Int32.TryParse(Constants.AppConfigData[ThreadPoolSizeKey], out threadPoolSize))
            {
                threadPoolSize = DefaultThreadPoolSize;
            }

            DirectSchedulerFactory directSchedulerFactory = DirectSchedulerFactory.Instance;
            // Creates an in-memory scheduler, so jobs are not kept across restarts.
            directSchedulerFactory.CreateVolatileScheduler(threadPoolSize);
            log.DebugFormat("Quartz volatile scheduler created with {0} threads.", threadPoolSize);
            var volatileScheduler = directSchedulerFactory.GetScheduler().GetAwaiter().GetResult();
            return volatileScheduler;
        }

        private JobKey GetJobKey(Guid taskId)
        {
            // The job key is the task id as a string, which keeps it unique for each scheduled
            // task.
            return new JobKey(taskId.ToString());
        }
    }
}
