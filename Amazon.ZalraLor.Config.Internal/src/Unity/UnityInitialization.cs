using Amazon.EC2Messaging;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Internal.Execute;
using Amazon.ZalraLor.Config.Internal.Framework;
using Amazon.ZalraLor.Config.Internal.Metadata;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Plugins.GetDocument;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.ZalraLor.Config.Internal.TaskScheduler;
using Amazon.ZalraLor.Config.Tools.Execute.ThreadPool;
using Amazon.SimpleSystemsManagement;
using Microsoft.Practices.Unity;


namespace Amazon.ZalraLor.Config.Internal.Unity
{
    /// <summary>
    /// Uses Unity to configure dependency injection mappings (Type -> Instance mappings) 
    /// and to construct "wired up" type instances.
    /// 
    /// Classes can dependencies on their constructor parameters by adding
    /// attribute [InjectionConstructor]. The constructor arguments must either as
    /// registered in the RegisterTypes method below or be registered via the Container.RegisterInstance
    /// method.
    /// 
    /// Other method attributes are:
    /// [InjectionMethod] - indicate method to call after type has been instantiated.
    /// [Dependency]  - attribute to inject a dependency on a property
    /// </summary>
    internal static class UnityInitialization
    {
        /// <summary>
        /// Initializes Unity container boottstap configuration. This allows components with no
        /// dependecies to be registered first.
        /// </summary>
        /// <param name="container"></param>
        internal static void InitializeLevel1(IUnityContainer container)
        {
            // Every registration here uses ContainerControlledLifetimeManager, so each interface
            // resolves to one shared instance for the life of the container.
            container.RegisterType<IInstanceMetadata, InstanceMetadata>(new ContainerControlledLifetimeManager());
            container.RegisterType<IBundleRepository, BundleRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDocumentRepository, DocumentRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<ICommandRepository, CommandRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IFrameworkMetadata, FrameworkMetadata>(new ContainerControlledLifetimeManager());
        }


        /// <summary>
        /// Runs after level 1, so the registrations here can take the level 1 services as
        /// constructor dependencies.
        /// </summary>
        public static void InitializeLevel2(IUnityContainer container)
        {
            container.RegisterType<IConsoleLog, Ec2ConsoleLog>(new ContainerControlledLifetimeManager());
            // The same scheduler singleton backs both ITaskScheduler and IScheduledTaskStore, so
            // jobs looked up through the store see exactly the tasks scheduled through the
            // scheduler.
            container.RegisterInstance<ITaskScheduler>(QuartzTaskScheduler.Instance,
                new ContainerControlledLifetimeManager());
            container.RegisterInstance<IScheduledTaskStore>(QuartzTaskScheduler.Instance,
                new ContainerControlledLifetimeManager());

            container.RegisterType<IContextFactory, ContextFactory>(new ContainerControlledLifetimeManager());
            // A single SmartThreadPool is built here and shared by every consumer of IThreadPool.
            container.RegisterInstance<IThreadPool>(new SmartThreadPoolAdapter(new Amib.Threading.SmartThreadPool()),
                new ContainerControlledLifetimeManager());

            container.RegisterType<IRestartManager, RestartManager>(new ContainerControlledLifetimeManager());

            container.RegisterType<DocumentsTaskManager, DocumentsTaskManager>(new ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// Initializes Unit Dependecy injection configuration.
        /// 
        /// Register the types with the container instance used for wiring up dependecies in constructors
        /// with the attribute InjectionConstructor.
        /// 
        /// Register a Lifetime Manager to control the scope of the dependency.
        /// </summary>
        /// <param name="container"></param>
        internal static void InitializeInstanceConfiguration(IUnityContainer container)
        {
            // Validation runs before the client is created and registered, so a failure stops the
            // method before any of these registrations happen.
            BellatiaClientFactory.ValidateAmazonSimpleSystemsManagementClient();
            container.RegisterType<ICurrentInstanceDocument, CurrentInstanceDocument>(new ContainerControlledLifetimeManager());
            container.RegisterInstance<IAmazonSimpleSystemsManagement>(BellatiaClientFactory.CreateAmazonSimpleSystemsManagementClient(),
                                                                       new ContainerControlledLifetimeManager());
            container.RegisterType<IDesiredStateDocument, DesiredStateDocument>(new ContainerControlledLifetimeManager());
            container.RegisterType<GetDocumentPlugin, GetDocumentPlugin>(new ContainerControlledLifetimeManager());
        }
        
        /// <summary>
        /// Initializes the container configuration relevant only to Message Dispatcher execution.
        /// </summary>
        /// <param name="container"></param>
        internal static void InitializeMessageDispatcher(IUnityContainer container)
        {
            // The messaging client is built eagerly at registration time, not when it is first
            // resolved.
            container.RegisterInstance<IAmazonEC2Messaging>(BellatiaClientFactory.CreateAmazonEC2MessagingClient(),
                                                            new ContainerControlledLifetimeManager());
            container.RegisterType<IPluginRepository, PluginRepository>(new ContainerControlledLifetimeManager());
            
            container.RegisterType<MessageDispatcherPlugin, MessageDispatcherPlugin>(new ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// Delegates to the client factory and reports its result without touching the container.
        /// </summary>
        internal static bool IsMdsReachable()
        {
            return BellatiaClientFactory.ValidateAmazonEC2MessagingClient();
        }
    }
}
