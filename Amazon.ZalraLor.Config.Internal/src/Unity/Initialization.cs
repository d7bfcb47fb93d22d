using System;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Practices.Unity;
using Amazon.ZalraLor.Config.Contracts;

namespace Amazon.ZalraLor.Config.Internal.Unity
{
    /// <summary>
    /// Static entry point. Each flag makes its initialization run at most once per process.
    /// </summary>
    public static class Initialization
    {
        static Initialization()
        {
            Initialized = false;
            InstanceConfigurationInitialized = false;
            MessageDispatcherPluginInitialized = false;
         }

        /// <summary>
        /// Gets a value indicating whether Initialize has been called
        /// </summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// Gets a value indicating whether InitializeInstanceConfiguration is initialized
        /// </summary>
        public static bool InstanceConfigurationInitialized { get; private set; }

        /// <summary>
        /// Gets a value indicating whether InitializeMessageDispatcher is initialized
        /// </summary>
        public static bool MessageDispatcherPluginInitialized { get; private set; }

        /// <summary>
        /// Gets a value indicating whether Mds is reachable
        /// </summary>
        public static bool IsMdsReachable
        {
            get { return UnityInitialization.IsMdsReachable(); }
        }

        /// <summary>
        /// Initialize this library
        /// </summary>
        public static void Initialize()
        {
            // this must be called first, so don't dispose it yet as it is required by other initializations
            if (!Initialized)
            {
                // Set before the steps run, so if any step throws, a later call does nothing and
                // the failed steps are not retried.
                Initialized = true;
                // Logging is configured before the container exists, because loggers are built
                // through LogFactory as soon as Level1 starts.
                LoggingConfiguration.ConfigureLogging();
                InitializeLevel1();
                InitializeLevel2();
            }
        }

        /// <summary>
        /// Initialize this library
        /// </summary>
        /// <param name="log4NetConfig">Log4Net.Config file to be used for logging</param>
        public static void Initialize(string log4NetConfig)
        {
            // this must be called first, so don't dispose it yet as it is required by other initializations
            if (!Initialized)
            {
                Initialized = true;
                LoggingConfiguration.ConfigureLogging(log4NetConfig);
                InitializeLevel1();
                InitializeLevel2();
            }
        }

        private static IUnityContainer container;
        private static UnityServiceLocator unityServiceLocator;
        private static ILogger log;

        /// <summary>
        /// InitializeLevel1 is initialized prior to InitializeLevel2
        /// </summary>
        public static void InitializeLevel1()
        {
            // LogCreation lets ILogger resolve to a logger named for the requesting type.
            // BuildTracking keeps the stack of keys being built.
            container = new UnityContainer().AddNewExtension<BuildTracking>().AddNewExtension<LogCreation>();
            container.RegisterType<ILogger>();
            log = container.Resolve<ILogger>();   // Only used for logging until unityServiceLocator is set.
            log.Debug("Initializing Level1");
            UnityInitialization.InitializeLevel1(container);
            unityServiceLocator = new UnityServiceLocator(container);
            // The locator is published only after the Level1 registrations, so
            // ServiceLocator.Current already holds them.
            ServiceLocator.SetLocatorProvider(() => unityServiceLocator);
        }

        /// <summary>
        /// InitializeLevel2 is initialized after InitializeLevel1
        /// </summary>
        private static void InitializeLevel2()
        {
            log.Debug("Initializing Level2");
            UnityInitialization.InitializeLevel2(container);
        }

        /// <summary>
        /// Initialize the instance configuration subsystem
        /// </summary>
        public static void InitializeInstanceConfiguration()
        {
            // Must follow Initialize, because log and container stay null until InitializeLevel1
            // has run.
            log.Debug("Initializing GetDocument Plugin");
            if (!InstanceConfigurationInitialized)
            {
                InstanceConfigurationInitialized = true;
                UnityInitialization.InitializeInstanceConfiguration(container);
            }
        }

        /// <summary>
        /// Method to clean up resource uses
        /// </summary>
        public static void Dispose()
        {
        }

        /// <summary>
        /// Initializes the communication service that dispatch messages
        /// </summary>
        public static void InitializeMessageDispatcher()
        {
            log.Debug("Initializing Message dispatcher plugin");
            if (!MessageDispatcherPluginInitialized)
            {
                MessageDispatcherPluginInitialized = true;
                UnityInitialization.InitializeMessageDispatcher(container);
            }
        }

        /// <summary>
        /// This method displays the unity container contents to log file.
        /// </summary>
        public static void DumpUnityContents()
        {
            try
            {
                // Best-effort diagnostics: nothing is written while log is null, and any exception
                // is swallowed.
                if (log != null)
                {
                    if (container == null)
                    {
                        log.Debug("unity container is null");
                    }
                    else
                    {
                        log.DebugFormat("HashCode of unity container is {0}", container.GetHashCode());
                        DisplayContainerRegistrations();
                    }

                    if (unityServiceLocator == null)
                    {
                        log.Debug("service locator is null");
                    }
                    else
                    {
                        log.DebugFormat("HashCode of service locator is {0}", unityServiceLocator.GetHashCode());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void DisplayContainerRegistrations()
        {
            if (container != null)
            {
                if (log != null)
                {
                    log.DebugFormat("Container has {0} Registrations:", container.Registrations.Count());

                    foreach (ContainerRegistration r in container.Registrations)
                    {
                        string registeredName = r.RegisteredType.Name;
                        string mappedName = r.MappedToType.Name;
                        // A null name marks the default, unnamed registration.
                        string name = r.Name ?? "[default]";
                        string lifetimeMgr = r.LifetimeManagerType.Name;

                        // The mapping is shown only when it differs, for example "+ ILogger
                        // '[default]'  Transient" when the registered and mapped types match.
                        if (mappedName != registeredName)
                        {
                            mappedName = " -> " + mappedName;
                        }
                        else
                        {
                            mappedName = string.Empty;
                        }

                        // Strips the 15-character suffix, so "ContainerControlledLifetimeManager"
                        // becomes "ContainerControlled". A shorter name throws, which
                        // DumpUnityContents swallows.
                        lifetimeMgr = lifetimeMgr.Substring(0, lifetimeMgr.Length - ("LifetimeManager".Length));

                        log.DebugFormat("+ {0}{1}  '{2}'  {3}", registeredName, mappedName, name, lifetimeMgr);
                    }
                }
            }
        }
    }
}
