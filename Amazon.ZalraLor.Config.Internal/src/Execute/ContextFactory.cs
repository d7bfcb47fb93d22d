/*
 * Builds the context objects handed to plugins. Each public method takes a non-blank class name
 * and creates a logger named after it. It then pulls the task scheduler, instance metadata and
 * framework metadata from the global service locator at call time, so the container must be set up
 * before any method runs. The apply context comes in two forms: one with a plain logger and one
 * whose logger is paired with the console log. The execution context uses the plain logger.
 */
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Amazon.ZalraLor.Config.Impl;
using log4net;
using CommonServiceLocator;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    internal class ContextFactory : IContextFactory
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof (ContextFactory));
        public IFrameworkMetadata FrameworkMetadata
        {
            // Resolved from the locator on every read rather than stored, so each context gets
            // whatever the container returns at that moment.
            get { return ServiceLocator.Current.GetInstance<IFrameworkMetadata>(); }
            // Assigning the property throws InvalidOperationException.
            set { throw new System.InvalidOperationException(); }
        }

        public PluginApplyContext GetApplyContextHavingConsoleAccess(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");

            return new PluginApplyContext
            {
                Log = GetLoggerHavingConsoleAccess(className),
                Scheduler = ServiceLocator.Current.GetInstance<ITaskScheduler>(),
                InstanceMetadata = ServiceLocator.Current.GetInstance<IInstanceMetadata>(),
                FrameworkMetadata = FrameworkMetadata
            };
        }

        public PluginApplyContext GetApplyContext(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");

            return new PluginApplyContext
            {
                Log = GetLogger(className),
                Scheduler = ServiceLocator.Current.GetInstance<ITaskScheduler>(),
                InstanceMetadata = ServiceLocator.Current.GetInstance<IInstanceMetadata>(),
                FrameworkMetadata = FrameworkMetadata
            };
        }

        public PluginExecutionContext GetExecutionContext(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");

            return new PluginExecutionContext
            {
                Log = GetLogger(className),
                Scheduler = ServiceLocator.Current.GetInstance<ITaskScheduler>(),
                InstanceMetadata = ServiceLocator.Current.GetInstance<IInstanceMetadata>(),
                FrameworkMetadata = FrameworkMetadata
            };
        }

        private static ILogger GetLogger(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");
            return LogFactory.GetLogger(className);
        }

        private static ILogger GetLoggerHavingConsoleAccess(string className)
        {
            Guard.AgainstEmptyOrWhiteSpace(className, "className");
            Log.Info("Getting logger having console access.");
            // Combines the log4net logger named after the class with the shared console log
            // instance into one logger.
            return new Log4NetAndConsoleLogger(LogManager.GetLogger(className),
                Ec2ConsoleLog.Instance);
        }
    }
}
